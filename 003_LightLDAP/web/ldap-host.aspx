<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Web.Profile" %>
<%@ Import Namespace="System.Web.Security" %>
<%@ Import Namespace="System.Security.Principal" %>
<%-- Does the CMS host's part for the providers of part 003: each form calls Membership, Roles or the
     profile the way the host does and the page prints what comes back. --%>
<script runat="server">
    string Text(string name) { return Request[name] ?? string.Empty; }
    int Number(string name) { int value; return int.TryParse(Request[name], out value) ? value : 0; }
    string[] List(string name) { return Text(name).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray(); }
    void Print(string format, params object[] args) { Result.Append(Server.HtmlEncode(string.Format(format, args))).Append('\n'); }
    System.Text.StringBuilder Result = new System.Text.StringBuilder();

    void PrintUser(MembershipUser user)
    {
        if (user == null) { Print("user: (none)"); return; }
        Print("user: {0} key={1} email={2} comment={3} approved={4}", user.UserName, user.ProviderUserKey, user.Email, user.Comment, user.IsApproved);
    }

    void PrintUsers(MembershipUserCollection users, int total)
    {
        Print("total: {0}", total);
        foreach (MembershipUser user in users) { PrintUser(user); }
    }

    void PrintProfiles(ProfileInfoCollection profiles, int total)
    {
        Print("total: {0}", total);
        foreach (ProfileInfo profile in profiles) { Print("profile: {0} size={1}", profile.UserName, profile.Size); }
    }

    void Page_Load(object sender, EventArgs e)
    {
        int total;
        var option = ProfileAuthenticationOption.All;
        var inactiveSince = DateTime.Now.AddDays(1);
        try
        {
            switch (Text("do"))
            {
                case "": return;
                case "ValidateUser": Print("valid: {0}", Membership.ValidateUser(Text("user"), Text("password"))); break;
                case "GetUser": PrintUser(Membership.GetUser(Text("user"))); break;
                case "GetUserByKey": PrintUser(Membership.GetUser(new SecurityIdentifier(Text("key")))); break;
                case "FindUsersByName": PrintUsers(Membership.FindUsersByName(Text("pattern"), Number("page"), Number("size"), out total), total); break;
                case "FindUsersByEmail": PrintUsers(Membership.FindUsersByEmail(Text("pattern"), Number("page"), Number("size"), out total), total); break;
                case "GetAllUsers": PrintUsers(Membership.GetAllUsers(Number("page"), Number("size"), out total), total); break;
                case "CreateUser":
                    MembershipCreateStatus status;
                    var created = Membership.CreateUser(Text("user"), Text("password"), Text("email"), null, null, true, out status);
                    Print("status: {0}", status);
                    PrintUser(created);
                    break;
                case "UpdateUser":
                    var user = Membership.GetUser(Text("user"));
                    user.Email = Text("email");
                    user.Comment = Text("comment");
                    Membership.UpdateUser(user);
                    PrintUser(Membership.GetUser(Text("user")));
                    break;
                case "GetAllRoles": Print("roles: {0}", string.Join(", ", Roles.GetAllRoles())); break;
                case "RoleExists": Print("exists: {0}", Roles.RoleExists(Text("role"))); break;
                case "GetRolesForUser": Print("roles: {0}", string.Join(", ", Roles.GetRolesForUser(Text("user")))); break;
                case "GetUsersInRole": Print("users: {0}", string.Join(", ", Roles.GetUsersInRole(Text("role")))); break;
                case "FindUsersInRole": Print("users: {0}", string.Join(", ", Roles.FindUsersInRole(Text("role"), Text("pattern")))); break;
                case "IsUserInRole": Print("in role: {0}", Roles.IsUserInRole(Text("user"), Text("role"))); break;
                case "CreateRole": Roles.CreateRole(Text("role")); Print("exists: {0}", Roles.RoleExists(Text("role"))); break;
                case "DeleteRole": Print("deleted: {0}", Roles.DeleteRole(Text("role"))); break;
                case "AddUsersToRoles":
                    Roles.AddUsersToRoles(List("users"), List("roles"));
                    foreach (var role in List("roles")) { Print("{0}: {1}", role, string.Join(", ", Roles.GetUsersInRole(role))); }
                    break;
                case "RemoveUsersFromRoles":
                    Roles.RemoveUsersFromRoles(List("users"), List("roles"));
                    foreach (var role in List("roles")) { Print("{0}: {1}", role, string.Join(", ", Roles.GetUsersInRole(role))); }
                    break;
                case "ReadProfile":
                case "WriteProfile":
                    var profile = (Sitecore.Security.UserProfile)ProfileBase.Create(Text("user"), true);
                    if (Text("do") == "WriteProfile")
                    {
                        profile.FullName = Text("fullName");
                        profile["DialInAllowed"] = Text("dialIn") == "true";
                        profile["CountryCode"] = Number("countryCode");
                        if (Text("profileItemId") != "") { profile.ProfileItemId = Text("profileItemId"); }
                        profile.Save();
                        profile = (Sitecore.Security.UserProfile)ProfileBase.Create(Text("user"), true);
                    }
                    Print("FullName: {0}", profile.FullName);
                    Print("ProfileItemId: {0}", profile.ProfileItemId);
                    Print("DialInAllowed: {0}", profile["DialInAllowed"]);
                    Print("CountryCode: {0}", profile["CountryCode"]);
                    break;
                case "GetAllProfiles": PrintProfiles(ProfileManager.GetAllProfiles(option, Number("page"), Number("size"), out total), total); break;
                case "FindProfilesByUserName": PrintProfiles(ProfileManager.FindProfilesByUserName(option, Text("pattern"), Number("page"), Number("size"), out total), total); break;
                case "GetAllInactiveProfiles": PrintProfiles(ProfileManager.GetAllInactiveProfiles(option, inactiveSince, Number("page"), Number("size"), out total), total); break;
                case "FindInactiveProfilesByUserName": PrintProfiles(ProfileManager.FindInactiveProfilesByUserName(option, Text("pattern"), inactiveSince, Number("page"), Number("size"), out total), total); break;
                case "DeleteProfiles": Print("deleted: {0}", ProfileManager.DeleteProfiles(List("users"))); break;
            }
        }
        catch (Exception exception)
        {
            Print("{0}: {1}", exception.GetType().FullName, exception.Message);
        }
    }
