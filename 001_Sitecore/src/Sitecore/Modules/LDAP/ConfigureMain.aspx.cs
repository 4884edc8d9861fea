/*
 * A WebForms page that edits the LDAP connection settings of one of two profiles, picked by the
 * "Configure" query string: "Sitecore" selects SitecoreSettings and any other value, or none,
 * selects ExtranetSettings. On first load, Page_Load copies the chosen profile into the controls
 * and has LoadFields and addField build one input row per user template field. On postback,
 * setFieldValues first copies posted "sc_" inputs back into the profile's Fields and captures the
 * posted password, and only then are the rows rebuilt. setMode runs on every request and keeps the
 * mode radios, hiddenMode and the authorization panel in step. btnGetUserList binds to LDAP before
 * it sends the user list download.
 */
namespace Sitecore.Modules.LDAP
{
    using System;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using Sitecore;
    using System.DirectoryServices;
    using System.Collections.Specialized;

    /// <summary>
    /// Mode and field state move between requests through posted form values and the shared
    /// Security.Settings profiles, because each request gets a new instance of this page.
    /// </summary>
    public class ConfigureMain : SitecoreClient.ClientPage
    {
        protected RadioButton AD;
        protected RadioButton eDir;
        /// <summary>
        /// Set by setMode to "Replicate", "LiveValidation" or "Mixed"; if the stored mode matches
        /// none of these and no radio is checked, it keeps the raw stored value.
        /// </summary>
        protected HtmlInputHidden hiddenMode;
        protected RadioButton radioLive;
        protected RadioButton radioReplicate;
        protected RadioButton radioMixed;
        /// <summary>
        /// Visible only in Replicate mode; setMode hides it for the other two modes.
        /// </summary>
        protected Panel pAuthorization;
        protected RadioButton RadioMail;
        protected RadioButton RadioXml;
        protected RadioButton RadioBlank;
        protected HtmlGenericControl pSitecoreFields;
        protected HtmlGenericControl pExtranetFields;
        protected Button btnSave;
        protected Button btnSynchronize;
        protected HtmlGenericControl pLDAPtitle;
        protected HtmlGenericControl pSubLDAPtitle;
        protected HtmlGenericControl pLDAPserver;
        protected HtmlGenericControl pLDAP;
        protected HtmlGenericControl pConfigureLDAP;
        protected TextBox txtLDAPServer;
        protected HtmlGenericControl pUID;
        protected TextBox txtUID;
        protected HtmlGenericControl pPWD;
        /// <summary>
        /// Its value is written by a startup script at the end of Page_Load from the password
        /// field, not set on the server.
        /// </summary>
        protected HtmlInputText txtPassword;
        protected HtmlInputCheckBox rememberPw;
        protected HtmlGenericControl pUseSitecore;
        protected CheckBox chkUseSitecore;
        protected HtmlGenericControl pSitecoreMode;
        protected Button btnConfigureClient;
        protected HtmlGenericControl pUseExtranet;
        protected CheckBox chkUseExtranet;
        protected HtmlGenericControl pExtranetMode;
        protected LinkButton lnkDownloadUserList;
        protected Label lblError;
        protected Button btnConfigureExtranet;
        protected HtmlTable tblSitecoreFields;
        protected HtmlGenericControl pSitecore;
        protected HtmlTable tblExtranetFields;
        protected Sitecore.ClientControls.TaskPanel Taskpanel1;
        protected HtmlForm Form1;
        protected System.Web.UI.WebControls.PlaceHolder PopupScript;
        protected Sitecore.ClientControls.TaskboxItem Taskboxitem1;
        protected Sitecore.ClientControls.TaskboxItem Taskboxitem3;
        protected Sitecore.ClientControls.TaskboxItem Taskboxitem2;
        protected Sitecore.ClientControls.Taskbox Taskbox1;
        protected Sitecore.ClientControls.Blank Blank1;
        protected Sitecore.ClientControls.Blank Blank2;
        protected Sitecore.ClientControls.Blank Blank13;
        protected Sitecore.ClientControls.Blank Blank14;
        protected Sitecore.ClientControls.Blank Blank15;
        protected Sitecore.ClientControls.Blank Blank16;
        protected Sitecore.ClientControls.Blank Blank17;
        protected StateChecker StateChecker1;
        protected Button btnGetUserList;
        protected Sitecore.ClientControls.LocalText local13;
        protected Sitecore.ClientControls.LocalText Localtext7;
        protected Sitecore.ClientControls.LocalText LdapDirectory;
        protected Sitecore.ClientControls.LocalText LdapServer;
        protected Sitecore.ClientControls.LocalText userId;
        protected Sitecore.ClientControls.LocalText Localtext5;
        protected Sitecore.ClientControls.LocalText Localtext4;
        protected Sitecore.ClientControls.LocalText Localtext2;
        protected Sitecore.ClientControls.LocalText Localtext3;
        protected Sitecore.ClientControls.LocalText Localtext1;
        protected Sitecore.ClientControls.LocalText lblPassword;
        /// <summary>
        /// Starts null on each request; first load sets it to the remembered-password marker or an
        /// empty string, and a postback sets it only when the form has a "txtPassword" key.
        /// </summary>
        private string password;

