using System;
using System.Web;
using System.Security.Principal;
using System.Xml.XPath;
using System.Web.Security;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Summary description for PasswordProtection.	
	/// </summary>
	public class PasswordProtection
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PasswordProtection"/> class.
		/// </summary>
		public PasswordProtection()
		{
		}

		/// <summary>
		/// Encrypts the password.
		/// </summary>
		/// <param name="sUser">The S user.</param>
		/// <param name="sPassword">The S password.</param>
		/// <returns></returns>
		public static string EncryptPassword(string sUser, string sPassword)
		{
			try
			{
				// The password travels as the ticket's UserData, with encryptKey as the ticket
				// name. Decrypting therefore needs the same forms authentication key
				// configuration.
				FormsAuthenticationTicket ticket = new FormsAuthenticationTicket((int)1,
					sUser,
					DateTime.Now,
					DateTime.Now.AddMonths(12),
					false,
					sPassword);

				string encryptedTicket = FormsAuthentication.Encrypt(ticket);

				return (encryptedTicket);
			}
			catch
			{
				// Any failure gives null rather than an exception.
				return null;
			}
		}

		/// <summary>
		/// Decrypts the password.
		/// </summary>
		/// <param name="sEncryptedPassword">The S encrypted password.</param>
		/// <returns></returns>
		public static string DecryptPassword(string sEncryptedPassword)
		{
			try
			{
				// Decrypt ticket
				FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(sEncryptedPassword);

				// Return
				return ticket.UserData;	
			}
			catch 
			{			
				// Strings that are malformed or encrypted under other keys give null here.
				return null;
			}
		}
	}
}
