<%@ Page Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="ldap" TagName="Edit" Src="ldapEdit.ascx" %>
<html><body><form runat="server"><ldap:Edit ID="edit" runat="server" /></form></body></html>