        private void Page_Load(object sender, System.EventArgs e)
        {
            // Each mode radio posts the same client message when clicked, whatever mode it
            // selects.
            radioReplicate.Attributes.Add("onClick", "PostMessage(this, 'local:ldap:clearSettings');");
            radioLive.Attributes.Add("onClick", "PostMessage(this, 'local:ldap:clearSettings');");
            radioMixed.Attributes.Add("onClick", "PostMessage(this, 'local:ldap:clearSettings');");
            // Runs before the IsPostBack check with no stored mode, so on a postback the posted
            // radio state alone decides the mode. With no radio checked, nothing matches and the
            // authorization panel is hidden.
            setMode("", "");
            if (!this.Page.IsPostBack)
            {
                pConfigureLDAP.InnerText = Localization.ls("Configure LDAP-Connection");
                radioMixed.Text = Localization.ls("Mixed");
                radioReplicate.Text = Localization.ls("Replication");
                radioLive.Text = Localization.ls("Live validation");
                RadioMail.Text = Localization.ls("Send mail");
                RadioXml.Text = Localization.ls("Save in file");
                RadioBlank.Text = Localization.ls("Blank password");

                // The comparison is exact and case-sensitive, so "sitecore" selects the extranet
                // profile.
                if (Request.QueryString.Get("Configure") == "Sitecore")
                {
                    if (!Security.Settings.SitecoreSettings.IsActiveDirectory)
                        eDir.Checked = true;
                    else
                        AD.Checked = true;

                    txtLDAPServer.Text = Security.Settings.SitecoreSettings.LDAPServer;
                    txtUID.Text = Security.Settings.SitecoreSettings.AdminUserId;

                    // The real password is never sent to the browser; the box gets the
                    // RememberedPassword marker, and btnGetUserList swaps that marker back for the
                    // stored AdminPassword.
                    if (Security.Settings.SitecoreSettings.RememberPassword)
                    {
                        password = SettingsData.RememberedPassword;
                        rememberPw.Checked = true;
                    }
                    else
                    {
                        password = "";
                        rememberPw.Checked = false;
                    }

                    Localtext4.Text = Localization.ls("Client");
                    pSitecore.InnerText = Localization.ls("Sitecore Client Security");
                    // setMode may overwrite this with its canonical mode name; an unrecognised
                    // stored mode leaves the raw value set here.
                    hiddenMode.Value = Security.Settings.SitecoreSettings.Mode;
                    setMode(Security.Settings.SitecoreSettings.Mode, Security.Settings.SitecoreSettings.Authorization);
                    // Exclusion uses IndexOf(name + "|") on this list, so substrings match too; a
                    // child named "rights" is excluded because "Default rights|" contains
                    // "rights|".
                    LoadFields(true, "/sitecore/Templates/__User", tblSitecoreFields, "sc_", "From LDAP|Membership|Password|Blank password|Administrator|Developer|Can preview|Can publish|Can boost|Default rights|Client language|Default language|Start in preview|My work|Theme|Desktop|Default item|"); //show fields
                }
                else
                {
                    if (!Security.Settings.ExtranetSettings.IsActiveDirectory)
                        eDir.Checked = true;
                    else
                        AD.Checked = true;

                    txtLDAPServer.Text = Security.Settings.ExtranetSettings.LDAPServer;
                    txtUID.Text = Security.Settings.ExtranetSettings.AdminUserId;

                    if (Security.Settings.ExtranetSettings.RememberPassword)
                    {
                        password = SettingsData.RememberedPassword;
                        rememberPw.Checked = true;
                    }
                    else
                    {
                        password = "";
                        rememberPw.Checked = false;
                    }

                    Localtext4.Text = Localization.ls("Extranet");
                    pSitecore.InnerText = Localization.ls("Sitecore Extranet Security");
                    hiddenMode.Value = Security.Settings.ExtranetSettings.Mode;
                    setMode(Security.Settings.ExtranetSettings.Mode, Security.Settings.ExtranetSettings.Authorization);
                    LoadFields(false, "/sitecore/Templates/__XUser", tblSitecoreFields, "sc_", "From LDAP|Membership|Password|"); //show fields
                    RadioBlank.Enabled = false; // disable blank password for Extranet Security                
                }
            }

            // The dynamic rows are not kept between requests, so they must be rebuilt on every
            // postback. setFieldValues has to run before LoadFields, because addField reads each
            // input's value from the profile's Fields.
            if (this.Page.IsPostBack)
                if (Request.QueryString.Get("Configure") == "Sitecore")
                {
                    // setFieldValues changes the passed collection in place and returns that same
                    // instance, so the assignment stores the collection it already holds.
                    Security.Settings.SitecoreSettings.Fields = setFieldValues(Security.Settings.SitecoreSettings.Fields);
                    LoadFields(true, "/sitecore/Templates/__User", tblSitecoreFields, "sc_", "From LDAP|Membership|Password|Blank password|Administrator|Developer|Can preview|Can publish|Can boost|Default rights|Client language|Default language|Start in preview|My work|Theme|Desktop|Default item|"); //show fields
                }
                else
                {
                    Security.Settings.ExtranetSettings.Fields = setFieldValues(Security.Settings.ExtranetSettings.Fields);
                    LoadFields(false, "/sitecore/Templates/__XUser", tblSitecoreFields, "sc_", "From LDAP|Membership|Password|"); //show fields          
                }

            // Encoding keeps quotes, backslashes and line breaks in the password from ending the
            // script's string literal.
            string scriptPassword = System.Web.HttpUtility.JavaScriptStringEncode(password);
            this.Page.RegisterStartupScript("Set password", "<script>document.getElementById('" + txtPassword.ClientID + "').value = '" + scriptPassword + "';</script>");
        }

