<%@ Control Language="C#" AutoEventWireup="false" Inherits="layouts.ldap_domainExtranetLogin" %>
<p><asp:Label ID="lblUsername" runat="server" Text="User name" /> <asp:TextBox ID="txtUsername" runat="server" /></p>
<p><asp:Label ID="lblPassword" runat="server" Text="Password" /> <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></p>
<asp:Button ID="btnLogin" runat="server" Text="Log in" />
