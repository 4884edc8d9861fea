/*
 * Rule tests for the module's settings and directory jobs, run on the shared setup. Settings and
 * selections must survive a round trip through their XML store, and the loader and the
 * SettingsData constructor must hold up under concurrent use. Relations must be found and deleted
 * by either end. Directory search and synchronization must shape and write their results by mode.
 * Each test first configures the side it uses, because settings are process-wide and are left
 * behind by the previous test.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Sitecore;
using Sitecore.Modules.LDAP;
using Xunit;

namespace Sitecore.Modules.LDAP.Tests
{
	public class RuleTests
	{
		public RuleTests()
		{
			Setup.Start();
		}

		[Fact]
		public void Settings_survive_a_save_and_load()
		{
			// The user name holds an apostrophe and every value differs from the defaults, so
			// broken quoting or a dropped field shows up after reload; the loaded admin password
			// has to equal the plain one.
			SettingsData sd = Setup.Configure("Extranet", "Replicate", "Blank", "Full name,displayName|Phone,telephoneNumber|");
			sd.AddUser("o'neil");
			sd.AddGroup("Sales");
			sd.AddRelation("o'neil", "Sales");
			sd.Show = "groups";
			// The user, group and relation lists are written here; loadXml then reads the whole
			// side back from storage.
			sd.saveUserGroupLists("Extranet");
			SettingsData loaded = SettingsData.loadXml("Extranet");
			Assert.Equal(new object[] { "Replicate", "Blank", "displayName", "telephoneNumber", Setup.Password, true, "groups" },
				new object[] { loaded.Mode, loaded.Authorization, loaded.FullName, loaded.Fields["Phone"], loaded.AdminPassword, loaded.RememberPassword, loaded.Show });
			Assert.True(loaded.UserExist("o'neil") && loaded.GroupExist("Sales") && loaded.RelationExist("o'neil", "Sales"));
		}

		[Fact]
		public void Settings_of_both_sides_load_and_are_built_side_by_side()
		{
			Setup.Configure("Sitecore", "LiveValidation");
			Setup.Configure("Extranet", "Replicate");
			string[] loaded = new string[400], built = new string[4000];
			// Even indexes load "Client", which the Sitecore configure saved as LiveValidation;
			// odd ones load "Extranet", saved as Replicate. So i = 0 expects LiveValidation and i
			// = 1 expects Replicate.
			Parallel.For(0, loaded.Length, i => loaded[i] = Try(() => SettingsData.loadXml(i % 2 == 0 ? "Client" : "Extranet").Mode));
			// Each new SettingsData has to come with its Users table keyed on the Users column,
			// however many are built at once.
			Parallel.For(0, built.Length, i => built[i] = Try(() => new SettingsData().Users.PrimaryKey[0].ColumnName));
			for (int i = 0; i < loaded.Length; i++)
				Assert.Equal(i % 2 == 0 ? "LiveValidation" : "Replicate", loaded[i]);
			Assert.All(built, key => Assert.Equal("Users", key));
		}

		/// <summary>
		/// Turns an exception into its type name, so a failure in one parallel job appears as a
		/// wrong value in its slot and does not end Parallel.For with an AggregateException.
		/// </summary>
		static string Try(Func<string> job)
		{
			try { return job(); }
			catch (Exception ex) { return ex.GetType().Name; }
		}

		[Fact]
		public void Memberships_are_found_and_deleted_by_user_and_group()
		{
			SettingsData sd = new SettingsData();
			sd.AddRelation("o'neil", "Sales");
			sd.AddRelation("o'neil", "Editors");
			sd.AddRelation("jsmith", "Sales");
			// After one of the three relations is deleted, the user keeps one group and Sales
			// keeps its other member; only the deleted pair is gone.
			sd.DeleteRelation("o'neil", "Sales");
			Assert.Single(sd.GetUserRelations("o'neil"));
			Assert.Single(sd.GetGroupRelations("Sales"));
			Assert.False(sd.RelationExist("o'neil", "Sales"));
		}

		[Fact]
		public void Search_shapes_users_with_their_groups_and_groups_with_their_members()
		{
			Setup.Configure("Sitecore", "Replicate");
			// The last argument is the size limit, 0 here. The first flag picks users over groups,
			// and the second asks for each entry's groups or members.
			DataTable users = Security.Search("Sitecore", "(&(objectCategory=User)(sAMAccountName=mjones))", "search", true, true, 0);
			Assert.Equal(new[] { "mjones", "Mary Jones", "Editors,Sales" }, new[] { users.Rows[0]["UserID"], users.Rows[0]["Full name"], users.Rows[0]["Membership"] });
			DataTable groups = Security.Search("Sitecore", "(&(objectCategory=Group)(cn=Sales))", "search", false, true, 0);
			// Members are written as id|full name and joined by commas; with the second flag off
			// the column is empty.
			Assert.Equal("mjones|Mary Jones,sales8888|Sales Desk 8888,office046|Office 046", groups.Rows[0]["Members"]);
			Assert.Equal("", Security.Search("Sitecore", "(&(objectCategory=Group)(cn=Sales))", "search", false, false, 0).Rows[0]["Members"]);
		}

		[Fact]
		public void Search_reports_the_size_limit_a_failed_connection_and_missing_fields()
		{
			SettingsData sd = Setup.Configure("Sitecore", "Replicate");
			// With a limit of 3 and an empty filter, the result is a single row reading
			// "overloaded".
			Assert.Equal("overloaded", Security.Search("Sitecore", "", "search", true, true, 3).Rows[0][0]);
			// In validate mode each row names a mapped field the matched entry lacks; the
			// administrator has a full name but no mail, so only Email comes back.
			DataTable missing = Security.Search(sd, "(&(objectCategory=User)(sAMAccountName=Administrator))", "validate", true, true, 0);
			Assert.Equal("Email", missing.Rows[0][0]);
			Assert.Single(missing.Rows);
			// sd is the same object Search reads for the Sitecore side, so a wrong password here
			// makes the next search fail, and it returns null.
			sd.AdminPassword = "wrong";
			Assert.Null(Security.Search("Sitecore", "", "search", true, true, 0));
		}

		/// <summary>
		/// Replicate writes the listed user. Mixed writes the selected group's directory members
		/// even when no user is listed. LiveValidation writes the group alone. Each case also names
		/// a user who must not appear.
		/// </summary>
		[Theory]
		[InlineData("Replicate", "Sitecore", "bwilson", "Authors", "bwilson", "agarcia")]
		[InlineData("Mixed", "Extranet", null, "Sales", "sales8888", "jjackson")]
		[InlineData("LiveValidation", "Sitecore", null, "Domain Admins", null, "Administrator")]
		public void Sync_writes_the_groups_and_the_users_of_its_mode(string mode, string side, string user, string group, string written, string notWritten)
		{
			SettingsData sd = Setup.Configure(side, mode, "Blank");
			sd.AddGroup(group);
			if (user != null)
			{
				sd.AddUser(user);
				sd.AddRelation(user, group);
			}
			// Syncronize reads the side's settings prepared above and writes under
			// /sitecore/Security/ followed by the side.
			Security.Syncronize(side);
			string folder = "/sitecore/Security/" + side;
			Assert.NotNull(MasterFactory.GetItem(folder + "/Groups/" + group));
			if (written != null)
				Assert.Equal(group, Setup.Field(folder + "/Users/" + written, "Membership"));
			Assert.Null(MasterFactory.GetItem(folder + "/Users/" + notWritten));
		}
	}
}
