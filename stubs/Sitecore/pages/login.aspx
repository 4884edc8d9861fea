<%@ Page Language="C#" %>
<%-- Stand-in for the host's client login page and shell start page: logs in to and out of the "sitecore"
     domain and shows who is logged in, with the names of their roles. --%>
<%@ Import Namespace="Sitecore.Configuration" %>
<%@ Import Namespace="Sitecore.SecurityModel" %>
<script runat="server">
  void Login_Click(object sender, EventArgs e) {
    Message.Text = HttpUtility.HtmlEncode(Factory.GetDomain("sitecore").Login(UserName.Text, Password.Text).Message);
  }
  void Logout_Click(object sender, EventArgs e) {
    Message.Text = HttpUtility.HtmlEncode(Factory.GetDomain("sitecore").Logout().Message);
  }
  protected override void OnPreRender(EventArgs e) {
    Domain domain = Factory.GetDomain("sitecore");
    UserItem user = domain.CurrentUser;
    string roles = "";
    if (user != null)
      foreach (Sitecore.Data.ID id in user.Roles.RoleIDs)
        roles += " " + (domain.Database.Items[id] == null ? id.ToString() : domain.Database.Items[id].Name);
    Current.Text = HttpUtility.HtmlEncode(user == null ? "Logged in: nobody" : "Logged in: " + user.Name + "; roles:" + roles);
    base.OnPreRender(e);
  }
</script>
<html><body><form runat="server">
<p><asp:Label ID="Current" runat="server" /></p>
<p>User name <asp:TextBox ID="UserName" runat="server" /> Password <asp:TextBox ID="Password" runat="server" TextMode="Password" />
<asp:Button ID="LoginButton" runat="server" Text="Log in" OnClick="Login_Click" />
<asp:Button ID="LogoutButton" runat="server" Text="Log out" OnClick="Logout_Click" /></p>
<p><asp:Label ID="Message" runat="server" /></p>
</form></body></html>
