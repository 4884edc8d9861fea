// Test helpers: content reset, settings edits, groups added as the Edit page does, an SMTP sink, a site client.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sitecore.Modules.LDAP.Tests
{
    /// <summary>
    /// Helpers that put the running module back into a known state and change it the way its pages
    /// do.
    /// </summary>
    internal static class Host
    {
        public const string Password = "Passw0rd!";

        public static void Reset(string clientMode, string extranetMode)
        {
            // Each of the four list files is rewritten as an empty Users or Groups element, chosen
            // by its name, so no selection survives from one test to the next.
            Directory.CreateDirectory(AbstractSecurity.DataFolder);
            foreach (string file in new[] { "ClientGroups", "ExtranetGroups", "ClientUsers", "ExtranetUsers" })
            {
                File.WriteAllText(Path.Combine(AbstractSecurity.DataFolder, "ldap" + file + ".xml"), file.EndsWith("Users") ? "<Users />" : "<Groups />");
            }
            // In both databases the ldap users, temporary users and ldap roles are deleted; a
            // missing item is skipped.
            foreach (bool client in new[] { true, false })
            {
                foreach (string path in new[] { "/sitecore/users/ldap", "/sitecore/users/temporary", "/sitecore/roles/ldap" })
                {
                    Item item = Item(client, path);
                    if (item != null)
                    {
                        item.Delete();
                    }
                }
                // Mail is switched off and each side gets its mode, and then that side's domain is
                // logged out.
                Set(client, "ldapSendmail", "0");
                Set(client, "ldapMode", client ? clientMode : extranetMode);
                AbstractSecurity.ldapUtil.ReturnDomain(client).Logout();
            }
        }

        /// <summary>Writes a field of a settings item and reloads the module's settings.</summary>
        public static void Set(bool client, string field, string value)
        {
            // The item is chosen by side, and the field is written inside an EditContext, which
            // commits when it is disposed.
            Item item = Factory.GetDatabase("master").Items[client ? AbstractSecurity.locationClientSettings : AbstractSecurity.locationExtranetSettings];
            using (new EditContext(item))
            {
                item.Fields[field].Value = value;
            }
            // A new Settings replaces the cached one, so the module reads the edited item.
            AbstractSecurity.ldapSettings = new Settings();
        }

        /// <summary>Adds a directory group as a role under /sitecore/roles/ldap, as the Edit page does; returns its ID.</summary>
        public static string AddGroup(bool client, string name, bool nested)
        {
            // The side's XML groups are reloaded before the role is added and saved after it, so
            // the list and the roles agree.
            AbstractSecurity.ldapSettings.XmlGroups = new XMLGroups(client);
            // The group is searched by cn and the first row is taken, so a name with no match
            // throws.
            DataRow row = new Security().GetGroups(client, "(&(objectCategory=group)(cn=" + name + "))").Rows[0];
            BaseSecurity security = new Security();
            // "/ldap".Split('/') gives an empty segment followed by "ldap", and that is the path
            // handed to AddFolder.
            Item folder = security.AddFolder(false, "/ldap".Split('/'), client, AbstractSecurity.ldapUtil.ReturnDatabase(client));
            // nested is passed through to AddRole, and the new role's ID is returned to the
            // caller.
            RoleItem role = security.AddRole(AbstractSecurity.ldapUtil.ReturnSettings(client), row, client, folder, false, null, nested);
            AbstractSecurity.ldapSettings.XmlGroups.Save(client);
            return role.ID.ToString();
        }

        /// <summary>Takes one mail on 127.0.0.1:25 and gives its DATA.</summary>
        public static Task<string> ReceiveMail()
        {
            // The listener starts before the task is returned, so a sender can connect at once.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
            listener.Start();
            return Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // Only one connection is taken: the listener stops right after accepting it.
                    listener.Stop();
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    StringBuilder data = new StringBuilder();
                    writer.WriteLine("220 sink");
                    // Every command except DATA and QUIT gets 250. DATA gets 354; the lines up to
                    // the lone dot are kept, and then 250 follows.
                    for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                    {
                        if (line.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go on");
                            for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                            {
                                data.AppendLine(line);
                            }
                        }
                        writer.WriteLine("250 ok");
                    }
                    // The reply to QUIT is sent, and the collected DATA text becomes the task's
                    // result.
                    writer.WriteLine("221 bye");
                    return data.ToString();
                }
            });
        }

        public static Item Item(bool client, string path)
        {
            // Returns the item at the path in the side's database; Reset treats null as nothing
            // there to delete.
            return AbstractSecurity.ldapUtil.ReturnDatabase(client).Items[path];
        }
    }

    /// <summary>Pages of the running site: GET, and POST back the last page's form with some fields set.</summary>
    internal sealed class Browser
    {
        public const string Site = "http://127.0.0.1:8080";
        public static readonly string DataFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.site/data/modules"));
        private readonly CookieContainer cookies = new CookieContainer();
        private string url;

        public string Body { get; private set; }

        public string Location { get; private set; }

        public Browser Get(string path, string logonUser = null)
        {
            return this.Send(Site + path, null, logonUser);
        }

        public Browser Post(params string[] fields)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Hidden inputs go into a dictionary and the given fields overwrite the same names, so
            // each name is sent once.
            foreach (Match input in Regex.Matches(this.Body, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            {
                form[input.Groups[1].Value] = WebUtility.HtmlDecode(input.Groups[2].Value);
            }
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[fields[i]] = fields[i + 1];
            }
            // The form goes back to the address of the page it came from.
            return this.Send(this.url, string.Join("&", form.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))), null);
        }

        private Browser Send(string address, string form, string logonUser)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            // Redirects are not followed, so Location stays readable.
            request.AllowAutoRedirect = false;
            request.CookieContainer = this.cookies;
            // No timeouts nor idle time: Mono keeps the timer of each, even a disposed one, for its whole span, and a
            // test domain full of them can hang the runner when it unloads the domain.
            request.Timeout = request.ReadWriteTimeout = request.ServicePoint.MaxIdleTime = System.Threading.Timeout.Infinite;
            if (logonUser != null)
            {
                request.Headers["X-Logon-User"] = logonUser;
            }
            if (form != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // The form is written to the request as UTF-8 bytes.
                byte[] bytes = Encoding.UTF8.GetBytes(form);
                request.GetRequestStream().Write(bytes, 0, bytes.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // url is set only once a response arrives, and the next Post uses it.
                this.url = address;
                this.Location = response.Headers["Location"];
                this.Body = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            return this;
        }
    }
}
