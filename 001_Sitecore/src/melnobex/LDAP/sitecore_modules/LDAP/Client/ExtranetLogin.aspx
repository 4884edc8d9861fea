<%@ Page Language="C#" %>
<%@ Register TagPrefix="ldap" TagName="ExtranetLogin" Src="ExtranetLogin.ascx" %>
<html>
<head><title>Login</title></head>
<body><form runat="server"><ldap:ExtranetLogin id="ExtranetLogin1" runat="server" /></form></body>
</html>
