using System;
using System.Xml;
using System.Data;
using System.DirectoryServices;
using System.Collections.Specialized;
using Sitecore;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;
// Define the right exception class depending on the sitecore_version
#if SC_PRE_48
using ApplicationException = System.ApplicationException;
#else
#endif

namespace Sitecore.Modules.LDAP{
	// This SettingsData object contains the form settings of both Client and External users

	public class SettingsData {
		// Stands in the configuration page's password field for a remembered password, which is not written
		// into the page; saving or verifying it keeps the stored password.
		public const string RememberedPassword = "********";
		static string settingsPath = Sitecore.Settings.GetSetting("DataFolder") + "/LDAPsettings.xml";
		// Each request's thread loads and saves with its own document and section.
		[ThreadStatic] static XmlDocument xmlDoc = null;
		[ThreadStatic] static XmlNode xml_root = null;
		static DataTable dt = null;
		static DataRow dr = null;
		DataColumn[] pKey = new DataColumn[1];
		static DataColumn groupColumn = null;
		[ThreadStatic] static string userName = null;
		[ThreadStatic] static string groupName = null;

		string sMode;
		string sLDAPServer;
		string sAdminUID;
		string sAdminPWD;
		bool bRememberPwd;
		string encryptedAdminPassword;
		int intSizeLimit;
		bool bActiveDirectory;
		string sFindUsers;
		string sFindGroups;
		string sSecurityType;
		string sCategoriseAfter;
		string sFullName;
		string sShow;
		bool bSubItems;
		string sAuthorization;
		NameValueCollection colFields = new NameValueCollection();

    DataTable colUsers = new DataTable();
    DataTable colGroups = new DataTable();
    DataTable colMemberships = new DataTable();
    public SettingsData() { Initialize(); }
 
    void Initialize()
    {
      //Create a tables for users and groups with 1 text column and a primary key
      DataColumn usersColumn = new DataColumn("Users");
      colUsers.Columns.Add(usersColumn);
      pKey[0] = usersColumn;
      colUsers.PrimaryKey = pKey;
      //Do the same for groups
      DataColumn groupsColumn = new DataColumn("Groups");
      colGroups.Columns.Add(groupsColumn);
      pKey[0] = groupsColumn;
      colGroups.PrimaryKey = pKey;
      //Create a table for relations between users and groups (User can have several groups and vice versa)
      //no primary key just 2 text columns
      colMemberships.Columns.Add("Users");
      colMemberships.Columns.Add("Groups");
      
      //Get the maximum amount of records to be returned from search for users from the Config file
      intSizeLimit = int.Parse(Sitecore.Settings.GetSetting("LDAP.SizeLimit"));
    }
    
    public DataTable Users { get { return colUsers; } set { colUsers = value; } }
    public DataTable Groups { get { return colGroups; } set { colGroups = value; } }
    public DataTable Memberships { get { return colMemberships; } set { colMemberships = value; } }
    
    public void AddUser(string user)
    {
      DataRow newRow = colUsers.NewRow();
      newRow["Users"] = user;
      colUsers.Rows.Add(newRow);
    }    
    public void DeleteUser(string user)
    {
     DataRow findRow = colUsers.Rows.Find(user);
     colUsers.Rows.Remove(findRow);
    }   
    public bool UserExist(string user)
    {
      DataRow findRow = colUsers.Rows.Find(user);
      if (findRow != null)
	return true;
      else return false;
    }
    
    public void AddGroup(string group)
    {
      DataRow newRow = colGroups.NewRow();
      newRow["Groups"] = group;
      colGroups.Rows.Add(newRow);
    }    
    public void DeleteGroup(string group)
    {
     DataRow findRow = colGroups.Rows.Find(group);
     colGroups.Rows.Remove(findRow);
    }   
    public bool GroupExist(string group)
    {
      DataRow findRow = colGroups.Rows.Find(group);
      if (findRow != null)
	return true;
      else return false;
    }
    
    public void AddRelation(string user, string group)
    {
      DataRow newRow = colMemberships.NewRow();
      newRow["Users"] = user;
      newRow["Groups"] = group;
      colMemberships.Rows.Add(newRow);
    }    
    public void DeleteRelation(string user, string group)
    {
      string selectString = "Users='" + EscapeFilterValue(user) + "' AND Groups='" + EscapeFilterValue(group) + "'";    
      DataRow[] rowsToDelete = colMemberships.Select(selectString);
      colMemberships.Rows.Remove(rowsToDelete[0]);
    }
    public bool RelationExist(string user, string group)
    {
      string selectString = "Users='" + EscapeFilterValue(user) + "' AND Groups='" + EscapeFilterValue(group) + "'";    
      DataRow[] rowsToFind = colMemberships.Select(selectString);
      if (rowsToFind.Length == 0)
	return false;
      else
	return true;
    }
    
