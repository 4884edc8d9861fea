/*
 * Shared setup and whole-job tests for the module. The Setup class gives the test domain the
 * virtual root and physical path a web server would, so forms authentication can encrypt. It also
 * holds one web service instance that saves settings through the same calls the configuration
 * pages use. Configure saves a side's connection, mode and field map, clears its selection and
 * returns that side's process-wide settings object, so later edits to that object are what the
 * module sees. Test constructors call the empty Start only to make the static constructor run
 * first, and parallel runs are off because settings, directory and content are shared.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Web.UI.WebControls;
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

		/// <summary>
		/// Has no body; calling it touches Setup, so the static constructor runs once before the
		/// first test body.
		/// </summary>
		public static void Start()
		{
		}

		public const string Admin = "Administrator";
		public const string Password = "Passw0rd!";
		public static readonly Sitecore.Modules.LDAP.LDAP Service;

		/// <summary>Saves connection, mode and field mapping through the web service and clears the selection.</summary>
		public static SettingsData Configure(string side, string mode, string authorization = "Xml", string fields = "Full name,displayName|Email,mail|")
		{
			// Any side other than "Sitecore" is saved as the extranet side; the fields text holds
			// label,attribute pairs, each ended by a bar.
			string saved = side == "Sitecore"
				? Service.SaveSitecoreSettings(true, "localhost", Admin, Password, true, mode, authorization, fields)
				: Service.SaveExtranetSettings(true, "localhost", Admin, Password, true, mode, authorization, fields);
			Assert.Equal("Your settings have been saved.", saved);
			Service.ClearSettings(side);
			// The returned object is the live settings the module reads, not a copy made for the
			// test.
			return side == "Sitecore" ? Security.Settings.SitecoreSettings : Security.Settings.ExtranetSettings;
		}

		public static string Field(string path, string field)
		{
			IMasterItem item = MasterFactory.GetItem(path);
			// Returns null when the item is missing, so callers can assert that a path has no
			// content.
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
		public void XmlConverter_converts_the_old_settings()
		{
			XmlConverter page = new XmlConverter();
			// The page runs outside the web pipeline, so its two label fields are filled by hand
			// before the click handler is invoked through reflection.
			foreach (string label in new[] { "Label1", "Label2" })
				typeof(XmlConverter).GetField(label, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, new Label());
			typeof(XmlConverter).GetMethod("Button1_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, EventArgs.Empty });
			// The converted settings are read back per side; "Client" is the name the Sitecore
			// side is stored under.
			SettingsData client = SettingsData.loadXml("Client");
			SettingsData extranet = SettingsData.loadXml("Extranet");
			Assert.Equal("LiveValidation", client.Mode);
			Assert.Equal("displayName", client.FullName);
			Assert.True(extranet.RelationExist("mjones", "Sales"));
			Assert.Equal(2, extranet.Groups.Rows.Count);
		}

		[Fact]
		public void Password_pages_log_no_visitor_in()
		{
			// Each password page's Page_Load is invoked with no sender; after both have run,
			// nobody may be logged in.
			foreach (System.Web.UI.Page page in new System.Web.UI.Page[] { new ChangePassword(), new melnobex.LDAP.sitecore_modules.LDAP.Client.ChangeExtranetPassword() })
				page.GetType().GetMethod("Page_Load", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, EventArgs.Empty });
			Assert.False(Sitecore.Security.IsLoggedIn);
		}

		[Fact]
		public void Scheduled_task_synchronizes_both_sides()
		{
			Setup.Configure("Sitecore", "LiveValidation").AddGroup("Sales");
			Setup.Configure("Extranet", "LiveValidation").AddGroup("Domain Admins");
			// The task is loaded by its assembly-qualified name and run with no parameters; each
			// side must then have its selected group as content.
			var task = (Sitecore.Tasks.IScheduledTask)Activator.CreateInstance(Type.GetType("Sitecore.Modules.LDAP.LDAPSyncronizationTask, Sitecore.LDAP"));
			task.Execute(new NameValueCollection());
			Assert.NotNull(MasterFactory.GetItem("/sitecore/Security/Sitecore/Groups/Sales"));
			Assert.NotNull(MasterFactory.GetItem("/sitecore/Security/Extranet/Groups/Domain Admins"));
		}
	}
}
