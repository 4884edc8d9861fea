<%@ Page Language="C#" Inherits="Sitecore.Modules.LDAP.ConfigureMain, Sitecore.LDAP" AutoEventWireup="false" EnableEventValidation="false" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.ClientControls" Assembly="Stubs.Sitecore001" %>
<%@ Register TagPrefix="ldap" Namespace="Sitecore.Modules.LDAP" Assembly="Sitecore.LDAP" %>
<html>
<head><title>LDAP</title>
<script type="text/javascript">
var type = /[?&]Configure=Sitecore(&|$)/.test(location.search) ? "Sitecore" : "Extranet";
function el(id) { return document.getElementById(id); }
function isChecked(id) { return el(id) != null && el(id).checked; }
// posts the arguments form-encoded to a web method of LDAP.asmx and hands its string result to done
function call(method, args, done) {
  var body = [];
  for (var name in args) body.push(name + "=" + encodeURIComponent(args[name]));
  var x = new XMLHttpRequest();
  x.open("POST", "LDAP.asmx/" + method, true);
  x.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
  x.onload = function () {
    var result = x.responseXML && x.responseXML.documentElement;
    done(x.status == 200 ? (result ? result.textContent : "") : x.statusText);
  };
  x.send(body.join("&"));
}
function settings() {
  var fields = "", inputs = document.getElementsByTagName("input");
  for (var i = 0; i < inputs.length; i++)
    if (inputs[i].name.indexOf("sc_") == 0 && inputs[i].value != "")
      fields += inputs[i].name.substring(3) + "," + inputs[i].value + "|";
  return { bDirectory: isChecked("AD"), strServer: el("txtLDAPServer").value, strUser: el("txtUID").value,
    strPw: el("txtPassword").value, bRememberPwd: isChecked("rememberPw"), sMode: el("hiddenMode").value,
    sAuthorization: isChecked("RadioMail") ? "Mail" : isChecked("RadioXml") ? "Xml" : isChecked("RadioBlank") ? "Blank" : "",
    tFields: fields };
}
function save() {
  var values = settings();
  values.securityType = type == "Sitecore" ? "Client" : "Extranet";
  call("VerifySettings", values, function (result) {
    if (result != "success") {
      if (result.indexOf("\n\n") < 0) { alert(result); return; }
      if (!confirm(result)) return;
    }
    delete values.securityType;
    call(type == "Sitecore" ? "SaveSitecoreSettings" : "SaveExtranetSettings", values, function (saved) { alert(saved); });
  });
  return false;
}
function sync() {
  var method = { Replicate: "Sync", LiveValidation: "LiveSync", Mixed: "MixedSync" }[el("hiddenMode").value];
  call(method, { securityType: type }, function (result) { alert(result); });
  return false;
}
function configure() {
  window.open("gui/doorway.aspx?Configure=" + type + "&Mode=" + el("hiddenMode").value, "configure", "width=700,height=600,resizable=1,scrollbars=1");
  return false;
}
// the mode radios send 'local:ldap:clearSettings': the selected users and groups belong to the old mode
function PostMessage(control, message) {
  if (message == "local:ldap:clearSettings")
    call("ClearSettings", { securityType: type }, function () { document.forms[0].submit(); });
}
window.onload = function () { el(type == "Sitecore" ? "btnConfigureExtranet" : "btnConfigureClient").style.display = "none"; };
</script>
</head>
<body>
<form id="Form1" runat="server">
<ldap:StateChecker id="StateChecker1" runat="server" />
<sc:TaskPanel id="Taskpanel1" runat="server">
<h1 id="pLDAPtitle" runat="server">LDAP</h1>
<p id="pSubLDAPtitle" runat="server"></p>
<sc:Taskbox id="Taskbox1" runat="server">
<sc:TaskboxItem id="Taskboxitem1" runat="server">
<h2 id="pConfigureLDAP" runat="server"></h2>
<p id="pLDAP" runat="server"><sc:LocalText id="LdapDirectory" runat="server" Text="LDAP directory" /></p>
<asp:RadioButton id="AD" runat="server" GroupName="directory" Text="Active Directory" />
<asp:RadioButton id="eDir" runat="server" GroupName="directory" Text="eDirectory" />
<p id="pLDAPserver" runat="server"><sc:LocalText id="LdapServer" runat="server" Text="LDAP server" /></p>
<asp:TextBox id="txtLDAPServer" runat="server" />
<p id="pUID" runat="server"><sc:LocalText id="userId" runat="server" Text="User ID" /></p>
<asp:TextBox id="txtUID" runat="server" />
<p id="pPWD" runat="server"><sc:LocalText id="lblPassword" runat="server" Text="Password" /></p>
<input id="txtPassword" type="password" runat="server" />
<input id="rememberPw" type="checkbox" runat="server" /><sc:LocalText id="Localtext5" runat="server" Text="Remember password" />
</sc:TaskboxItem>
<sc:Blank id="Blank1" runat="server" />
<sc:TaskboxItem id="Taskboxitem2" runat="server">
<h2 id="pSitecore" runat="server"></h2>
<p><sc:LocalText id="Localtext1" runat="server" Text="Mode" />: <sc:LocalText id="Localtext4" runat="server" /></p>
<input id="hiddenMode" type="hidden" runat="server" />
<asp:RadioButton id="radioReplicate" runat="server" GroupName="mode" />
<asp:RadioButton id="radioLive" runat="server" GroupName="mode" />
<asp:RadioButton id="radioMixed" runat="server" GroupName="mode" />
<sc:Blank id="Blank2" runat="server" />
<asp:Panel id="pAuthorization" runat="server">
<p><sc:LocalText id="Localtext2" runat="server" Text="Passwords of new users" /></p>
<asp:RadioButton id="RadioMail" runat="server" GroupName="authorization" />
<asp:RadioButton id="RadioXml" runat="server" GroupName="authorization" />
<asp:RadioButton id="RadioBlank" runat="server" GroupName="authorization" />
<asp:Button id="btnGetUserList" runat="server" Text="Download user list" />
</asp:Panel>
<sc:Blank id="Blank13" runat="server" />
<p id="pSitecoreFields" runat="server"><sc:LocalText id="Localtext3" runat="server" Text="Fields" /></p>
<table id="tblSitecoreFields" runat="server"></table>
</sc:TaskboxItem>
<sc:Blank id="Blank14" runat="server" />
<sc:TaskboxItem id="Taskboxitem3" runat="server">
<p><sc:LocalText id="Localtext7" runat="server" Text="Users and groups" /></p>
<asp:Button id="btnConfigureClient" runat="server" Text="Configure" OnClientClick="return configure();" />
<asp:Button id="btnConfigureExtranet" runat="server" Text="Configure" OnClientClick="return configure();" />
<sc:Blank id="Blank15" runat="server" />
<p><sc:LocalText id="local13" runat="server" Text="Settings" /></p>
<asp:Button id="btnSave" runat="server" Text="Save" OnClientClick="return save();" />
<asp:Button id="btnSynchronize" runat="server" Text="Synchronize" OnClientClick="return sync();" />
</sc:TaskboxItem>
</sc:Taskbox>
<sc:Blank id="Blank16" runat="server" /><sc:Blank id="Blank17" runat="server" />
</sc:TaskPanel>
<%-- declared in the code-behind, used by nothing --%>
<asp:PlaceHolder runat="server" Visible="false">
<p id="pUseSitecore" runat="server" /><asp:CheckBox id="chkUseSitecore" runat="server" /><p id="pSitecoreMode" runat="server" />
<p id="pUseExtranet" runat="server" /><asp:CheckBox id="chkUseExtranet" runat="server" /><p id="pExtranetMode" runat="server" />
<p id="pExtranetFields" runat="server" /><table id="tblExtranetFields" runat="server"></table>
<asp:LinkButton id="lnkDownloadUserList" runat="server" /><asp:Label id="lblError" runat="server" /><asp:PlaceHolder id="PopupScript" runat="server" />
</asp:PlaceHolder>
</form>
</body>
</html>
