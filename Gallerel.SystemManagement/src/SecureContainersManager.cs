/*
 * Manages a per-user encrypted virtual disk (a VHD file attached as a drive letter) and moves the
 * user's sync data between a plain sync folder and that drive. Public entry points run the long
 * work on background tasks. `GetContainer` creates, attaches or unlocks the disk, then `Migrate`
 * and `MigrateFiles` move the files; the task continuations report results. Progress and results
 * are published only through the many events, so callers learn the outcome asynchronously rather
 * than from return values. The current `UserSignIn` record is shared, mutated state throughout and
 * is persisted through `_usersSignIns.Save` after each significant change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.SystemManagement.Internal;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.SystemManagement.Wmi;
using Gallerel.Utilities;
using Microsoft.Win32;

namespace Gallerel.SystemManagement
{
    public class SecureContainersManager : ISecureContainersManager
    {
        /// <summary>
        /// Initialising each event with an empty delegate lets the code raise it without a null
        /// check even when nobody subscribed.
        /// </summary>
        public event Action<string, bool> Error = delegate { };
        public event Action CreatingContainer = delegate { };
        public event Action<string> ContainerCreated = delegate { };
        public event Action ConnectingToContainer = delegate { };
        public event Action<string> ContainerConnected = delegate { };
        public event Action LockingContainer = delegate { };
        public event Action ContainerLocked = delegate { };
        public event Action CreatingAndFormattingVirtualDrive = delegate { };
        public event Action EncryptingDrive = delegate { };
        public event Action<string, string> MigrationStarted = delegate { };
        public event Action QueryingFilesToMove = delegate { };
        public event Action CheckingForLockedFiles = delegate { };
        public event Action CalculatingTotalFilesSizeToMove = delegate { };
        public event Action CreatingDestinationTree = delegate { };
        public event Action<int, long> MovingFiles = delegate { };
        public event Action<int, long> MovingFilesProgress = delegate { };
        public event Action<int, long> CheckingFilesProgress = delegate { };
        public event Action MovingRepositoryFile = delegate { };
        public event Action CleaningSourceFolder = delegate { };
        public event Action MigrationCompleted = delegate { };

        /// <summary>
        /// Not given an empty delegate, but the constructor subscribes to it (and to
        /// `SetSecureContainerFailed`), so it is non-null by the time any method raises it.
        /// </summary>
        public event Action<UserSignIn> SetSecureContainerSucceed;

        public event Action<ReadOnlyCollection<Exception>> SetSecureContainerFailed;

        public event Action MigrationToSyncFolderSucceed = delegate { };
        public event Action<ReadOnlyCollection<Exception>> MigrationToSecureContainerFailed = delegate { };
        public event Action<List<string>> AskUserToCloseLockedFiles;

        /// <summary>
        /// Maintained only by the constructor's event subscriptions: false once locking starts or
        /// setting the container fails, true when a drive is connected or setting the container
        /// succeeds.
        /// </summary>
        public bool IsContainerReady { get; private set; }
        /// <summary>
        /// Progress state for `FileChecked` during the locked-file scan; `GetLockedFiles` resets
        /// all three before each scan, so the values describe only the most recent scan.
        /// </summary>
        private int _totalToCheck;
        private int _checkedCounter;
        private int _listedCheckedProgress;

        public event Action WipingContainer = delegate { };


        /// <summary>
        /// Low-level disk operations (create, attach, unlock, lock, wipe); this class decides when
        /// to call them and turns their events into its own.
        /// </summary>
        private readonly ISecureContainer _secureContainer;
        private readonly ILogger _logger;
        private readonly IConfiguration _syncConfig;
        private readonly IUsersSignIns _usersSignIns;
        private readonly IBrandableStrings _brandable;

        public SecureContainersManager(ILogger logger, IConfiguration syncConfig,
            IUsersSignIns usersSignIns, IBrandableStrings brandable)
        {

            _logger = logger;
            _syncConfig = syncConfig;
            _usersSignIns = usersSignIns;
            _brandable = brandable;

            // The container's two progress events are re-raised through this class's events of the
            // same names, so subscribers only need this manager.
            _secureContainer = new SecureContainer(logger, _syncConfig);
            _secureContainer.CreatingAndFormattingVirtualDrive += _secureContainer_CreatingAndFormattingVirtualDrive;
            _secureContainer.EncryptingDrive += _secureContainer_EncryptingDrive;

            // These handlers are added before any outside subscriber can attach, so they run first
            // and `IsContainerReady` is already updated when external handlers see the event.
            LockingContainer += () => IsContainerReady = false;
            SetSecureContainerFailed += (exceptions) => IsContainerReady = false;
            SetSecureContainerSucceed += (userSignIn) => IsContainerReady = true;
            ContainerConnected += (driveLetter) => IsContainerReady = true;
        }

        /// <summary>
        /// Returns true only when `LockContainer` finishes without throwing. On an
        /// `InternalException`, if `showHoldingProcesses` is set, it lists the processes with open
        /// handles under the sync location and puts that list in `holdingProcesses` for the caller
        /// to show. In every other case `holdingProcesses` stays empty.
        /// </summary>
        public bool LockSecureContainer(out string holdingProcesses, bool showHoldingProcesses = true)
        {
            holdingProcesses = string.Empty;
            try
            {
                LockContainer();
                return true;
            }
            catch (InternalException exception)
            {
                try
                {
                    _logger.LogException(exception);

                    // The failure has already been logged; the caller asked only for the boolean
                    // result.
                    if (!showHoldingProcesses)
                        return false;

                    _logger.WriteLine(Severity.Trace, "Locking the Secure Container failed: Trying to find processes that hold Secure Container drive...");

                    var processList = new StringBuilder();

                    // Grouping by process and keeping the first entry gives one line per process
                    // with one example path, capped at 20 processes so the message stays short.
                    foreach (var item in IoUtils.GetHoldingProcesses(_syncConfig.SyncLocation).GroupBy(pf => pf.Process).Select(g => g.First()).Take(20))
                    {
                        processList.Append(String.Format("Process Name: '{0}' path '{1}'", item.Process.ProcessName, item.FileSystemInfo.FullName) + Environment.NewLine);
                    }

                    if (processList.Length > 0)
                    {
                        _logger.WriteLine(Severity.Info, "The following processes have handles on the secure container:");
                        _logger.WriteLine(Severity.Info, processList.ToString());
                        _logger.WriteLine(Severity.Trace, "Show the HoldingProcesses dialog to the user...");

                        // Only filled when at least one holding process was found; otherwise the
                        // caller receives an empty string together with false.
                        holdingProcesses = String.Format(CommonResource.HoldingProcesses, processList);
                    }
                    else
                    {
                        _logger.WriteLine(Severity.Error, "Cannot find processes that hold Secure Container drive!");

                    }
                    return false;
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Find processes that hold Secure Container drive failed!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any other exception is surfaced to the user through the `Error` event with a
                // non-fatal flag, and locking is reported as failed.
                _logger.LogException(ex, "LockSecureContainer Error:");
                Error(String.Format(CommonResource.LockingSecureContainerFailed, _brandable.ProductName), false);
                return false;
            }
        }


        /// <summary>
        /// Runs synchronously on the caller's thread, unlike `SetSecureContainer`; an already
        /// connected container is detected through `IsContainerReady`.
        /// </summary>
        public void UnlockSecureContainer()
        {
            // no need to do anything if it is already unlocked.
            if (!IsContainerReady)
                UnlockContainer();

            return;
        }

        /// <summary>
        /// Prepares a usable, empty sync folder first, then attaches or unlocks the container on a
        /// background task and, if that succeeds, moves files out of the container. Returning true
        /// only means the work was started; the result arrives through events.
        /// </summary>
        public bool MigrateToSyncFolder()
        {
            var userSignIn = _usersSignIns.GetCurrentUserSignIn();
            // only continue if there's no issue with the sync folder
            if (SetSyncFolderForMigration(userSignIn))
            {
                // The task is created cold so that both continuations are attached before `Start`,
                // which guarantees neither can miss the task's completion.
                var setContainerTask = new Task<UserSignIn>(GetContainer);
                setContainerTask.ContinueWith(SetSecureContainerExceptionHandler,
                    TaskContinuationOptions.OnlyOnFaulted);
                setContainerTask.ContinueWith(GetContainerForMigrateToSyncFolderSuccess,
                    TaskContinuationOptions.NotOnFaulted);
                setContainerTask.Start();
                return true;
            }
            
            return false;

        }

        /// <summary>
        /// Base path that numbered alternatives are built from when the chosen folder already holds
        /// files; reset on the first attempt and on each fallback.
        /// </summary>
        string _originalSyncFolderName;

        /// <summary>
        /// Recursive search for a sync folder that exists and is empty. Each call either accepts
        /// the folder or changes `LastSyncFolder` and recurses with `attempt` + 1. On success it
        /// writes the folder into the config and persists both stores.
        /// </summary>
        bool SetSyncFolderForMigration(UserSignIn userSignIn, int attempt = 1)
        {
            // Only the first call fills a blank `LastSyncFolder`, preferring the configured
            // `SyncFolder` over `DefaultSyncFolder`, and records the base name.
            if (attempt == 1)
            {
                // Sanity check
                if (String.IsNullOrWhiteSpace(userSignIn.LastSyncFolder))
                {
                    if (String.IsNullOrWhiteSpace(_syncConfig.SyncFolder))
                    {
                        userSignIn.LastSyncFolder = _syncConfig.DefaultSyncFolder;
                    }
                    else
                    {
                        userSignIn.LastSyncFolder = _syncConfig.SyncFolder;
                    }
                }

                _originalSyncFolderName = userSignIn.LastSyncFolder;
            }

            // Caps the recursion: a location where the first 100 numbered names all contain files
            // makes the method give up instead of recursing further.
            if (attempt > 100)
            {
                _logger.WriteLine(Severity.Error, "Too many attempts to set Sync Folder for the migration. Bailing out...");
                return false;

            }

            _logger.WriteLine(Severity.Trace, $"Checking Sync folder Location from the config file '{userSignIn.LastSyncFolder}'");

            // A newly created folder is empty, so a successful `CreateDirectory` falls straight
            // through to the save at the end without the emptiness check.
            if (!Directory.Exists(userSignIn.LastSyncFolder))
            {
                _logger.WriteLine(Severity.Info, $"Sync folder '{userSignIn.LastSyncFolder}' doesn’t exist. Creating the folder...");

                try
                {
                    Directory.CreateDirectory(userSignIn.LastSyncFolder);
                }
                catch (Exception ex)
                {
                    // Fallback chain when creation fails. Attempt 1 switches to the configured
                    // folder (or the default one when none is configured). Attempt 2 switches to
                    // the default folder. Any later attempt logs the exception and fails.
                    switch (attempt)
                    {
                        case 1:
                            {
                                _logger.WriteLine(Severity.Info, $"Sync folder '{userSignIn.LastSyncFolder}' Can't be created. Reverting to SyncFolder");

                                if (String.IsNullOrWhiteSpace(_syncConfig.SyncFolder))
                                {
                                    userSignIn.LastSyncFolder = _syncConfig.DefaultSyncFolder;
                                }
                                else
                                {
                                    userSignIn.LastSyncFolder = _syncConfig.SyncFolder;
                                }
                                _originalSyncFolderName = userSignIn.LastSyncFolder;

                                return SetSyncFolderForMigration(userSignIn, ++attempt);
                            }
                        // Reached either after the first fallback also failed, or when a numbered
                        // folder from a non-empty base could not be created; both switch to
                        // `DefaultSyncFolder`.
                        case 2:
                            {

                                _logger.WriteLine(Severity.Info, $"Sync folder '{userSignIn.LastSyncFolder}' Can't be created. Reverting to DefaultSyncFolder");
                                userSignIn.LastSyncFolder = _syncConfig.DefaultSyncFolder;
                                _originalSyncFolderName = userSignIn.LastSyncFolder;

                                return SetSyncFolderForMigration(userSignIn, ++attempt);
                            }
                    }

                    //Fail
                    _logger.LogException(ex, "Sync folder migration error:");
                    return false;
                }
            }
            else if (Directory.GetFileSystemEntries(userSignIn.LastSyncFolder).Any())
            {
                // A non-empty folder gets a numbered sibling. Example: with base `C:\Sync`,
                // attempt 1 tries `C:\Sync1` and, if that also has files, attempt 2 tries
                // `C:\Sync2`.
                userSignIn.LastSyncFolder = _originalSyncFolderName + attempt;
                _logger.WriteLine(Severity.Info, $"Sync folder '{userSignIn.LastSyncFolder}' contains files. Creating the new folder");
                return SetSyncFolderForMigration(userSignIn, ++attempt);
            }

            // `Wait` blocks until the config save finishes, so the chosen folder is persisted
            // before the background container work begins.
            _syncConfig.SyncFolder = userSignIn.LastSyncFolder;
            _usersSignIns.Save();
            _syncConfig.Save().Wait();

            return true;
        }

        /// <summary>
        /// Checks the OS prerequisites synchronously and reports failure through `Error`. Otherwise
        /// it runs `GetContainer` on a background task, and success continues into
        /// `SetSecureContainerSuccess`, which may start a migration into the container.
        /// </summary>
        public bool SetSecureContainer()
        {
            string errorMessage;
            if (!IsSystemMeetsRequirements(out errorMessage))
            {
                Error(errorMessage, false);
                return false;
            }

            // Same cold-task pattern as `MigrateToSyncFolder`, so a fault in `GetContainer` always
            // reaches `SetSecureContainerExceptionHandler`, which raises
            // `SetSecureContainerFailed`.
            var setContainerTask = new Task<UserSignIn>(GetContainer);
            setContainerTask.ContinueWith(SetSecureContainerExceptionHandler, TaskContinuationOptions.OnlyOnFaulted);
            setContainerTask.ContinueWith(SetSecureContainerSuccess, TaskContinuationOptions.NotOnFaulted);
            setContainerTask.Start();
            return true;
        }

        /// <summary>
        /// Throws `InternalException` for a relative path. Otherwise it compares the drive's free
        /// space, minus the configured reserve `MinHddFreeSpace`, as an integer percentage of the
        /// drive's total size.
        /// </summary>
        public bool IsHddHasSufficientFreeSpace(string destinationFolder, out string errorMessage)
        {
            errorMessage = string.Empty;

            string destinationDrive = Path.GetPathRoot(destinationFolder);
            if (destinationDrive == null)
                throw new InternalException("Destination Folder is not rooted!");

            var driveInfo = new DriveInfo(destinationDrive);

            // 100L / 20 evaluates to 5, so the threshold is 5 percent of the drive.
            const long twentiethOfOnePercent = 100L / 20;
            var availableFreeSpacePercent = 100L * (driveInfo.AvailableFreeSpace - (long)_syncConfig.MinHddFreeSpace) / driveInfo.TotalSize;

            // Example: a 1000 GB drive with 80 GB free and a 10 GB reserve gives 100*70/1000 = 7,
            // which passes; with 50 GB free the result is 100*40/1000 = 4, which fails. Integer
            // division truncates, so 5.9 counts as 5.
            if (availableFreeSpacePercent < twentiethOfOnePercent)
            {
                // The message shows the current free space next to one twentieth (5 percent) of
                // the drive's total size.
                errorMessage = String.Format(CommonResource.NotEnoughSpace, driveInfo.AvailableFreeSpace.ToMemorySizeString(), ((long)(driveInfo.TotalSize / 20D)).ToMemorySizeString());

                return false;
            }

            return true;
        }

        /// <summary>
        /// Three gates in order: Windows 7 or later, BitLocker support, and an existing
        /// `Win32_Volume` WMI class. Any thrown exception is turned into a failure, with its
        /// message as the error text.
        /// </summary>
        public bool IsSystemMeetsRequirements(out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                if (!IoUtils.IsWindows7OrAbove())
                {
                    var windowsVersion = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    errorMessage = windowsVersion == null
                        ? CommonResource.UnsupportedWindows
                        : String.Format(CommonResource.UnsupportedWindows, windowsVersion.GetValue("ProductName"));
                    return false;
                }

                // When the registry key can be read, the unsupported-Windows message is formatted
                // with the product name stored there; otherwise the unformatted resource text is
                // used.
                if (!IoUtils.DoesOSSupportBitlocker())
                {
                    var windowsVersion = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    errorMessage = windowsVersion == null
                        ? CommonResource.UnsupportedWindows
                        : String.Format(CommonResource.UnsupportedWindows,
                            windowsVersion.GetValue("ProductName"));
                    return false;
                }

                // A table of {class name, namespace} pairs, so more required WMI classes can be
                // added without changing the loop.
                var wmiClasses = new[]
                {
                    new[] {"Win32_Volume", "root\\CIMV2"}
                };
                Exception exception;
                foreach (var wmiClass in wmiClasses)
                {
                    if (!WmiUtilities.IsManagementObjectExist(wmiClass[0], out exception, wmiClass[1]))
                    {
                        errorMessage = String.Format(CommonResource.MissingWmiObject, wmiClass[0]);
                        _logger.LogException(exception);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                _logger.LogException(exception, "IsSystemMeetsRequirements Exception:");
                errorMessage = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// The drive letter stored for the current user, combined with a product-named folder;
        /// `MoveAppDataFiles` uses this as the path of the app-data files inside the container.
        /// </summary>
        public string GetAppDataFilePathForSecureContainers()
        {
            var userSignIn = _usersSignIns.GetCurrentUserSignIn();
            return Path.Combine(userSignIn.SecureContainerDriveLetter, _brandable.ProductName);
        }

        /// <summary>
        /// Wipes every stored container that has a path and saves after each one, so wipes already
        /// completed stay recorded. A single try surrounds the loop, so an exception from any wipe
        /// stops the remaining ones and is only logged.
        /// </summary>
        public void WipeContainers()
        {
            try
            {
                if (WipingContainer != null)
                    WipingContainer();

                foreach (var userSignIn in _usersSignIns.UsersSignInsList)
                {
                    if (userSignIn.ContainerPath == null)
                        continue;

                    _secureContainer.Wipe(userSignIn.ContainerPath);
                    userSignIn.IsWiped = true;
                    _usersSignIns.Save();
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "WipeContainers: ");
            }
        }

        /// <summary>
        /// Selects source and destination by direction, then runs `MigrateFiles` on a task. A
        /// successful result goes to the direction-specific continuation; a fault in either
        /// direction goes to `MigrateFilesFailed`.
        /// </summary>
        private void Migrate(UserSignIn userSignIn, bool migrateToSecureContainer)
        {
            string sourceFolder;
            string destinationFolder;
            if (migrateToSecureContainer)
            {
                // Trimming the trailing separator keeps the source prefix consistent with the
                // enumerated paths, which `MoveFiles` and `CreateDestinationTree` map to
                // destination paths with `string.Replace`.
                sourceFolder = userSignIn.LastSyncFolder.TrimEnd(Path.DirectorySeparatorChar);
                destinationFolder = Path.GetFullPath(Path.Combine(userSignIn.SecureContainerDriveLetter,
                    _brandable.ProductName));
            }
            else
            {
                sourceFolder = Path.GetFullPath(Path.Combine(userSignIn.SecureContainerDriveLetter,
                    _brandable.ProductName));
                destinationFolder = userSignIn.LastSyncFolder;

                if (!Directory.Exists(destinationFolder))
                    Directory.CreateDirectory(destinationFolder);

            }

            // Cold task again: both continuations are attached before `Start`.
            var migrationTask =
                new Task<MigrationTaskStatus>(
                    () => MigrateFiles(migrateToSecureContainer, sourceFolder, destinationFolder, userSignIn));

            if (migrateToSecureContainer)
            {
                migrationTask.ContinueWith(MigrateFilesToSecureContainerFinished, TaskContinuationOptions.NotOnFaulted);
            }
            else
            {
                migrationTask.ContinueWith(MigrateFilesToSyncFolderFinished, TaskContinuationOptions.NotOnFaulted);
            }
            migrationTask.ContinueWith(MigrateFilesFailed, TaskContinuationOptions.OnlyOnFaulted);
            migrationTask.Start();
        }

        /// <summary>
        /// Runs on the migration task. It lists folders and files, checks free space, waits until
        /// no file is locked, recreates the folder tree, moves the files, then removes emptied
        /// source folders. The app-data files are moved even when the source folder does not exist.
        /// Per-file problems are recorded in the returned status; space problems are thrown and end
        /// up in `MigrateFilesFailed`.
        /// </summary>
        private MigrationTaskStatus MigrateFiles(bool migrateToSecureContainer, string sourceFolder, string destinationFolder, UserSignIn userSignIn)
        {

            MigrationStarted(sourceFolder, destinationFolder);
            var migrationTaskStatus = new MigrationTaskStatus {UserSignIn = userSignIn};

            Action<string> onFolderIgnored = folderName =>
                _logger.WriteLine(Severity.Info, $"Folder '{folderName}' is hidden, temporary or system folder - ignored");
            Action<string> onFileIgnored = fileName =>
                _logger.WriteLine(Severity.Info, $"File '{fileName}' is hidden, temporary or system file - ignored");

            // A missing source skips all file work, but the app-data move and `MigrationCompleted`
            // still run.
            if (Directory.Exists(sourceFolder))
            {

                // get the source files
                QueryingFilesToMove();
                // The root is listed explicitly because `GetSafeFolders` returns only its
                // descendants; hidden, temporary and system folders are left out and logged.
                var folders = new List<string> { sourceFolder };
                folders.AddRange(IoUtils.GetSafeFolders(sourceFolder, SearchOption.AllDirectories, onFolderIgnored).ToArray());

                var files = new List<FileInfo>();
                foreach (var folder in folders) 
                {
                    // Files are gathered folder by folder, so each folder's own files are listed
                    // once and nothing comes from the ignored folders.
                    files.AddRange(IoUtils.GetSafeFiles(folder, onFileIgnored).ToArray()); 
                }
                CalculatingTotalFilesSizeToMove();
                var totalFilesSize = files.Aggregate(0L, (current, fileInfo) => current + fileInfo.Length);
               
                // check destination location
                var destinationDrive = Path.GetPathRoot(destinationFolder);
                if (destinationDrive == null)
                    throw new InternalException("destinationFolder is not rooted!");

                var driveInfo = new DriveInfo(destinationDrive);

                // Add 1%
                var requiredDestinationSpace = (long)(totalFilesSize + (totalFilesSize * 0.01));
                // The requirement adds 1 percent to the total size. Example: 10 GB of files needs
                // 10.1 GB; with 9 GB free the thrown message reports 1.1 GB missing.
                var missingSpace = requiredDestinationSpace - driveInfo.AvailableFreeSpace;
                if (driveInfo.AvailableFreeSpace < requiredDestinationSpace)
                    throw new Exception(string.Format(CommonResource.NotEnoughSpaceForMigration,
                        missingSpace.ToMemorySizeString()));

                // get the destination drive and check if it has enough space
                if (userSignIn.ContainerPath != null)
                {
                    // When a container file exists, the drive that holds the VHD file must meet
                    // the same requirement; the message still reports the shortfall computed for
                    // the destination drive.
                    driveInfo = new DriveInfo(Path.GetPathRoot(userSignIn.ContainerPath));
                    if (driveInfo.AvailableFreeSpace < requiredDestinationSpace)
                        throw new Exception(String.Format(CommonResource.NotEnoughSpaceForMigration,
                            missingSpace.ToMemorySizeString()));
                }

                List<string> lockedFiles;
                // Repeats until a scan finds no locked file, raising `AskUserToCloseLockedFiles`
                // after each scan that does. There is no retry limit, so the task keeps waiting
                // here until the files are released.
                do
                {
                    CheckingForLockedFiles();
                    lockedFiles = GetLockedFiles(files, sourceFolder);
                    if (lockedFiles.Any())
                    {
                        AskUserToCloseLockedFiles(lockedFiles);
                    }
                }
                while (lockedFiles.Any());

                // Create Destination Tree
                CreatingDestinationTree();
                // Folders are created before any file is moved so that every mapped destination
                // directory exists when `File.Move` runs.
                CreateDestinationTree(folders, sourceFolder, destinationFolder);

                // Move Files
                MovingFiles(files.Count, totalFilesSize);
                // Moving files can leave individual files behind on error; these are recorded in
                // `migrationTaskStatus`, not thrown.
                MoveFiles(files, sourceFolder, destinationFolder, totalFilesSize, migrationTaskStatus);

                // Clean the source folder
                CleaningSourceFolder();
                // Runs after the moves so that only folders emptied by the migration can be
                // deleted.
                CleanSourceFolder(folders);
            }
            // Move AppData files
            MovingRepositoryFile();
            // Uses `LastSyncFolder` in both directions to find the sync-folder side of the cache
            // and folder-config files.
            MoveAppDataFiles(migrateToSecureContainer, userSignIn.LastSyncFolder);
            
            MigrationCompleted();
            return migrationTaskStatus;
        }

        /// <summary>
        /// Runs only when `GetContainer` did not fault; `task.Result` is the current sign-in with
        /// the container attached or unlocked.
        /// </summary>
        private void GetContainerForMigrateToSyncFolderSuccess(Task<UserSignIn> task)
        {
            Migrate(task.Result, false);
        }

        /// <summary>
        /// Flattening unwraps nested `AggregateException`s, so each real cause is logged separately
        /// and passed on in one read-only list.
        /// </summary>
        private void SetSecureContainerExceptionHandler(Task<UserSignIn> task)
        {
            if (task.Exception != null)
            {
                foreach (var exception in task.Exception.Flatten().InnerExceptions)
                {
                    _logger.LogException(exception, "SetSecureContainer Exception:");
                }

                if (SetSecureContainerFailed != null)
                    SetSecureContainerFailed(task.Exception.Flatten().InnerExceptions);
            }
            else
            {
                if (SetSecureContainerFailed != null)
                    SetSecureContainerFailed(null);
            }
        }

        /// <summary>
        /// Decides whether files still need to be moved into the container. When none do, the user
        /// is switched to the container at once; otherwise a migration starts and its continuation
        /// finishes the switch.
        /// </summary>
        private void SetSecureContainerSuccess(Task<UserSignIn> task)
        {
            var userSignIn = task.Result;

            string migrateToFolder;
            // When migration is needed, the folder reported by the sign-in store becomes the
            // migration source. Otherwise the user is marked as migrated, which leads to the
            // immediate branch below.
            if (_usersSignIns.IsMigrationToSecureContainerNeeded(out migrateToFolder))
            {
                userSignIn.LastSyncFolder = migrateToFolder;
            }
            else
            {
                userSignIn.IsMigrated = true;
            }

            // A sign-in already marked as migrated takes this branch even when a migration folder
            // was reported.
            if (userSignIn.IsMigrated)
            {
                var destinationFolder = Path.GetFullPath(Path.Combine(userSignIn.SecureContainerDriveLetter,
                    _brandable.ProductName));
                if (!Directory.Exists(destinationFolder))
                    Directory.CreateDirectory(destinationFolder);

                userSignIn.IsUsingSecureContainer = true;
                userSignIn.IsWiped = false;
                if (SetSecureContainerSucceed != null)
                    SetSecureContainerSucceed(userSignIn);
            }
            else
            {
                // Starts the background migration and returns at once; `SetSecureContainerSucceed`
                // is raised later by `MigrateFilesToSecureContainerFinished`.
                Migrate(userSignIn, true);
            }

            // Runs right after the migration task starts, so the new `LastSyncFolder` is saved
            // while files are still moving.
            _usersSignIns.Save();
        }

        /// <summary>
        /// Marks the user as using the container, persists that, and reports success before any
        /// partial problems. Problems are sent through `Error` with the non-fatal flag.
        /// </summary>
        private void MigrateFilesToSecureContainerFinished(Task<MigrationTaskStatus> task)
        {
            task.Result.UserSignIn.IsMigrated = true;
            task.Result.UserSignIn.IsUsingSecureContainer = true;
            task.Result.UserSignIn.IsWiped = false;

            _usersSignIns.Save();

            if (SetSecureContainerSucceed != null)
                SetSecureContainerSucceed(task.Result.UserSignIn);

            if (task.Result.HasMigrationErrors)
                Error(String.Format(CommonResource.MigrationErrors, _brandable.ProductName), false);
            if (task.Result.SomeFilesRenamed)
                Error(String.Format(CommonResource.SomeFilesRenamed, _brandable.ProductName), false);
        }

        /// <summary>
        /// Completes the move out of the container: the sync folder becomes the config's sync
        /// folder, every stored container is wiped, and the user's container fields are cleared
        /// before saving.
        /// </summary>
        private void MigrateFilesToSyncFolderFinished(Task<MigrationTaskStatus> task)
        {
            _syncConfig.SyncFolder = task.Result.UserSignIn.LastSyncFolder;

            // Wiping happens only after all files were moved out; `WipeContainers` logs its own
            // errors and does not throw.
            WipeContainers();
            task.Result.UserSignIn.IsUsingSecureContainer = false;
            task.Result.UserSignIn.ResetSecureContainerFields();

            _usersSignIns.Save();

            if (MigrationToSyncFolderSucceed != null)
                MigrationToSyncFolderSucceed();

            if (task.Result.HasMigrationErrors)
                Error(String.Format(CommonResource.MigrationErrors, _brandable.ProductName), false);
            if (task.Result.SomeFilesRenamed)
                Error(String.Format(CommonResource.SomeFilesRenamed, _brandable.ProductName), false);
        }

        /// <summary>
        /// Handles faults from both directions and always reports them through
        /// `MigrationToSecureContainerFailed`, with the flattened list of exceptions.
        /// </summary>
        private void MigrateFilesFailed(Task<MigrationTaskStatus> task)
        {
            if (task.Exception != null)
            {
                foreach (var exception in task.Exception.Flatten().InnerExceptions)
                {
                    _logger.LogException(exception, "Migrate Exception:");
                }

                if (MigrationToSecureContainerFailed != null)
                    MigrationToSecureContainerFailed(task.Exception.Flatten().InnerExceptions);
            }
            else
            {
                if (MigrationToSecureContainerFailed != null)
                    MigrationToSecureContainerFailed(null);
            }
        }


        /// <summary>
        /// Callback for each file checked by the lock scan. It raises `CheckingFilesProgress` only
        /// when the integer percentage lands on a new multiple of 5. Example: with 200 files, the
        /// 10th file gives 5 percent and is reported, and the 11th to 19th are not. With 3 files
        /// the percentages are 33, 66 and 100, so only the last is reported.
        /// </summary>
        private void FileChecked()
        {
            if (_totalToCheck <= 0)
                return;

            _checkedCounter++;
            var checkedProgress = 100 * _checkedCounter / _totalToCheck;
            if (_listedCheckedProgress != checkedProgress && checkedProgress % 5 == 0)
            {
                CheckingFilesProgress(_checkedCounter, _totalToCheck);
                _listedCheckedProgress = checkedProgress;
            }
        }

        /// <summary>
        /// Moves the cache file and the folder-config file, each built from a base path plus an
        /// extension from the config. A missing file is only logged, and the first exception stops
        /// the rest and is logged.
        /// </summary>
        private void MoveAppDataFiles(bool toSecureContainer, string lastSyncFolder)
        {
            // moving _cachePath
            string sourceFilePathWithoutExtension;
            string destinationFilePathWithoutExtension;
            if (toSecureContainer)
            {
                sourceFilePathWithoutExtension = _syncConfig.GetAppDataFilePathWithoutExtension(lastSyncFolder);
                destinationFilePathWithoutExtension = GetAppDataFilePathForSecureContainers();
            }
            else
            {
                sourceFilePathWithoutExtension = GetAppDataFilePathForSecureContainers();
                destinationFilePathWithoutExtension = _syncConfig.GetAppDataFilePathWithoutExtension(lastSyncFolder);
            }

            // The source path of the second file is built with `FoldersConfigExtension`, the same
            // extension as its destination.
            var sourceFilePathWithExtension = sourceFilePathWithoutExtension + _syncConfig.CacheExtension;
            var sourceFilePathWithOldFolder = sourceFilePathWithoutExtension + _syncConfig.FoldersConfigExtension;
            var destinationFilePathWithExtension = destinationFilePathWithoutExtension + _syncConfig.CacheExtension;
            var destinationFilePathWithFoldersFiles = destinationFilePathWithoutExtension + _syncConfig.FoldersConfigExtension;

            try
            {
                if (File.Exists(sourceFilePathWithExtension))
                {
                    File.Move(sourceFilePathWithExtension, destinationFilePathWithExtension);
                }
                else
                {
                    _logger.WriteLine(Severity.Trace, $"MoveAppDataFiles -  Cache file '{sourceFilePathWithExtension} doesn't exist'");
                }

                // Moving Folders To Sync file if it exists
                if (File.Exists(sourceFilePathWithOldFolder))
                {
                    File.Move(sourceFilePathWithOldFolder, destinationFilePathWithFoldersFiles);
                }
                else
                {
                    _logger.WriteLine(Severity.Trace, $"MoveAppDataFiles -  Folders To Sync config file '{sourceFilePathWithOldFolder} doesn't exist'");
                }
            }
            catch (Exception exception)
            {
                _logger.LogException(exception, "File Migration Error:");
            }
        }
        /// <summary>
        /// Resets the shared progress counters before the scan. `_totalToCheck` comes from the
        /// enumerated file list, while the scan itself is given the source folder.
        /// </summary>
        private List<string> GetLockedFiles(List<FileInfo> files, string sourceFolder)
        {
            var lockedFiles = new List<string>();

            _totalToCheck = files.Count;
            _checkedCounter = 0;
            _listedCheckedProgress = 0;

            IoUtils.GetListOfLockedFiles(sourceFolder, ref lockedFiles, FileChecked);

            return lockedFiles;
        }

        /// <summary>
        /// Maps each source folder to the destination by string replacement. Example: source
        /// `C:\Sync`, destination `E:\Name`, folder `C:\Sync\a` gives `E:\Name\a`. Only missing
        /// folders are created.
        /// </summary>
        private static void CreateDestinationTree(IEnumerable<string> folders, string sourceFolder, string destinationFolder)
        {
            var destinationFolders = folders
                .Select(folder => folder.Replace(sourceFolder, destinationFolder))
                .Where(destination => !Directory.Exists(destination));

            foreach (var destFolder in destinationFolders)
                Directory.CreateDirectory(destFolder);
        }

        /// <summary>
        /// Moves files one at a time and continues after a per-file failure, which is logged and
        /// flagged in `taskStatus`. Progress is measured by cumulative bytes, not by file count.
        /// </summary>
        private void MoveFiles(IReadOnlyList<FileInfo> fileInfos, string sourceFolder, string destinationFolder, long totalFilesSize, MigrationTaskStatus taskStatus)
        {
            long currentFilesSize = 0;
            var listedMovingFilesProgressP = 0;
            var progressCount = 10;
            // 5368709120 bytes is 5 GiB. Above that, progress is raised at every 2 percent rather
            // than every 10 percent, so large migrations report more often.
            if (totalFilesSize > 5368709120)
            {
                progressCount = 2;
            }

            for (var i = 0; i < fileInfos.Count; i++)
            {
                // Same prefix replacement as `CreateDestinationTree`, so the destination directory
                // already exists.
                var destination = fileInfos[i].FullName.Replace(sourceFolder, destinationFolder);
                currentFilesSize += fileInfos[i].Length;

                try
                {
                    if (File.Exists(destination))
                    {
                        HandleExistingFile(fileInfos[i].FullName, destination, taskStatus);
                    }
                    else
                    {
                        bool isReadonly = false;
                        // The read-only flag is cleared before the move and set again on the
                        // destination. This stops the attribute from blocking the move, which
                        // across volumes copies the file and then deletes the source.
                        if (fileInfos[i].Attributes.HasFlag(FileAttributes.ReadOnly))
                        {
                            isReadonly = true;
                            fileInfos[i].Attributes = fileInfos[i].Attributes & ~FileAttributes.ReadOnly;
                        }
                        File.Move(fileInfos[i].FullName, destination);
                        if (isReadonly)
                        {
                            var fileInfo = new FileInfo(destination);
                            fileInfo.Attributes = (fileInfo.Attributes | FileAttributes.ReadOnly);
                        }                        
                    }
                }
                catch (Exception ex)
                {
                    if (taskStatus != null)
                    {
                        taskStatus.HasMigrationErrors = true;
                    }
                    _logger.LogException(ex, $"File Migration error, source '{fileInfos[i].FullName}' destination '{destination}':");
                }
                int currentProgress;
                // An all-empty file set would otherwise divide by zero. The fixed 50 makes the
                // first file raise one progress event (50 is a multiple of both 2 and 10), and no
                // later file raises another.
                if (totalFilesSize == 0)
                    currentProgress = 50;
                else
                    currentProgress = (int)(100L * currentFilesSize / totalFilesSize);

                if (listedMovingFilesProgressP != currentProgress && currentProgress % progressCount == 0)
                {
                    MovingFilesProgress(i + 1, currentFilesSize);
                    listedMovingFilesProgressP = currentProgress;
                }
            }
        }

        /// <summary>
        /// For a name collision: when lengths match and the MD5 hashes are equal, the source is
        /// deleted as a duplicate. Otherwise the existing destination file is renamed with a
        /// numeric "M" suffix and the source takes its place. Any failure is flagged and logged.
        /// </summary>
        private void HandleExistingFile(string source, string destination, MigrationTaskStatus taskStatus)
        {
            try
            {
                bool isSameFile = false;

                var srcInfo = new FileInfo(source);
                var dstInfo = new FileInfo(destination);

                // The length check skips hashing whenever the sizes already differ.
                if (dstInfo.Length == srcInfo.Length)
                {
                    string srcMd5 = Cryptography.GetMd5(source);
                    string dstMd5 = Cryptography.GetMd5(destination);

                    if (srcMd5.Equals(dstMd5))
                    {
                        isSameFile = true;
                    }
                }

                if (isSameFile)
                {
                    _logger.WriteLine(Severity.Trace, String.Format("File '{0}' exists in the destination and Md5s are identical. File skipped", source));
                    File.Delete(source);
                }
                else
                {
                    // Rename the destination file
                    string newFileName = IoUtils.AddNumericExtension(destination, "M");
                    // The destination is renamed first so its name is free for the source file;
                    // `SomeFilesRenamed` is then reported to the user after migration.
                    File.Move(destination, newFileName);

                    //move the source file
                    File.Move(source, destination);

                    if (taskStatus != null)
                    {
                        taskStatus.SomeFilesRenamed = true;
                    }

                    _logger.WriteLine(Severity.Trace, $"File '{destination}' was present on the destination and has renamed to '{newFileName}'.");
                }
            }
            catch (Exception ex)
            {
                if (taskStatus != null)
                {
                    taskStatus.HasMigrationErrors = true;
                }
                _logger.LogException(ex, $"File Migration error, source '{source}' destination '{destination}':");
            }
        }

        /// <summary>
        /// Deletes the longest paths first, so children go before their parents. `Directory.Delete`
        /// without recursion fails on a folder that still holds ignored or unmoved files; that
        /// failure is logged and the folder is left in place.
        /// </summary>
        private void CleanSourceFolder(List<string> folders)
        {
            foreach (var folder in folders.OrderByDescending(f => f.Length))
            {
                try
                {
                    if (Directory.Exists(folder))
                        Directory.Delete(folder);
                }
                catch (Exception ex)
                {
                    _logger.WriteLine(Severity.Info, $"Error deleting folder '{folder}' - {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Forwards the container's event to this manager's subscribers.
        /// </summary>
        private void _secureContainer_EncryptingDrive()
        {
            EncryptingDrive();
        }

        private void _secureContainer_CreatingAndFormattingVirtualDrive()
        {
            CreatingAndFormattingVirtualDrive();
        }

        /// <summary>
        /// Runs on the setup task. A user who is not using a container, or whose container was
        /// wiped, gets a new VHD unless a file is already at the expected path, in which case that
        /// file is reused. Either way the disk is attached if detached, or unlocked if already
        /// present. Exceptions propagate into the task's fault continuation.
        /// </summary>
        private UserSignIn GetContainer()
        {
            Func<string, bool> vhdFileExist = vhdFile =>
            {
                if (File.Exists(vhdFile))
                {
                    _logger.WriteLine(Severity.Warning, String.Format("Something went wrong. VHD file '{0}' already exists. Trying to Unlock", vhdFile));
                    return true;
                }
                return false;
            };


            var userSignIn = _usersSignIns.GetCurrentUserSignIn();
            userSignIn.ContainerPath = GetContainerPath();
            // `IsWiped == true` works whether the property is a plain `bool` or a nullable one.
            if (!userSignIn.IsUsingSecureContainer || userSignIn.IsWiped == true)
            {
                if (!vhdFileExist(userSignIn.ContainerPath))
                {
                    CreateNewContainer(userSignIn.ContainerPath);
                }
                else
                {
                    // A leftover VHD may belong to a sign-in that never stored a drive letter, so
                    // the configured container drive is used as the preferred letter.
                    if (String.IsNullOrWhiteSpace(userSignIn.SecureContainerDriveLetter))
                        userSignIn.SecureContainerDriveLetter = _syncConfig.SecureContainerDrive;

                    if (!AttachVhdIfDetached(userSignIn))
                        UnlockContainer();
                }
            }
            else
            {
                // A user already on the container only needs it attached or unlocked, never
                // recreated.
                if (!AttachVhdIfDetached(userSignIn))
                    UnlockContainer();
            }

            _usersSignIns.Save();
            return userSignIn;
        }

        /// <summary>
        /// Returns true when it attached the VHD now. It returns false when the stored volume is
        /// already present, or when `Attach` returned null; in both cases the caller unlocks
        /// instead.
        /// </summary>
        private bool AttachVhdIfDetached(UserSignIn userSignIn)
        {
            const string vhdDiskClass = "Win32_Volume";
            ManagementObject targetVhdObj = null;
            // Looks for a mounted volume whose `DeviceID` equals the stored volume id; null means
            // no id is stored or the volume is not mounted.
            if (userSignIn.VhdVolumeId != null)
                targetVhdObj = WmiUtilities.GetObjectByPropertyValue(vhdDiskClass, "DeviceID",
                    userSignIn.VhdVolumeId);

            if (userSignIn.VhdVolumeId == null || targetVhdObj == null)
            {
                var drives = _secureContainer.Attach(userSignIn.ContainerPath, userSignIn.VhdVolumeId,
                    userSignIn.SecureContainerDriveLetter,
                    _syncConfig.DriveLetterToStartSearchWith, _syncConfig.User);

                if (drives != null)
                {
                    // `Attach` returns the drive letter and the volume id joined by "|". The
                    // letter always replaces the stored one, while the id is stored only when none
                    // was known.
                    var drivesSplited = drives.Split('|');
                    userSignIn.SecureContainerDriveLetter = drivesSplited[0];
                    if (userSignIn.VhdVolumeId == null)
                        userSignIn.VhdVolumeId = drivesSplited[1];

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlocks the drive letter stored for the current user; raising `ContainerConnected`
        /// afterwards sets `IsContainerReady` through the constructor's handler.
        /// </summary>
        private void UnlockContainer()
        {
            var userSignIn = _usersSignIns.GetCurrentUserSignIn();

            ConnectingToContainer();
            _secureContainer.Unlock(userSignIn.SecureContainerDriveLetter, _syncConfig.User);
            ContainerConnected(userSignIn.SecureContainerDriveLetter);
        }

        /// <summary>
        /// Checks free space on the drive of the VHD path, picks a free drive letter starting from
        /// the user's or the configured letter, and creates the encrypted disk. `Create` writes the
        /// new volume id straight into the sign-in through the `out` argument.
        /// </summary>
        private void CreateNewContainer(string containerPath)
        {
            var userSignIn = _usersSignIns.GetCurrentUserSignIn();

            CreatingContainer();

            string destinationDrive;
            try
            {
                string errorMessage;
                // The check can also throw `InternalException` for a relative path; both kinds of
                // exception take the cleanup path below.
                if (!IsHddHasSufficientFreeSpace(containerPath, out errorMessage))
                    throw new Exception(errorMessage);

                List<string> addedDrives;
                var driveLetterToStart = IoUtils.GetNewDriveLetter(userSignIn.SecureContainerDriveLetter,
                    _syncConfig.DriveLetterToStartSearchWith, out addedDrives);
                destinationDrive = _secureContainer.Create(containerPath, driveLetterToStart, _syncConfig.User,
                    out userSignIn.VhdVolumeId, userSignIn.User, _syncConfig.SecureContainerSize);
            }
            catch (Exception ex)
            {
                // A partly created VHD is deleted so that the next `GetContainer` does not find
                // the file and try to unlock it. A failed delete is only logged, and the original
                // exception is rethrown.
                _logger.LogException(ex, "Create SC failed!");
                try
                {
                    if (File.Exists(containerPath))
                    {
                        _logger.WriteLine(Severity.Warning, String.Format("Trying to delete VDH file '{0}'", containerPath));
                        File.Delete(containerPath);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogException(exception);
                }
                throw;
            }

            // `AddAndSave` persists the new letter and volume id. `ContainerCreated` does not
            // change `IsContainerReady`; the later `SetSecureContainerSucceed` does.
            userSignIn.SecureContainerDriveLetter = destinationDrive;
            _usersSignIns.AddAndSave(userSignIn);

            ContainerCreated(userSignIn.SecureContainerDriveLetter);
        }

        /// <summary>
        /// `LockingContainer` is raised before the lock, so `IsContainerReady` becomes false even
        /// if `Lock` then throws; the exception reaches `LockSecureContainer`.
        /// </summary>
        private void LockContainer()
        {
            var userSignIn = _usersSignIns.GetCurrentUserSignIn();
            LockingContainer();

            _secureContainer.Lock(userSignIn.SecureContainerDriveLetter);

            ContainerLocked();
        }

        /// <summary>
        /// The VHD name is built from the configured user and auth values, with each invalid
        /// file-name character replaced by '_'. Example: user "42" and auth "k:1" give
        /// `SC_42_k_1.vhd` in the application data folder.
        /// </summary>
        private string GetContainerPath()
        {
            var fileName = "SC_" + _syncConfig.User + "_" + _syncConfig.Auth + ".vhd";
            // Scans every invalid character so that any combination of user and auth values yields
            // a valid single file name.
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                if (fileName.Contains(c.ToString()))
                {
                    fileName = fileName.Replace(c, '_');
                }
            }
            return Path.Combine(_syncConfig.GetApplicationDataFolder(), fileName);
        }

        /// <summary>
        /// Derives a 32-byte key with PBKDF2 (`Rfc2898DeriveBytes`) from a numeric user id and
        /// returns it as Base64. `Convert.ToInt32` throws for a non-numeric id, and a result of
        /// zero or less is rejected as an iteration count by `Rfc2898DeriveBytes`.
        /// </summary>
        public static string GetDeviceSpecificUserKeyForBitLocker(string user)
        {
            string result;

            // placeholder salt bytes
            var saltKeyValue = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            // The `byte` cast keeps the low 8 bits of the id in the default unchecked context.
            // Example: id 300 stores 44, both here and at index 7 of the second array.
            saltKeyValue[2] = (byte)Convert.ToInt32(user);
            var saltKey = saltKeyValue;

            // placeholder salt bytes
            var saltValueValue = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            saltValueValue[7] = (byte)Convert.ToInt32(user);
            var saltValue = saltValueValue;

            // Example: id 25000 is above 20000, so it runs 7000 iterations; id 300 runs 300.
            var numberOfIterations = Convert.ToInt32(user);
            if (numberOfIterations > 20000)
                numberOfIterations = numberOfIterations - 18000;
            // The first array is passed as the password bytes and the second as the salt; the same
            // id always produces the same Base64 string.
            using (var encoder = new Rfc2898DeriveBytes(saltKey, saltValue, numberOfIterations))
            {
                result = Convert.ToBase64String(encoder.GetBytes(32));
            }
            return result;
        }
    }
}
