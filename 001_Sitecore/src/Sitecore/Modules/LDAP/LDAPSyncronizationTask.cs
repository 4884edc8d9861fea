using System.Collections.Specialized;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Summary description for LDAPSynchronizationTask.
	/// </summary>
	public class LDAPSyncronizationTask : Sitecore.Tasks.IScheduledTask
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LDAPSyncronizationTask"/> class.
		/// </summary>
		public LDAPSyncronizationTask()
		{
		}

		/// <summary>
		/// Executes the specified NVC.
		/// </summary>
		/// <param name="nvc">The NVC.</param>
		public void Execute(NameValueCollection nvc)
		{
			// Execute Sitecore Syncronization
			Security.Syncronize("Sitecore");

			// Execute Extranet Syncronization
			Security.Syncronize("Extranet");
		}
	}
}
