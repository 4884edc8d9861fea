<%@ Page Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="ldap" TagName="Welcome" Src="ldapWelcome.ascx" %>
<html><body><form runat="server"><ldap:Welcome ID="welcome" runat="server" /></form></body></html>
