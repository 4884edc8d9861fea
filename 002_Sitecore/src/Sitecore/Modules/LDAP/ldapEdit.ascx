<%@ Control Language="C#" AutoEventWireup="false" Inherits="Sitecore.Modules.LDAP.ldapEdit" %>
<h1><asp:Label ID="lblHeadline" runat="server" Text="Configure Sitecore Client Security" /></h1>
<asp:Panel ID="panelError" runat="server" Visible="false">
  <h2><asp:Label ID="lblHeadline2" runat="server" Text="Could not connect to the directory" /></h2>
  <asp:Label ID="lblErr" runat="server" Text="Check the directory settings of the module." />
</asp:Panel>
<asp:Panel ID="panelContent" runat="server">
  <p>Find: <asp:RadioButton ID="RadioButtonUsers" runat="server" GroupName="Find" Text="Users" AutoPostBack="true" />
  <asp:RadioButton ID="RadioButtonGroups" runat="server" GroupName="Find" Text="Groups" AutoPostBack="true" /></p>
  <p>Based on: <asp:RadioButton ID="RadiobuttonAccount" runat="server" GroupName="BasedOn" Text="Account name" AutoPostBack="true" />
  <asp:RadioButton ID="RadiobuttonFullname" runat="server" GroupName="BasedOn" Text="Full name" AutoPostBack="true" /></p>
  <p>Starts with: <asp:TextBox ID="txtSearch" runat="server" /> <asp:Button ID="BtnSearch" runat="server" Text="Search" /></p>
  <p>Location: <asp:TextBox ID="txtLocation" runat="server" />
  <asp:CheckBox ID="CheckBoxGroupMembers" runat="server" Text="Add the group members" />
  <asp:CheckBox ID="CheckBoxNestedGroups" runat="server" Text="Add nested groups" /></p>
  <table><tr>
    <td>In the directory<br /><asp:ListBox ID="ListBoxFromDirectory" runat="server" SelectionMode="Multiple" Rows="12" /></td>
    <td><asp:Button ID="BtnAdd" runat="server" Text="Add" /><br /><asp:Button ID="BtnRemove" runat="server" Text="Remove" /></td>
    <td>Added<br /><asp:ListBox ID="ListboxAdded" runat="server" SelectionMode="Multiple" Rows="12" />
      <asp:TreeView ID="TreeViewAdded" runat="server" ShowCheckBoxes="All" /></td>
  </tr></table>
  <p><asp:Label ID="lblValidation" runat="server" /></p>
  <asp:Button ID="BtnBack" runat="server" Text="Back" />
</asp:Panel>
