/*
 * Lets a user pick which LDAP directory users or groups are kept in the security settings for
 * either the Sitecore client or the extranet, chosen by the "Configure" query value. On first load
 * the page copies the settings' Users, Groups and Memberships tables into session so Cancel can
 * restore them, and sets the radios and checkbox from the stored settings. A search or show-all
 * calls Security.Search, keeps the result in session under "foundItems" and rebuilds the tree as
 * group or user nodes. Each handler that rebuilds the tree first calls Save, which copies the
 * check states of the tree on screen into the settings object. OK persists the lists and closes
 * the window; Cancel puts the session copies back.
 */
using System;
using System.Collections;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Sitecore;

namespace Sitecore.Modules.LDAP
{
  /// <summary>
  /// Code-behind for the configuration page; the protected controls below are bound to the markup
  /// by name, and all edits go into the shared settings object held in sd.
  /// </summary>
  public class Configure : SitecoreClient.ClientPage
  {
    protected System.Web.UI.HtmlControls.HtmlForm Form1;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pConfigTitle;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pConfigSubTitle;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pShowUsersOrGroups;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pByTheir;
    protected System.Web.UI.WebControls.RadioButton RadioByUsers;
    protected System.Web.UI.WebControls.RadioButton RadioByGroups;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pStart;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pOr;
    protected System.Web.UI.WebControls.TextBox TextBoxSearch;
    protected System.Web.UI.WebControls.Button bntSearch;
    protected System.Web.UI.WebControls.Button bntShowAll;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pConfigUserRight;
    protected Microsoft.Web.UI.WebControls.TreeView TreeViewList;
    protected StateChecker StateChecker1;
    protected System.Web.UI.WebControls.RadioButton RadioByUserID;
    protected System.Web.UI.WebControls.RadioButton RadioByFullName;
    protected System.Web.UI.WebControls.Button bntUnselectAll;
    protected System.Web.UI.WebControls.Button bntUnselectSubUsers;
    protected System.Web.UI.WebControls.Button bntSelectAll;
    protected System.Web.UI.WebControls.Button bntSelectSubUsers;
    protected System.Web.UI.WebControls.CheckBox chkSubItems;

    protected System.Web.UI.WebControls.Panel pchkSubItems;
    protected System.Web.UI.WebControls.Button bntOK;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pConfigSettings;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pConfigResult;
    protected System.Web.UI.WebControls.Button bntCancel;

    /// <summary>
    /// Settings object for the chosen security type; Save changes its tables in place, and OK or
    /// Cancel decide whether those changes are persisted or reverted.
    /// </summary>
    private SettingsData sd;
    /// <summary>
    /// Derived from the radios on every request by initialiseCategory, as "ID" or "Full name".
    /// </summary>
    private string categoriseAfter;
    /// <summary>
    /// Derived by initialiseShow as "users" or "groups"; handlers read it to know which layout the
    /// tree had when deciding how to save it.
    /// </summary>
    private string show;
    private string securityType;
    /// <summary>
    /// Read from the "Mode" query value; the code tests it for "Replicate", "LiveValidation" and
    /// "Mixed".
    /// </summary>
    private string mode;
    /// <summary>
    /// Name of the result column that supplies group names; it is switched by the
    /// LDAP.AlternativeGroupField setting.
    /// </summary>
    private string groupField;
    private string userField;
    private bool showAll;
    /// <summary>
    /// True when searches should include sub items, either because the checkbox is ticked or
    /// because the mode is Replicate.
    /// </summary>
    private bool bSubItems;

    private bool showAlternativeGroup;
    private bool showAlternativeUser;

    /// <summary>
    /// Starts as an empty table, so the first load seeds the "foundItems" session entry with an
    /// empty copy; later it holds each search result.
    /// </summary>
    private System.Data.DataTable directoryUsersAndGroups = new System.Data.DataTable();
    /// <summary>
    /// Item paths under which setColorUser and setColorGroup look for existing users and groups.
    /// </summary>
    private string currentUsersStr;
    private string currentGroupsStr;
    private string filterStr;
    /// <summary>
    /// Directory attribute name placed into the full-name search filter.
    /// </summary>
    private string fullNameAtt;

    private System.Data.DataRow[] relations;
    private string userName;
    private string groupName;

