/*
 * Static helpers shared across the app. They cover adding and removing Action handlers without a
 * lock, building the company and product application data folder, finding the nearest existing
 * ancestor folder, picking out list entries that fail an address pattern, and tracing version,
 * culture and admin status. The methods are independent of each other; several read brand names
 * from ComponentsFactory.Brandable.
 */
namespace Syncit
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;

    using Gallerel.Utilities;
    using Gallerel.Utilities.PInvoke;

    public static class Helper
    {
        /// <summary>
        /// Adds a handler to an event's delegate field without a lock (compare-and-swap loop).
        /// </summary>
        public static void InterlockedAdd(ref Action field, Action value)
        {
            Action current;
            do
            {
                // If another thread replaced field between this read and CompareExchange, the
                // exchange fails and the loop retries with the newer delegate, so no concurrent
                // add is lost.
                current = field;
            }
            while (System.Threading.Interlocked.CompareExchange(ref field, (Action)Delegate.Combine(current, value), current) != current);
        }

        /// <summary>
        /// Uses the same compare-and-swap loop as InterlockedAdd, but with Delegate.Remove.
        /// Removing the last handler leaves the field null; removing a handler that is not present
        /// leaves it unchanged.
        /// </summary>
        public static void InterlockedRemove(ref Action field, Action value)
        {
            Action current;
            do
            {
                current = field;
            }
            while (System.Threading.Interlocked.CompareExchange(ref field, (Action)Delegate.Remove(current, value), current) != current);
        }

        public static string GetApplicationDataFolder()
        {
            // The result is the utility's application data folder plus CompanyName and ProductName
            // as two nested levels.
            return Path.Combine(IoUtils.GetApplicationDataFolder(), Path.Combine(ComponentsFactory.Brandable.CompanyName, ComponentsFactory.Brandable.ProductName));
        }

        /// <summary>
        /// Walks up the parent directories of the given path until it reaches one that exists and returns it.
        /// </summary>
        /// <param name="path"> Path to look in </param>
        /// <param name="throwException"> Rethrow an error instead of returning an empty string </param>
        /// <returns>A string of the nearest parent folder that exists. </returns>
        public static string FindNearestParentIfFolderIsMissing(string path, bool throwException = false)
        {
            try
            {
                // Stops at the first existing directory, or when the path becomes null, empty or
                // whitespace, which is then returned as is.
                while (string.IsNullOrWhiteSpace(path) == false && Directory.Exists(path) == false)
                {
                    path = IoUtils.GetParentDirectoryPath(path);
                }

                return path;
            }
            catch
            {
                // Any exception from the existence check or parent lookup is swallowed unless
                // throwException is set, and the method then returns an empty string.
                if (throwException)
                {
                    throw;
                }
            }

            return string.Empty;
        }

        public static string[] ValidateEmailList(string emaiList)
        {
            return emaiList.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(email => !RegEx.IsMatch(email)).ToArray();
        }

        /// <summary>
        /// Case-insensitive, and the final part after the last dot must be two to four letters.
        /// </summary>
        public static readonly Regex RegEx = new Regex("[A-Z0-9._%-]+@[A-Z0-9.-]+\\.[A-Z]{2,4}$", RegexOptions.IgnoreCase);

        public static void LogVersionUserAndLocaleInfo(bool onStart)
        {
            var executingAssemblyVer = string.Empty;
            try
            {
                // The version stays empty if the assembly name lookup throws.
                executingAssemblyVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch
            {
            }

            // The start message writes a blank line and a separator before its line; otherwise
            // only the current-status line is written.
            if (onStart)
            {
                Trace.WriteLine(" ");
                Trace.WriteLine("************************************************************");
                Trace.WriteLine(string.Format("Start {0} {1} version {2} on {3} locale. User is Admin - {4}", 
                    ComponentsFactory.Brandable.CompanyName, 
                    ComponentsFactory.Brandable.ProductName, 
                    executingAssemblyVer, 
                    System.Threading.Thread.CurrentThread.CurrentCulture, 
                    Shell32.IsUserAnAdmin()));
            }
            else
            {
                Trace.WriteLine(string.Format("Current {0} {1} version is {2}. Running on {3} locale. User is Admin - {4}", 
                    ComponentsFactory.Brandable.CompanyName, 
                    ComponentsFactory.Brandable.ProductName, 
                    executingAssemblyVer, 
                    System.Threading.Thread.CurrentThread.CurrentCulture, 
                    Shell32.IsUserAnAdmin()));
            }
        }

    }
}
