<%@ Page Language="C#" %>
<%-- Stand-in for a host layout that places the sublayout layouts/ldap_ExtranetLogin. --%>
<%@ Register TagPrefix="ldap" TagName="Login" Src="ldap_ExtranetLogin.ascx" %>
<html><body><form runat="server"><ldap:Login ID="login" runat="server" /></form></body></html>
