// Stand-in for the CMS host's logging and argument checks (Sitecore.Diagnostics): log lines go to
// standard error (the site's fastcgi.log), a failed check throws.
using System;

namespace Sitecore.Diagnostics
{
    public static class Log
    {
        public static void Debug(string message)
        {
            Write("DEBUG", message, null, null);
        }

        public static void Info(string message, object owner)
        {
            Write("INFO", message, null, owner);
        }

        public static void Warn(string message, object owner)
        {
            Write("WARN", message, null, owner);
        }

        public static void Error(string message, object owner)
        {
            Write("ERROR", message, null, owner);
        }

        public static void Error(string message, Exception exception, object owner)
        {
            Write("ERROR", message, exception, owner);
        }

        public static void Fatal(string message, object owner)
        {
            Write("FATAL", message, null, owner);
        }

        public static void Fatal(string message, Exception exception, object owner)
        {
            Write("FATAL", message, exception, owner);
        }

        /// <summary>
        /// Every level is written here, Debug included, with no threshold, unlike the host's
        /// logger, which writes only the levels its configuration lets through.
        /// </summary>
        private static void Write(string level, string message, Exception exception, object owner)
        {
            // The owner is an object or its type; the log names the type.
            var ownerType = owner as Type ?? (owner == null ? null : owner.GetType());
            Console.Error.WriteLine("{0:HH:mm:ss} {1} {2}{3}{4}", DateTime.Now, level, message,
                ownerType == null ? string.Empty : " (" + ownerType.FullName + ")",
                exception == null ? string.Empty : Environment.NewLine + exception);
        }
    }

    public static class Assert
    {
        public static void ArgumentNotNull(object argument, string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void IsNotNull(object value, string message)
        {
            if (value == null)
            {
                throw new InvalidOperationException(message);
            }
        }

        public static void IsNotNullOrEmpty(string value, string message)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
