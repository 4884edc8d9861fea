<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP.LDAPWelcome, Sitecore.LDAP" AutoEventWireup="false" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.ClientControls" Assembly="Stubs.Sitecore001" %>
<%@ Register TagPrefix="ldap" Namespace="Sitecore.Modules.LDAP" Assembly="Sitecore.LDAP" %>
<html>
<head><title>LDAP</title><sc:ThemedStylesheet id="Themedstylesheet1" runat="server" /></head>
<body>
<ldap:StateChecker id="StateChecker1" runat="server" />
<sc:TaskBackground id="Taskbackground1" runat="server">
<sc:TaskPanel id="Taskpanel1" runat="server">
<sc:TaskOptions id="Taskoptions1" runat="server">
<div id="pageMenu" runat="server">
<p><sc:TaskHeadline id="Taskheadline1" runat="server" Text="Client" /></p>
<sc:TaskMenuButton id="Taskbutton1" runat="server" NavigateUrl="Configure.aspx?Configure=Sitecore" Text="Configure Sitecore Client Security" />
<p><sc:TaskHeadline id="Taskheadline2" runat="server" Text="Extranet" /></p>
<sc:TaskMenuButton id="Taskbutton2" runat="server" NavigateUrl="Configure.aspx?Configure=Extranet" Text="Configure Sitecore Extranet Security" />
</div>
</sc:TaskOptions>
</sc:TaskPanel>
</sc:TaskBackground>
</body>
</html>
