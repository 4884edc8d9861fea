/*
 * Synchronises previously added directory groups and users with Sitecore, first for the client
 * side and then for the extranet side. Each side runs in its own try block, so an exception on one
 * side still lets the other run. The scheduler overload always counts as a scheduled run. A call
 * with false runs both sides at once and never deletes temporary users.
 */
using System;
using System.DirectoryServices;
using Sitecore.Configuration;
using Sitecore.Tasks;
using Sitecore.Data.Items;
using Sitecore.Data;

namespace Sitecore.Modules.LDAP
{
	public class CleanupTask
	{
        public CleanupTask() { }

        /// <summary>
        /// Scheduler entry point; its arguments are not used.
        /// </summary>
        public void ldapUpdate(Item[] itemArray, CommandItem commandItem, ScheduleItem scheduledItem)
		{
			ldapUpdate(true);
		}

		public void ldapUpdate(bool isSceduleTask)
		{
			Database db = null;
            BaseSecurity security = new Security();
			// Reloaded so both sides read current values.
			AbstractSecurity.ldapSettings.RefreshSettings();
			
			// get extranet and client settings
			SettingsData clientSettings = AbstractSecurity.ldapSettings.ClientSettings;
            SettingsData extranetSettings = AbstractSecurity.ldapSettings.ExtranetSettings;
			
			try
			{
				// A scheduled run does the work when RunTaskAt is -1 or equals the current hour:
				// with 3, only runs between 03:00 and 03:59 do anything.
				if (!isSceduleTask || (clientSettings.RunTaskAt == - 1) || (clientSettings.RunTaskAt == System.DateTime.Now.Hour))
				{
					security.UpdateAddedGroups(true);
					security.UpdateAddedUsers(true, clientSettings.UpdateMemberships);
					
					// Check if temporary users should be removed
					if (clientSettings.DeleteTemporary && isSceduleTask)
					{
                        db = AbstractSecurity.ldapUtil.ReturnDatabase(true);
                        Item item = db.Items["/sitecore/users/temporary"];
                        if (item != null)
                            item.Delete();
					}
				}
				
			}
			catch (Exception x)
			{
			}
			
			try
			{
				if (!isSceduleTask || (extranetSettings.RunTaskAt == - 1) || (extranetSettings.RunTaskAt == System.DateTime.Now.Hour))
				{
					security.UpdateAddedGroups(false);
					security.UpdateAddedUsers(false, extranetSettings.UpdateMemberships);
					
					// Check if temporary users should be removed
					if (extranetSettings.DeleteTemporary && isSceduleTask)
					{
                        db = AbstractSecurity.ldapUtil.ReturnDatabase(false);
                        Item item = db.Items["/sitecore/users/temporary"];
                        if (item != null)
                            item.Delete();
					}
				}
				
			}
			catch (Exception x)
			{
				
			}
        }
	}
}
