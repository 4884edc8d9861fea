<%@ WebService Language="C#" Class="Sitecore.Modules.LDAP.LDAP, Sitecore.LDAP" %>
