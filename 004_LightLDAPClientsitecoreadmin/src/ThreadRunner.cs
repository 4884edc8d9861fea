/*
 * Holds a ProgressBoxMethod and its argument array, so that a Sitecore job, which calls a named
 * method with no parameters, can still run it with arguments through Run.
 */
using Sitecore.Shell.Applications.Dialogs.ProgressBoxes;
using System.Web.Security;

namespace LightLDAPClient.sitecore.admin
{
    public class ThreadRunner
    {
        private readonly ProgressBoxMethod _method;

        private readonly object[] _parameters;

        public ThreadRunner(ProgressBoxMethod method, object[] parameters)
        {
            this._method = method;
            this._parameters = parameters;
        }

        /// <summary>
        /// Runs on the job's thread and passes the stored array itself, so the callee gets the same
        /// filter and page objects.
        /// </summary>
        public void Run()
        {
            this.Method(this.Parameters);
        }

        public ProgressBoxMethod Method
        {
            get
            {
                return this._method;
            }
        }

        public object[] Parameters
        {
            get
            {
                return this._parameters;
            }
        }
    }
}