        override protected void OnInit(EventArgs e)
        {

            // The handlers must be attached before base.OnInit, so that Page_Load is subscribed
            // before the Load event fires.
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnGetUserList.Click += new EventHandler(btnGetUserList_Click);
            this.Load += new System.EventHandler(this.Page_Load);          
        }

        /// <summary>
        /// A checked radio takes precedence over the mode argument, and Replicate is tested first.
        /// Example: radioLive is posted as checked and mode is "", so hiddenMode becomes
        /// "LiveValidation" and the panel is hidden. Both branches apply authMode, so the
        /// authorization radio holds the stored choice even while its panel is hidden.
        /// </summary>
        private void setMode(string mode, string authMode)
        {
            if (radioReplicate.Checked || mode == "Replicate")
            {
                hiddenMode.Value = "Replicate";
                radioReplicate.Checked = true;
                this.pAuthorization.Visible = true;
                setAuthorization(authMode);                
            }
            else
            {
                if (radioLive.Checked || mode == "LiveValidation")
                {
                    hiddenMode.Value = "LiveValidation";
                    radioLive.Checked = true;
                }

                else if (radioMixed.Checked || mode == "Mixed")
                {
                    hiddenMode.Value = "Mixed";
                    radioMixed.Checked = true;
                }

                setAuthorization(authMode);

                this.pAuthorization.Visible = false;
            }
        }
        
