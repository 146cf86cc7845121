/*
 * Acts as the application's static service locator: it loads the component list once, then builds
 * each service through ComponentLoader the first time its property is read. Each factory reads the
 * properties it depends on, so touching one service pulls in its whole chain. For example,
 * SyncEngine creates Logger, Configuration, Brandable, FileInfoRepository, FoldersToSync, Server,
 * UsersSignIns and SecureContainersManager as needed. InitializeComponents loads the list and then
 * creates the logger, reporting any failure in a message box. Data file paths come from the
 * application data folder and the branded product name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Gallerel.Sync.Common.Interfaces;
using Syncit.Interfaces;
using Gallerel.Utilities;
using Gallerel.Utilities.Reflection;

namespace Syncit
{
    /// <summary>
    /// This class is responsible of creating all the Storage, Server, logger, config, etc.
    /// instances for the lifetime of the Sync execution.
    /// </summary>
    internal static class ComponentsFactory
    {
        #region Initialization

        private const string SolutionDir = @"c:\Development\sync-win\client\SyncIt\";

        /// <summary>
        /// Returns false rather than throwing. Any failure while loading the component list or
        /// creating the logger (which in turn creates Configuration and Brandable) is shown to the
        /// user in an error box.
        /// </summary>
        public static bool InitializeComponents()
        {
            ILogger logger = null;

            try
            {
                LoadComponentsXml();
                logger = Logger;
            }
            catch (Exception exc)
            {
                if (logger != null)
                    logger.LogException(exc);

                MessageBox.Show(LoggingHelper.BuildExceptionString(exc),
                                LogMessage.Error, MessageBoxButton.OK, MessageBoxImage.Error);

                return false;
            }

            return true;
        }

        public static void LoadComponentsXml()
        {
            // Loading is skipped once the component list has entries, so repeated calls do not
            // reload it.
            if (!ComponentLoader.ComponentList.Any())
            {
                // At run time, the list file is looked for in the folder derived from the entry
                // assembly's location.
                var path = Path.Combine(IoUtils.GetParentDirectoryPath(Assembly.GetEntryAssembly().Location),
                                        "Components.xml.dll");
                // Under the WPF designer, the path and the designer's component folder point to
                // fixed development locations instead. If that folder does not exist, loading
                // stops with an exception that names it.
                if (WpfUtilities.IsInDesignMode)
                {
                    path = Path.Combine(SolutionDir, @"SyncIt\Components.xml.dll");

                    ComponentLoader.DesignTimeFolder = @"c:\Development\sync-win\client\SyncIt\SyncIt\bin\Debug";

                    if (!Directory.Exists(ComponentLoader.DesignTimeFolder))
                    {
                        throw new Exception(string.Format(
                            "Folder '{0}' doesn’t exist. For the Design Mode fix ComponentLoader.DesignTimeFolder assignment in the LoadComponentsXml()",
                            ComponentLoader.DesignTimeFolder));
                    }
                }

                ComponentLoader.Load(path);
            }
        }

        #endregion Initialization

        #region Properties

        public static IFileInfoRepository FileInfoRepository
        {
            get { return FileInfoRepositoryLazy.Value; }
        }

        public static ILogger Logger { get { return LoggerLazy.Value; } }

        public static IListCallsLogger ListCallsLogger
        {
            get { return ListCallsLoggerLazy.Value; }
        }

        public static IBrandable Brandable { get { return BrandableLazy.Value; } }

        public static IConfiguration Configuration { get { return ConfigLazy.Value; } }

        public static IFoldersToSync FoldersToSync { get { return FoldersToSyncLazy.Value; } }

        public static IUsersSignIns UsersSignIns { get { return UsersSignInsLazy.Value; } }

        public static ISecureContainersManager SecureContainersManager { get { return SecureContainersManagerLazy.Value; } }

        public static IServerFacade Server { get { return ServerLazy.Value; } }

        public static ISyncEngine SyncEngine { get { return SyncEngineLazy.Value; } }

        public static IDesktopEditProvider DesktopEditProvider { get { return DesktopEditApiProviderLazy.Value; } }

        /// <summary>
        /// The global:: prefix makes the name resolve to the Conflicts type and its shared
        /// Instance, not to this property of the same name.
        /// </summary>
        public static Conflicts Conflicts { get { return global::Syncit.Conflicts.Instance; } }

        /// <summary>
        /// The signed-in user's profile as last read from the server.
        /// </summary>
        public static Gallerel.Sync.Common.Profile UserProfile { get; set; }

        /// <summary>
        /// These helpers are created during the class's static initialization, not on demand like
        /// the Lazy-backed services below.
        /// </summary>
        public static readonly SyncSettings Settings = new SyncSettings();

        public static readonly SyncStateMachine SyncStateMachine = new SyncStateMachine();

        public static readonly SyncList SyncList = new SyncList();

        public static readonly ActivityList Activity = new ActivityList();

        public static readonly FolderManager FolderManager = new FolderManager();

        public static readonly UtilityMethods UtilityMethods = new UtilityMethods();

        /// <summary>
        /// The only log folder: the server call logs ("List Calls").
        /// </summary>
        public static string ApplicationDataLogsFolder { get { return MakeListCallsFolderPath(); } }

        /// <summary>
        /// Returns the same path as ApplicationDataLogsFolder.
        /// </summary>
        public static string ApplicationDataSyncLogsFolder { get { return MakeListCallsFolderPath(); } }

        #endregion Properties

        #region Users defined properties

        /// <summary>
        /// Each Lazy here uses the default thread-safe mode: concurrent first reads build one
        /// instance. If a factory throws, that exception is cached and rethrown on every later read
        /// of the property. The dependency graph has no cycles; a factory that reached its own
        /// Value would throw InvalidOperationException.
        /// </summary>
        private static readonly Lazy<IFileInfoRepository> FileInfoRepositoryLazy
            = new Lazy<IFileInfoRepository>(() => ComponentLoader.CreateInstance<IFileInfoRepository>(
                                                                 Configuration,
                                                                 Logger,
                                                                 UsersSignIns,
                                                                 SecureContainersManager));

        /// <summary>
        /// Log severity, file size and retention come from Configuration, so reading Logger first
        /// creates Configuration and Brandable.
        /// </summary>
        private static readonly Lazy<ILogger> LoggerLazy
            = new Lazy<ILogger>(() => ComponentLoader.CreateInstance<ILogger>(Configuration.LogSeverity, MakeLogPath(),
                                                                                  Configuration.LogFileSise,
                                                                                  Configuration.MaxLogDaysSaved));

        private static readonly Lazy<IListCallsLogger> ListCallsLoggerLazy
            = new Lazy<IListCallsLogger>(() => ComponentLoader.CreateInstance<IListCallsLogger>(MakeListCallsFolderPath(),
                                                                                                Configuration.LogFileSise,
                                                                                                Configuration.MaxLogDaysSaved));

        private static readonly Lazy<IBrandable> BrandableLazy
            = new Lazy<IBrandable>(() => new Brandable());

        /// <summary>
        /// Configuration depends only on Brandable and the config path, which is why it can be
        /// built before Logger exists.
        /// </summary>
        private static readonly Lazy<IConfiguration> ConfigLazy
            = new Lazy<IConfiguration>(() => ComponentLoader.CreateInstance<IConfiguration>(Brandable, MakeConfigPath()));

        private static readonly Lazy<IFoldersToSync> FoldersToSyncLazy
            = new Lazy<IFoldersToSync>(() => ComponentLoader.CreateInstance<IFoldersToSync>(Configuration, Logger, FileInfoRepository));

        private static readonly Lazy<IUsersSignIns> UsersSignInsLazy
            = new Lazy<IUsersSignIns>(() => ComponentLoader.CreateInstance<IUsersSignIns>(Configuration, Logger, MakeUsersSignInsPath()));

        private static readonly Lazy<ISecureContainersManager> SecureContainersManagerLazy
            = new Lazy<ISecureContainersManager>(() => ComponentLoader.CreateInstance<ISecureContainersManager>(Logger, Configuration, UsersSignIns, Brandable));

        /// <summary>
        /// Server receives both the general logger and the call-list logger that writes to the List
        /// Calls folder.
        /// </summary>
        private static readonly Lazy<IServerFacade> ServerLazy
            = new Lazy<IServerFacade>(() => ComponentLoader.CreateInstance<IServerFacade>(Logger, ListCallsLogger, Configuration, Brandable, FoldersToSync, FileInfoRepository));

        private static readonly Lazy<ISyncEngine> SyncEngineLazy
            = new Lazy<ISyncEngine>(() => ComponentLoader.CreateInstance<ISyncEngine>(Logger,
                                                                                      FileInfoRepository,
                                                                                      Configuration,
                                                                                      FoldersToSync,
                                                                                      Server,
                                                                                      UsersSignIns,
                                                                                      SecureContainersManager));

        private static readonly Lazy<IDesktopEditProvider> DesktopEditApiProviderLazy =
            new Lazy<IDesktopEditProvider>(() =>
            ComponentLoader.CreateInstance<IDesktopEditProvider>(Server, Logger, Brandable, Configuration));
        #endregion Users defined properties

        #region Helpers

        private static string MakeConfigPath()
        {
            // With a ProductName of Sync, this yields Sync.config inside the application data
            // folder. The same base gives Sync.User'sSignIns.rec and, because no separator is
            // added, SyncLog.log.
            return GetBaseFileName() + ".config";
        }

        private static string MakeUsersSignInsPath()
        {
            return GetBaseFileName() + ".User'sSignIns.rec";
        }

        private static string MakeLogPath()
        {
            return GetBaseFileName() + "Log.log";
        }

        private static string MakeListCallsFolderPath()
        {
            // Built by plain concatenation with a trailing backslash, so callers receive a folder
            // path that ends in a separator.
            return Helper.GetApplicationDataFolder()+@"\List Calls\";
        }

        private static string GetBaseFileName()
        {
            // Every per-user file name starts from the branded product name, so changing
            // ProductName in settings moves the config, sign-in and log files.
            return Path.Combine(Helper.GetApplicationDataFolder(), Brandable.ProductName);
        }

        #endregion Helpers
    }
}