    /// <summary>
    /// Scratch node fields reused by the tree builders and by saveReplicate and saveLiveOrMixed.
    /// </summary>
    private Microsoft.Web.UI.WebControls.TreeNode userTn;
    private Microsoft.Web.UI.WebControls.TreeNode groupTn;
    private Microsoft.Web.UI.WebControls.TreeNode tn;

    private void Page_Load(object sender, System.EventArgs e)
    {

      // Any "Configure" value other than "Sitecore" is treated as the extranet.
      securityType = Request.QueryString.Get("Configure");
      mode = Request.QueryString.Get("Mode");
      if (securityType == "Sitecore")
      { 
        pConfigTitle.InnerText = Localization.ls("Configure Sitecore Client Security");
        sd = Security.Settings.SitecoreSettings;
        currentUsersStr = "/sitecore/Security/Sitecore/Users";
        currentGroupsStr = "/sitecore/Security/Sitecore/Groups";
        fullNameAtt = Security.Settings.SitecoreSettings.FullName;
      }
      else
      { 
        pConfigTitle.InnerText = Localization.ls("Configure Sitecore Extranet Security");
        sd = Security.Settings.ExtranetSettings;
        currentUsersStr = "/sitecore/Security/Extranet/Users";
        currentGroupsStr = "/sitecore/Security/Extranet/Groups";
        fullNameAtt = Security.Settings.ExtranetSettings.FullName;
      }
      // A non-empty setting makes group names come from the AlternativeGroupID column instead of
      // GroupID.
      if (Sitecore.Settings.GetSetting("LDAP.AlternativeGroupField") != "")
      { 
        showAlternativeGroup = true;
        groupField = "AlternativeGroupID";
      }
      else
      { 
        showAlternativeGroup = false;
        groupField = "GroupID";
      }

      // Runs on every request, after posted values are applied, so in these modes browsing by
      // users stays disabled and groups are always shown, whatever the posted radios said.
      if (mode == "LiveValidation" || mode == "Mixed" || showAlternativeGroup )
      {
        RadioByUsers.Checked = false;
        RadioByUsers.Enabled = false;
        RadioByGroups.Checked = true;
        pchkSubItems.Visible = true;
      }

      if (!Page.IsPostBack)
      {

        // Snapshots are taken only on the first load, so later postbacks keep the original state
        // for Cancel to restore.
        Session.Add("Users", sd.Users.Copy());
        Session.Add("Groups", sd.Groups.Copy());
        Session.Add("Memberships", sd.Memberships.Copy());
        Session.Add("foundItems", directoryUsersAndGroups.Copy());
        if (Request.QueryString.Get("Configure") == "Sitecore")
        {
          // Without a "Full name" field the full-name option is disabled and browsing falls back
          // to user IDs.
          if (Security.Settings.SitecoreSettings.Fields["Full name"] == null)
          {
            RadioByFullName.Enabled = false;
            RadioByUserID.Checked = true;
          }
          else
            if (Security.Settings.SitecoreSettings.CategoriseAfter == "ID")
              RadioByUserID.Checked = true;
            else
              RadioByFullName.Checked = true;
          if (Security.Settings.SitecoreSettings.Show == "groups")
            RadioByGroups.Checked = true;
          else
            RadioByUsers.Checked = true;
          if (!Security.Settings.SitecoreSettings.SubItems)
            chkSubItems.Checked = false;
          else
            chkSubItems.Checked = true;
        }
        else
        {
          if (Security.Settings.ExtranetSettings.Fields["Full name"] == null)
          {
            RadioByFullName.Enabled = false;
            RadioByUserID.Checked = true;
          }
          else
            if (Security.Settings.ExtranetSettings.CategoriseAfter == "ID")
              RadioByUserID.Checked = true;
            else
              RadioByFullName.Checked = true;
          if (Security.Settings.ExtranetSettings.Show == "groups")
            RadioByGroups.Checked = true;
          else
            RadioByUsers.Checked = true;
          if (!Security.Settings.ExtranetSettings.SubItems)
            chkSubItems.Checked = false;
          else
            chkSubItems.Checked = true;
        }

        pConfigSubTitle.InnerText = Localization.ls("Use this page to select which users and/or groups from Active Directory to transfer/give rights in Sitecore");
        pConfigSettings.InnerText = Localization.ls("Search");
        pShowUsersOrGroups.InnerText = Localization.ls("Find:");
        RadioByUsers.Text = Localization.ls("Users");
        RadioByGroups.Text = Localization.ls("Groups");
        pByTheir.InnerText = Localization.ls("Based on:");
        RadioByFullName.Text = Localization.ls("Full name");
        RadioByUserID.Text = Localization.ls("UserID");
        pStart.InnerText = Localization.ls("Starts with:");
        bntSearch.Text = Localization.ls("Search");
        pOr.InnerText = Localization.ls("or");
        bntShowAll.Text = Localization.ls("Show all");
        pConfigResult.InnerText = Localization.ls("Results");
        pConfigUserRight.InnerText = Localization.ls("Select which users and/or groups to transfer/give rights:");
        bntSelectAll.Text = Localization.ls("Select all");
        bntSelectSubUsers.Text = Localization.ls("Select all subitems");
        bntUnselectAll.Text = Localization.ls("Unselect all");
        bntUnselectSubUsers.Text = Localization.ls("Unselect all subitems");
        bntOK.Text = Localization.ls("OK");
        bntCancel.Text = Localization.ls("Cancel");
        // The tree starts with one placeholder node of type "noNodes"; handlers check
        // Nodes[0].Type against it to tell whether a result list is on screen.
        AddTreeList(new System.Data.DataTable(), "noNodes");

      }

      // These run after posted control values are loaded and before any event handler, so the
      // handlers see the current selections in categoriseAfter, show and bSubItems.
      initialiseCategory();
      initialiseShow();
      initialiseSubItems();
    }

