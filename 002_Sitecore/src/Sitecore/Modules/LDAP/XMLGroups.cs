namespace Sitecore.Modules.LDAP {

	using System.Collections.Generic;
	using System.Data;
	using System.IO;
	using System.Xml;
	/// <summary>
	/// Keeps the selected groups as AddedGroup nodes under a Groups root, each with an optional
	/// NestedGroups folder of NestedGroup children, and mirrors them into a flat DataTable.
	/// </summary>
	public class XMLGroups {
		#region "Member Variables"
		// Atribute indicator
		private const string nestedAttributeName = "isNested";
		// Nested folder name
		private const string nestedFolderName = "NestedGroups";
		// Nested group node name
		private const string nestedGroupNodeName = "NestedGroup";
		// Group account name
		private const string ldapGroupAccountName = "ldapGroupaccount";
		// Group profile name
		private const string ldapGroupFieldName = "ldapGroupfield";
		// Ldap ID
		private const string ldapIDName = "ID";
		/// <summary>
		/// The xml document containing added groups
		/// </summary>
		private XmlDocument xmlGroups;
		/// <summary>
		/// Plain document does not contatain a nested folder
		/// </summary>
		private XmlDocument plain;
		/// <summary>
		/// A datatable impelementation of the underlying XML document
		/// </summary>
		private DataTable dataTable;
		#endregion

		#region "Constructors"
		/// <summary>
		/// Empty document with just the Groups root, used when no stored file is wanted.
		/// </summary>
		public XMLGroups() {
			xmlGroups = new XmlDocument();
			xmlGroups.AppendChild(xmlGroups.CreateElement("Groups"));
			BuildPlainDocument();
		}

		/// <summary>
		/// Loads the stored file for the chosen side, so a missing or unreadable file throws
		/// FileNotFoundException here.
		/// </summary>
		public XMLGroups(bool isClient) {
			LoadGroupXML(isClient);
			BuildPlainDocument();
		}
		#endregion

		#region "Methods"
		public void Save(bool isClient) {
			string fileToStore = GetFileName(isClient);
			// Overwrites the client or extranet file, depending on the flag, with the whole
			// current document.
			xmlGroups.Save(fileToStore);
		}

		public void AddGroup(string groupAccount, string groupField, string id, bool isNested) {
			// Only the main list is checked, so a group that is already nested elsewhere can still
			// be added as a main group.
			if (!IsGroupInMainList(groupAccount)) {
				XmlNode groupNode = CreateGroupNode("AddedGroup", groupAccount, groupField, id, xmlGroups.DocumentElement, isNested);
				xmlGroups.DocumentElement.AppendChild(groupNode);
				// The plain document and DataTable are rebuilt after every change so GetDataTable
				// stays in step.
				BuildPlainDocument();
			} else {
				throw new System.Data.DuplicateNameException("LDAP: Group already in list");
			}
		}

		public void AddNestedGroup(string groupAccount, string groupField, string id, string parentGroup) {
			// Proceeds only when the parent is a main group and is not itself nested anywhere;
			// otherwise the call silently does nothing.
			if (!(IsGroupInNestedList(parentGroup) || !IsGroupInMainList(parentGroup))) {
				XmlNode parentNode = GetMainGroupByName(parentGroup);
				XmlNode nestedFolderNode = GetNestedFolderNode(parentNode);
				AddNestedGroupNode(groupAccount, groupField, id, nestedFolderNode);
				BuildPlainDocument();
			}
		}

		/// <summary>
		/// Removes the group in both lists and their occurences in lists that are nested in it.
		/// </summary>
		public void RemoveGroup(string groupAccount) {
			XmlNode mainNode = GetMainGroupByName(groupAccount);
			if (mainNode != null) {
				xmlGroups.DocumentElement.RemoveChild(mainNode);
			}
			// Group names are pasted into the XPath inside double quotes, so a name containing a
			// double quote breaks the query.
			string xpathQuery = string.Format("self::Groups/AddedGroup/{0}/{1}[{2}=\"{3}\"]", nestedFolderName, nestedGroupNodeName, ldapGroupAccountName, groupAccount);
			XmlNodeList listOfnestedGroups = xmlGroups.DocumentElement.SelectNodes(xpathQuery);
			// Removes every nested copy of the group under every parent, not just the first match.
			foreach (XmlNode n in listOfnestedGroups) {
				n.ParentNode.RemoveChild(n);
			}
			BuildPlainDocument();
		}

		public bool IsGroupInNestedList(string nestedGroupName, string parentGroupName) {
			return GetNestedGroupNode(nestedGroupName, parentGroupName) != null;
		}

		public bool IsGroupInNestedList(string nestedGroupName) {
			//Problem: xpath query only returns first match of selectSingleNode
			string xpathQuery = string.Format("self::Groups/AddedGroup/{0}/{1}[{2}=\"{3}\"]", nestedFolderName, nestedGroupNodeName, ldapGroupAccountName, nestedGroupName);
			// SelectSingleNode is used only to test existence, so one match anywhere is enough.
			var result = xmlGroups.DocumentElement.SelectSingleNode(xpathQuery);
			return (result != null);
		}

		public bool IsGroupInMainList(string groupName) {
			return GetMainGroupByName(groupName) != null;
		}

		public bool IsGroupInCommonList(string groupName) {
			return IsGroupInMainList(groupName) || IsGroupInNestedList(groupName);
		}

		#region "Get"
		public DataTable GetDataTable() {
			return dataTable;
		}

		/// <summary>
		/// Returns a list of all main groups.
		/// </summary>
		/// <returns>List of main groups.</returns>
		public List<XmlNode> GetMainGroups() {
			XmlNodeList groups = xmlGroups.SelectNodes("/Groups/AddedGroup");
			List<XmlNode> returnGroups = new List<XmlNode>();
			foreach (XmlNode n in groups) {
				returnGroups.Add(n);
			}
			return returnGroups;
		}

		/// <summary>
		/// Returns a list of all nested groups.
		/// </summary>
		/// <returns>List of ALL nested groups.</returns>
		public List<XmlNode> GetNestedGroups() {
			List<XmlNode> returnGroups = new List<XmlNode>();
			List<string> groupAccounts = new List<string>();

			string xpathQuery = string.Format("/Groups/AddedGroup/{0}/{1}", nestedFolderName, nestedGroupNodeName);
			XmlNodeList groups = xmlGroups.SelectNodes(xpathQuery);

			foreach (XmlNode n in groups) {
				string groupAccount = GetGroupAccount(n);
				// The same group can be nested under several parents; only its first occurrence is
				// returned.
				if (!groupAccounts.Contains(groupAccount)) { //dont add twice
					returnGroups.Add(n);
					groupAccounts.Add(groupAccount);
				}
			}
			return returnGroups;
		}

		/// <summary>
		/// Return a list of nested group nodes for a specific parent group node.
		/// </summary>
		/// <param name="parentGroup">Parent group name.</param>
		/// <returns>List of chiled nodes i.e. nested groups.</returns>
		public List<XmlNode> GetNestedGroups(string parentGroup) {
			XmlNode group = GetMainGroupByName(parentGroup);
			if (group == null) {
				// Null, not an empty list, means the parent is not a main group.
				return null;
			}

			string xpathQuery = string.Format("{0}/{1}", nestedFolderName, nestedGroupNodeName);
			XmlNodeList nestedGroups = group.SelectNodes(xpathQuery);
			List<XmlNode> returnNodes = new List<XmlNode>();
			foreach (XmlNode n in nestedGroups) {
				returnNodes.Add(n);
			}
			return returnNodes;
		}

		/// <summary>
		/// Returns a list of all nested and main groups.
		/// </summary>
		public List<XmlNode> GetAllGroups() {
			XmlNodeList mainList = xmlGroups.SelectNodes("/Groups/AddedGroup");
			string xpathQuery = string.Format("/Groups/AddedGroup/{0}/{1}", nestedFolderName, nestedGroupNodeName);
			XmlNodeList nestedList = xmlGroups.SelectNodes(xpathQuery);
			List<string> groupAccounts = new List<string>();
			List<XmlNode> returnNodes = new List<XmlNode>();
			// Main groups come first, so a group that is both main and nested is returned as its
			// main node.
			foreach (XmlNode main in mainList) {
				string groupAccount = GetGroupAccount(main);
				returnNodes.Add(main);
				groupAccounts.Add(groupAccount);
			}
			foreach (XmlNode n in nestedList) {
				string groupAccount = GetGroupAccount(n);
				if (!groupAccounts.Contains(groupAccount)) {
					returnNodes.Add(n);
					groupAccounts.Add(groupAccount);
				}
			}
			return returnNodes;
		}

		/// <summary>
		/// Returns the group ID of group (or a sub group)
		/// </summary>
		public string GetGroupID(string name) {
			string mainGroup = GetMainGroupID(name);
			string subGroup = GetNestedGroupID(name);
			// The main group ID wins over a nested one when the name appears in both places.
			return (mainGroup ?? subGroup);
		}

		public string GetMainGroupID(string name) {
			XmlNode group = GetMainGroupByName(name);
			// Assumes every stored group has an ID child; a node without one throws here.
			return group != null ? group.SelectSingleNode(ldapIDName).InnerText : null;
		}

		public string GetNestedGroupID(string name) {
			XmlNode node = GetNestedGroupByName(name);
			return node != null ? node.SelectSingleNode(ldapIDName).InnerText : null;
		}

		public XmlNode GetNestedGroupByName(string name) {
			// Double quotes delimit the name here, as in the other queries, so names with a double
			// quote fail.
			string xpathQuery = string.Format("self::Groups/AddedGroup/{0}/{1}[{2}=\"{3}\"]", nestedFolderName, nestedGroupNodeName, ldapGroupAccountName, name);
			return xmlGroups.DocumentElement.SelectSingleNode(xpathQuery);
		}

		public XmlNode GetMainGroupByName(string groupName) {
			string xpathQuery = string.Format("self::Groups/AddedGroup[{0}=\"{1}\"]", ldapGroupAccountName, groupName);
			return xmlGroups.DocumentElement.SelectSingleNode(xpathQuery);
		}
 
		/// <summary>
		/// Counts the main entry plus each nested occurrence; for example, one main entry and
		/// nesting under two parents gives 3.
		/// </summary>
		public int GetGroupsCount(string groupName) {
			int retval = IsGroupInMainList(groupName) ? 1 : 0;
			string xpathQuery = string.Format("self::Groups/AddedGroup/{0}/{1}[{2}=\"{3}\"]", nestedFolderName, nestedGroupNodeName, ldapGroupAccountName, groupName);
			XmlNodeList list = xmlGroups.DocumentElement.SelectNodes(xpathQuery);
			if (list != null) {
				retval += list.Count;
			}
			return retval;
		}
		#endregion

		/// <summary>
		/// Removes the nested groups of a main group, keeping its account, field and ID elements, and
		/// rebuilds the plain document.
		/// </summary>
		public void ClearNested(string groupName) {
			XmlNode group = GetMainGroupByName(groupName);
			if (group != null) {
				XmlNodeList nested = group.SelectNodes(string.Format("{0}/{1}", nestedFolderName, nestedGroupNodeName));
				foreach (XmlNode n in nested) {
					n.ParentNode.RemoveChild(n);
				}
				BuildPlainDocument();
			}
		}

		#region "Static Getters"

		/// <summary>
		/// Returns the value of the Group Account name node.
		/// </summary>
		/// <param name="node">XmlNode (main or nested group).</param>
		/// <returns>The account name to return.</returns>
		/// <remarks>For use with the controls extending the CheckBoxList to show group names and check beging groups.</remarks>
		public static string GetGroupAccount(XmlNode node) {
			var result = node.SelectSingleNode(ldapGroupAccountName);
			return result.InnerText;
		}

		/// <summary>
		/// Returns the value of the Group Profile field.
		/// </summary>
		/// <param name="node">The node i.e. a main group node or a nested group. </param>
		/// <returns>The profile value in the node.</returns>
		/// <remarks>For use with the controls extending the CheckBoxList to show group profiles.</remarks>
		public static string GetGroupProfile(XmlNode node) {
			var result = node.SelectSingleNode(ldapGroupFieldName);
			return result.InnerText;
		}

		public static string GetID(XmlNode node) {
			var result = node.SelectSingleNode(ldapIDName);
			return result.InnerText;
		}
		#endregion

		/// <summary>
		/// Indicated if this is a nested node.
		/// </summary>
		/// <param name="node">The node to check if it is nested.</param>
		/// <returns>True if the node is indicated as a nested node, false otherwise.</returns>
		public static bool IsNestedNode(XmlNode node) {
			XmlAttribute att = node.Attributes[nestedAttributeName];
			// A missing attribute means not nested; a value other than "True" or "False" makes
			// bool.Parse throw.
			return (att != null) && bool.Parse(att.Value);
		}
		#endregion

		#region "Helper Functions"

		#region "Create Nodes"

		/// <summary>
		/// Adds a nested group node to the parent node.
		/// </summary>
		/// <param name="groupAccount">The group account of the inserted node.</param>
		/// <param name="groupField">The group field of the inserted node.</param>
		/// <param name="parentNode">The parent node to append the child node.</param>
		/// <returns>Returns the crearted node, otherwise null.</returns>
		private static XmlNode AddNestedGroupNode(string groupAccount, string groupField, string id, XmlNode parentNode) {
			return CreateGroupNode(
				nestedGroupNodeName,
				groupAccount,
				groupField,
				id,
				parentNode);
		}

		/// <summary>
		/// Appends the new node to parentNode itself, so callers must not append it again.
		/// </summary>
		private static XmlNode CreateGroupNode(string name, string groupAccount, string groupField, string id, XmlNode parentNode) {
			XmlNode newGroup = parentNode.OwnerDocument.CreateElement(name);
			{
				XmlNode groupAcc = parentNode.OwnerDocument.CreateElement(ldapGroupAccountName);
				groupAcc.InnerText = groupAccount;
				newGroup.AppendChild(groupAcc);
				XmlNode groupProfile = parentNode.OwnerDocument.CreateElement(ldapGroupFieldName);
				groupProfile.InnerText = groupField;
				newGroup.AppendChild(groupProfile);
				XmlNode ldapid = parentNode.OwnerDocument.CreateElement(ldapIDName);
				ldapid.InnerText = id;
				newGroup.AppendChild(ldapid);
			}
			parentNode.AppendChild(newGroup);
			return newGroup;
		}

		private static XmlNode CreateGroupNode(string name, string groupAccount, string groupField, string id, XmlNode parentNode, bool isNested) {
			XmlNode newNode = CreateGroupNode(name, groupAccount, groupField, id, parentNode);
			{
				XmlAttribute nested = newNode.OwnerDocument.CreateAttribute(nestedAttributeName);
				// bool.ToString writes "True" or "False", which is what IsNestedNode parses back.
				nested.Value = isNested.ToString();
				newNode.Attributes.Append(nested);
			}
			return newNode;
		}
		#endregion

		#region "Load and Save"
		private void LoadGroupXML(bool isClient) {
			string fileToLoad = GetFileName(isClient);
			try {
				xmlGroups = new XmlDocument();
				xmlGroups.Load(fileToLoad);
			} catch (System.Exception) {
				throw new FileNotFoundException("LDAP: settings file is not found");
			}
		}

		public string GetFileName(bool isClient) {
			string fileToLoad = AbstractSecurity.DataFolder;
			if (isClient) {
				fileToLoad += "/ldapClientGroups.xml";
			} else {
				fileToLoad += "/ldapExtranetGroups.xml";
			}
			return fileToLoad;
		}
		#endregion

		#region "Query Node Getters"
		private static XmlNode GetNestedFolderNode(XmlNode node) {
			XmlNode nestedFolderNode = node.SelectSingleNode(nestedFolderName);
			// Creates the NestedGroups folder the first time a group is nested under this parent.
			if (nestedFolderNode == null) {
				nestedFolderNode = node.OwnerDocument.CreateElement(nestedFolderName);
				node.AppendChild(nestedFolderNode);
			}
			return nestedFolderNode;
		}

		private XmlNode GetNestedGroupNode(string groupName, string parentGroupName) {
			XmlNode parentNode = GetMainGroupByName(parentGroupName);
			if (parentNode != null) {
				return GetNestedGroupNode(groupName, parentNode);
			} else return null;
		}

		private static XmlNode GetNestedGroupNode(string groupName, XmlNode parentGroupNode) {
			// Run from a main group node: its NestedGroups folder is a child of the context node.
			string xpathQuery = string.Format("{0}/{1}[{2}=\"{3}\"]", nestedFolderName, nestedGroupNodeName, ldapGroupAccountName, groupName);
			return parentGroupNode.SelectSingleNode(xpathQuery);
		}
		#endregion

		#region "Datatable Builder"
		/// <summary>
		/// Builds the plain data document (removing the nested folder nodes) and passes it to the data table builder function.
		/// </summary>
		private void BuildPlainDocument() {
			// Builds a flat copy without nested folders so DataSet.ReadXml sees one table, with
			// duplicates of nested groups collapsed.
			List<string> groupAccounts = new List<string>();
			plain = new XmlDocument();
			XmlNode baseNode = plain.CreateElement("Groups");
			XmlNodeList list = xmlGroups.SelectNodes("/Groups/AddedGroup");
			string xpathQuery = string.Format("/Groups/AddedGroup/{0}/{1}", nestedFolderName, nestedGroupNodeName);
			XmlNodeList nestedList = xmlGroups.SelectNodes(xpathQuery);
			foreach (XmlNode n in list) {
				string group = GetGroupAccount(n);
				string profile = GetGroupProfile(n);
				string id = GetID(n);
				CreateGroupNode("AddedGroups", group, profile, id, baseNode);
				groupAccounts.Add(group);
			}
			foreach (XmlNode n in nestedList) {
				string group = GetGroupAccount(n);
				if (!groupAccounts.Contains(group)) {
					string profile = GetGroupProfile(n);
					string id = GetID(n);
					CreateGroupNode("AddedGroups", group, profile, id, baseNode);
					groupAccounts.Add(group);
				}
			}
			plain.AppendChild(baseNode);
			BuildDataTable();
		}

		/// <summary>
		/// Creates a datatable from the plain document.
		/// </summary>
		private void BuildDataTable() {
			DataSet ds = new DataSet();
			StringReader read = new StringReader(plain.OuterXml);
			ds.ReadXml(read);
			// An empty Groups root makes ReadXml produce no tables, so an empty table with the
			// expected columns is built instead.
			if (ds.Tables.Count == 0) {
				dataTable = new System.Data.DataTable();
				dataTable.Columns.Add(ldapIDName);
				dataTable.Columns.Add(ldapGroupAccountName);
				dataTable.Columns.Add(ldapGroupFieldName);
			} else {
				dataTable = ds.Tables[0];
			}
		}
		#endregion


		#endregion
	}
}
