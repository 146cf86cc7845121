using System;
using System.IO;
using Gallerel.Components;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;

namespace telbeTix
{
    /// <summary>
    /// Creates the Configuration and other contextual objects
    /// and injects them as a contructor parameters
    /// </summary>
    internal static class ComponentsFactory
    {
        /// <summary>
        /// Lazy defaults to thread-safe creation, so only one Brandable is ever built.
        /// </summary>
        private static readonly Lazy<IBrandableStrings> BrandableLazy = new Lazy<IBrandableStrings>(() => new Brandable());
        private static readonly object ConfigLock = new object();

        /// <summary>
        /// Volatile makes a fully built configuration visible to threads that skip the lock.
        /// </summary>
        private static volatile IConfiguration _config;

        public static IBrandableStrings Brandable
        {
            get
            {
                return BrandableLazy.Value;
            }
        }

        /// <summary>
        /// Only the first caller's userfolder is used; later calls return that same configuration
        /// whatever folder they pass.
        /// </summary>
        public static IConfiguration GetConfiguration(string userfolder)
        {
            // ReSharper disable once TooWideLocalVariableScope
            string settingsFilePath;

            // Double-checked locking. First check is outside the lock, doesn't guarantee anything, just for perf.
            if (_config == null)
            {
                lock (ConfigLock)
                {
                    // While the first thread is inside the lock another thread may have trying to get to it.
                    // Since those threads were not inside the lock, they will hit the lock and wait for it to be
                    // released. Meanwhile the thread that was inside the lock initialized the variable. 
                    // Now the second thread gets a chance to enter the lock and if it doesn't do another check
                    // if the variable is null, it will re-initialize it accidentally
                    if (_config == null)
                    {
                        // For example, folder C:\Users\a and product name Sync give
                        // C:\Users\a\Sync.config.
                        settingsFilePath = string.Format("{0}{1}{2}.config", userfolder, Path.DirectorySeparatorChar, Brandable.ProductName);

                        //initialize Configuration object using the user's settings
                        _config = new Configuration(Brandable, settingsFilePath);
                    }
                }
            }

            return _config;
        }
    }
}
