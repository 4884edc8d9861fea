<%@ Page Language="C#" AutoEventWireup="false" Inherits="Sitecore.Modules.LDAP.DirectLogin" %>
