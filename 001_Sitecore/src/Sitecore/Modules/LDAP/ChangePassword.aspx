<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP.ChangePassword, Sitecore.LDAP" AutoEventWireup="false" %>
<%@ Register TagPrefix="ldap" Namespace="Sitecore.Modules.LDAP" Assembly="Sitecore.LDAP" %>
<html>
<head><title>Change password</title>
<script type="text/javascript">
function changePassword() {
  var body = "", ids = ["txtUID", "strUID", "txtOldPw", "strOldPw", "txtNewPw", "strNewPw", "txtConfirmPw", "strConfirmPw"];
  for (var i = 0; i < ids.length; i += 2)
    body += ids[i + 1] + "=" + encodeURIComponent(document.getElementById(ids[i]).value) + "&";
  var x = new XMLHttpRequest();
  x.open("POST", "/sitecore modules/LDAP/LDAP.asmx/changePassword", true);
  x.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
  x.onload = function () { alert(x.responseXML ? x.responseXML.documentElement.textContent : x.statusText); };
  x.send(body);
  return false;
}
</script>
</head>
<body>
<form id="Form1" runat="server">
<ldap:StateChecker id="StateChecker1" runat="server" AdminPage="false" />
<p>User name <input id="txtUID" type="text" runat="server" /></p>
<p>Password <input id="txtOldPw" type="password" runat="server" /></p>
<p>New password <input id="txtNewPw" type="password" runat="server" /></p>
<p>Confirm new password <input id="txtConfirmPw" type="password" runat="server" /></p>
<input type="button" value="Change password" onclick="changePassword()" />
</form>
</body>
</html>