        /// <summary>
        /// Any other value, including "", leaves all three authorization radios as they are.
        /// </summary>
        private void setAuthorization(string authMode)
        {
            if (authMode == "Xml")
                RadioXml.Checked = true;
            else if (authMode == "Blank")
                RadioBlank.Checked = true;
            else if (authMode == "Mail")
                RadioMail.Checked = true;            
        }

        /// <summary>
        /// The "sc_" prefix is fixed here and must match the fldPrefix that callers pass to
        /// LoadFields. Example: posted key "sc_Email" with value "a@b" sets fields["Email"] =
        /// "a@b", and the key is added if it is missing.
        /// </summary>
        private NameValueCollection setFieldValues(NameValueCollection fields)
        {            
            foreach (string key in Request.Form.Keys)
            {
                if (key.StartsWith("sc_"))
                    fields[key.Remove(0, 3)] = Request.Form[key];

                if (key == "txtPassword")
                {
                    password = Request.Form["txtPassword"];
                }
            }            
            
            return fields;
        }

        /// <summary>
        /// Loops through the extranet/sitecore user fields, to show on screen and create input fields.
        /// </summary>
        private void LoadFields(bool bSitecore, string sRootPath, HtmlTable addTo, string fldPrefix, string excludeFields)
        {
            try
            {
                // Ids 0 and 1 are reserved for Full name and Email, so other fields start at 2.
                // Example: children Full name, Phone, Email and Title, outside live validation,
                // get field_0, field_2, field_1 and field_3. Rows are still appended in child
                // order.
                int row = 2;
                string sFullName = Localization.ls("Full name");
                string sEmail = Localization.ls("Email");

                IMasterItem Root = MasterFactory.GetItem(sRootPath);
                foreach (IMasterItem child in Root.GetChildrenSorted().Values)
                {
                    // Full name is matched by its localized or its literal name, and it is always
                    // stored under the literal key "Full name". It appears even in live
                    // validation, which hides every other field.
                    if (excludeFields.IndexOf(child.Name + "|") == -1)
                    {
                        if (child.Name == sFullName || child.Name == "Full name")
                        {
                            addField("Full name", 0, bSitecore, fldPrefix, addTo);
                        }
                        else if (!(radioLive.Checked))
                        {
                            if (child.Name == sEmail || child.Name == "Email")
                                addField("Email", 1, bSitecore, fldPrefix, addTo);
                            else
                            {
                                addField(child.Name, row, bSitecore, fldPrefix, addTo);
                                row++;
                            }
                        }
                    }
                    
                }
            }
            catch (Exception exc)
            {
                // Any exception is logged and swallowed; rows added before the failure stay in the
                // table.
                Sitecore.Error.LogError("Error in LoadFields: " + exc);
            }
        }

