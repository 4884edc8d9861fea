<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP.SavePasswordList, Sitecore.LDAP" AutoEventWireup="false" %>
