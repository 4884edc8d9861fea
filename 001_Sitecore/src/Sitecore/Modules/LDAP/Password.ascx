<%@ Control Language="C#" Inherits="Sitecore.Modules.LDAP.Password, Sitecore.LDAP" AutoEventWireup="false" %>
<p>User name <asp:TextBox id="txtUsername" runat="server" /></p>
<p>Password <asp:TextBox id="txtPassword" runat="server" TextMode="Password" /></p>
<asp:Button id="btnLogin" runat="server" Text="Log in" />
