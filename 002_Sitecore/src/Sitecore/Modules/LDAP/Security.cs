/*
 * Adds nothing to BaseSecurity; CleanupTask instantiates it for synchronisation.
 */
using System.DirectoryServices;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.Data;

namespace Sitecore.Modules.LDAP
{
	public class Security : BaseSecurity
	{
        public Security() { }
    }
}
