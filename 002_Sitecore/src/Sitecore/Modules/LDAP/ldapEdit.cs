/*
 * Lets an administrator choose which directory users or groups are mirrored into Sitecore, for the
 * client side when the query string has security=client and for the extranet side otherwise.
 * Page_Load picks the settings and, on the first request only, checks for an administrator, tests
 * the directory connection and reloads the added users and groups. A search queries the directory
 * with an LDAP filter, keeps the rows in the shared settings object and splits them into the
 * not-yet-added list and the added list or tree. Add and remove change Sitecore through
 * BaseSecurity, write XML files and reload the lists.
 */
using System.Web.UI.WebControls;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Data;
using System.DirectoryServices;
using System.Web.UI;
using Sitecore.Configuration;
using Sitecore.SecurityModel;
using Sitecore.Data.Items;
using Sitecore.Caching;

namespace Sitecore.Modules.LDAP
{
	public class ldapEdit : UserControl
	{
		
		protected ListBox ListboxAdded;
		
		protected ListBox ListBoxFromDirectory;
		
		protected Button BtnAdd;

		
		protected Button BtnRemove;
		
		protected RadioButton RadioButtonUsers;
		
		protected RadioButton RadioButtonGroups;
		
		protected Label LabelBasedOn;
		
		protected RadioButton RadiobuttonAccount;
		
		protected TextBox txtSearch;
		
		protected Button BtnSearch;
		
		protected RadioButton RadiobuttonFullname;
		
		protected Button BtnBack;
		
		protected Label lblHeadline;
		
		protected Label LblStartsWith;
		
		protected Label LblFind;
		
		protected Label LblFromDirectory;
		
		protected Label lblSecurity;
		
		protected Label lblLocation;
		
		protected TextBox txtLocation;
		
		protected Image Image1;
		
		protected Label lblHeadline2;
		
		protected Label lblErr;
		
		protected Panel panelError;
		
		protected Panel panelContent;
		
		protected Label lblValidation;
		
		protected CheckBox CheckBoxGroupMembers;
		
		protected CheckBox CheckBoxNestedGroups;
		
		protected TreeView TreeViewAdded;
		
		/// <summary>
		/// Does the directory and Sitecore work for every handler; like the control itself, a new
		/// instance comes with each request.
		/// </summary>
		private BaseSecurity security = new BaseSecurity();
		
		/// <summary>
		/// Set on every Page_Load from the query string; because Load runs before postback event
		/// handlers, all handlers see the right side.
		/// </summary>
		private bool isClient;
		
		/// <summary>
		/// Turned on only in AddNewRole, for mixed or replication mode with the members box ticked,
		/// and passed to AddRole.
		/// </summary>
		private bool addMembers = false;
		
		private XmlDocument xDoc;
		
		private Sitecore.SecurityModel.Domain domain;
		
		private Settings settings;
		
		private SettingsData sd;
		
		/// <summary>
		/// Both folders are resolved by AddSitecoreFolder at the start of each add and stay null
		/// when the location box is empty.
		/// </summary>
		private Item roleFolder = null;
		
		private Item userFolder = null;
		
