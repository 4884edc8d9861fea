// One test per job of part 002, each from the job's start: the host's domain, scheduler or the site's pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
using Sitecore.Tasks;
using Xunit;

namespace Sitecore.Modules.LDAP.Tests
{
    /// <summary>
    /// Each test starts with Host.Reset and two mode strings; tests that change settings with
    /// Host.Set put them back in a finally block, so the tests after them do not run with those
    /// values.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The user item's expected path depends on the mode: under temporary in live validation,
        /// under ldap in mixed.
        /// </summary>
        [Theory]
        [InlineData("live validation", "/sitecore/users/temporary/jsmith")]
        [InlineData("mixed", "/sitecore/users/ldap/jsmith")]
        public void Job1_ClientLoginThroughLdapDomain(string mode, string userPath)
        {
            // replication mode: Job8
            Host.Reset(mode, "live validation");
            // AddGroup returns the role ID as a string, which is later compared with the first
            // role ID of the logged-in user.
            string editors = Host.AddGroup(true, "Editors", false);
            Domain domain = Factory.GetDomain("sitecore");
            // The wrong password has to be refused before the right one succeeds, and CurrentUser
            // is only read after the successful login.
            Assert.False(domain.Login("jsmith", "wrong").Success);
            Assert.True(domain.Login("jsmith", Host.Password).Success);
            Assert.Equal("jsmith", domain.CurrentUser.Name);
            Assert.Equal(editors, domain.CurrentUser.Roles.RoleIDs[0].ToString());
            Assert.NotNull(Host.Item(true, userPath));
            // The built-in admin account must still log in through the same domain, and it must be
            // reported as administrator.
            Assert.True(domain.Login("admin", "admin").Success);
            Assert.True(domain.CurrentUser.IsAdministrator);
        }

        [Fact]
        public void Job1_MixedLoginStartsTheUsersXmlAndGoesByTheMappedGroups()
        {
            Host.Reset("mixed", "live validation");
            // The users XML is deleted first, so finding the account in it after the login shows
            // that the login itself wrote it.
            string users = Path.Combine(AbstractSecurity.DataFolder, "ldapClientUsers.xml");
            File.Delete(users);
            Host.AddGroup(true, "Editors", false);
            Domain domain = Factory.GetDomain("sitecore");
            Assert.True(domain.Login("jsmith", Host.Password).Success);
            Assert.Contains("<ldapUseraccount>jsmith<", File.ReadAllText(users));
            // Logs out, so the next login starts with no session before the groups file is
            // emptied.
            domain.Logout();
            // Editors is no longer mapped to a role: the stored user is refused
            File.WriteAllText(Path.Combine(AbstractSecurity.DataFolder, "ldapClientGroups.xml"), "<Groups />");
            Assert.False(domain.Login("jsmith", Host.Password).Success);
            Assert.Null(domain.CurrentUser);
        }

        [Fact]
        public void Job1_LoginsAtTheSameTimeEachGetTheirOwnUser()
        {
            Host.Reset("mixed", "live validation");
            Host.AddGroup(true, "Editors", false);
            Domain domain = Factory.GetDomain("sitecore");
            // Each name appears twice, so two threads log in the same account while two others log
            // in the other one.
            string[] names = { "jsmith", "mjones", "jsmith", "mjones" };
            List<string> wrong = new List<string>();
            // MaxDegreeOfParallelism equals the number of names (4), which lets all four threads
            // run at once: 4 × 25 = 100 logins in all.
            Parallel.ForEach(names, new ParallelOptions { MaxDegreeOfParallelism = names.Length }, name =>
            {
                for (int i = 0; i < 25; i++)
                {
                    string message;
                    try
                    {
                        // An exception is recorded by its type name, so a crash counts as a wrong
                        // result and does not stop the loop.
                        message = domain.Login(name, Host.Password).Message;
                    }
                    catch (Exception ex)
                    {
                        message = ex.GetType().Name;
                    }
                    // A thread logging in mjones must get "mjones logged in"; a message that names
                    // jsmith there means another thread's user was returned.
                    if (message != name + " logged in")
                    {
                        // wrong is a plain List shared by all threads, so the lock serializes the
                        // adds.
                        lock (wrong)
                        {
                            wrong.Add(name + ": " + message);
                        }
                    }
                }
            });
            Assert.Empty(wrong);
        }

