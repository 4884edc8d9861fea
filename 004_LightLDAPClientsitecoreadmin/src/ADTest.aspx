<%@ Page Language="C#" AutoEventWireup="true" Inherits="LightLDAPClient.sitecore.admin.ADTest, LightLDAPClient" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>AD test</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="Label1" runat="server" Text="Runs the paged user searches (first, second and middle page of each filter) as background jobs." />
        <asp:Button ID="Button1" runat="server" Text="Run" OnClick="Button1_Click" />
        <asp:Panel ID="Results" runat="server" />
    </form>
</body>
</html>
