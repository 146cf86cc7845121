using System;
using System.Diagnostics;
using System.Text;

namespace Gallerel.Utilities
{
    public static class LoggingHelper
    {
        /// <summary>
        /// The exception's type and message, then those of each inner exception; with
        /// includeStackTrace, each one's stack trace; with includeData, each one's Data entries.
        /// </summary>
        public static string BuildExceptionString(Exception exception, bool includeStackTrace = false, bool includeData = false)
        {
            var sb = new StringBuilder();
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if (ex != exception)
                    sb.AppendLine("Inner exception:");
                sb.AppendLine(ex.GetType().FullName + ": " + ex.Message);
                if (includeData)
                {
                    foreach (var key in ex.Data.Keys)
                        sb.AppendLine("  " + key + " = " + ex.Data[key]);
                }
                if (includeStackTrace && ex.StackTrace != null)
                    sb.AppendLine(ex.StackTrace);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The caller's stack trace.
        /// </summary>
        public static string GetStack()
        {
            return new StackTrace(1, true).ToString();
        }
    }
}