		/// <summary>
		/// Runs on every request; isClient, sd and the list visibility are set before the
		/// IsPostBack split, so postback handlers can use them.
		/// </summary>
		private void Page_Load(object sender, EventArgs e)
		{
			settings = AbstractSecurity.ldapSettings;
			
			DirectoryEntry connection;
			
			// Check if client or extranet setting
			if (Request.QueryString["security"] == "client")
			{
				isClient = true;
				sd = settings.ClientSettings;
			}
			else
			{
				isClient = false;
				sd = settings.ExtranetSettings;
			}
			
			// Setup main listbox
			if (RadioButtonUsers.Checked)
			{
				ListboxAdded.Visible = true;
				TreeViewAdded.Visible = false;
				CheckBoxNestedGroups.Visible = false;
			}
			else
			{
				TreeViewAdded.Visible = true;
				ListboxAdded.Visible = false;
				CheckBoxNestedGroups.Visible = true;
			}
			
			// The administrator check, connection test and loading of added users and groups
			// happen on the first request only; postbacks skip them.
			if (!IsPostBack)
			{
                domain = AbstractSecurity.ldapUtil.ReturnDomain(true);
                if ((domain.CurrentUser == null) || (!domain.CurrentUser.IsAdministrator))
				{
					panelContent.Visible = false;
					panelError.Visible = true;
					lblHeadline2.Text = "You have to be administrator to use this module!";
					lblErr.Visible = false;
				}
				else
				{
					// Opened only to prove the directory can be reached with the configured
					// account; a null result shows the error panel.
					connection = security.CreateConnection(sd.Username, sd.Password, sd.Server, sd.Secure);
					
					if ((connection == null))
					{
						panelContent.Visible = false;
						panelError.Visible = true;
					}
					else
					{
						// close connection - A connection will be opened later when needed
						connection.Close();
						
						// Setup the layouts ---------
						if (!isClient)
							lblHeadline.Text = "Configure Sitecore Extranet Security";
						
						// Sort by
						if (sd.SortbyAccountname)
							RadiobuttonAccount.Checked = true;
						else
							RadiobuttonFullname.Checked = true;

                        // Live validation fixes the form to groups sorted by account name and
                        // hides the group-members option.
                        if (sd.IsLiveValidation)
                        {
                            RadioButtonGroups.Checked = true;
                            txtLocation.Text = sd.InsertGroupLocation;
							RadioButtonUsers.Enabled = false;
                            RadiobuttonAccount.Checked = true;
                            RadiobuttonFullname.Enabled = false;
                            CheckBoxGroupMembers.Visible = false;
                        }

						// Group membership (add users when groups have been added)
						CheckBoxGroupMembers.Checked = sd.AddGroupmembers;
						
						// Find users/groups
						if (sd.IsMixed || sd.IsReplication)
						{
							if (sd.FindUsers)
							{
								txtLocation.Text = sd.InsertUserLocation;
								RadioButtonUsers.Checked = true;
								RadioButtonGroups.Checked = false;
                                CheckBoxGroupMembers.Visible = false;
							}
							else
							{
								txtLocation.Text = sd.InsertGroupLocation;
								RadioButtonGroups.Checked = true;
								RadioButtonUsers.Checked = false;
                                RadiobuttonAccount.Checked = true;
                                RadiobuttonFullname.Enabled = false;
								CheckBoxGroupMembers.Visible = true;
							}
							
							// update users
							settings.IncludedUsers = security.UpdateAddedUsers(isClient, sd.UpdateMemberships);
						}
						
						// Show main page
						panelContent.Visible = true;
						panelError.Visible = false;
						// Refreshed in every mode, since FillRoleBox and RemoveGroups read
						// XmlGroups.
						settings.XmlGroups = security.UpdateAddedGroups(isClient);
					}
				}
			}
		}
		
		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.RadioButtonUsers.CheckedChanged += new EventHandler(this.RadioButton_CheckedChanged);
			this.RadiobuttonAccount.CheckedChanged += new EventHandler(this.RadiobuttonAccount_CheckedChanged);
			this.RadioButtonGroups.CheckedChanged += new EventHandler(this.RadioButton_CheckedChanged);
			this.RadiobuttonFullname.CheckedChanged += new EventHandler(this.RadiobuttonAccount_CheckedChanged);
			this.BtnSearch.Click += new EventHandler(this.BtnSearch_Click);
			this.BtnAdd.Click += new EventHandler(this.BtnAdd_Click);
			this.BtnRemove.Click += new EventHandler(this.BtnRemove_Click);
			this.BtnBack.Click += new EventHandler(this.BtnBack_Click);
			this.Load += new EventHandler(this.Page_Load);
		}
		#endregion
		