        [Fact]
        public void Job1_NovellLoginsByTheUsersEntryWithoutPrimaryGroups()
        {
            Host.Reset("mixed", "live validation");
            Host.AddGroup(true, "Editors", false);
            // the account name is the last part of the user's entry; the directory has no primary groups
            Host.Set(true, "ldapDirectory", "Novell eDir");
            Host.Set(true, "novellEntry", "sAMAccountName");
            Host.Set(true, "ldapPrimaryGroup", string.Empty);
            try
            {
                // This test calls Security directly through BaseSecurity, and result carries the
                // outcome of each login.
                BaseSecurity security = new Security();
                Assert.True(security.LoginToClient("jsmith", Host.Password).result);
                // The failed login of a second account comes between two successful ones, so the
                // test also checks that a refusal does not block the right password afterwards.
                Assert.False(security.LoginToClient("mjones", "wrong").result);
                Assert.True(security.LoginToClient("mjones", Host.Password).result);
            }
            finally
            {
                // These values are set whether or not the asserts passed, so the tests that follow
                // do not run against the Novell settings.
                Host.Set(true, "ldapDirectory", "DC=example,DC=local");
                Host.Set(true, "novellEntry", string.Empty);
                Host.Set(true, "ldapPrimaryGroup", "primaryGroupID");
            }
        }

        [Fact]
        public void Job3_LogoutInLiveValidationDeletesTheTemporaryUser()
        {
            Host.Reset("live validation", "live validation");
            Host.AddGroup(true, "Editors", false);
            Domain domain = Factory.GetDomain("sitecore");
            Assert.True(domain.Login("mjones", Host.Password).Success);
            // In live validation the login creates the user item under temporary, and the logout
            // has to remove it.
            Assert.NotNull(Host.Item(true, "/sitecore/users/temporary/mjones"));
            Assert.True(domain.Logout().Success);
            Assert.Null(Host.Item(true, "/sitecore/users/temporary/mjones"));
            Assert.Null(domain.CurrentUser);
        }

        [Fact]
        public void Job7_ScheduledCleanupRefreshesAndRemovesAddedUsers()
        {
            Host.Reset("mixed", "mixed");
            string editors = Host.AddGroup(true, "Editors", false);
            Assert.True(Factory.GetDomain("sitecore").Login("jsmith", Host.Password).Success);
            Item jsmith = Host.Item(true, "/sitecore/users/ldap/jsmith");
            // The full name and roles are changed here, so the later refresh can be seen undoing
            // the change.
            using (new EditContext(jsmith))
            {
                jsmith.Fields["FullName"].Value = "Old Name";
                jsmith.Fields["roles"].Value = string.Empty;
            }
            // an added user whose directory entry is gone, and a temporary folder
            Item ghost = jsmith.Parent.Add("ghost", jsmith.Template);
            string users = Path.Combine(AbstractSecurity.DataFolder, "ldapClientUsers.xml");
            // Appends an AddedUser entry by replacing the literal "</Users>", which the earlier
            // login must have written in that form.
            File.WriteAllText(users, File.ReadAllText(users).Replace("</Users>", "<AddedUser><ID>" + ghost.ID + "</ID><ldapUseraccount>ghost</ldapUseraccount></AddedUser></Users>"));
            // Splitting "/temporary" on '/' gives {"", "temporary"}, the path pieces AddFolder
            // receives.
            new Security().AddFolder(true, "/temporary".Split('/'), true, Factory.GetDatabase("security"));
            ScheduleItem schedule = new ScheduleItem(Factory.GetDatabase("master").Items["/sitecore/system/tasks/schedules/LDAP update"]);

            // Sets the run hour to the next hour, for example "15" at 14:xx and (23+1)%24 = "0" at
            // 23:xx; with that value Execute must change nothing.
            Host.Set(true, "ldapRunTaskAt", ((DateTime.Now.Hour + 1) % 24).ToString());
            schedule.Execute();
            Assert.Equal("Old Name", jsmith.Fields["FullName"].Value);
            Assert.NotNull(Host.Item(true, "/sitecore/users/ldap/ghost"));

            // An empty run hour lets this second Execute do the cleanup: the name and roles are
            // refreshed from the directory, and ghost and the temporary folder are removed.
            Host.Set(true, "ldapRunTaskAt", string.Empty);
            schedule.Execute();
            Assert.Equal("John Smith", jsmith.Fields["FullName"].Value);
            Assert.Equal(editors, jsmith.Fields["roles"].Value);
            Assert.Null(Host.Item(true, "/sitecore/users/ldap/ghost"));
            Assert.Null(Host.Item(true, "/sitecore/users/temporary"));
        }

