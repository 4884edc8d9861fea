<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP.LoginWithPassword, Sitecore.LDAP" AutoEventWireup="false" EnableEventValidation="false" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.ClientControls" Assembly="Stubs.Sitecore001" %>
<%@ Register TagPrefix="ldap" Namespace="Sitecore.Modules.LDAP" Assembly="Sitecore.LDAP" %>
<html>
<head><title>Login</title><sc:ThemedStylesheet id="Themedstylesheet1" runat="server" /></head>
<body>
<form id="login" runat="server">
<ldap:StateChecker id="StateChecker1" runat="server" AdminPage="false" />
<table>
<tr id="errorrow" runat="server"><td colspan="2"><asp:Label id="lblError" runat="server" /></td></tr>
<tr id="userrow" runat="server"><td>User name</td><td><asp:TextBox id="txtUser" runat="server" /></td></tr>
<tr id="passrow" runat="server"><td>Password</td><td><asp:TextBox id="txtPw" runat="server" TextMode="Password" /></td></tr>
</table>
<asp:ImageButton id="loginButton" runat="server" AlternateText="Log in" />
<div id="divChange" runat="server"><asp:HyperLink id="HyperLink1" runat="server" NavigateUrl="ChangePassword.aspx" Text="Change password" /></div>
<asp:Panel id="focusscript" runat="server"><script type="text/javascript">document.getElementById("txtUser").focus();</script></asp:Panel>
<%-- declared in the code-behind, used by nothing --%>
<asp:PlaceHolder runat="server" Visible="false">
<asp:TextBox id="txtUsername" runat="server" /><asp:TextBox id="txtPassword" runat="server" />
<asp:Button id="btnLogin" runat="server" /><asp:Label id="LabelErr" runat="server" /><asp:LinkButton id="LinkButton1" runat="server" />
</asp:PlaceHolder>
</form>
</body>
</html>