		/// <summary>
		/// Turns the form into a DataTable filter and sort for SetListboxes and fills columns: 0
		/// and 1 are the two display fields in sort order, 2 the account field, 3 the membership or
		/// members field. For a users search of ab sorted by account, the filter is ldapUseraccount
		/// LIKE 'ab*' and the sort ldapUseraccount ASC.
		/// </summary>
		private void LoadListBoxes(string txtValidation)
		{
			lblValidation.Text = txtValidation;
			string[] columns = new string[4];
			string accountField = "";
			
			// Find out what is to be search for; users or groups
			if (RadioButtonUsers.Checked)
			{
				accountField = "ldapUseraccount";
				columns[3] = "ldapMembership";
			}
			else
			{
				accountField = "ldapGroupaccount";
				columns[3] = "ldapMembers";
			}
			
			// setup filter
			columns[2] = accountField;
			string strFilter = "";
			
			// An empty search leaves the filter empty, so Select returns every row.
			if (txtSearch.Text != "")
			{
				// what sort
				if (RadiobuttonAccount.Checked)
					strFilter = accountField + " LIKE ";
				else
					strFilter = "FullName LIKE ";
				// Brackets and % are literal here, as in the directory search, and so is a * inside the
				// text: LIKE takes a wildcard only at the start or the end of its pattern.
				strFilter = strFilter + "'" + System.Text.RegularExpressions.Regex.Replace(txtSearch.Text.Replace("'", "''"), @"[\[\]%]|(?<=.)\*(?=.)", "[$0]") + "*'";
			}
			
			// Set sort
			string strSort = "";
			// The sort field also comes first in the shown text.
			if (RadiobuttonAccount.Checked)
			{
				strSort = accountField + " ASC";
				columns[0] = accountField;
				columns[1] = "FullName";
			}
			else
			{
				strSort = "FullName ASC";
				columns[1] = accountField;
				columns[0] = "FullName";
			}
			
			SetListboxes(strFilter, strSort, columns);
		}
		
		/// <summary>
		/// Filters twice: an LDAP filter limits what the directory returns, then the DataTable
		/// filter and sort from LoadListBoxes narrow and order those rows before they are split
		/// between the lists.
		/// </summary>
		private void SetListboxes(string filter, string sort, string[] columns)
		{
			DataRow[] rows;
			DataTable directoryTable;
			string filterString;
			string strSearch = txtSearch.Text;
			
			// get data
			if (RadioButtonUsers.Checked)
			{
				// Get filter
				if (strSearch == "")
				{
					// With no search text only the configured base filter is used, wrapped in (&
					// ).
					filterString = "(&" + sd.GetDirectoryUsers + ")";
				}
				else
				{
					// Escapes as LDAP filter hex codes, backslash first so the backslashes added
					// for parentheses are not escaped again; * is left so it still works as a
					// wildcard. Then smi becomes smi*, while a lone * stays as it is.
					strSearch = strSearch.Replace("\\", "\\5c").Replace("(", "\\28").Replace(")", "\\29");
					
					// add wildcard
					if (strSearch != "*")
						strSearch += "*";
					
					string strFind;
					// The account or full-name template from the settings has its $user
					// placeholder replaced by the search text.
					if (RadiobuttonAccount.Checked)
						strFind = sd.GetDirectoryUser.Replace("$user", strSearch);
					else
						strFind = sd.GetDirectoryFullname.Replace("$user", strSearch);
					
					// Both the base filter and the search part must match.
					filterString = "(&" + sd.GetDirectoryUsers + strFind + ")";
				}
				
				directoryTable = security.GetUsers(isClient, filterString);
				// Kept in the shared settings so BtnAdd_Click can find the chosen rows on a later
				// postback.
				settings.RemainingUsers = directoryTable;
				rows = directoryTable.Select(filter, sort);
			}
			else
			{
				if (strSearch == "")
				{
					filterString = "(&" + sd.GetDirectoryGroups + ")";
				}
				else
				{
					strSearch = strSearch.Replace("\\", "\\5c").Replace("(", "\\28").Replace(")", "\\29");
					
					// add wildcard
					if (strSearch != "*")
					{
						strSearch += "*";
					}
					
					string strFind;
					// Group templates use the $group placeholder; there is no full-name variant.
					strFind = sd.GetDirectoryGroup.Replace("$group", strSearch);
					filterString = "(&" + sd.GetDirectoryGroups + strFind + ")";
				}
				
				directoryTable = security.GetGroups(isClient, filterString);
				settings.RemainingGroups = directoryTable;
				rows = directoryTable.Select(filter, sort);
			}
			
			// empty list
			ListboxAdded.Items.Clear();
			ListBoxFromDirectory.Items.Clear();
			TreeViewAdded.Nodes.Clear();
			
			string includedFilter = "";
			// add data to listbox
			if (RadioButtonUsers.Checked)
			{
				foreach (DataRow dr in rows)
				{
					// add users
					string account = ((string)(dr["ldapUseraccount"])).Replace("'", "''");
					includedFilter = "ldapUseraccount = '" + account + "'";
					DataRow[] includedRows = settings.IncludedUsers.Select(includedFilter);
					
					// A user already in the added-users table goes to the added list; any other
					// goes to the directory list.
					if ((includedRows.Length == 0))
					{
						ListBoxFromDirectory.Items.Add(GetListItem(dr, columns));
					}
					else
					{
						ListboxAdded.Items.Add(GetListItem(dr, columns));
					}
				}
			}
			else
			{
				FillRoleBox(rows, columns);
			}
		}
		