    public DataRow[] GetUserRelations(string user)
    {
      string selectString = "Users='" + EscapeFilterValue(user) + "'";    
      return colMemberships.Select(selectString);
    }     
    public DataRow[] GetGroupRelations(string group)
    {
      string selectString = "Groups='" + EscapeFilterValue(group) + "'";    
      return colMemberships.Select(selectString);
    }     
    
    static string EscapeFilterValue(string value)
    {
      //Double the quotes so the value can be used inside a quoted filter expression
      if (value == null)
        return value;
      return value.Replace("'", "''");
    }
    
    public string SecurityType { get {return sSecurityType;} set { sSecurityType = value; } }    
    public bool IsActiveDirectory { get {return bActiveDirectory;} set { bActiveDirectory = value; } }
    public string FindUsers { get { return sFindUsers;} set { sFindUsers = value; } }    
    public string FindGroups { get { return sFindGroups;} set { sFindGroups = value; } }    
    public string LDAPServer { get {return sLDAPServer; } set {sLDAPServer = value; } }
    public string AdminUserId { get {return sAdminUID;} set { sAdminUID = value; } }
    public string AdminPassword { get {return sAdminPWD;} set { sAdminPWD = value; } }
    public bool RememberPassword { get {return bRememberPwd;} set { bRememberPwd = value; } }
    public string Mode { get {return sMode;} set { sMode = value; } }	
    public string Authorization { get {return sAuthorization; } set { sAuthorization = value; } }
    public NameValueCollection Fields { get { return colFields; } set { colFields = value; } }
    public string CategoriseAfter { get { return sCategoriseAfter; } set { sCategoriseAfter = value; } }
    public string Show { get { return sShow; } set { sShow = value; } }
    public bool SubItems { get { return bSubItems; } set { bSubItems = value; } }
    public string FullName { get { return sFullName; } set { sFullName = value; } }
    public int SizeLimit { get { return intSizeLimit; } set { intSizeLimit = value; } }
    
    public static SettingsData loadXml(string type)
    {
      SettingsData objData = new SettingsData();
      //Generate a new settings file if none exist
      if(!System.IO.File.Exists(MainUtil.MapPath(settingsPath)))
        GenerateLDAPsettings();
      //Get the xmlfile
      xmlDoc = XmlUtil.LoadXmlFile(MainUtil.MapPath(settingsPath));    
      //Get the node to be loaded depending on type thus client/external user
      if(type == "Client")
      {
        objData.SecurityType = "Client";
        xml_root = xmlDoc.SelectSingleNode("//Settings/Client");        
      }
      else
      {
        objData.SecurityType = "Extranet";
        xml_root = xmlDoc.SelectSingleNode("//Settings/Extranet");
      }

      //Add NameValuePairs corresponding to active directory or open ldap directory
      if(XmlUtil.GetChildValue("LDAPDirectory",xml_root) == "True")
      {
        objData.IsActiveDirectory = true;
        objData.Fields.Add("UserID", Sitecore.Settings.GetSetting("LDAP.UserField"));
        objData.Fields.Add("GroupID", Sitecore.Settings.GetSetting("LDAP.GroupField"));
        objData.Fields.Add("AlternativeUserID", Sitecore.Settings.GetSetting("LDAP.AlternativeUserField"));
        objData.Fields.Add("AlternativeGroupID", Sitecore.Settings.GetSetting("LDAP.AlternativeGroupField"));
        objData.Fields.Add("Membership", "memberof");
        objData.Fields.Add("Members", "member");

        objData.FindUsers = "(objectCategory=User)(!(userAccountControl:1.2.840.113556.1.4.803:=2))";
        objData.FindGroups = "(objectCategory=Group)";
      }
      else
      {
        objData.IsActiveDirectory = false;
        objData.Fields.Add("Adspath", "adspath");
        objData.Fields.Add("UserID", Sitecore.Settings.GetSetting("LDAP.UserField"));
        objData.Fields.Add("GroupID", Sitecore.Settings.GetSetting("LDAP.GroupField"));
        objData.Fields.Add("AlternativeUserID", Sitecore.Settings.GetSetting("LDAP.AlternativeUserField"));
        objData.Fields.Add("AlternativeGroupID", Sitecore.Settings.GetSetting("LDAP.AlternativeGroupField"));
        objData.Fields.Add("Membership", "GroupMembership");
        objData.Fields.Add("Members", "uniqueMember");
        
        objData.FindUsers = "(objectClass=inetOrgPerson)";
        objData.FindGroups = "(objectClass=groupOfNames)";
      }
      //Load the settings from xml to object
      objData.LDAPServer = XmlUtil.GetChildValue("LDAPServer",xml_root);
      objData.AdminUserId = XmlUtil.GetChildValue("AdminUID",xml_root);
      objData.encryptedAdminPassword = XmlUtil.GetChildValue("AdminPw",xml_root); 
      objData.AdminPassword = PasswordProtection.DecryptPassword(objData.encryptedAdminPassword);
      if(XmlUtil.GetChildValue("RememberPw",xml_root) == "True")
        objData.RememberPassword = true;
      else
        objData.RememberPassword = false;
      objData.Mode = XmlUtil.GetChildValue("Mode",xml_root);  
      objData.Authorization = XmlUtil.GetChildValue("Authorization",xml_root);  
      objData.FullName = XmlUtil.GetChildValue("FullName",xml_root);  
      objData.CategoriseAfter = XmlUtil.GetChildValue("CategoriseAfter",xml_root);  
      objData.Show = XmlUtil.GetChildValue("Show",xml_root);  
      if(XmlUtil.GetChildValue("SubItems",xml_root) == "True")
        objData.SubItems = true;
      else
        objData.SubItems = false;
      XmlNode fieldList = xml_root.SelectSingleNode("Fields");
      for (XmlNode itemNode = fieldList.FirstChild; itemNode != null; itemNode = itemNode.NextSibling)
      {
        objData.Fields.Add(itemNode.Attributes.GetNamedItem("sc_Name").Value, itemNode.Attributes.GetNamedItem("ldap_Value").Value);
      }
      XmlNode userList = xml_root.SelectSingleNode("Users");
       for (XmlNode userNode = userList.FirstChild; userNode != null; userNode = userNode.NextSibling)
      {
        userName = userNode.Attributes.GetNamedItem("user_name").Value;
        objData.AddUser(userName);
      }      
      XmlNode membershipList = xml_root.SelectSingleNode("Memberships");
       for (XmlNode membershipNode = membershipList.FirstChild; membershipNode != null; membershipNode = membershipNode.NextSibling)
      {
        userName = membershipNode.Attributes.GetNamedItem("user_name").Value;
        groupName = membershipNode.Attributes.GetNamedItem("group_name").Value;
        objData.AddRelation(userName, groupName);
      }     
      XmlNode groupList = xml_root.SelectSingleNode("Groups");
       for (XmlNode groupNode = groupList.FirstChild; groupNode != null; groupNode = groupNode.NextSibling)
      {
        groupName = groupNode.Attributes.GetNamedItem("group_name").Value;
        objData.AddGroup(groupName);
      }     

      return objData; 
    }
    
