<%@ Control Language="C#" AutoEventWireup="false" Inherits="Sitecore.Modules.LDAP.ldapWelcome" %>
<h1>LDAP module</h1>
<p><asp:ImageButton ID="ImageButtonClient" runat="server" AlternateText="Client" />
<asp:LinkButton ID="btnClient" runat="server" Text="Configure client security" /></p>
<p><asp:ImageButton ID="ImagebuttonExtranet" runat="server" AlternateText="Extranet" />
<asp:LinkButton ID="BtnExtranet" runat="server" Text="Configure extranet security" /></p>
<p><asp:ImageButton ID="ImageUpdate" runat="server" AlternateText="Update" />
<asp:LinkButton ID="BtnUpdate" runat="server" Text="Update users and groups from the directory" /></p>
