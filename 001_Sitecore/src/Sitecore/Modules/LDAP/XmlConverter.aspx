<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP.XmlConverter, Sitecore.LDAP" AutoEventWireup="false" %>
<html>
<head><title>LDAP</title></head>
<body>
<form runat="server">
<p><asp:Label id="Label2" runat="server" /></p>
<asp:Button id="Button1" runat="server" Text="Convert" />
<p><asp:Label id="Label1" runat="server" /></p>
</form>
</body>
</html>
