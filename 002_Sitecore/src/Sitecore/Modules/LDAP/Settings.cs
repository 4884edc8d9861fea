using System;
using System.Data;
using Sitecore.Collections;
using Sitecore.Data.Items;
using Sitecore.Configuration;

namespace Sitecore.Modules.LDAP
{
    /// <summary>
    /// Contains all settings of the LDAP modules that were retreived from
    /// the Sitecore tree
    /// </summary>
    public class Settings
    {
        #region private members
        /// <summary>
        /// The table fields start out null. Their getters build empty tables with the expected
        /// columns on demand.
        /// </summary>
        DataTable m_remainingUsers = null;
        DataTable m_includedUsers = null;
        DataTable m_remainingGroups = null;
        DataTable m_includedGroups =null;
        XMLGroups xmlGroups;

        /// <summary>
        /// Field initialisers read both security items from the master database as soon as an
        /// instance is built. A missing item fails at that point, not later.
        /// </summary>
        SettingsData m_client = new SettingsData().GetSettings("/sitecore/system/modules/ldap/LDAPclient");
        SettingsData m_extranet = new SettingsData().GetSettings("/sitecore/system/modules/ldap/LDAPextranet");
        #endregion

        #region constructor
        public Settings()
        {
        }
        #endregion

        #region Public methods
        /// <summary>
        /// SettingsData object for client security
        /// </summary>
        public SettingsData ClientSettings
        {
            get { return m_client; }
        }

        /// <summary>
        /// SettingsData object for extranet security
        /// </summary>
        public SettingsData ExtranetSettings
        {
            get { return m_extranet; }
        }

        /// <summary>
        /// Users not in use in a group
        /// </summary>
        public DataTable RemainingUsers
        {
            get
            {
                // An empty table is treated like a missing one and swapped for a fresh table.
                // Setting an empty table therefore never survives the next read.
                if (m_remainingUsers == null || m_remainingUsers.Rows.Count == 0)
                    m_remainingUsers = Initialize_dtUsers;

                return m_remainingUsers;
            }

            set
            {
                m_remainingUsers = value;
            }
        }

        /// <summary>
        /// Users in use in a group
        /// </summary>
        public DataTable IncludedUsers
        {
            get
            {
                if (m_includedUsers == null || m_includedUsers.Rows.Count == 0)
                    m_includedUsers = Initialize_dtUsers;

                return m_includedUsers;
            }

            set
            {
                m_includedUsers = value;
            }
        }

        /// <summary>
        /// Groups that are not in use in a group
        /// </summary>
        public DataTable RemainingGroups
        {
            get
            {
                // Same rule as RemainingUsers, using the group column layout.
                if (m_remainingGroups == null || m_remainingGroups.Rows.Count == 0)
                    m_remainingGroups = Initialize_dtGroups;

                return m_remainingGroups;
            }

            set
            {
                m_remainingGroups = value;
            }
        }

        /// <summary>
        /// Groups that are in use in a group
        /// </summary>
        public DataTable IncludedGroups
        {
            get
            {
                // This creates XMLGroups with the parameterless constructor, while XmlGroups uses
                // the overload taking true. Whichever getter runs first decides which constructor
                // built the shared instance.
                if (xmlGroups == null)
                    xmlGroups = new XMLGroups();
                return xmlGroups.GetDataTable();
            }
        }

        /// <summary>
        /// XMLGroups object
        /// </summary>
        public XMLGroups XmlGroups
        {
            get
            {
                if (xmlGroups == null)
                    xmlGroups = new XMLGroups(true);
                return xmlGroups;
            }
            set
            {
                xmlGroups = value;
            }
        }

        /// <summary>
        /// Initialize user DataTable
        /// </summary>
        public DataTable Initialize_dtUsers
        {
            get 
            {
                DataTable dt = new DataTable();

                // The column names must match those that Add_drUser copies. A renamed column makes
                // every add fail and return false.
                dt.Columns.Add("ID");
                dt.Columns.Add("ldapUseraccount");
                dt.Columns.Add("ldapUserfield");
                return dt;
            }
        }

        /// <summary>
        /// Initialize group DataTable
        /// </summary>
        public DataTable Initialize_dtGroups
        {
            get 
            { 
                DataTable dt = new DataTable(); 

                // Add_drGroup reads these group column names from the source row.
                dt.Columns.Add("ID");
                dt.Columns.Add("ldapGroupaccount");
                dt.Columns.Add("ldapGroupfield");
                return dt; 
            }
        }

        /// <summary>
        /// Add a datarow to a user DataTable
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="drUser"></param>
        /// <param name="ID"></param>
        /// <returns></returns>
        public bool Add_drUser(DataTable dt, DataRow drUser, string ID)
        {
            try
            {
                // Any exception, such as a source row without the user columns, is swallowed and
                // reported as false.
                DataRow dr = dt.NewRow();

                dr["ID"] = ID;
                dr["ldapUseraccount"] = drUser["ldapUseraccount"];
                dr["ldapUserfield"] = drUser["ldapUserfield"];

                dt.Rows.Add(dr);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Add a datarow to a group DataTable
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="drGroup"></param>
        /// <returns></returns>
        public bool Add_drGroup(XMLGroups groups, DataRow drGroup, string ID, bool isNested)
        {
            try
            {
                // This writes to the groups passed in; a group already in them makes AddGroup throw
                // and the method return false.
                groups.AddGroup(drGroup["ldapGroupaccount"].ToString(), drGroup["ldapGroupfield"].ToString(), ID.ToString(), isNested);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Refresh setting for user and group membership
        /// </summary>
        public void RefreshSettings()
        {
            // Rebuilds both settings objects, so any User or CurrentUser set on the old objects is
            // dropped.
            m_client = new SettingsData().GetSettings("/sitecore/system/modules/ldap/LDAPclient");
            m_extranet = new SettingsData().GetSettings("/sitecore/system/modules/ldap/LDAPextranet");
        }

        #endregion
    }
}