    #region Web Form Designer generated code
    override protected void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
      // InitializeComponent wires the handlers, including Page_Load, before the base class raises
      // Init and later Load.
      base.OnInit(e);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.RadioByUsers.CheckedChanged += new System.EventHandler(this.RadioByUsers_CheckedChanged);
      this.RadioByFullName.CheckedChanged += new System.EventHandler(this.RadioByFullName_CheckedChanged);
      this.RadioByGroups.CheckedChanged += new System.EventHandler(this.RadioByUsers_CheckedChanged);
      this.RadioByUserID.CheckedChanged += new System.EventHandler(this.RadioByFullName_CheckedChanged);
      this.bntSearch.Click += new System.EventHandler(this.bntSearch_Click);
      this.bntShowAll.Click += new System.EventHandler(this.bntShowAll_Click);
      this.chkSubItems.CheckedChanged += new System.EventHandler(this.chkSubItems_CheckedChanged);
      this.bntSelectAll.Click += new System.EventHandler(this.bntSelectAll_Click);
      this.bntSelectSubUsers.Click += new System.EventHandler(this.bntSelectSubUsers_Click);
      this.bntUnselectAll.Click += new System.EventHandler(this.bntUnselectAll_Click);
      this.bntUnselectSubUsers.Click += new System.EventHandler(this.bntUnselectSubUsers_Click);
      this.bntOK.Click += new System.EventHandler(this.bntOK_Click);
      this.bntCancel.Click += new System.EventHandler(this.bntCancel_Click);
      this.Load += new System.EventHandler(this.Page_Load);

    }
    #endregion

    /// <summary>
    /// Maps the radios to the same strings stored in CategoriseAfter and compared in
    /// bntSearch_Click.
    /// </summary>
    private void initialiseCategory()
    {
      if (RadioByUserID.Checked)
        categoriseAfter = "ID";
      else
        categoriseAfter = "Full name";
    }

    private void initialiseShow()
    {
      if (RadioByGroups.Checked)
        show = "groups";
      else
        show = "users";
    }

    /// <summary>
    /// Replicate mode always searches sub items, whatever the checkbox says.
    /// </summary>
    private void initialiseSubItems()
    {
      if (chkSubItems.Checked || mode == "Replicate")
        bSubItems = true;
      else
        bSubItems = false;
    }

    /// <summary>
    /// Escapes a value for an LDAP filter by turning backslash, parentheses and NUL into a
    /// backslash plus two hex digits; for example "a(b)" becomes "a\28b\29". Other characters,
    /// including '*', pass through unchanged, and null is returned as null.
    /// </summary>
    private static string EscapeFilterValue(string value)
    {
      if (value == null)
        return value;
      StringBuilder escaped = new StringBuilder(value.Length);
      foreach (char ch in value)
      {
        switch (ch)
        {
          case '\\': escaped.Append("\\5c"); break;
          case '(': escaped.Append("\\28"); break;
          case ')': escaped.Append("\\29"); break;
          case '\0': escaped.Append("\\00"); break;
          default: escaped.Append(ch); break;
        }
      }
      return escaped.ToString();
    }

