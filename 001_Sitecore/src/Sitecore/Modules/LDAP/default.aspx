<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP._default, Sitecore.LDAP" AutoEventWireup="false" %>
<%@ Register TagPrefix="host" Namespace="Sitecore.Web.UI.HtmlControls" Assembly="Stubs.Sitecore001" %>
<html>
<head><title>Login</title></head>
<body><host:StateChecker id="StateChecker1" runat="server" /></body>
</html>
