namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Texts shown by the module. The module ships no translations, so a text is its own translation.
	/// </summary>
	public class Localization
	{
		public static string ls(string text)
		{
			return text;
		}
	}
}