    /// <summary>
    /// Rebuilds the tree from scratch: "search" adds result nodes, and any other state adds one
    /// "noNodes" placeholder with a message, where "none" and "noneFound" share the same text.
    /// </summary>
    private void AddTreeList(DataTable foundNodes, string state)
    {
      try
      { 
        TreeViewList.Nodes.Clear();
        if (state == "search")
        {
          // LiveValidation and Mixed always show groups, matching the radio that Page_Load forces.
          if (RadioByGroups.Checked || mode == "LiveValidation" || mode == "Mixed")
            AddGroupNodes(foundNodes);
          else
            AddUserNodes(foundNodes);
        }
        else
        {
          userTn = new Microsoft.Web.UI.WebControls.TreeNode();
          userTn.Type = "noNodes";
          if (state == "noNodes")
            userTn.Text = Localization.ls("Click on \'show all\' or search after one or several user(s)/group(s).");
          if (state == "overloaded")
            userTn.Text = Localization.ls("The search returned the maximum limits of objects from AD. Please narrow the search down or change the LDAP.SizeLimit in Web.Config.");
          if (state == "noneFound" || state == "none")
            userTn.Text = Localization.ls("No items found.");
          TreeViewList.Nodes.Add(userTn);
        }
        // An empty search result still leaves a placeholder, so Nodes[0] exists whenever the
        // method gets this far.
        if (TreeViewList.Nodes.Count == 0)
        {
          userTn = new Microsoft.Web.UI.WebControls.TreeNode();
          userTn.Type = "noNodes";
          userTn.Text = Localization.ls("No items found.");
          TreeViewList.Nodes.Add(userTn);
        }
      }
      catch
      {
        // Any exception while building the tree is reported in the browser through a startup alert
        // script.
        string message = Localization.ls("None or some of the Active Directory data haven't been loaded into the tree.");
        Page.RegisterStartupScript("error", "<script>alert(\"" + message + "\");</script>");
      }
    }

    /// <summary>
    /// Adds one top-level node per group, sorted by groupField, with the group's members as
    /// children. The Members column holds comma-separated "id|full name" entries.
    /// </summary>
    private void AddGroupNodes(DataTable groups)
    {
      try
      {
        // j is the index of the group node just added; it matches because AddTreeList cleared the
        // tree first.
        int j = 0;
        DataRow[] foundRows = groups.Select("", groupField + " ASC");
        foreach (DataRow dr in foundRows)
        {
          groupTn = new Microsoft.Web.UI.WebControls.TreeNode();
          groupTn.Text = dr[groupField].ToString();
          groupTn.ID = dr[groupField].ToString();
          groupTn.Type = setColorGroup(groupTn.Text);
          // In Replicate mode the group nodes have no checkbox and the member checkboxes carry the
          // relations; in the other modes the group checkbox shows whether the group is in the
          // settings and the members have none.
          if (mode == "Replicate")
            groupTn.CheckBox = false;
          else if (sd.GroupExist(groupTn.Text))
            groupTn.Checked = true;
          else
            groupTn.Checked = false;
          TreeViewList.Nodes.Add(groupTn);
          if (dr["Members"].ToString() != "")
          {
            string[] users;
            System.Collections.ArrayList members;
            users = dr["Members"].ToString().Split(',');
            members = new System.Collections.ArrayList();
            foreach (string currUser in users)
              members.Add(currUser);
            // Members are sorted as whole strings, and each string begins with the id.
            members.Sort();
            foreach (string currUser in members)
            {
              string[] names;
              userTn = new Microsoft.Web.UI.WebControls.TreeNode();
              names = currUser.Split('|');
              // With full name chosen, an empty full name falls back to the id; for "al|" and
              // "bob|Bob Smith" the labels are "al" and "Bob Smith". The ID always stays the bare
              // id, which saveReplicate reads.
              if (RadioByFullName.Checked && names[1] != "")
                userTn.Text = names[1];
              else
                userTn.Text = names[0];
              userTn.ID = names[0];
              if (mode == "Replicate")
                userTn.Checked = sd.RelationExist(names[0], groupTn.Text); // if a user belongs to a group and replication
              else
                userTn.CheckBox = false;
              userTn.Type = setColorUser(names[0]);
              TreeViewList.Nodes[j].Nodes.Add(userTn);
            }
          }
          j++;
        }

      }
        
      catch (Exception ex)
      { 
        // Errors are logged, and nodes added before the failure stay in the tree.
        Sitecore.Error.LogError("Error in Add groups to Treeview: " + ex);
      }
    }

