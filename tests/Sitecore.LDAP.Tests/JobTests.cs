using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls;
using System.Xml;
using Sitecore;
using Sitecore.Modules.LDAP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sitecore.Modules.LDAP.Tests
{
	/// <summary>
	/// The test domain gets a site root (as the web server gives it), which forms authentication needs
	/// to encrypt. Settings, directory and content are process-wide, as in the site.
	/// </summary>
	public static class Setup
	{
		static Setup()
		{
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
			Service = new Sitecore.Modules.LDAP.LDAP();
		}

		public static void Start()
		{
		}

		public const string Admin = "Administrator";
		public const string Password = "Passw0rd!";
		public static readonly Sitecore.Modules.LDAP.LDAP Service;

		/// <summary>Saves connection, mode and field mapping through the web service and clears the selection.</summary>
		public static SettingsData Configure(string side, string mode, string authorization = "Xml", string fields = "Full name,displayName|Email,mail|")
		{
			string saved = side == "Sitecore"
				? Service.SaveSitecoreSettings(true, "localhost", Admin, Password, true, mode, authorization, fields)
				: Service.SaveExtranetSettings(true, "localhost", Admin, Password, true, mode, authorization, fields);
			Assert.Equal("Your settings have been saved.", saved);
			Service.ClearSettings(side);
			return side == "Sitecore" ? Security.Settings.SitecoreSettings : Security.Settings.ExtranetSettings;
		}

		public static string Field(string path, string field)
		{
			IMasterItem item = MasterFactory.GetItem(path);
			return item == null ? null : item.GetFieldValue(field);
		}
	}

	public class JobTests
	{
		public JobTests()
		{
			Setup.Start();
		}

		[Fact]
		public void WebService_VerifyLDAPConn_binds_with_the_password_given()
		{
			Assert.Equal("success", Setup.Service.VerifyLDAPConn("localhost", Setup.Admin, Setup.Password, true));
			Assert.Equal("failed", Setup.Service.VerifyLDAPConn("localhost", Setup.Admin, "wrong", true));
		}

		[Fact]
		public void WebService_saves_the_settings_with_an_encrypted_password_and_verifies_them()
		{
			Setup.Configure("Sitecore", "LiveValidation");
			XmlDocument saved = XmlUtil.LoadXmlFile(MainUtil.MapPath("/data/LDAPsettings.xml"));
			string stored = saved.SelectSingleNode("//Settings/Client/AdminPw").InnerText;
			Assert.NotEqual(Setup.Password, stored);
			Assert.Equal(Setup.Password, PasswordProtection.DecryptPassword(stored));
			Assert.Equal("success", Setup.Service.VerifySettings("Sitecore", true, "localhost", Setup.Admin, Setup.Password, true, "LiveValidation", "", "Full name,displayName|"));
		}

		[Fact]
		public void WebService_Sync_then_changePassword_of_the_replicated_user()
		{
			SettingsData sd = Setup.Configure("Sitecore", "Replicate");
			sd.AddUser("edavis");
			Assert.StartsWith("Synchronization finished. Users written: 1", Setup.Service.Sync("Sitecore"));
			string password = Setup.Field("/sitecore/Security/Sitecore/Users/edavis", "Password");
			Assert.Equal("Your password have been changed", Setup.Service.changePassword("edavis", password, "new1", "new1"));
			Assert.True(Sitecore.Security.LoginToClient("edavis", "new1", false));
		}

		[Fact]
		public void Configure_search_by_user_id_and_OK_saves_the_selection()
		{
			SettingsData sd = Setup.Configure("Sitecore", "Replicate");
			string filter = ("(&" + sd.FindUsers + Security.Settings.fUser + ")").Replace("$user", "j");
			var found = Security.Search("Sitecore", filter, "search", true, true, 0);
			Assert.Equal(new object[] { "jjackson", "jsmith" }, found.Select("", "UserID ASC").Select(row => row["UserID"]));
			sd.AddUser("jsmith");
			sd.AddGroup("Editors");
			sd.AddRelation("jsmith", "Editors");
			sd.saveUserGroupLists("Client");
			Assert.True(SettingsData.loadXml("Client").RelationExist("jsmith", "Editors"));
		}

		[Fact]
		public void Configure_user_list_holds_the_decrypted_passwords_of_new_users()
		{
			SettingsData sd = Setup.Configure("Extranet", "Replicate");
			sd.AddUser("fmoore");
			Security.Syncronize("Extranet");
			new PasswordList().GetNodes();
			XmlDocument list = XmlUtil.LoadXmlFile(MainUtil.MapPath("/data/LDAPdecryptedUserList.xml"));
			XmlElement user = (XmlElement)list.SelectSingleNode("//User[@Username='fmoore']");
			Assert.Equal(Setup.Field("/sitecore/Security/Extranet/Users/fmoore", "Password"), user.GetAttribute("Password"));
		}

		[Fact]
		public void Client_login_checks_the_directory_and_writes_the_user()
		{
			SettingsData sd = Setup.Configure("Sitecore", "LiveValidation");
			sd.AddGroup("Editors");
			Assert.False(Security.LoginToClient("mjones", "wrong", false));
			Assert.True(Security.LoginToClient("mjones", Setup.Password, false));
			Assert.Equal("Editors", Setup.Field("/sitecore/Security/Sitecore/Users/mjones", "Membership"));
			Assert.Equal("mary.jones@example.local", Setup.Field("/sitecore/Security/Sitecore/Users/mjones", "Email"));
			Assert.True(Security.LoginToClient("jsmith", false));
			Assert.False(Security.LoginToClient("cbrown", false));
		}

		[Fact]
		public void Extranet_login_with_password_and_windows_user()
		{
			SettingsData sd = Setup.Configure("Extranet", "Mixed");
			sd.AddGroup("Extranet Users");
			Assert.True(Security.Login("cbrown", Setup.Password));
			Assert.True(ExtranetSecurity.IsLoggedIn);
			Assert.True(Security.Login("dmiller"));
			Assert.False(Security.Login("jsmith"));
		}

		[Fact]
		public void XmlConverter_converts_the_old_settings()
		{
			XmlConverter page = new XmlConverter();
			foreach (string label in new[] { "Label1", "Label2" })
				typeof(XmlConverter).GetField(label, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, new Label());
			typeof(XmlConverter).GetMethod("Button1_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, EventArgs.Empty });
			SettingsData client = SettingsData.loadXml("Client");
			SettingsData extranet = SettingsData.loadXml("Extranet");
			Assert.Equal("LiveValidation", client.Mode);
			Assert.Equal("displayName", client.FullName);
			Assert.True(extranet.RelationExist("mjones", "Sales"));
			Assert.Equal(2, extranet.Groups.Rows.Count);
		}

		[Fact]
		public void Scheduled_task_synchronizes_both_sides()
		{
			Setup.Configure("Sitecore", "LiveValidation").AddGroup("Sales");
			Setup.Configure("Extranet", "LiveValidation").AddGroup("Domain Admins");
			var task = (Sitecore.Tasks.IScheduledTask)Activator.CreateInstance(Type.GetType("Sitecore.Modules.LDAP.LDAPSyncronizationTask, Sitecore.LDAP"));
			task.Execute(new NameValueCollection());
			Assert.NotNull(MasterFactory.GetItem("/sitecore/Security/Sitecore/Groups/Sales"));
			Assert.NotNull(MasterFactory.GetItem("/sitecore/Security/Extranet/Groups/Domain Admins"));
		}
	}
}
