using System;
using System.Collections.Specialized;
using FieldCollection = Sitecore.Collections.FieldCollection;
using Sitecore.Data.Items;
using Sitecore.Configuration;
using Sitecore.SecurityModel;
using Sitecore.Data;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Contains all configuartion settings from the Sitecore tree that were
	/// retreived.
	/// </summary>
	public class SettingsData
	{
        #region private members
        bool m_secure;
        bool m_livevalidation;
        bool m_replication;
        bool m_mixed;

        bool m_sendMail;

        bool m_addGroupmembers;
        bool m_findUsers;
        bool m_sortbyAccountname;

        string m_insertUserLocation;
        string m_insertGroupLocation;

		string m_directory = null;
        string m_server = null;
		string m_username = null;
		string m_password = null;
        /// <summary>
        /// 1000 applies until GetSettings assigns the configured value; a blank or non-numeric field keeps it.
        /// </summary>
        int m_sizeLimit = 1000;
        string m_novellEntry = null;
        string m_userField = null;
        string m_groupField = null;

        string m_userAccount = null;
        string m_groupAccount = null;
		string m_fullname = null;
		string m_mail = null;

		NameValueCollection m_directoryFields = new NameValueCollection();
		FieldCollection m_fields = null;

        string m_smtpServer = null;
        string m_smtpServerUsername = null;
        string m_smtpServerPassword = null;
        string m_passwordSender = null;
        string m_administratorMail = null;
        string m_mailSubject = null;
        string m_mailContent = null;

        /// <summary>
        /// Per the RunTaskAt docs, 0 means daily and -1 means hourly. GetSettings writes -1 when
        /// the field is blank.
        /// </summary>
        int m_runTaskAt = 0;
        bool m_updateMembership = false;
        bool m_deleteTemporary = false;

        string m_getDirectoryUsers = null;
        string m_getDirectoryUser = null;
        string m_getDirectoryFullname = null;
        string m_getDirectoryGroups = null;
        string m_getDirectoryGroup = null;

        Sitecore.Data.Database m_database;

        Sitecore.SecurityModel.UserItem m_userItm;
        Item m_user;
        #endregion

        #region constructor

        /// <summary>
        /// Constructor that initializes the Sitecore master database
        /// </summary>
        public SettingsData()
		{
            // The second argument makes a missing master database raise an error instead of
            // returning null. Every instance reads from and writes to master.
            m_database = Factory.GetDatabase("master", true);
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Get or set ldap directory of the security
        /// </summary>
        public string Directory
		{
			get { return m_directory; }
			set { m_directory = value; }
		}

        /// <summary>
        /// Gets or sets a value that determines whether we need to 
        /// use SSL when accessing the LDAP.
        /// </summary>
        public bool Secure
        {
            get { return m_secure; }
            set { m_secure = value; }
        }

		/// <summary>
		/// Get or set ldap servername of the security
		/// </summary>
		public string Server
		{
			get { return m_server; }
			set { m_server = value; }
		}

        /// <summary>
        /// Gets or sets a value that represents the user name of the LDAP.
	    /// </summary>
	    public string Username
	    {
            get { return m_username; }
		    set { m_username = value; }
	    }

        /// <summary>
        /// Gets or sets a value that represents the password of the LDAP.
        /// </summary>
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        /// <summary>
        /// Gets or sets the SizeLimit value that determines the amount of users and groups
        /// that are retreived from the LDAP. 
        /// </summary>
        public int SizeLimit
        {
            get { return m_sizeLimit; }
            set { m_sizeLimit = value; }
        }

        public string UserAccount
        {
            get { return m_userAccount; }
            set { m_userAccount = value; }
        }

        public string GroupAccount
        {
            get { return m_groupAccount; }
            set { m_groupAccount = value; }
        }

        /// <summary>
        /// Gets or sets the collection of mappings between Sitecore user fields and 
        /// LDAP directory fields. 
        /// </summary>
        public NameValueCollection DirectoryFields
		{
			get { return m_directoryFields; }
			set { m_directoryFields = value; }
		}
 
		/// <summary>
		/// Gets or sets a value that represents Userfield
		/// </summary>
		public string Userfield
		{
			get { return m_userField; }
			set { m_userField = value; }
		}                  

        /// <summary>
        /// Gets or sets a value that represents Groupfield
        /// </summary>
        public string Groupfield
        {
            get { return m_groupField; }
            set { m_groupField = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating the current mode of the ldap. 
        /// If this property is true, changes in the LDAP are applied 
        /// immediately when the user logs on.
        /// </summary>
        /// <remarks>
        /// m_livevalidation contains a true value if the mode is live validation, 
        /// false otherwise.
        /// </remarks>
        public bool IsLiveValidation
        {
            get { return m_livevalidation; }
            set { m_livevalidation = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating the current mode of the ldap. 
        /// </summary>
        /// <remarks>
        /// m_mixed contains true value when mode is in mixed mode,
        /// if m_mixed is false, then no mode has been set for the ldap.
        /// </remarks>
        public bool IsMixed
        {
            get { return m_mixed; }
            set { m_mixed = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates if the module needs to replicate all
        /// dir users when a user loginds on.
        /// </summary>
        /// <remarks>
        /// m_replication contains a true value if the module needs 
        /// to replicate all, false otherwise.
        /// </remarks>
        public bool IsReplication
        {
            get { return m_replication; }
            set { m_replication = value; }
        }
        
        /// <summary>
        /// Gets or sets a value indicating if mails must be sent when users
        /// or groups have been added. 
        /// </summary>
        /// <remarks>
        /// m_sendmail contains a true-value if mails need to be sent, otherwise false.
        /// </remarks>
        public bool SendMail
        {
            get { return m_sendMail; }
            set { m_sendMail = value; }
        } 

        /// <summary>
        /// Gets or sets the Novell entry. 
        /// </summary>
        public string NovellEntry
        {
            get { return m_novellEntry; }
            set { m_novellEntry = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates if users need to be added to the group 
        /// memberships list.
        /// </summary>
        /// <remarks>
        /// m_addGroupmembers contains a true-value if users need to be added,
        /// otherwise false.
        /// </remarks>
        public bool AddGroupmembers
        {
            get { return m_addGroupmembers; }
            set { m_addGroupmembers = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating if users need to be added to the security. 
        /// </summary>
        /// <remarks>
        /// m_findUsers contains a true-value if users need to be added
        /// to the security, otherwise false.
        /// </remarks>
        public bool FindUsers
        {
            get { return m_findUsers; }
            set { m_findUsers = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates if the module needs to retrieve
        /// users from the LDAP on Accountname basis
        /// </summary>
        public bool SortbyAccountname
        {
            get { return m_sortbyAccountname; }
            set { m_sortbyAccountname = value; }
        }


        public string InsertUserLocation
        {
            get { return m_insertUserLocation; }
            set { m_insertUserLocation = value; }
        }

        public string InsertGroupLocation
        {
            get { return m_insertGroupLocation; }
            set { m_insertGroupLocation = value; }
        }

        /// <summary>
        /// Gets or sets the "All users" search filter for this domain.
        /// </summary>
        public string GetDirectoryUsers
        {
            get { return m_getDirectoryUsers; }
            set { m_getDirectoryUsers = value; }
        }

        /// <summary>
        /// Gets or sets the "Specific user" search filter for this domain.
        /// </summary>
        public string GetDirectoryUser
        {
            get { return m_getDirectoryUser; }
            set { m_getDirectoryUser = value; }
        }

        /// <summary>
        /// Gets or sets the "Fullname" search filter for this domain.
        /// </summary>
        public string GetDirectoryFullname
        {
            get { return m_getDirectoryFullname; }
            set { m_getDirectoryFullname = value; }
        }

        /// <summary>
        /// Gets or sets the "All groups" search filter for this domain.
        /// </summary>
        public string GetDirectoryGroups
        {
            get { return m_getDirectoryGroups; }
            set { m_getDirectoryGroups = value; }
        }

        /// <summary>
        /// Gets or sets the "Specific group" search filter for this domain.
        /// </summary>
        public string GetDirectoryGroup
        {
            get { return m_getDirectoryGroup; }
            set { m_getDirectoryGroup = value; }
        }


        public string SmtpServer
        {
            get { return m_smtpServer; }
            set { m_smtpServer = value; }
        }

        public string SmtpServerUsername
        {
            get { return m_smtpServerUsername; }
            set { m_smtpServerUsername = value; }
        }

        public string SmtpServerPassword
        {
            get { return m_smtpServerPassword; }
            set { m_smtpServerPassword = value; }
        }

        public string PasswordSender
        {
            get { return m_passwordSender; }
            set { m_passwordSender = value; }
        }

        public string AdministratorMail
        {
            get { return m_administratorMail; }
            set { m_administratorMail = value; }
        }

        public string MailSubject
        {
            get { return m_mailSubject; }
            set { m_mailSubject = value; }
        }

        public string MailContent
        {
            get { return m_mailContent; }
            set { m_mailContent = value; }
        }

        /// <summary>
        /// Defines whether the housekeeping is daily (value = 0) or hourly (value = -1)
        /// </summary>
        public int RunTaskAt
        {
            get { return m_runTaskAt; }
            set { m_runTaskAt = value; }
        }

        /// <summary>
        /// Defines whether the housekeeping needs to update the memberships for all users
        /// </summary>
        public bool UpdateMemberships
        {
            get { return m_updateMembership; }
            set { m_updateMembership = value; }
        }

        /// <summary>
        /// Defines whether the housekeeping needs to delete the temporary folder
        /// </summary>
        public bool DeleteTemporary
        {
            get { return m_deleteTemporary; }
            set { m_deleteTemporary = value; }
        }

        public UserItem User
		{
			get { return m_userItm; }
			set { m_userItm = value; }
		}

		public Item CurrentUser
		{
			get { return m_user; }
			set { m_user = value; }
		}

		/// <summary>
		/// Gets all settings that are associated with the configured security
		/// </summary>
		/// <param name="location">Location of the security item</param>
		/// <returns>SettingsData object</returns>
		public SettingsData GetSettings(string location)
		{		
			// Values go into a fresh instance, but m_fields and DirectoryFields belong to this
			// instance. The returned object therefore shares this instance's mapping collection.
			SettingsData sd = new SettingsData();
			// GetFields returns null when the item is missing or unreadable. Every field access
			// below then throws.
			m_fields = GetFields(location);	
			
			sd.Directory = m_fields["ldapDirectory"].Value;
            sd.Server =  "LDAP://" + m_fields["ldapServer"].Value;
            sd.Username = m_fields["ldapUsername"].Value;
			sd.Password = m_fields["ldapPassword"].Value;
            sd.Secure = AbstractSecurity.ldapUtil.ConvertToBoolean(m_fields["ldapSecure"].Value);
            // A blank or non-numeric field keeps the default limit.
            int sizeLimit;
            if (int.TryParse(m_fields["ldapSizeLimit"].Value, out sizeLimit))
                sd.SizeLimit = sizeLimit;
            sd.SendMail = AbstractSecurity.ldapUtil.ConvertToBoolean(m_fields["ldapSendmail"].Value);
            sd.NovellEntry = m_fields["novellEntry"].Value;
            sd.AddGroupmembers = AbstractSecurity.ldapUtil.ConvertToBoolean(m_fields["ldapAddGroupmembers"].Value);

			// Exactly one of the three mode flags ends up true.
			sd.IsReplication = false;
			sd.IsMixed = false;
			sd.IsLiveValidation = false;

			// Any value other than "mixed" or "replication", including blank, selects live
			// validation.
			string mode = m_fields["ldapMode"].Value.ToLower();
			if(mode == "mixed")
				sd.IsMixed = true;
			else if(mode == "replication")
				sd.IsReplication = true;
			else
				sd.IsLiveValidation = true;

			sd.SortbyAccountname = AbstractSecurity.ldapUtil.ConvertToBoolean(m_fields["ldapSortbyAccountname"].Value);
            sd.FindUsers = AbstractSecurity.ldapUtil.ConvertToBoolean(m_fields["ldapFindUsers"].Value);
            
            sd.InsertUserLocation = m_fields["ldapUserLocation"].Value;
            sd.InsertGroupLocation = m_fields["ldapGroupLocation"].Value;

            sd.GetDirectoryUsers = m_fields["ldapGetUsers"].Value;
            sd.GetDirectoryUser = m_fields["ldapGetUser"].Value;
            sd.GetDirectoryFullname = m_fields["ldapGetFullname"].Value;
            sd.GetDirectoryGroups = m_fields["ldapGetGroups"].Value;
            sd.GetDirectoryGroup = m_fields["ldapGetGroup"].Value;

            // Field mappings are appended to this instance's collection. Calling GetSettings twice
            // on the same instance adds each field again, and NameValueCollection joins repeated
            // keys into one comma-separated value.
            sd.DirectoryFields = SetDirectoryField();
		    sd.Userfield = m_fields["ldapUserfield"].Value;
		    sd.Groupfield = m_fields["ldapGroupfield"].Value;
			
			// The backing fields are set directly, so there is no difference from using the
			// properties.
			sd.m_smtpServer = m_fields["ldapSMTPServer"].Value;
			sd.m_smtpServerUsername = m_fields["ldapSMTPServerUsername"].Value;
			sd.m_smtpServerPassword = m_fields["ldapSMTPServerPassword"].Value;
			sd.m_passwordSender = m_fields["ldapPasswordsender"].Value;
			sd.m_administratorMail= m_fields["ldapAdministratormail"].Value;
			sd.m_mailSubject = m_fields["ldapMailSubject"].Value;
			sd.m_mailContent = m_fields["ldapMailContent"].Value;

			// A blank value selects hourly (-1). Any other value must parse as an integer or the
			// load throws.
			string runTaskAt = m_fields["ldapRunTaskAt"].Value;
			if(runTaskAt != null  && runTaskAt != "")
				sd.m_runTaskAt = int.Parse(runTaskAt);
			else
				sd.m_runTaskAt = -1;

			sd.m_deleteTemporary = AbstractSecurity.ldapUtil.ConvertToBoolean(m_fields["ldapDeleteTemporaryfolder"].Value);
			sd.m_updateMembership = AbstractSecurity.ldapUtil.ConvertToBoolean(m_fields["ldapUpdateUsersMemberships"].Value);
			
			return sd;
		}

		/// <summary>
		/// Returns a collection of all fields that are associated with the configured security
		/// </summary>
		/// <param name="location">Locations of the fields</param>
		/// <returns>FieldCollection object</returns>
		public FieldCollection GetFields(string location)
		{
			try
			{
				// Items is indexed by path here. An unknown path yields null, and the dereference
				// below lands in the catch.
				Item it = m_database.Items[location];
				
				// ReadAll loads every template field, including those never set on the item. This
				// lets SetDirectoryField see the whole "Fields" section.
				it.Fields.ReadAll();					
				return it.Fields;
			}
			catch(Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Sets collection of mappings between Sitecore user fields and LDAP
		/// directory fields.
		/// </summary>
		/// <returns>NameValueCollection object</returns>
		private NameValueCollection SetDirectoryField()
		{
			int x = 0;		

			while(x < m_fields.Count)
			{
				// Only fields in the template section named "Fields" count as user-to-directory
				// mappings. The field name is the key and its value is the directory attribute.
				if(m_fields[x].Section == "Fields")
				{
					AddDirectoryField(m_fields[x].Name, m_fields[x].Value);				
				}
				x++;
			}
			return DirectoryFields;
		}

		/// <summary>
		/// Add a mapping between a field of the user in the domain controller and a 
		/// Sitecore user field to the NameValueCollection.
		/// </summary>
		/// <param name="templateField">Name of a Sitecore field</param>
		/// <param name="directoryField">Name of a field in the Domain Controller</param>
		public void AddDirectoryField(string templateField, string directoryField)
		{
			DirectoryFields.Add(templateField, directoryField);
		}


        /// <summary>
        /// Save all settings concerning the searchcontrols
        /// </summary>
        /// <param name="sd">SettingsData object</param>
        /// <param name="isClient">Check if it's an extranet or client login </param>
        public void SaveSearchSetting(SettingsData sd, bool isClient)
		{
			string path;
			if(isClient)
				path = "/sitecore/system/modules/ldap/LDAPclient";
			else
				path = "/sitecore/system/modules/ldap/LDAPextranet";
			
			// Unlike GetFields, a missing item is not caught here and throws.
			Item it = m_database.Items[path];
			m_fields = it.Fields;
			// Field writes in Sitecore must sit between BeginEdit and EndEdit to be saved. Only
			// these five search options are written; the other settings stay as they are.
			it.BeginEdit();

			m_fields["ldapSortbyAccountname"].Value = AbstractSecurity.ldapUtil.ConvertToString(sd.SortbyAccountname);
			m_fields["ldapFindUsers"].Value = AbstractSecurity.ldapUtil.ConvertToString(sd.FindUsers);
            m_fields["ldapUserLocation"].Value = sd.InsertUserLocation;
            m_fields["ldapGroupLocation"].Value = sd.InsertGroupLocation;
            m_fields["ldapAddGroupmembers"].Value = AbstractSecurity.ldapUtil.ConvertToString(sd.AddGroupmembers);
            it.EndEdit();
		}
        #endregion
    }
}
