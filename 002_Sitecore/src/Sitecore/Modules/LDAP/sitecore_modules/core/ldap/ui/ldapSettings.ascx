<%@ Control Language="C#" AutoEventWireup="false" Inherits="Sitecore.Modules.LDAP.sitecore_modules.core.ldap.ui.ldapSettings" %>
<p>User: <asp:TextBox ID="txtUID" runat="server" /></p>
<p>LDAP server: <asp:TextBox ID="txtLDAPServer" runat="server" /></p>
<p>Mode: <asp:RadioButton ID="RadioLive" runat="server" GroupName="Mode" Text="Live validation" />
<asp:RadioButton ID="RadioMixed" runat="server" GroupName="Mode" Text="Mixed" />
<asp:RadioButton ID="RadioReplication" runat="server" GroupName="Mode" Text="Replication" /></p>
