<%@ Page Language="C#" AutoEventWireup="false" Inherits="Sitecore.Modules.LDAP.sitecore_modules.core.ldap.ui.Error" %>
<html><body><form runat="server">
<h1><asp:Label ID="lblHeadline" runat="server" Text="LDAP module error" /></h1>
<asp:Label ID="lblErr" runat="server" Text="Error: " />
</form></body></html>
