<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP.Error, Sitecore.LDAP" AutoEventWireup="false" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.ClientControls" Assembly="Stubs.Sitecore001" %>
<html>
<head><title>LDAP</title><sc:ThemedStylesheet id="Themedstylesheet1" runat="server" /></head>
<body>
<sc:Img id="Img1" runat="server" AlternateText="Error" />
<p><sc:LocalText id="errortext" runat="server" /></p>
</body>
</html>
