namespace Sitecore.Modules.LDAP {

	using System;
	using System.Web.Security;

	public class PasswordProtection {

		public PasswordProtection() { }

		#region Password Functions

		/// <summary>
		/// Encrypts a password using asp.net forms authentication and ticket services.
		/// </summary>
		/// <param name="sUser">The user name to include in the authentication ticket.</param>
		/// <param name="sPassword">The password that needs to be encrypted i.e. added as UserData when constructing the ticket.</param>
		/// <returns>An encrypted string value</returns>
		public static string EncryptPassword(string sUser, string sPassword) {
			try {
				// The password is stored as the ticket's UserData, so only this application's
				// machine key can decrypt it again.
				var tkt = new FormsAuthenticationTicket(
					1,
					sUser,
					DateTime.Now,
					DateTime.Now.AddMonths(12),
					false,
					sPassword);
				return FormsAuthentication.Encrypt(tkt);
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Decrypts a password using aps.net ticket services.
		/// </summary>
		/// <param name="sEncryptedPassword">The encrypted password string to decrypt.</param>
		/// <returns>The unencrypted password as string obtained from the ticket.UserData object.</returns>
		public static string DecryptPassword(string sEncryptedPassword) {
			try {
				var decryptedPasswordTicket = FormsAuthentication.Decrypt(sEncryptedPassword);
				// Returns null if decryption fails or yields no ticket, since the dereference then
				// throws inside the try.
				return decryptedPasswordTicket.UserData;
			} catch (Exception) {
				return null;
			}
		}

		#endregion
	}

}