        /// <summary>
        /// Add fields (eg. Name,Email,etc.) and add them to a table.
        /// </summary>
        private void addField(string itmName, int rowNr, bool bSitecore, string fldPrefix, HtmlTable addTo)
        {
            // Builds a three-cell row: a label, a text input named prefix plus field name, and a
            // hidden input that holds the field name. A name missing from Fields reads as null
            // from the NameValueCollection.
            HtmlTableRow tblRow = new HtmlTableRow();

            HtmlTableCell tdLabel = new HtmlTableCell();
            HtmlTableCell tdFld = new HtmlTableCell();
            HtmlTableCell tdFldName = new HtmlTableCell();

            tdLabel.Width = "25%";
            tdLabel.InnerHtml = "<p class=\"sc_task_menubutton_text\">" + itmName + "</p>";
            tblRow.Cells.Add(tdLabel);

            tdFld.Width = "75%";
            tdFld.ColSpan = 3;
            string oldValue = "";

            if (bSitecore)
                oldValue = Security.Settings.SitecoreSettings.Fields[itmName];
            else
                oldValue = Security.Settings.ExtranetSettings.Fields[itmName];
            
            // The name attribute is the key that setFieldValues reads back on postback; rowNr
            // affects only the element ids.
            tdFld.InnerHtml = "<input id=\"field_" + rowNr + "\" class=\"sc_input\" type=\"text\" value=\"" + System.Web.HttpUtility.HtmlAttributeEncode(oldValue) + "\" name=\"" + fldPrefix + itmName + "\" bgcolor=\"#FFFFFF\">";
            tblRow.Cells.Add(tdFld);

            tdFldName.InnerHtml = "<input id=\"fieldname_" + rowNr + "\" type=\"hidden\" value=\"" + itmName + "\">";
            tblRow.Cells.Add(tdFldName);

            addTo.Rows.Add(tblRow);
        }

        /// <summary>
        /// Uses the password box value as given, with no RememberedPassword substitution, and
        /// transfers without checking that the user list file exists.
        /// </summary>
        private void lnkDownloadUserList_Click(object sender, EventArgs e)
        {
            DirectoryEntry objDE = Security.makeLDAPConnection(txtLDAPServer.Text, txtUID.Text, txtPassword.Value, AD.Checked);

            try
            {
                string name = objDE.Name;
                Context.Server.Transfer("/Sitecore modules/ldap/gui/SavePasswordList.aspx");
            }
            catch
            {
                string message = Localization.ls("You don't have authorization to download this file. Check the LDAP connection.");
                this.Page.RegisterStartupScript("error", "<script>alert(\"" + message + "\");</script>");
            }
            finally
            {
                objDE.Close();
            }
        }

        private void btnGetUserList_Click(object sender, EventArgs e)
        {
            SettingsData sd = Request.QueryString.Get("Configure") == "Sitecore" ? Security.Settings.SitecoreSettings : Security.Settings.ExtranetSettings;
            // If the box still holds the remembered marker, the profile's stored AdminPassword is
            // used in its place; otherwise the typed value is used.
            DirectoryEntry objDE = Security.makeLDAPConnection(txtLDAPServer.Text, txtUID.Text, txtPassword.Value == SettingsData.RememberedPassword ? sd.AdminPassword : txtPassword.Value, AD.Checked);
            try
            {
                // Reading Name forces the DirectoryEntry to bind, so bad credentials or an
                // unreachable server throw here and lead to the alert in the catch block.
                string name = objDE.Name;

                PasswordList pl = new PasswordList();

                // The download is offered only if a user list file already exists at the mapped
                // path; otherwise an alert is shown and the page stays in place.
                if (!System.IO.File.Exists(Sitecore.MainUtil.MapPath(pl.userList_path)))
                {
                    string message = "<script>alert(\"" + Localization.ls("You haven't added any users in Replication mode before.") + "\");</script>";
                    this.Page.RegisterStartupScript("error", message);
                }
                else
                    Context.Server.Transfer("/Sitecore modules/ldap/gui/SavePasswordList.aspx");
            }
            catch
            {
                string message = Localization.ls("You don't have authorization to download this file. Check the LDAP connection.");
                this.Page.RegisterStartupScript("error", "<script>alert(\"" + message + "\");</script>");
            }
            finally
            {
                // The connection is closed whether the bind, the file check or the transfer
                // succeeds or fails.
                objDE.Close();
            }
        }
    }
}
