// Stand-in for the CMS host's background jobs (Sitecore.Jobs, Sitecore.Handle, PublishManager.WaitFor),
// the client site (Sitecore.Client.Site), the progress box method delegate and String.FormatWith.
// A started job calls its object's named parameterless method on a worker thread; its handle is
// signalled when that method returns or throws.
using System;
using System.Threading;
using Sitecore.Diagnostics;

namespace Sitecore
{
    public class Handle
    {
        internal readonly ManualResetEvent Finished = new ManualResetEvent(false);
    }

    public static class Client
    {
        /// <summary>The client (shell) site the host runs background jobs for.</summary>
        public static Sites.SiteContext Site
        {
            get { return new Sites.SiteContext("shell"); }
        }
    }
}

namespace Sitecore.Sites
{
    public class SiteContext
    {
        public SiteContext(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace Sitecore.Jobs
{
    public class JobOptions
    {
        public JobOptions(string jobName, string category, string siteName, object obj, string methodName)
        {
            this.JobName = jobName;
            this.Object = obj;
            this.MethodName = methodName;
        }

        public string JobName { get; private set; }

        public object Object { get; private set; }

        public string MethodName { get; private set; }
    }

    public class Job
    {
        public Job(JobOptions options)
        {
            this.Options = options;
            this.Handle = new Handle();
        }

        public JobOptions Options { get; private set; }

        public Handle Handle { get; private set; }
    }

    public static class JobManager
    {
        public static void Start(Job job)
        {
            var options = job.Options;
            var method = options.Object.GetType().GetMethod(options.MethodName, Type.EmptyTypes);
            var thread = new Thread(() =>
            {
                try
                {
                    method.Invoke(options.Object, null);
                }
                catch (Exception exception)
                {
                    Log.Error("Job failed: " + options.JobName, exception, typeof(JobManager));
                }
                finally
                {
                    job.Handle.Finished.Set();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}

namespace Sitecore.Publishing
{
    public static class PublishManager
    {
        /// <summary>Blocks until the job behind the handle has ended.</summary>
        public static void WaitFor(Handle handle)
        {
            handle.Finished.WaitOne();
        }
    }
}

namespace Sitecore.Shell.Applications.Dialogs.ProgressBoxes
{
    public delegate void ProgressBoxMethod(params object[] parameters);
}

namespace Sitecore.StringExtensions
{
    public static class StringExtensions
    {
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
