<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP.WindowsAuthorizationLogin, Sitecore.LDAP" AutoEventWireup="false" EnableEventValidation="false" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.ClientControls" Assembly="Stubs.Sitecore001" %>
<%@ Register TagPrefix="ldap" Namespace="Sitecore.Modules.LDAP" Assembly="Sitecore.LDAP" %>
<html>
<head><title>Login</title><sc:ThemedStylesheet id="Themedstylesheet1" runat="server" /></head>
<body>
<form runat="server">
<ldap:StateChecker id="StateChecker1" runat="server" AdminPage="false" />
<table>
<tr id="errorrow" runat="server"><td colspan="2"><asp:Label id="lblError" runat="server" /></td></tr>
<tr><td>User name</td><td><asp:TextBox id="txtUser" runat="server" /></td></tr>
</table>
<asp:ImageButton id="loginButton" runat="server" AlternateText="Log in" />
<asp:Panel id="focusscript" runat="server"><script type="text/javascript">document.getElementById("loginButton").focus();</script></asp:Panel>
</form>
</body>
</html>
