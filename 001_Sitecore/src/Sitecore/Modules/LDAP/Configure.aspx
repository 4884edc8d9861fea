<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP.Configure, Sitecore.LDAP" AutoEventWireup="false" EnableEventValidation="false" %>
<%@ Register TagPrefix="ie" Namespace="Microsoft.Web.UI.WebControls" Assembly="Stubs.Sitecore001" %>
<%@ Register TagPrefix="ldap" Namespace="Sitecore.Modules.LDAP" Assembly="Sitecore.LDAP" %>
<html>
<head><title>LDAP</title></head>
<body>
<form id="Form1" runat="server">
<ldap:StateChecker id="StateChecker1" runat="server" />
<h1 id="pConfigTitle" runat="server"></h1>
<p id="pConfigSubTitle" runat="server"></p>
<h2 id="pConfigSettings" runat="server"></h2>
<p id="pShowUsersOrGroups" runat="server"></p>
<asp:RadioButton id="RadioByUsers" runat="server" GroupName="show" AutoPostBack="true" />
<asp:RadioButton id="RadioByGroups" runat="server" GroupName="show" AutoPostBack="true" />
<p id="pByTheir" runat="server"></p>
<asp:RadioButton id="RadioByUserID" runat="server" GroupName="by" AutoPostBack="true" />
<asp:RadioButton id="RadioByFullName" runat="server" GroupName="by" AutoPostBack="true" />
<asp:Panel id="pchkSubItems" runat="server" Visible="false"><asp:CheckBox id="chkSubItems" runat="server" AutoPostBack="true" Text="Include subitems" /></asp:Panel>
<p id="pStart" runat="server"></p>
<asp:TextBox id="TextBoxSearch" runat="server" /> <asp:Button id="bntSearch" runat="server" />
<span id="pOr" runat="server"></span> <asp:Button id="bntShowAll" runat="server" />
<h2 id="pConfigResult" runat="server"></h2>
<p id="pConfigUserRight" runat="server"></p>
<ie:TreeView id="TreeViewList" runat="server" />
<p>
<asp:Button id="bntSelectAll" runat="server" /> <asp:Button id="bntSelectSubUsers" runat="server" />
<asp:Button id="bntUnselectAll" runat="server" /> <asp:Button id="bntUnselectSubUsers" runat="server" />
</p>
<asp:Button id="bntOK" runat="server" /> <asp:Button id="bntCancel" runat="server" />
</form>
</body>
</html>
