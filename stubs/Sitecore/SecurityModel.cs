// Stand-in for the CMS host's security API of the SecurityModel generation (part 002): domains whose users
// and roles are items under /sitecore/users and /sitecore/roles of the domain's database, the logged-in
// user per domain (kept in ClientContext), the credential cache, and the scheduled task items.
// A user's password is kept as a SHA-256 hash in its "Password" field.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Sitecore.SecurityModel
{
    public class Domain
    {
        private readonly string databaseName;

        public Domain(string name, string databaseName)
        {
            this.Name = name;
            this.databaseName = databaseName;
        }

        public string Name { get; private set; }

        public Database Database
        {
            get { return Factory.GetDatabase(this.databaseName); }
        }

        /// <summary>The user logged in to this domain in the current session, or null.</summary>
        public UserItem CurrentUser
        {
            get
            {
                ID id;
                return ID.TryParse(ClientContext.GetValue(this.UserKey), out id) ? this.GetUser(id) : null;
            }
        }

        private string UserKey
        {
            get { return "SC_USR_" + this.Name; }
        }

        public virtual DomainAccessResult Login(string userName, string password)
        {
            UserItem user = this.GetUser(userName);
            if (user == null)
            {
                return new DomainAccessResult(false, "Unknown user: " + userName);
            }
            if (user.InnerItem.Fields["Password"].Value != UserItem.Hash(password))
            {
                return new DomainAccessResult(false, "Wrong password for " + userName);
            }
            return this.Login(user);
        }

        public DomainAccessResult Login(UserItem user)
        {
            if (user == null)
            {
                return new DomainAccessResult(false, "No user to log in");
            }
            ClientContext.SetValue(this.UserKey, user, user.ID.ToString());
            return new DomainAccessResult(true, user.Name + " logged in");
        }

        public virtual DomainAccessResult Logout()
        {
            ClientContext.SetValue(this.UserKey, null, null);
            return new DomainAccessResult(true, "Logged out");
        }

        public UserItem GetUser(ID id)
        {
            Item item = this.Database.Items[id];
            return item != null && item.Template != null && item.Template.ID == TemplateIDs.User ? new UserItem(item) : null;
        }

        public UserItem GetUser(string name)
        {
            Item item = Find(this.Database.Items["/sitecore/users"], TemplateIDs.User, name);
            return item == null ? null : new UserItem(item);
        }

        public RoleItem GetRole(string name)
        {
            Item item = Find(this.Database.Items["/sitecore/roles"], TemplateIDs.Role, name);
            return item == null ? null : new RoleItem(item);
        }

        private static Item Find(Item folder, ID templateId, string name)
        {
            if (folder == null)
            {
                return null;
            }
            foreach (Item child in folder.Children)
            {
                Item found = child.Template != null && child.Template.ID == templateId && string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase)
                    ? child : Find(child, templateId, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class DomainAccessResult
    {
        public DomainAccessResult(bool success, string message)
        {
            this.Success = success;
            this.Message = message;
        }

        public bool Success { get; private set; }

        public string Message { get; private set; }
    }

    public class UserItem
    {
        public UserItem(Item item)
        {
            this.InnerItem = item;
            this.Roles = new UserRoles(item);
        }

        internal Item InnerItem { get; private set; }

        public ID ID
        {
            get { return this.InnerItem.ID; }
        }

        public string Name
        {
            get { return this.InnerItem.Name; }
        }

        public string StartUrl
        {
            get { return this.InnerItem.Fields["StartUrl"].Value; }
        }

        public bool IsAdministrator
        {
            get { return this.InnerItem.Fields["Administrator"].Value == "1"; }
        }

        public UserRoles Roles { get; private set; }

        /// <summary>Opens the user's client: sends the browser to the given URL.</summary>
        public void StartClient(string url)
        {
            HttpContext.Current.Response.Redirect(url);
        }

        /// <summary>Gives the user a new random password and returns it.</summary>
        public string ResetPassword()
        {
            byte[] bytes = new byte[6];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            string password = Convert.ToBase64String(bytes).Replace('+', 'x').Replace('/', 'y');
            using (new EditContext(this.InnerItem))
            {
                this.InnerItem.Fields["Password"].Value = Hash(password);
            }
            return password;
        }

        internal static string Hash(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty)));
            }
        }
    }

    public class UserRoles
    {
        private readonly Item item;

        internal UserRoles(Item item)
        {
            this.item = item;
        }

        /// <summary>The roles of the user: its "roles" field, a pipe separated list of role item IDs.</summary>
        public ID[] RoleIDs
        {
            get { return ID.ParseArray(this.item.Fields["roles"].Value); }
        }
    }

    public class RoleItem
    {
        public RoleItem(Item item)
        {
            this.InnerItem = item;
        }

        public Item InnerItem { get; private set; }

        public ID ID
        {
            get { return this.InnerItem.ID; }
        }

        public string Name
        {
            get { return this.InnerItem.Name; }
        }
    }
}

namespace Sitecore.Caching
{
    public static class CredentialCache
    {
        /// <summary>
        /// Drops the credentials cached for the database. The stand-in's domains read users and roles
        /// straight from the items and cache nothing, so there is nothing to drop.
        /// </summary>
        public static void Clear(Database database)
        {
        }
    }
}

namespace Sitecore.Tasks
{
    /// <summary>A command item: the "Type" (assembly-qualified) and "Method" a schedule runs.</summary>
    public class CommandItem
    {
        public CommandItem(Item item)
        {
            this.InnerItem = item;
        }

        internal Item InnerItem { get; private set; }
    }

    /// <summary>A schedule item: its "Command" field names a command item, "Items" the item paths it is run on.</summary>
    public class ScheduleItem
    {
        public ScheduleItem(Item item)
        {
            this.InnerItem = item;
        }

        internal Item InnerItem { get; private set; }

        /// <summary>Runs the command as the host's scheduler does: method(Item[] items, CommandItem, ScheduleItem).</summary>
        public void Execute()
        {
            Database database = this.InnerItem.Database;
            CommandItem command = new CommandItem(database.Items[this.InnerItem.Fields["Command"].Value]);
            List<Item> items = new List<Item>();
            foreach (string path in this.InnerItem.Fields["Items"].Value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                items.Add(database.Items[path]);
            }
            Type type = Type.GetType(command.InnerItem.Fields["Type"].Value, true);
            MethodInfo method = type.GetMethod(command.InnerItem.Fields["Method"].Value, new[] { typeof(Item[]), typeof(CommandItem), typeof(ScheduleItem) });
            method.Invoke(Activator.CreateInstance(type), new object[] { items.ToArray(), command, this });
        }
    }
}
