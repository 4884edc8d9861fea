// The rules the jobs rest on: memberships to roles, nested groups, the groups XML, the settings items.
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
using Xunit;

namespace Sitecore.Modules.LDAP.Tests
{
    public class RulesTests
    {
        [Fact]
        public void MembershipKeepsLocalRolesAndMapsDirectoryGroupsThroughTheGroupsXml()
        {
            Host.Reset("mixed", "mixed");
            string editors = Host.AddGroup(true, "Editors", false);
            string sales = Host.AddGroup(true, "Sales", false);
            Database db = Factory.GetDatabase("security");
            // Local is created directly in the security database, not with Host.AddGroup.
            Item local = Host.Item(true, "/sitecore/roles/ldap").Add("Local", db.Templates[TemplateIDs.Role]);
            Item user = db.Items["/sitecore/users"].Add("member", db.Templates[TemplateIDs.User]);
            using (new EditContext(user))
            {
                // The user starts with Local and Sales, joined by '|'.
                user.Fields["roles"].Value = local.ID + "|" + sales;
            }
            // Splitting on commas gives pieces such as "CN=Editors", the joined
            // "DC=localCN=Other", an empty "DC=" and "CN=Domain Users"; of the two mapped groups,
            // only Editors is among them.
            string memberOf = "CN=Editors,OU=Groups,DC=example,DC=localCN=Other,OU=Groups,DC=example,DC=local,DC=CN=Domain Users";
            new Security().UpdateUserMembership(user, memberOf.Split(','), new XMLGroups(true), db);
            // Sales is mapped but not a membership, so it is dropped, while the unmapped Local is
            // kept: the result is Local|Editors.
            Assert.Equal(local.ID + "|" + editors, user.Fields["roles"].Value);
        }

        [Fact]
        public void UserListKeepsAGroupWhoseNameStandsInsideAnother()
        {
            DirectoryEntry groups = new DirectoryEntry("LDAP://localhost/OU=Groups,DC=example,DC=local", "EXAMPLE\\Administrator", Host.Password);
            // Creates a group named Admins, which stands inside the name Domain Admins, and makes
            // Administrator a member of it.
            DirectoryEntry admins = (DirectoryEntry)groups.Invoke("Create", "group", "CN=Admins");
            admins.Properties["sAMAccountName"].Value = "Admins";
            admins.CommitChanges();
            admins.Invoke("Add", "LDAP://localhost/CN=Administrator,OU=Users,DC=example,DC=local");
            try
            {
                // Both groups must be listed, separated by ", ".
                Assert.Equal("Domain Admins, Admins", new Security().GetUsers(true, "(sAMAccountName=Administrator)").Rows[0]["ldapMembership"]);
            }
            finally
            {
                // The group is deleted even if the assert fails.
                groups.Invoke("Delete", "group", "CN=Admins");
            }
        }

        [Theory]
        [InlineData("Editors", "Authors")]
        [InlineData("Authors", "")]
        [InlineData("Sales", "")]
        public void NestedGroupListHoldsTheGroupsAmongTheMembers(string group, string nested)
        {
            Host.Reset("mixed", "mixed");
            List<string> list = new List<string>();
            // GetGroups with an empty filter supplies every group; list collects the nested group
            // names, joined with commas for the compare.
            new Security().BuildNestedGroupList(group, new Security().GetGroups(true, string.Empty), list);
            Assert.Equal(nested, string.Join(",", list));
        }

        [Fact]
        public void GroupsXmlRoundTrip()
        {
            Host.Reset("mixed", "mixed");
            // Adding Editors with true gives it a nested Authors group, as the asserts below show.
            string editors = Host.AddGroup(true, "Editors", true);
            XMLGroups groups = new XMLGroups(true);
            Assert.Equal(editors, groups.GetGroupID("Editors"));
            Assert.True(XMLGroups.IsNestedNode(groups.GetMainGroupByName("Editors")));
            Assert.Equal("CN=Authors,OU=Groups,DC=example,DC=local", XMLGroups.GetGroupProfile(groups.GetNestedGroupByName("Authors")));
            // The nested Authors group also gets its own role item, and the XML holds that item's
            // ID.
            Assert.Equal(Host.Item(true, "/sitecore/roles/ldap/Authors").ID.ToString(), groups.GetGroupID("Authors"));
            Assert.Equal(2, groups.GetDataTable().Rows.Count);
            // Adding Editors a second time must throw DuplicateNameException.
            Assert.Throws<DuplicateNameException>(() => groups.AddGroup("Editors", string.Empty, editors, false));
            Assert.True(groups.IsGroupInNestedList("Authors", "Editors"));
            groups.RemoveGroup("Authors");
            Assert.Equal(1, groups.GetDataTable().Rows.Count);
            // Reloading from the XML shows that the removal of Authors was kept.
            groups = new XMLGroups(true);
            groups.ClearNested("Editors");
            Assert.Equal("Editors", string.Join(",", groups.GetAllGroups().ConvertAll(XMLGroups.GetGroupAccount)));
            Assert.Equal(1, groups.GetDataTable().Rows.Count);
            // "B" formats the new GUID in braces, the same form Group in the site tests writes.
            Assert.True(new Settings().Add_drGroup(groups, new Security().GetGroups(true, "(cn=Sales)").Rows[0], System.Guid.NewGuid().ToString("B"), false));
            Assert.True(groups.IsGroupInMainList("Sales"));
            groups.RemoveGroup("Editors");
            groups.RemoveGroup("Sales");
            Assert.Empty(groups.GetAllGroups());
        }

        [Theory]
        [InlineData("mixed", false, true, false)]
        [InlineData("Replication", false, false, true)]
        [InlineData("", true, false, false)]
        [InlineData("live validation", true, false, false)]
        public void SettingsItemIsReadIntoSettingsData(string mode, bool live, bool mixed, bool replication)
        {
            Host.Reset(mode, mode);
            SettingsData sd = AbstractSecurity.ldapSettings.ClientSettings;
            Assert.Equal(new[] { live, mixed, replication }, new[] { sd.IsLiveValidation, sd.IsMixed, sd.IsReplication });
            Assert.Equal("LDAP://localhost", sd.Server);
            Assert.Equal(-1, sd.RunTaskAt);
            Assert.Equal("displayName", sd.DirectoryFields["FullName"]);
            Assert.Equal(10, sd.DirectoryFields.Count);
        }
    }
}