        [Fact]
        public void Job7_CleanupWhoseSearchesFailKeepsTheAddedUsersAndRoles()
        {
            Host.Reset("mixed", "mixed");
            Host.AddGroup(true, "Editors", false);
            Assert.True(Factory.GetDomain("sitecore").Login("jsmith", Host.Password).Success);
            // filters the directory refuses: each search of the cleanup fails
            Host.Set(true, "ldapGetUser", "(sAMAccountName=$user");
            Host.Set(true, "ldapGetGroup", "(cn=$group");
            try
            {
                // ldapUpdate is called directly here, not through the schedule item, and the user
                // and the role item must survive it.
                new CleanupTask().ldapUpdate(false);
                Assert.NotNull(Host.Item(true, "/sitecore/users/ldap/jsmith"));
                Assert.NotNull(Host.Item(true, "/sitecore/roles/ldap/Editors"));
            }
            finally
            {
                Host.Set(true, "ldapGetUser", "(sAMAccountName=$user)");
                Host.Set(true, "ldapGetGroup", "(cn=$group)");
            }
        }

        [Fact]
        public void Job8_ReplicatedUserLogsInWithThePasswordMailedToIt()
        {
            Host.Reset("replication", "replication");
            string editors = Host.AddGroup(true, "Editors", false);
            Host.Set(true, "ldapSendmail", "1");
            // ReceiveMail is started before AddUser, so the mail that AddUser sends can be
            // awaited.
            Task<string> mail = Host.ReceiveMail();
            BaseSecurity security = new Security();
            Item folder = security.AddFolder(true, "/ldap".Split('/'), true, Factory.GetDatabase("security"));
            // The jsmith row found by GetUsers goes to AddUser together with the /ldap folder,
            // which AddFolder got as {"", "ldap"}.
            security.AddUser(security.GetUsers(true, "(sAMAccountName=jsmith)").Rows[0], true, folder, false);
            // Waits at most 10000 ms, that is 10 seconds, for the mail.
            Assert.True(mail.Wait(10000));
            Assert.Contains("john.smith@example.local", mail.Result);
            Assert.Contains("User identification: jsmith", mail.Result);
            Domain domain = Factory.GetDomain("sitecore");
            // A replicated user is refused with its directory password; the pattern takes the
            // first run of non-space characters after "Password: " from the mail.
            Assert.False(domain.Login("jsmith", Host.Password).Success);
            Assert.True(domain.Login("jsmith", Regex.Match(mail.Result, "Password: (\\S+)").Groups[1].Value).Success);
            Assert.Equal(editors, domain.CurrentUser.Roles.RoleIDs[0].ToString());
        }
    }
}