    /// <summary>
    /// Adds one checkable node per user, sorted by UserID and ticked when the user is in the
    /// settings. Its group children come from the comma-separated Membership column and are ticked
    /// when the relation exists.
    /// </summary>
    private void AddUserNodes(DataTable users)
    {
      try
      {
        int j = 0;
        DataRow[] foundRows = users.Select("", "UserID ASC");
        foreach (DataRow dr in foundRows)
        {
          userTn = new Microsoft.Web.UI.WebControls.TreeNode();
          userTn.ID = dr["UserID"].ToString();
          userTn.CheckBox = true;
          if (RadioByFullName.Checked)
            userTn.Text = dr["Full name"].ToString();
          else
            userTn.Text = dr["UserID"].ToString();
          userTn.Checked = sd.UserExist(dr["UserID"].ToString()); 
          userTn.Type = setColorUser(dr["UserID"].ToString());
          TreeViewList.Nodes.Add(userTn);
          if (dr["Membership"].ToString() != "")
          {
            string[] groups;
            System.Collections.ArrayList memberships;
            groups = dr["Membership"].ToString().Split(',');
            memberships = new System.Collections.ArrayList();
            foreach (string currGroup in groups)
              memberships.Add(currGroup);
            memberships.Sort();
            foreach (string currGroup in memberships)
            {
              groupTn = new Microsoft.Web.UI.WebControls.TreeNode();
              // Group children get only Text and no ID, and saveReplicate reads the group name
              // back from Text.
              groupTn.Text = currGroup;
              groupTn.Checked = sd.RelationExist(dr["UserID"].ToString(), currGroup);
              groupTn.Type = setColorGroup(groupTn.Text);
              TreeViewList.Nodes[j].Nodes.Add(groupTn);
            }
          }
          j++;
        }

      }
        
      catch (Exception ex)
      { 
        Sitecore.Error.LogError("Error in Add users to Treeview: " + ex);
      }
    }

    /// <summary>
    /// Returns "userTrue" when an item exists at the users path plus the name, and otherwise
    /// "userFalse"; the value becomes the node's Type.
    /// </summary>
    private string setColorUser(string currName)
    {
      if (MasterFactory.GetItem(currentUsersStr + @"/" + currName) != null)
        return "userTrue";
      else
        return "userFalse";
    }

    /// <summary>
    /// Same check as setColorUser, under the groups path.
    /// </summary>
    private string setColorGroup(string currName)
    {
      if (MasterFactory.GetItem(currentGroupsStr + @"/" + currName) != null)
        return "groupTrue";
      else
        return "groupFalse";
    }

    /// <summary>
    /// Shared by both show radios. Because show has already been recomputed from the new radio, a
    /// value of "users" means the tree on screen still shows groups, so the old layout is saved.
    /// </summary>
    private void RadioByUsers_CheckedChanged(object sender, System.EventArgs e)
    {
      if (show == "users")
      {
        Save("groups");
      }
      else
      {
        Save("users");
      }
      // A result list with no search text is reloaded in the new layout; otherwise the tree is
      // reset to the placeholder, because a search filter does not carry over between users and
      // groups.
      if (TreeViewList.Nodes[0].Type != "noNodes" && TextBoxSearch.Text == "")
        searchAll();
      else
      {
        AddTreeList(new System.Data.DataTable(), "noNodes");
        TextBoxSearch.Text = "";
      }

    }

    /// <summary>
    /// Shared by the full-name and user-ID radios. Only the labels change, so the tree is redrawn
    /// from the cached "foundItems" without a new directory query.
    /// </summary>
    private void RadioByFullName_CheckedChanged(object sender, System.EventArgs e)
    {
      Save(show);
      if (TreeViewList.Nodes[0].Type != "noNodes")
        AddTreeList((DataTable)Session["foundItems"], "search");
      else
        AddTreeList(new System.Data.DataTable(), "noNodes");
    }