		// fill listbox with roles
		private void FillRoleBox(DataRow[] rows, string[] columns)
		{
			// Groups already in the main list of XmlGroups become tree nodes with their nested
			// groups; the rest go to the directory list.
			foreach (DataRow dr in rows)
			{
				string groupAccount = ((string)(dr["ldapGroupaccount"]));
				if ((!settings.XmlGroups.IsGroupInMainList(groupAccount)))
				{
					ListBoxFromDirectory.Items.Add(GetListItem(dr, columns));
				}
				else
				{
					XmlNode xNode = settings.XmlGroups.GetMainGroupByName(groupAccount);
					TreeViewAdded.Nodes.Add(GetTreeNode(xNode));
				}
			}
		}
		
		// return treenode
		private TreeNode GetTreeNode(XmlNode xmlNode)
		{
			// Builds a top-level node for the group with one child per nested group; children show
			// no checkbox, so only main groups can be ticked for removal. Any exception gives
			// null.
			try
			{
				string groupAccount = XMLGroups.GetGroupAccount(xmlNode);
				
				TreeNode mainNode = new TreeNode(groupAccount, groupAccount);
				mainNode.Checked = false;
				mainNode.Selected = false;
				
				foreach (XmlNode x in settings.XmlGroups.GetNestedGroups(groupAccount))
				{
					TreeNode node = new TreeNode();
					node.Value = XMLGroups.GetGroupAccount(x);
					node.Text = node.Value;
					node.ShowCheckBox = false;
					mainNode.ChildNodes.Add(node);
				}
				return mainNode;
			}
			catch (Exception e)
			{
				return null;
			}
		}
		
		// return listitem
		private ListItem GetListItem(DataRow dr, string[] columns)
		{
			// Text and value follow the columns layout from LoadListBoxes: for user jdoe named
			// John Doe sorted by account, the text is jdoe (John Doe) and with membership x the
			// value is jdoe|x. Groups show only the account. Any exception gives null.
			try
			{
				string groupText = dr[columns[2]].ToString();
				if (columns[2] == "ldapUseraccount")
					groupText = dr[columns[0]].ToString() + " (" + dr[columns[1]].ToString() + ")";
				
				string acc = dr[columns[2]].ToString() + "|" + dr[columns[3]].ToString();
				
				return new ListItem(groupText, acc);
			}
			catch (Exception e)
			{
				return null;
			}
		}
		
