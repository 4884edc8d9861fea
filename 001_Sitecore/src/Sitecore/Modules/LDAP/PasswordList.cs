using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Security.Principal;
using System.Xml;
using System.Xml.XPath;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Summary description for PasswordList.
	/// </summary>
	public class PasswordList
	{
		private XmlNode root;
		private XmlDocument xmlDoc = new XmlDocument();
        /// <summary>
        /// The path sits under the DataFolder setting and is mapped on each call.
        /// </summary>
        public string userList_path = Sitecore.Settings.GetSetting("DataFolder") + "/LDAPuserList.xml";

		/// <summary>
		/// Initializes a new instance of the <see cref="PasswordList"/> class.
		/// </summary>
		public PasswordList()
		{
		}

		/// <summary>
		/// Adds the nodes.
		/// </summary>
		/// <param name="encryptKey">The encrypt key.</param>
		/// <param name="newUsers">The new users.</param>
		/// <param name="sd">The sd.</param>
		public void AddNodes(string encryptKey, System.Collections.ArrayList newUsers, SettingsData sd)
		{
			// Create XmlDocument if not exists
			if (!File.Exists(Sitecore.MainUtil.MapPath(userList_path)))
			{
				// The first call seeds an empty Users root, so the Load below always finds one.
				xmlDoc.LoadXml("<Users />"); 
				xmlDoc.Save(Sitecore.MainUtil.MapPath(userList_path));
			}

			xmlDoc.Load(Sitecore.MainUtil.MapPath(userList_path));
			root = xmlDoc.SelectSingleNode("//Users");

			foreach(NameValueCollection nvc in newUsers)
			{
				// Check if node exists fields ...
				string username = nvc["Username"].ToString();
				string securitytype = nvc["Securitytype"].ToString();
				XmlNode nd = null;
				// A match needs both Username and Securitytype, so the same name under another
				// type stays a separate entry.
				foreach (XmlNode candidate in xmlDoc.SelectNodes("//Users/User"))
				{
					XmlAttribute userAttr = candidate.Attributes["Username"];
					XmlAttribute typeAttr = candidate.Attributes["Securitytype"];
					if (userAttr != null && typeAttr != null && userAttr.Value == username && typeAttr.Value == securitytype)
					{
						nd = candidate;
						break;
					}
				}

				// If node found - remove it, so it can be added again... Dirty!
				if (nd != null)	
					nd.ParentNode.RemoveChild(nd);
				
				// Add new node ...
				XmlElement newElem = xmlDoc.CreateElement("User");

				// Add attributes
				foreach(string s in nvc.Keys)
					if (s== "Password")
					{
                        newElem.SetAttribute(s, PasswordProtection.EncryptPassword(encryptKey, nvc[s].ToString()));
					}
					else if(s == "Username")
					{
						newElem.SetAttribute(s, nvc[s].ToString());
					}
					else if(s == "Securitytype")
					{
						newElem.SetAttribute(s, nvc[s].ToString());
					}
					else
					{
						// Any key other than these three is renamed through sd.Fields, so each
						// extra key must exist there.
						newElem.SetAttribute(sd.Fields[s].ToString(), nvc[s].ToString());
					}

				// Save
				root.AppendChild(newElem);
			}
			// The file is written once after all users, so an exception inside the loop leaves it
			// untouched.
			xmlDoc.Save(Sitecore.MainUtil.MapPath(userList_path));
		}

		/// <summary>
		/// Gets the nodes: writes the user list, its passwords decrypted, to output instead of a file on disk.
		/// </summary>
		/// <param name="output">Where the list goes: the download's response.</param>
		public void GetNodes(TextWriter output)
		{
			// The file must already exist, and AddNodes creates it.
			xmlDoc.Load(Sitecore.MainUtil.MapPath(userList_path));
			root = xmlDoc.SelectSingleNode("//Users");

			// Read all "User" nodes
			for (XmlNode nd = root.FirstChild; nd != null; nd = nd.NextSibling)  
			{
				if (nd.Name == "User")
				{
					// Every User needs a Password attribute. Only the in-memory document changes,
					// so the file on disk keeps the encrypted values.
					string pass = PasswordProtection.DecryptPassword(nd.Attributes.GetNamedItem("Password").Value);
					nd.Attributes.GetNamedItem("Password").InnerText = pass;
				}
			}
			xmlDoc.Save(output);
		}

		/// <summary>
		/// Decrypts the password.
		/// </summary>
		/// <param name="nd">The nd.</param>
		/// <param name="rootNode">The root node.</param>
		private void DecryptPassword(XmlNode nd, XmlNode rootNode) 
		{
			for (nd = root.FirstChild; nd != null; nd = nd.NextSibling)  
			{
				if (nd.Name == "User")
				{
					string pass = PasswordProtection.DecryptPassword(nd.Attributes.GetNamedItem("Password").Value);
					nd.Attributes.GetNamedItem("Password").InnerText = pass;
				}
			}
		}
	}
}