    private void chkSubItems_CheckedChanged(object sender, System.EventArgs e)
    { 
      // Saves as the group layout, since the sub-items option is used with group browsing.
      Save("groups");
      if (TreeViewList.Nodes[0].Type != "noNodes")
        if (TextBoxSearch.Text != "")
        {
          // Re-runs the group search with the updated bSubItems; "$group" in the filter template
          // is replaced by the escaped search text.
          filterStr = "(&" + sd.FindGroups + Security.Settings.fGroup + ")";
          filterStr = filterStr.Replace("$group", EscapeFilterValue(TextBoxSearch.Text));
          directoryUsersAndGroups = Security.Search(
              Request.QueryString.Get("Configure"),
              filterStr,
              "search",
              false,
              bSubItems,
              0);
          Session["foundItems"] = directoryUsersAndGroups;
          // A null or empty result gives "none", and a first cell of "overloaded" signals the size
          // limit was reached.
          AddTreeList(directoryUsersAndGroups, directoryUsersAndGroups == null || directoryUsersAndGroups.Rows.Count == 0 ? "none"
            : directoryUsersAndGroups.Rows[0][0].ToString() == "overloaded" ? "overloaded" : "search");
        }
        else
          searchAll();
      else
      {
        AddTreeList(new System.Data.DataTable(), "noNodes");
        TextBoxSearch.Text = "";
      }
    }

    private void bntShowAll_Click(object sender, System.EventArgs e)
    {
      Save(show);
      searchAll();
    }

    /// <summary>
    /// Queries with an empty filter; the fourth argument is true for users and false for groups.
    /// The result is cached in session even when it is empty or overloaded, and the search box is
    /// cleared afterwards.
    /// </summary>
    private void searchAll()
    {
      if (RadioByUsers.Checked)
        directoryUsersAndGroups = Security.Search(
          Request.QueryString.Get("Configure"),
          "",
          "search",
          true,
          bSubItems,
          0);
      else
        directoryUsersAndGroups = Security.Search(
          Request.QueryString.Get("Configure"),
          "",
          "search",
          false,
          bSubItems,
          0);
      Session["foundItems"] = directoryUsersAndGroups;
      if (directoryUsersAndGroups == null || directoryUsersAndGroups.Rows.Count == 0)
        AddTreeList(null, "none");
      else
        if (directoryUsersAndGroups.Rows[0][0].ToString() == "overloaded")
        AddTreeList(null, "overloaded");
      else
        AddTreeList(directoryUsersAndGroups, "search");
      TextBoxSearch.Text = "";
    }

    /// <summary>
    /// Saves the current tree, then builds an LDAP filter from the settings' base filter and the
    /// escaped search text.
    /// </summary>
    private void bntSearch_Click(object sender, System.EventArgs e)
    {
      Save(show);
      string  message;
      if (TextBoxSearch.Text != "")
      {
        if (RadioByUsers.Checked)
        {
          // By ID the settings' user clause is used; by full name a prefix clause is built, so for
          // the text "Jo(" it becomes "(<attribute>=Jo\28*)".
          if (categoriseAfter == "ID")
            filterStr = "(&" + sd.FindUsers + Security.Settings.fUser + ")";
          else
            filterStr = "(&" + sd.FindUsers + "(" + fullNameAtt + "=$user*))";
          filterStr = filterStr.Replace("$user", EscapeFilterValue(TextBoxSearch.Text));
          directoryUsersAndGroups = Security.Search(
              Request.QueryString.Get("Configure"),
              filterStr,
              "search",
              true,
              bSubItems,
              0);
        }
        else
        {
          filterStr = "(&" + sd.FindGroups + Security.Settings.fGroup + ")";
          filterStr = filterStr.Replace("$group", EscapeFilterValue(TextBoxSearch.Text));
          directoryUsersAndGroups = Security.Search(
              Request.QueryString.Get("Configure"),
              filterStr,
              "search",
              false,
              bSubItems,
              0);
        }
        // Unlike searchAll, "foundItems" is updated only for real results, so a failed search
        // keeps the previous list available for redraws.
        if (directoryUsersAndGroups == null || directoryUsersAndGroups.Rows.Count == 0)
          AddTreeList(null, "none");
        else
          if (directoryUsersAndGroups.Rows[0][0].ToString() == "overloaded")
          AddTreeList(null, "overloaded");
        else
        {
          Session["foundItems"] = directoryUsersAndGroups;
          AddTreeList(directoryUsersAndGroups, "search");
        }
      }
      else
      {
        // With an empty search box the page alerts and redraws whatever was shown before.
        message = Localization.ls("Insert a search value!");
        Page.RegisterStartupScript("error", "<script>alert(\"" + message + "\");</script>");
        if (TreeViewList.Nodes[0].Type != "noNodes")
          AddTreeList((DataTable)Session["foundItems"], "search");
        else
          AddTreeList(new System.Data.DataTable(), "noNodes");
      }
    }