		/// <summary>
		/// Target folders are resolved first because AddUser and AddNewRole use them. An exception
		/// for one selected entry, such as no matching row, is caught so the rest are still tried.
		/// For users each item replaces msg with its own result, so the last user's result is
		/// shown; AddNewRole keeps the earlier message unless its add fails.
		/// </summary>
		private void BtnAdd_Click(object sender, EventArgs e)
		{
			string msg = "";
			
			// Add sitecore folder
			AddSitecoreFolder();
			
			// Add userData
			foreach (ListItem li in ListBoxFromDirectory.Items)
			{
				if (li.Selected == true)
				{
					try
					{
						DataRow[] row = null;
						DataRow mainRow = null;
						string filter = GetFilter(li.Value, RadioButtonUsers.Checked);
						
						if (RadioButtonUsers.Checked)
						{
							row = settings.RemainingUsers.Select(filter);
							mainRow = row[0];
							
							msg = AddUser(mainRow, false);
						}
						else
						{
							msg = AddNewRole(filter, msg);
						}
					}
					catch (Exception ex)
					{
					}
				}
			}
			// Changes are written first; then in mixed or replication mode users are
			// resynchronised with memberships, since an added group may have brought in members.
			SaveChanges(RadioButtonUsers.Checked);
			if (RadioButtonGroups.Checked && (sd.IsMixed || sd.IsReplication))
				security.UpdateAddedUsers(isClient, true);
			
			
			// Reloading re-queries the directory, so the lists show the new state together with
			// msg.
			LoadListBoxes(msg);
		}
		
		/// <summary>
		/// Looks up the group's row, adds the role with the chosen folders and options, and returns
		/// either the message passed in or a failure text when AddRole gives null.
		/// </summary>
		private string AddNewRole(string strFilter, string msg)
		{
			DataRow[] row = settings.RemainingGroups.Select(strFilter);
			DataRow mainRow = row[0];
			RoleItem role;
			
			if ((sd.IsMixed || sd.IsReplication) && CheckBoxGroupMembers.Checked)
				addMembers = true;
			
			role = security.AddRole(sd, mainRow, isClient, roleFolder, addMembers, userFolder, CheckBoxNestedGroups.Checked);
			
			if ((role != null))
			{
				settings.RemainingGroups.Rows.Remove(mainRow);
			}
			else
			{
				msg = "Could not add the group. Properly because the group already exists or it contains an illegal character!";
			}
			return msg;
		}
		
		/// <summary>
		/// The location text is appended to /sitecore/users or /sitecore/roles: /ldap/staff gives
		/// /sitecore/users/ldap/staff, and if that item is missing AddFolder gets the parts '',
		/// 'ldap' and 'staff'. An empty location leaves both folders null.
		/// </summary>
		private void AddSitecoreFolder()
		{
			string userLocation = txtLocation.Text;
			Sitecore.Data.Database db;
			string insertLocation;
			
			if ((userLocation != ""))
			{
				// init database
                db = AbstractSecurity.ldapUtil.ReturnDatabase(isClient);
				
				// Users
				if (RadioButtonUsers.Checked)
				{
					userFolder = db.Items["/sitecore/users" + userLocation];
					if ((userFolder == null))
					{
						// create folder
						userFolder = security.AddFolder(true, userLocation.Split('/'), isClient, db);
					}
				}
				
				// create users when group membership
				if (RadioButtonGroups.Checked && CheckBoxGroupMembers.Checked && (sd.IsMixed || sd.IsReplication))
				{
					// Members of added groups go to the configured user location, not the one in
					// the text box.
					insertLocation = sd.InsertUserLocation;
					userFolder = db.Items["/sitecore/users" + insertLocation];
					if ((userFolder == null))
					{
						// create folder
						userFolder = security.AddFolder(true, insertLocation.Split('/'), isClient, db);
					}
				}
				
				// Roles
				if (RadioButtonGroups.Checked)
				{
					roleFolder = db.Items["/sitecore/roles" + userLocation];
					if ((roleFolder == null))
					{
						// create folder
						roleFolder = security.AddFolder(false, userLocation.Split('/'), isClient, db);
					}
				}
			}
		}
		