    public static void GenerateLDAPsettings()
    {
      //there is no settings file matching the settings store in the config so generate a new blank file
      xmlDoc = new XmlDocument();
      XmlElement settings = xmlDoc.CreateElement("Settings");
      //Create Child elements
      XmlElement ClientSettings = xmlDoc.CreateElement("Client");
      XmlElement ExtranetSettings = xmlDoc.CreateElement("Extranet");
      XmlElement clientNode = xmlDoc.CreateElement("LDAPDirectory");clientNode.InnerText = "True";ClientSettings.AppendChild(clientNode);
      XmlElement extranetNode = xmlDoc.CreateElement("LDAPDirectory");extranetNode.InnerText = "True";ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("LDAPServer");ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("LDAPServer");ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("AdminUID");ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("AdminUID");ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("AdminPw");ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("AdminPw");ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("RememberPw");clientNode.InnerText = "False";ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("RememberPw");extranetNode.InnerText = "False";ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("Mode");clientNode.InnerText = "Replicate";ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("Mode");extranetNode.InnerText = "Replicate";ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("Authorization");clientNode.InnerText = "Mail";ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("Authorization");extranetNode.InnerText = "Mail";ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("Fields");ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("Fields");ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("Users");ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("Users");ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("Groups");ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("Groups");ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("Memberships");ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("Memberships");ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("Show");clientNode.InnerText = "users";ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("Show");extranetNode.InnerText = "users";ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("CategoriseAfter");clientNode.InnerText = "Full name";ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("CategoriseAfter");extranetNode.InnerText = "Full name";ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("SubItems");clientNode.InnerText = "True";ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("SubItems");extranetNode.InnerText = "True";ExtranetSettings.AppendChild(extranetNode);
      clientNode = xmlDoc.CreateElement("FullName");ClientSettings.AppendChild(clientNode);
      extranetNode = xmlDoc.CreateElement("FullName");ExtranetSettings.AppendChild(extranetNode);

      settings.AppendChild(ClientSettings);
      settings.AppendChild(ExtranetSettings);
      
      xmlDoc.AppendChild(settings);
      
      xmlDoc.Save(MainUtil.MapPath(settingsPath));
    }
    public void saveUserGroupLists(string type)
    {
      //Load the xmlfile
      xmlDoc = XmlUtil.LoadXmlFile(MainUtil.MapPath(settingsPath));  
      
      //Get the node to be save data to depending on type thus client/external user
      if(type == "Client")
        xml_root = xmlDoc.SelectSingleNode("//Settings/Client");
      else
        xml_root = xmlDoc.SelectSingleNode("//Settings/Extranet");  

      //First save users Delete the current nodes
      XmlNode userNode = xml_root.SelectSingleNode("Users");      
      userNode.RemoveAll();
      //Now add nodes corresponding to the entries in the datatables    
      foreach(DataRow user in Users.Rows) 
      {
        XmlElement userChild_node = xmlDoc.CreateElement("User");
        userChild_node.SetAttribute("user_name", user["Users"].ToString());  
        userNode.AppendChild(userChild_node);     
      }

      //Same for Memberships
      XmlNode membershipNode = xml_root.SelectSingleNode("Memberships");      
      membershipNode.RemoveAll();
      foreach(DataRow relation in Memberships.Rows) 
      {
        XmlElement membershipChild_node = xmlDoc.CreateElement("Membership");
        membershipChild_node.SetAttribute("group_name", relation["Groups"].ToString());
        membershipChild_node.SetAttribute("user_name", relation["Users"].ToString());
        membershipNode.AppendChild(membershipChild_node);       
      }

      //Same for Groups
      XmlNode groupNode = xml_root.SelectSingleNode("Groups");      
      groupNode.RemoveAll();
      foreach(DataRow group in Groups.Rows) 
      {
        XmlElement groupChild_node = xmlDoc.CreateElement("Group");
        groupChild_node.SetAttribute("group_name", group["Groups"].ToString());
        groupNode.AppendChild(groupChild_node);       
      }      
      //Save the rest of the elements in the datastructure corresponding to the xmlfile
      XmlUtil.SetValue(CategoriseAfter, xml_root.SelectSingleNode("CategoriseAfter"));            
      XmlUtil.SetValue(Show,  xml_root.SelectSingleNode("Show"));          
      XmlUtil.SetValue(SubItems.ToString(), xml_root.SelectSingleNode("SubItems"));                  
      //Save the file    
      xmlDoc.Save(MainUtil.MapPath(settingsPath));     
    }
    