    /// <summary>
    /// Checks both levels the tree builders create, top-level nodes and their children.
    /// </summary>
    private void bntSelectAll_Click(object sender, System.EventArgs e)
    {
      for (int i = 0; TreeViewList.Nodes.Count > i; i++)
      {
        TreeViewList.Nodes[i].Checked = true;
        for (int j = 0; TreeViewList.Nodes[i].Nodes.Count > j; j++)
        {
          TreeViewList.Nodes[i].Nodes[j].Checked = true;
        }
      }
    }

    /// <summary>
    /// Checks the selected node and its direct children and expands it; the node is found from
    /// TreeViewList.SelectedNodeIndex.
    /// </summary>
    private void bntSelectSubUsers_Click(object sender, System.EventArgs e)
    {
      string tnIndex = TreeViewList.SelectedNodeIndex;
      Microsoft.Web.UI.WebControls.TreeNode tn = TreeViewList.GetNodeFromIndex(tnIndex);
      tn.Checked = true;
      for (int i = 0; i < tn.Nodes.Count; i++)
      {
        tn.Nodes[i].Checked = true;
      }
      tn.Expanded = true;
    }

    private void bntUnselectAll_Click(object sender, System.EventArgs e)
    {
      for (int i = 0; TreeViewList.Nodes.Count > i; i++)
      {
        TreeViewList.Nodes[i].Checked = false;
        for (int j = 0; TreeViewList.Nodes[i].Nodes.Count > j; j++)
        {
          TreeViewList.Nodes[i].Nodes[j].Checked = false;
        }
      }
    }

    /// <summary>
    /// Clears only the children of the selected node; the node's own check state is left as it is.
    /// </summary>
    private void bntUnselectSubUsers_Click(object sender, System.EventArgs e)
    {
      string tnIndex = TreeViewList.SelectedNodeIndex;
      Microsoft.Web.UI.WebControls.TreeNode tn = TreeViewList.GetNodeFromIndex(tnIndex);
      for (int i = 0; i < tn.Nodes.Count; i++)
      {
        tn.Nodes[i].Checked = false;
      }
      tn.Expanded = true;
    }

    /// <summary>
    /// Writes the check states of the tree into sd unless only the placeholder is shown; sortAfter
    /// names the layout the tree was built with. On an exception, changes made before the failure
    /// stay in sd and an alert is shown.
    /// </summary>
    private void Save(string sortAfter)
    {
      if (TreeViewList.Nodes[0].Type != "noNodes")
      {
        try
        {
          if (mode == "Replicate")
            saveReplicate(sortAfter);
          else
            saveLiveOrMixed();
        }
        catch
        {
          string jscript = "<script language='javascript'>" + "alert('" + Localization.ls("All or some of the changes was not saved.") + "');" + "</script>";
          Page.RegisterStartupScript("error", jscript);
        }
      }
    }