		/// <summary>
		/// Returns an empty string on success and, for a group member, on failure too; a plain
		/// failure gives a message and an exception the general one. On success the row leaves
		/// RemainingUsers.
		/// </summary>
		private string AddUser(DataRow drUser, bool isGroupmember)
		{
			try
			{
				// Try to add user
				UserItem user = security.AddUser(drUser, isClient, userFolder, false);
				
				// Check if User is sucessfully added
				if ((user != null))
				{
					// remove from list
					settings.RemainingUsers.Rows.Remove(drUser);
				}
				else if ((isGroupmember == false))
				{
					// Display information
					return "Could not add the user. Properly because the user already exists or it contains an illegal character!!";
				}
				return "";
			}
			catch (Exception e)
			{
				return "Could not add all the users";
			}
		}
		
		/// <summary>
		/// Removes the ticked groups or selected users, saves, resynchronises users for groups in
		/// mixed or replication mode as BtnAdd_Click does, and reloads.
		/// </summary>
		private void BtnRemove_Click(object sender, EventArgs e)
		{
			// Check if user or roles are to be removed
			if (RadioButtonUsers.Checked)
			{
				// Remove user
				RemoveUsers();
			}
			else
			{
				// Remove role
				RemoveGroups();
			}

			SaveChanges(RadioButtonUsers.Checked);
			
			if (RadioButtonGroups.Checked && (sd.IsMixed || sd.IsReplication))
				security.UpdateAddedUsers(isClient, true);

			LoadListBoxes("");
		}
		
		/// <summary>
		/// For each ticked top-level node the main role is removed, then each nested role whose
		/// group appears only once in XmlGroups, a count taken before this group leaves XmlGroups.
		/// The credential cache for the side's database is cleared after each group.
		/// </summary>
		private void RemoveGroups()
		{
			foreach (TreeNode treeNode in TreeViewAdded.Nodes)
			{
				if (treeNode.Checked)
				{
					// Remove role
					security.RemoveRole(settings.XmlGroups.GetMainGroupID(treeNode.Value), isClient);
					
					// Get nested subgroups
					List<XmlNode> xNodes = settings.XmlGroups.GetNestedGroups(treeNode.Value);
					if (xNodes != null)
					{
						foreach (XmlNode xNode in xNodes)
						{
							string strGroup = XMLGroups.GetGroupAccount(xNode);
							// Remove the nested role if it is only used once
							if (settings.XmlGroups.GetGroupsCount(strGroup) == 1)
							{
								security.RemoveRole(XMLGroups.GetID(xNode), isClient);
							}
						}
					}
					settings.XmlGroups.RemoveGroup(treeNode.Value);
					CredentialCache.Clear(AbstractSecurity.ldapUtil.ReturnDatabase(isClient));
				}
			}
		}
		
		/// <summary>
		/// Each selected user's row is found in the added-users table by account; the Sitecore user
		/// is removed by the stored ID and the row dropped, so SaveChanges writes the file without
		/// it. Errors for one user are caught and the rest continue.
		/// </summary>
		private void RemoveUsers()
		{
			foreach (ListItem li in ListboxAdded.Items)
			{
				if (li.Selected == true)
				{
					try
					{
						DataRow[] row = null;
						DataRow mainRow = null;
						string filter = GetFilter(li.Value, RadioButtonUsers.Checked);
						
						if (RadioButtonUsers.Checked)
						{
							row = settings.IncludedUsers.Select(filter);
							mainRow = row[0];
							security.RemoveUser(mainRow["ID"].ToString(), isClient);
							settings.IncludedUsers.Rows.Remove(mainRow);
						}
					}
					catch (Exception ex)
					{
					}
				}
			}
		}
		
		private void BtnSearch_Click(object sender, EventArgs e)
		{
			LoadListBoxes("");
		}
		
		/// <summary>
		/// Builds an equality filter on the account part of a list value: o'brien|x gives
		/// ldapUseraccount = 'o''brien'.
		/// </summary>
		private string GetFilter(string selectedValue, bool users)
		{
			// Get correct filter name
			string strFilter;
			if (users)
				strFilter = "ldapUseraccount = ";
			else
				strFilter = "ldapGroupaccount = ";
			
			strFilter += GetValues(selectedValue, true);
			
			return strFilter;
		}
		
