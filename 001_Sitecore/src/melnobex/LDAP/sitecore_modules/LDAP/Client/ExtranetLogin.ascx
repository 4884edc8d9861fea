<%@ Control Language="C#" Inherits="melnobex.LDAP.sitecore_modules.LDAP.Client.ExtranetLogin, Sitecore.LDAP" AutoEventWireup="false" %>
<p>User name <asp:TextBox id="txtUID" runat="server" /></p>
<p>Password <asp:TextBox id="txtPW" runat="server" TextMode="Password" /></p>
<asp:Label id="lblError" runat="server" Visible="false" />
<asp:ImageButton id="btnLogin" runat="server" AlternateText="Log in" />
<asp:LinkButton id="lnkChangePassword" runat="server" Text="Change password" />
