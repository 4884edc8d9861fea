<%@ Page Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="ldap" TagName="Settings" Src="ldapSettings.ascx" %>
<html><body><form runat="server"><ldap:Settings ID="settings" runat="server" /></form></body></html>