		private string GetValues(string selectedValue, bool accountName)
		{
			// The account is the text before the first |.
			string[] acc = selectedValue.Split('|');
			if (accountName)
			{
				return "'" + acc[0].Replace("'", "''") + "'";
			}
			return acc[1];
		}
		
		/// <summary>
		/// Saves the form's choices first, then writes the added-users table to ldapClientUsers.xml
		/// or ldapExtranetUsers.xml under DataFolder as a Users data set, and saves the groups
		/// through XmlGroups.Save.
		/// </summary>
		private void SaveChanges(bool isUser)
		{
			Save();
			
			string path = AbstractSecurity.DataFolder;
			string groupPath = AbstractSecurity.DataFolder;
			DataSet ds;
			    
			// set filename
			if (isClient)
			{
				path += "/ldapClientUsers.xml";
				groupPath += "/ldapClientGroups.xml";
			}
			else
			{
				path += "/ldapExtranetUsers.xml";
				groupPath += "/ldapExtranetGroups.xml";
			}
			
			
			// save users
			if ((settings.IncludedUsers != null))
			{
				ds = new DataSet("Users");
				// The name is set before Copy so the copy, and its XML elements, carry AddedUser.
				settings.IncludedUsers.TableName = "AddedUser";
				ds.Tables.Add(settings.IncludedUsers.Copy());
				ds.WriteXml(path);
			}
			
			// save groups
			if (settings.IncludedGroups != null)
			{
				settings.XmlGroups.Save(isClient);
			}
		}
		
		/// <summary>
		/// Save runs first because Response.Redirect ends the response, and code after it would not
		/// run.
		/// </summary>
		private void BtnBack_Click(object sender, EventArgs e)
		{
			Save();
			Response.Redirect("LDAP.aspx");
		}
		
		/// <summary>
		/// Shared by both mode radios: loads the stored location for the new mode, sets the mode's
		/// controls, clears the search and all lists so results of the other mode are not left, and
		/// saves the choices.
		/// </summary>
		private void RadioButton_CheckedChanged(object sender, EventArgs e)
		{
			// Set controller
			if (RadioButtonUsers.Checked)
			{
				txtLocation.Text = sd.InsertUserLocation;
				RadiobuttonFullname.Enabled = true;
				CheckBoxGroupMembers.Visible = false;
				ListboxAdded.Visible = true;
				TreeViewAdded.Visible = false;
				CheckBoxNestedGroups.Visible = false;
			}
			else
			{
				txtLocation.Text = sd.InsertGroupLocation;
				// Groups are always listed by account name.
				RadiobuttonAccount.Checked = true;
				RadiobuttonFullname.Enabled = false;
				
				// Group members
				if (sd.IsMixed | sd.IsReplication)
					CheckBoxGroupMembers.Visible = true;
				
				TreeViewAdded.Visible = true;
				ListboxAdded.Visible = false;
				CheckBoxNestedGroups.Visible = true;
			}
			
			// empty search-textbox, listbox and treeview
			txtSearch.Text = "";
			ListBoxFromDirectory.Items.Clear();
			ListboxAdded.Items.Clear();
			TreeViewAdded.Nodes.Clear();
			Save();
		}
		
		/// <summary>
		/// A new sort order clears the lists; the next search fills them in that order.
		/// </summary>
		private void RadiobuttonAccount_CheckedChanged(object sender, EventArgs e)
		{
			ListBoxFromDirectory.Items.Clear();
			ListboxAdded.Items.Clear();
			
			Save();
		}
		
		// Save settings
		private void Save()
		{
			// Copies the form's choices into sd; the location box goes to the user or group
			// location by mode, and SaveSearchSetting persists them.
			sd.SortbyAccountname = RadiobuttonAccount.Checked;
			sd.FindUsers = RadioButtonUsers.Checked;
			sd.AddGroupmembers = CheckBoxGroupMembers.Checked;
			
			if (RadioButtonUsers.Checked)
				sd.InsertUserLocation = txtLocation.Text;
			else
				sd.InsertGroupLocation = txtLocation.Text;
			
			sd.SaveSearchSetting(sd, isClient);
		}
	}
	
}
