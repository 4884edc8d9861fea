<%@ Page Language="C#" Inherits="melnobex.LDAP.sitecore_modules.LDAP.Client.ChangeExtranetPassword, Sitecore.LDAP" AutoEventWireup="false" %>
<html>
<head><title>Change password</title></head>
<body>
<form runat="server">
<table>
<tr><td><asp:Label id="lblUID" runat="server" Text="User name" /></td><td><asp:TextBox id="txtUID" runat="server" /></td></tr>
<tr><td><asp:Label id="lblPW" runat="server" Text="Password" /></td><td><asp:TextBox id="txtPW" runat="server" TextMode="Password" /></td></tr>
<tr><td><asp:Label id="lblNewPW" runat="server" Text="New password" /></td><td><asp:TextBox id="txtNewPW" runat="server" TextMode="Password" /></td></tr>
<tr><td><asp:Label id="lblConfirm" runat="server" Text="Confirm new password" /></td><td><asp:TextBox id="txtConfirm" runat="server" TextMode="Password" /></td></tr>
</table>
<asp:Label id="lblError" runat="server" Visible="false" />
<asp:Button id="btnOK" runat="server" Text="OK" /> <asp:Button id="btnCancel" runat="server" Text="Cancel" />
</form>
</body>
</html>