    /// <summary>
    /// Replicate save for both layouts. In the users layout a checked user is added and its group
    /// children add or remove relations; an unchecked user is deleted with its relations, along
    /// with any group left without relations.
    /// </summary>
    private void saveReplicate(string sortAfter)
    {
      if (sortAfter == "users")
      {
        for (int i = 0; TreeViewList.Nodes.Count > i; i++)
        {
          tn = TreeViewList.Nodes[i];
          userName = tn.ID;
          if (tn.Checked)
          {
            if (!sd.UserExist(userName))
              sd.AddUser(userName);
            for (int j = 0; tn.Nodes.Count > j; j++)
            {
              // In the users layout the group name comes from the child's Text, because group
              // children have no ID.
              groupName = tn.Nodes[j].Text;
              if (tn.Nodes[j].Checked)
              {
                if (!sd.UserExist(userName))
                  sd.AddUser(userName);
                if (!sd.GroupExist(groupName))
                  sd.AddGroup(groupName);
                if (!sd.RelationExist(userName, groupName))
                  sd.AddRelation(userName, groupName);
              }
              else
              {
                if (sd.RelationExist(userName, groupName))
                  sd.DeleteRelation(userName, groupName);
                relations = sd.GetGroupRelations(groupName);
                // Removing the last relation of a group also removes the group.
                if (relations.Length == 0 && sd.GroupExist(groupName))
                  sd.DeleteGroup(groupName);
              }
            }
          }
          else
          {
            if (sd.UserExist(userName))
            {
              sd.DeleteUser(tn.ID);
              relations = sd.GetUserRelations(tn.ID);
              foreach (DataRow dr in relations)
              {
                groupName = dr["Groups"].ToString();
                sd.DeleteRelation(userName, groupName);
                if (sd.GetGroupRelations(groupName).Length == 0)
                  sd.DeleteGroup(groupName);
              }
            }
          }
        }
      }
      else
      {
        // In the groups layout only member checkboxes count. A checked member ensures the group,
        // the user and the relation; an unchecked one removes the relation and the group if it has
        // none left. Users are never deleted here.
        for (int i = 0; TreeViewList.Nodes.Count > i; i++)
        {
          tn = TreeViewList.Nodes[i];
          groupName = tn.Text;
          for (int j = 0; j < tn.Nodes.Count; j++)
          {
            userName = tn.Nodes[j].ID;
            if (tn.Nodes[j].Checked)
            {
              if (!sd.GroupExist(groupName))
                sd.AddGroup(groupName);
              if (!sd.UserExist(userName))
                sd.AddUser(userName);
              if (!sd.RelationExist(userName, groupName))
                sd.AddRelation(userName, groupName);
            }
            else
            {
              if (sd.RelationExist(userName, groupName))
                sd.DeleteRelation(userName, groupName);
              relations = sd.GetUserRelations(userName);
              relations = sd.GetGroupRelations(groupName);
              if (relations.Length == 0 && sd.GroupExist(groupName))
                sd.DeleteGroup(groupName);
            }
          }
        }
      }

    }

    /// <summary>
    /// LiveValidation and Mixed keep groups only: each top-level node adds or removes the group
    /// named by its Text, and children are ignored.
    /// </summary>
    private void saveLiveOrMixed()
    {
      for (int i = 0; TreeViewList.Nodes.Count > i; i++)
      {
        tn = TreeViewList.Nodes[i];
        if (tn.Checked)
        {
          if (!sd.GroupExist(tn.Text))
            sd.AddGroup(tn.Text);
        }
        else
          if (sd.GroupExist(tn.Text))
          sd.DeleteGroup(tn.Text);
      }
    }

    /// <summary>
    /// Saves the tree, then only when a result list is shown, stores the radio and checkbox choices
    /// in sd and persists under "Client" or "Extranet". The window closes in every case.
    /// </summary>
    private void bntOK_Click(object sender, System.EventArgs e)
    {
      Save(show);
      if (TreeViewList.Nodes[0].Type != "noNodes")
      { 
        if (RadioByUsers.Checked)
          sd.Show = "users";
        else
          sd.Show = "groups";
        if (RadioByFullName.Checked)
          sd.CategoriseAfter = "Full name";
        else
          sd.CategoriseAfter = "ID";
        // Matches initialiseSubItems, so Replicate mode always stores SubItems as true.
        if (chkSubItems.Checked || mode == "Replicate")
          sd.SubItems = true;
        else
          sd.SubItems = false;
        if (Request.QueryString.Get("Configure") == "Sitecore")
          sd.saveUserGroupLists("Client");
        else
          sd.saveUserGroupLists("Extranet");
      }
      Page.RegisterStartupScript("close", "<script language='javascript'>window.close();</script>");
    }

    /// <summary>
    /// Puts the tables snapshotted on first load back into sd and closes without saving, which
    /// reverts changes made by earlier Save calls.
    /// </summary>
    private void bntCancel_Click(object sender, System.EventArgs e)
    {
      sd.Users = (DataTable)Session["Users"];
      sd.Groups = (DataTable)Session["Groups"];
      sd.Memberships = (DataTable)Session["Memberships"];
      Page.RegisterStartupScript("close", "<script language='javascript'>window.close();</script>");
    }

  }
}
