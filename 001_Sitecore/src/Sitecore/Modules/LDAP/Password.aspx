<%@ Page Language="C#" %>
<%@ Register TagPrefix="ldap" TagName="Password" Src="Password.ascx" %>
<html>
<head><title>Login</title></head>
<body><form runat="server"><ldap:Password id="Password1" runat="server" /></form></body>
</html>
