/*
 * Load-tests membership user search from a Sitecore admin page. A button click starts background
 * jobs, and each job calls Membership.FindUsersByName for one filter and page and writes the
 * matches into the Results panel. RunTask builds the jobs and collects their handles, and
 * Button1_Click then blocks on those handles. The three page methods share OutPutResults, which
 * serializes the writes to the panel.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using Sitecore.Shell.Applications.Dialogs.ProgressBoxes;
using LightLDAP;
using Sitecore;
using Sitecore.Jobs;
using Sitecore.Publishing;
using Sitecore.StringExtensions;

namespace LightLDAPClient.sitecore.admin
{
    public partial class ADTest : Page
    {
        /// <summary>
        /// A click starts one job per method, repeat and filter, so 3 methods × 5 repeats × 3
        /// filters = 45 jobs.
        /// </summary>
        public static string[] filters = { "*", "*8888*", "*046*" };
        public static string[] methods = { "FirstPage", "SecondPage", "MiddlePage" };
        public static int repeat = 5;
        public static int pagesize = 15;
        /// <summary>
        /// Guards the Results control tree, which several job threads add to at the same time.
        /// </summary>
        private object lockObject = new object();
        private List<Handle> handles = new List<Handle>();

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        private delegate void Task(object[] args);

        protected void Button1_Click(object sender, EventArgs e)
        {
            RunTask(FirstPage);
            RunTask(SecondPage);
            RunTask(MiddlePage);

            // Waits on the jobs in start order before the handler returns, so every result control
            // is in the panel before the page renders. The handles list is changed only on this
            // request thread.
            while (handles.Count > 0)
            {
                PublishManager.WaitFor(handles[0]);
                handles.RemoveAt(0);
            }
        }

        private void RunTask(Task task)
        {
            for (var x = 0; x < repeat; x++)
            {
                foreach (var filter in filters)
                {
                    // Turns the Task delegate into the ProgressBoxMethod that ThreadRunner stores.
                    // The args carry the filter and this page, so the job can call back into
                    // OutPutResults.
                    ProgressBoxMethod method = task.Invoke;
                    var runner = new ThreadRunner(method, new object[] { filter, this });

                    // The job name joins the repeat index and the filter: x = 2 with "*046*" gives
                    // "FindUsersByName2*046*". The method name "Run" makes the job call
                    // ThreadRunner.Run.
                    JobOptions options = new JobOptions("FindUsersByName" + x + filter, "a", Sitecore.Client.Site.Name, runner, "Run");
                    var job = new Sitecore.Jobs.Job(options);
                    handles.Add(job.Handle);
                    Sitecore.Jobs.JobManager.Start(job);
                }
            }
        }

        private void OutPutResults(string name, string filter, MembershipUserCollection collection,int totalRecords)
        {
            lock (lockObject)
            {
                Literal heading = new Literal();
                heading.Text = "<p>Filter: {0}, Method: {1}</p>".FormatWith(filter, name);
                Results.Controls.Add(heading);

                Literal counts = new Literal();
                counts.Text = "<p style='padding-left:50px'>Total Recors: {0}</p>".FormatWith(totalRecords);
                Results.Controls.Add(counts);
                foreach (var x in collection)
                {
                    MembershipUser mu = x as MembershipUser;
                    Literal lit = new Literal();
                    lit.Text = "<p style='padding-left:50px'>User: {0}</p>".FormatWith(mu.UserName);
                    Results.Controls.Add(lit);
                }
            }
        }

        public void FirstPage(object[] args)
        {

            int totalRecords = 0;
            // The page index is zero-based, so FirstPage asks for records 0–14. totalRecords
            // receives the full match count, whichever page is asked for.
            MembershipUserCollection collection = Membership.FindUsersByName(args[0] as string, 0, pagesize, out totalRecords);
            (args[1] as ADTest).OutPutResults("FirstPage", args[0] as string, collection, totalRecords);
        }

        public void SecondPage(object[] args)
        {
            int totalRecords = 0;
            MembershipUserCollection collection = Membership.FindUsersByName(args[0] as string, 1, pagesize, out totalRecords);
            (args[1] as ADTest).OutPutResults("SecondPage", args[0] as string, collection, totalRecords);
        }

        public void MiddlePage(object[] args)
        {
            int totalRecords = 0;
            // Index 5 with a page size of 15 asks for records 75–89. If fewer users match, the
            // collection is empty and only the heading and the total are written.
            MembershipUserCollection collection = Membership.FindUsersByName(args[0] as string, 5, pagesize, out totalRecords);
            (args[1] as ADTest).OutPutResults("MiddlePage", args[0] as string, collection, totalRecords);
        }
    }
}