</script>
<!DOCTYPE html>
<html>
<head><title>LDAP providers: the host's calls</title></head>
<body>
    <form method="post"><h3>Sign in</h3>
        user <input name="user" /> password <input name="password" type="password" />
        <button name="do" value="ValidateUser">ValidateUser</button></form>
    <form method="post"><h3>Users</h3>
        user <input name="user" /> key (SID) <input name="key" /> pattern <input name="pattern" value="*" />
        page <input name="page" value="0" /> size <input name="size" value="10" /><br />
        <button name="do" value="GetUser">GetUser</button> <button name="do" value="GetUserByKey">GetUser by key</button>
        <button name="do" value="FindUsersByName">FindUsersByName</button> <button name="do" value="FindUsersByEmail">FindUsersByEmail</button>
        <button name="do" value="GetAllUsers">GetAllUsers</button></form>
    <form method="post"><h3>Create and update users</h3>
        user <input name="user" /> password <input name="password" type="password" /> email <input name="email" /> comment <input name="comment" />
        <button name="do" value="CreateUser">CreateUser</button> <button name="do" value="UpdateUser">UpdateUser</button></form>
    <form method="post"><h3>Roles</h3>
        user <input name="user" /> role <input name="role" /> pattern <input name="pattern" value="*" /><br />
        <button name="do" value="GetAllRoles">GetAllRoles</button> <button name="do" value="RoleExists">RoleExists</button>
        <button name="do" value="GetRolesForUser">GetRolesForUser</button> <button name="do" value="GetUsersInRole">GetUsersInRole</button>
        <button name="do" value="FindUsersInRole">FindUsersInRole</button> <button name="do" value="IsUserInRole">IsUserInRole</button></form>
    <form method="post"><h3>Change roles</h3>
        role <input name="role" /> <button name="do" value="CreateRole">CreateRole</button> <button name="do" value="DeleteRole">DeleteRole</button><br />
        users <input name="users" /> roles <input name="roles" /> (comma separated)
        <button name="do" value="AddUsersToRoles">AddUsersToRoles</button> <button name="do" value="RemoveUsersFromRoles">RemoveUsersFromRoles</button></form>
    <form method="post"><h3>Profiles</h3>
        user <input name="user" /> full name <input name="fullName" /> dial-in <input name="dialIn" value="true" /> country code <input name="countryCode" value="0" />
        profile item id <input name="profileItemId" /><br />
        <button name="do" value="ReadProfile">Read</button> <button name="do" value="WriteProfile">Write</button><br />
        pattern <input name="pattern" value="*" /> page <input name="page" value="0" /> size <input name="size" value="10" /> users <input name="users" /><br />
        <button name="do" value="GetAllProfiles">GetAllProfiles</button> <button name="do" value="FindProfilesByUserName">FindProfilesByUserName</button>
        <button name="do" value="GetAllInactiveProfiles">GetAllInactiveProfiles</button>
        <button name="do" value="FindInactiveProfilesByUserName">FindInactiveProfilesByUserName</button>
        <button name="do" value="DeleteProfiles">DeleteProfiles</button></form>
    <pre id="result"><%= Result %></pre>
</body>
</html>