    public void saveXml(string type)
    {
      //Load the xmlfile
      xmlDoc = XmlUtil.LoadXmlFile(MainUtil.MapPath(settingsPath));    
      //Get the node to be save data to depending on type thus client/external user
      if(type == "Client")
        xml_root = xmlDoc.SelectSingleNode("//Settings/Client");
      else
        xml_root = xmlDoc.SelectSingleNode("//Settings/Extranet");  
      
      //Save the elements in the datastructure corresponding to the xmlfile
      XmlUtil.SetValue(IsActiveDirectory.ToString(), xml_root.SelectSingleNode("LDAPDirectory"));            
      XmlUtil.SetValue(LDAPServer,  xml_root.SelectSingleNode("LDAPServer"));          
      XmlUtil.SetValue(AdminUserId, xml_root.SelectSingleNode("AdminUID"));
      encryptedAdminPassword = PasswordProtection.EncryptPassword(AdminUserId,AdminPassword);
      XmlUtil.SetValue(encryptedAdminPassword, xml_root.SelectSingleNode("AdminPw"));
      AdminPassword = PasswordProtection.DecryptPassword(encryptedAdminPassword);
      XmlUtil.SetValue(RememberPassword.ToString(), xml_root.SelectSingleNode("RememberPw"));       
      XmlUtil.SetValue(Mode, xml_root.SelectSingleNode("Mode"));      
      if (Mode == "Replicate")
        XmlUtil.SetValue(Authorization, xml_root.SelectSingleNode("Authorization"));      
      //First delete all the Fields before saving the current from the datastructure
      XmlNode fieldNode = xml_root.SelectSingleNode("Fields");
      fieldNode.RemoveAll();
      for(int i=0;i< Fields.Count;i++) {
        XmlElement child_node = xmlDoc.CreateElement("Field");
        child_node.SetAttribute("sc_Name", Fields.Keys[i].ToString());
        child_node.SetAttribute("ldap_Value", Fields[i].ToString());
        fieldNode.AppendChild(child_node);
        if(Fields.Keys[i].ToString() == "Full name")
        {
          FullName = Fields[i].ToString();
          XmlUtil.SetValue(FullName, xml_root.SelectSingleNode("FullName"));    
        }
      }
      //Save the file    
      xmlDoc.Save(MainUtil.MapPath(settingsPath)); 
    }
  }
}
