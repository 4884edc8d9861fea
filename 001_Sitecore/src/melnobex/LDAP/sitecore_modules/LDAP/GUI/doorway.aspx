<%@ Page Language="C#" Inherits="melnobex.LDAP.sitecore_modules.LDAP.GUI.doorway, Sitecore.LDAP" AutoEventWireup="false" %>
<html>
<head><title>LDAP</title></head>
<body><asp:Literal id="Literal1" runat="server" /></body>
</html>
