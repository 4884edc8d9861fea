namespace Sitecore.Modules.LDAP {
	/// <summary>
	/// Represents a result value after authentication has taken place.
	/// </summary>
	public struct LdapAuthentication {
		/// <summary>
		/// True when authentication succeeded; msg carries the explanation.
		/// </summary>
		public bool result;
		public string msg;
		public LdapAuthentication(bool result, string msg) {
			this.result = result;
			this.msg = msg;
		}
	}
}
