/*
 * View model for a sync settings screen: it keeps a two-level folder tree, Sync Now and auto-sync
 * settings, and panel visibility in step with StateModel, the stored configuration, the server
 * connection, the sync engine and secure-container events. The constructor builds one root title
 * item as FoldersSource[0], and every folder list change goes through that item's Items. Update
 * chooses between the ready and not-ready layouts and calls PopulateTree. On the first run
 * PopulateTree adds only a loading placeholder. After that it starts PopulateRootFolders on a
 * background thread, which fetches the top folders, merges them with the stored FoldersToSync and
 * the local sync directory in AddRemoveFoldersToFolderList, and refills the root's children on the
 * dispatcher. A static lock guards the folder list's enabled flag against tree rebuilds, and a
 * static async lock lets only one rebuild run at a time.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.Common.Utilities;
using Gallerel.Utilities;
using Gallerel.Utilities.Threading;
using Syncit.MVVMCore;
using Syncit.Model;
using System.Windows.Input;

#endregion

namespace Syncit.ViewModel
{
    public class SyncViewModel : BindableBase
    {
        /// <summary>
        /// Detached element used only as a context for resource lookups: TryFindResourceEx for the
        /// button styles, and FindResource in design mode.
        /// </summary>
        private readonly FrameworkElement _frameworkElement = new FrameworkElement();

        /// <summary>
        /// Static, so it is shared by every instance. UpdateUiForSyncInProgress takes it while
        /// turning the folder list off, and PopulateTree takes it while it checks that flag and
        /// decides how to rebuild.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Serializes PopulateRootFolders across all instances, so two background refreshes
        /// (RefreshTree, an upload, PopulateTree) cannot interleave clearing and refilling the
        /// root's Items.
        /// </summary>
        private static readonly AsyncLock RootFoldersLock = new AsyncLock();

        private readonly string _syncFolderLabel;

        /// <summary>
        /// Stays true until PopulateRootFolders runs its body once, and that is the only place that
        /// clears it. While it is true, Update and PopulateTree show just the loading placeholder.
        /// </summary>
        private bool _firstRun = true;

        /// <summary>
        /// Snapshot of StateModel.SyncNowEnabled, taken when container creation or migration
        /// starts. Null means there is nothing to restore.
        /// </summary>
        private Nullable<bool> _syncNowEnabledBeforeMigration;

        private bool _syncEnabledEnabled;
        private bool _syncInProgress;
        /// <summary>
        /// Starts true. The getter also reports true while the sync folder is unverified, whatever
        /// this field holds.
        /// </summary>
        private bool _syncLocationEnabled = true;
        private Style _syncButtonStyle;
        private string _infoPanelMessage;
        private Visibility _infoPanelVisibility;
        /// <summary>
        /// Both panels start collapsed and stay that way until Update or a tree population sets
        /// them.
        /// </summary>
        private Visibility _loadSpinnerVisibility = Visibility.Collapsed;
        private Visibility _otherControlsVisibility = Visibility.Collapsed;
        private bool _isFoldersListEnabled = true;

        #region propeties to fill the combobox list - user select the hour to run the Sync

        private string _hourText = string.Empty;
        #endregion End

        /// <summary>
        /// Work that is safe in the designer (collections, label, style, root item, interval list)
        /// comes before the design-mode check. Everything that touches configuration or services
        /// comes after it.
        /// </summary>
        public SyncViewModel()
        {
            HourListSource = new ObservableCollection<AutoSyncIntervalViewModel>();
            _syncFolderLabel = string.Format(CommonResource.LbSyncFolder, ComponentsFactory.Brandable.ProductName);

            // Starts with the "ButtonBase" style, falling back to the application's default Button
            // style. Update later switches between "ButtonBase" and "ButtonBigger".
            SyncButtonStyle =
                (Style)FrameworkElementExtensions.TryFindResourceEx(_frameworkElement, "ButtonBase", Application.Current.FindResource(typeof(Button)));

            // Root title item with an empty id. Its subtitle reads the sync location once, at
            // construction. Top-level server folders become its Items.
            var bridafenFolder = new FolderListItem(
                string.Empty,
                string.Format(CommonResource.SyncFolder, ComponentsFactory.Brandable.ProductName),
                false, false,
                FolderListItem.FolderType.BridaFenTitleFolder,
                CommonResource.SyncLocation + " " + ComponentsFactory.Configuration.SyncLocation);

            // Subscribed before the root gets any children, so every later Clear/Add on its Items
            // re-evaluates whether the root is enabled.
            bridafenFolder.Items.CollectionChanged += OnRootItemsChanged;

            // FoldersSource always holds this single root at index 0. IsFoldersListEnabled,
            // PopulateRootFolders, AddDummyFolderToTree and OnRootItemsChanged all read
            // FoldersSource[0].
            FoldersSource = new ObservableCollection<FolderListItem> { bridafenFolder };

            #region Initialize the list for hour drop down box

            HourListSource.Add(new AutoSyncIntervalViewModel { Name = CommonResource.Hourly_DropDownBoxValue, HourValue = Constants.SyncScheduleHourly });
            HourListSource.Add(new AutoSyncIntervalViewModel { Name = CommonResource.Every15Minutes_DropDownBoxValue, HourValue = Constants.SyncScheduleEvery15Minutes });

            #endregion End

            // In the designer the view model stops here: no configuration access and no event
            // subscriptions.
            if (WpfUtilities.IsInDesignMode)
                return;

            // A stored poll of zero (within Constants.Tolerance) is replaced with 1. For example,
            // a stored 0 becomes 1, while 0.25 is kept.
            if ( Math.Abs(ComponentsFactory.Configuration.AutoSyncSchedulePoll) < Constants.Tolerance)
            {
                ComponentsFactory.Configuration.AutoSyncSchedulePoll = 1;
            }

            ComponentsFactory.Configuration.NextScheduleSyncNowUpdateChanged += OnUserConfigNextScheduleSyncNowUpdateChanged;

            ComponentsFactory.Server.ConnectionStatusChanged += ServerConnectionStatusChanged;
            ComponentsFactory.Server.RetryingToConnect += OnRetryingToConnect;

            // kw4880, start
            Controller.SyncFolderVerified += OnControllerSyncFolderVerified;
            // kw4880, end

            StateModel.Instance.SyncFolderUpdated += SyncFolderUpdated;
            StateModel.Instance.SyncNowEnabledChanged += Instance_SyncNowEnabledChanged;

            // Preparing and actual start are handled the same way: both mark sync in progress and
            // lock the folder list.
            ComponentsFactory.SyncEngine.PreparingToSync += UpdateUiForSyncInProgress;
            ComponentsFactory.SyncEngine.SyncStarted += UpdateUiForSyncInProgress;
            ComponentsFactory.SyncEngine.SyncStopped += OnSyncStopped;
            ComponentsFactory.SyncEngine.SyncCompleted += UpdateUiForSyncFinished;
            ComponentsFactory.SyncEngine.RefreshTree += OnRefreshTree;
            ComponentsFactory.SyncEngine.ServerFileUploaded += OnServerFileUploaded;

            // These lambdas only re-raise SecureContainerFolder, so its text is read again with
            // the container's new ready state.
            ComponentsFactory.SecureContainersManager.ContainerLocked += () => RaisePropertyChanged(() => SecureContainerFolder);
            ComponentsFactory.SecureContainersManager.ContainerConnected += s => RaisePropertyChanged(() => SecureContainerFolder);
            ComponentsFactory.SecureContainersManager.CreatingContainer += OnCreatingContainer;
            ComponentsFactory.SecureContainersManager.ContainerCreated += OnContainerCreated;
            ComponentsFactory.SecureContainersManager.MigrationStarted += OnMigrationStarted;
            ComponentsFactory.SecureContainersManager.MigrationCompleted += OnMigrationCompleted;
            ComponentsFactory.SecureContainersManager.MigrationToSecureContainerFailed += OnMigrationFailed;
            ComponentsFactory.SecureContainersManager.Error += OnSecureContainerError;
        }

        public ObservableCollection<FolderListItem> FoldersSource { get; set; }

        public ObservableCollection<AutoSyncIntervalViewModel> HourListSource { get; set; }

        public string SyncFolderMessage
        {
            get { return StateModel.Instance.SyncFolderMessage; }
        }

        public bool SyncNowButtonEnabled
        {
            // Always enabled in the designer. Otherwise it mirrors StateModel, and
            // Instance_SyncNowEnabledChanged raises the change.
            get { return WpfUtilities.IsInDesignMode || StateModel.Instance.SyncNowEnabled; }
        }

        public Visibility SyncControlsVisibility
        {
            get { return WpfUtilities.IsInDesignMode ? Visibility.Visible : StateModel.Instance.SyncControlsVisibility; }
        }

        public string SyncFolderLabel
        {
            get { return _syncFolderLabel; }
        }

        public string SyncFolder
        {
            get { return WpfUtilities.IsInDesignMode ? "C:\\Users\\john.doe\\Gallerel\\files.example" : StateModel.Instance.SyncFolder; }
        }

        public Visibility NextSyncTimeVisibility
        {
            get
            {
                // All three conditions must hold. Hidden rather than Collapsed keeps the row's
                // layout space when the time is not shown.
                return (StateModel.Instance.IsUserAuthorized && StateModel.Instance.SyncEnabled && AutoSyncCheck)
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
        }

        public string SyncEnabledTooltip
        {
            get
            {
                // A tooltip appears only when the location is locked and the user is authorized.
                // Null means no tooltip.
                return !SyncLocationEnabled && StateModel.Instance.IsUserAuthorized
                    ? CommonResource.SignOutToChange
                    : null;
            }
        }

        public string SecureContainerFolder
        {
            get
            {
                if (WpfUtilities.IsInDesignMode)
                    return "YourSecureContainerFolder";

                // Three outcomes: an empty string when the login does not use a secure container,
                // the folder text when the container is ready, and a sign-in prompt naming the
                // folder when it is not.
                return ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer()
                    ? ComponentsFactory.SecureContainersManager.IsContainerReady
                        ? string.Format(CommonResource.YourSecureContainerFolder,
                            ComponentsFactory.Configuration.SecureContainerFolder)
                        : string.Format(CommonResource.SignInToSeeSC, ComponentsFactory.Configuration.SecureContainerFolder)
                    : string.Empty;
            }
        }

        public Visibility SyncNowVisibility
        {
            get
            {
                var userSignIn = ComponentsFactory.UsersSignIns.GetCurrentUserSignIn();

                // Hidden when there is no current sign-in, or when that sign-in has sync turned
                // off.
                return userSignIn == null || !userSignIn.IsSyncEnabled
                    ? Visibility.Hidden
                    : Visibility.Visible;
            }
        }

        public Visibility SyncLocationVisibility
        {
            get
            {
                // For secure-container logins the location is always hidden. For other logins it
                // follows SyncNowVisibility.
                return !ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer()
                    ? SyncNowVisibility
                    : Visibility.Hidden;
            }
        }

        public Visibility SecureContainerDriveLetterLabelVisibility
        {
            get
            {
                if (WpfUtilities.IsInDesignMode)
                    return Visibility.Hidden;

                // Collapsed rather than Hidden, so the label takes no space for logins without a
                // secure container.
                return ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer()
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        public bool SyncEnabledEnabled
        {
            get { return _syncEnabledEnabled; }
            set
            {
                if ( _syncEnabledEnabled != value)
                {
                    _syncEnabledEnabled = value;
                    RaisePropertyChanged(() => SyncEnabledEnabled);
                }
            }
        }

        public bool SyncLocationEnabled
        {
            // Reports true whenever the sync folder is not yet verified, so setting false only has
            // an effect after verification. The setter raises a change only when the backing field
            // changes.
            get { return !StateModel.Instance.IsSyncFolderVerified || _syncLocationEnabled; }
            set
            {
                if (_syncLocationEnabled != value)
                {
                    _syncLocationEnabled = value;
                    RaisePropertyChanged(() => SyncLocationEnabled);
                }
            }
        }

        public bool SyncEnabled
        {
            // The value lives in StateModel. This view model holds only a change-checked
            // pass-through.
            get { return StateModel.Instance.SyncEnabled; }
            set
            {
                if (StateModel.Instance.SyncEnabled != value)
                {
                    StateModel.Instance.SyncEnabled = value;
                    RaisePropertyChanged(() => SyncEnabled);
                }
            }
        }

        public bool SyncInProgress
        {
            get { return _syncInProgress; }
            set
            {
                if ( _syncInProgress != value)
                {
                    _syncInProgress = value;
                    RaisePropertyChanged(() => SyncInProgress);
                }
            }
        }

        public Style SyncButtonStyle
        {
            // In the designer the larger style is always shown, whatever was set.
            get { return WpfUtilities.IsInDesignMode ? (Style)_frameworkElement.FindResource("ButtonBigger") : _syncButtonStyle; }

            set
            {
                if ( _syncButtonStyle != value)
                {
                    _syncButtonStyle = value;
                    RaisePropertyChanged(() => SyncButtonStyle);
                }
            }
        }

        public string InfoPanelMessage
        {
            get { return _infoPanelMessage; }
            set
            {
                if (_infoPanelMessage != value)
                {
                    _infoPanelMessage = value;
                    RaisePropertyChanged(() => InfoPanelMessage);
                }
                
            }
        }

        public Visibility LoadSpinnerVisibility
        {
            get { return _loadSpinnerVisibility; }
            set
            {
                if (_loadSpinnerVisibility != value)
                {
                    _loadSpinnerVisibility = value;
                    RaisePropertyChanged(() => LoadSpinnerVisibility);
                }
            }
        }

        public Visibility OtherControlsVisibility
        {
            get { return WpfUtilities.IsInDesignMode ? Visibility.Visible : _otherControlsVisibility; }
            set
            {
                if (_otherControlsVisibility != value)
                {
                    _otherControlsVisibility = value;
                    RaisePropertyChanged(() => OtherControlsVisibility);
                }
            }
        }

        public Visibility InfoPanelVisibility
        {
            get { return WpfUtilities.IsInDesignMode ? Visibility.Visible : _infoPanelVisibility; }
            set
            {
                if (_infoPanelVisibility != value)
                {
                    _infoPanelVisibility = value;
                    RaisePropertyChanged(() => InfoPanelVisibility);
                }
            }
        }

        public bool AutoSyncCheck
        {
            // Stored in configuration. The setter's follow-up OnAutoSyncCheckChanged resets the
            // poll to 1 and saves.
            get { return WpfUtilities.IsInDesignMode || ComponentsFactory.Configuration.AutoSync; }

            set
            {
                if (ComponentsFactory.Configuration.AutoSync != value)
                {
                    ComponentsFactory.Configuration.AutoSync = value;
                    RaisePropertyChanged(() => AutoSyncCheck);

                    OnAutoSyncCheckChanged();
                }
            }
        }

        public double AutoSyncSchedulePoll
        {
            get { return WpfUtilities.IsInDesignMode ? 1 : ComponentsFactory.Configuration.AutoSyncSchedulePoll; }
            set
            {
                // Uses Constants.Tolerance instead of equality, so setting the current value again
                // (for example 1 to 1) does nothing. A real change stores the value, recalculates
                // the next sync time and saves.
                if (Math.Abs(ComponentsFactory.Configuration.AutoSyncSchedulePoll - value) > Constants.Tolerance)
                {
                    ComponentsFactory.Configuration.AutoSyncSchedulePoll = value;
                    RaisePropertyChanged(() => AutoSyncSchedulePoll);

                    OnAutoSyncSchedulePollChanged(value);
                }
            }
        }

        public string Foreground
        {
            // ConsoleColor names are used as the colour text: "Black" when auto sync is on,
            // "DarkGray" when it is off.
            get { return this.AutoSyncCheck ? ConsoleColor.Black.ToString() : ConsoleColor.DarkGray.ToString(); }
        }

        public string HourText
        {
            get { return WpfUtilities.IsInDesignMode ? CommonResource.Hourly_DropDownBoxValue : _hourText; }
            set
            {
                if (_hourText != value)
                {
                    _hourText = value;
                    RaisePropertyChanged(() => HourText);
                }
            }
        }

        public DateTime NextSyncTime
        {
            get { return WpfUtilities.IsInDesignMode ? DateTime.Now + TimeSpan.FromMinutes(33) : ComponentsFactory.Configuration.NextScheduleSyncNow; }
            set
            {
                // The debug line is written before the new value is stored. The setter raises a
                // change on every assignment, with no equality check.
                ComponentsFactory.Logger.WriteLine(Severity.Debug, string.Format("WSVM NextSyncTime {0}", NextSyncTime.ToLongTimeString()));
				ComponentsFactory.Configuration.NextScheduleSyncNow = value;
                RaisePropertyChanged(() => NextSyncTime);
            }
        }

        public ICommand CheckScheduledSyncCommand { get; set; }

        public bool IsFoldersListEnabled
        {
            get { return _isFoldersListEnabled; }
            set
            {
                // Assigns every time, with no change check and no notification. The root is always
                // updated. Children are updated only when MyFolder exists, and the child whose Id
                // equals MyFolder.FolderId is skipped, so its Enabled state is left alone.
                _isFoldersListEnabled = FoldersSource[0].Enabled = value;

                var myFolder = ComponentsFactory.FileInfoRepository.MyFolder;
                if (myFolder != null)
                    foreach (var folder in FoldersSource[0].Items.Where(f => f.Id != myFolder.FolderId))
                        folder.Enabled = value;
            }
        }

        public Visibility SyncEnabledVisibility
        {
            get
            {
                // Visible unless the current sign-in uses a secure container.
                return !ComponentsFactory.UsersSignIns.GetCurrentUserSignIn().IsUsingSecureContainer ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Called on folder verification, a good connection, and a sync folder change. It enables
        /// Sync Now first, then picks the layout from StateModel.IsReadyToSync. The tail makes the
        /// location and enable toggles editable only when not ready, then clears the info panel and
        /// spinner. Example: not ready, AuthState Connected and SyncEnabled true gives the other
        /// controls shown, a tree rebuild, and both toggles enabled.
        /// </summary>
        public void Update(bool populateTree = true, bool syncEnabledValue = false)
        {
            var defaultStyle = Application.Current.FindResource(typeof(Button));
            var readyToSync = StateModel.Instance.IsReadyToSync;

            StateModel.Instance.SyncNowEnabled = true;

            // The ready branch switches to the larger button style and shows the loading message
            // and spinner. The end of this same call hides them again.
            if (readyToSync)
            {
                SyncButtonStyle = (Style)FrameworkElementExtensions.TryFindResourceEx(_frameworkElement, "ButtonBigger", defaultStyle);
                LoadSpinnerVisibility = Visibility.Visible;
                OtherControlsVisibility = Visibility.Visible;
                InfoPanelMessage = CommonResource.MessageWaitWhileItemsLoaded;

                if (populateTree)
                {
                    // First run: both toggles are turned off and the panels cleared. PopulateTree
                    // then only inserts the placeholder, and the call returns before the shared
                    // tail.
                    if (_firstRun)
                    {
                        SyncLocationEnabled = SyncEnabledEnabled = false;
                        InfoPanelMessage = string.Empty;
                        InfoPanelVisibility = Visibility.Collapsed;
                        LoadSpinnerVisibility = Visibility.Collapsed;

                        PopulateTree();

                        UpdateAllField();
                        return;
                    }

                    PopulateTree();
                }
            }
            else
            {
                SyncButtonStyle = (Style)FrameworkElementExtensions.TryFindResourceEx(_frameworkElement, "ButtonBase", defaultStyle);
                LoadSpinnerVisibility = Visibility.Collapsed;
                InfoPanelMessage = string.Empty;
                InfoPanelVisibility = Visibility.Visible;

                // When not ready, the other controls and the tree rebuild depend on an authorized
                // server connection with sync enabled.
                var connected = ComponentsFactory.Server.AuthState == AuthorizationState.Connected && StateModel.Instance.SyncEnabled;
                OtherControlsVisibility = connected ? Visibility.Visible : Visibility.Collapsed;

                if (connected)
                {
                    if (populateTree)
                    {
                        PopulateTree();
                    }
                }
            }
            SyncLocationEnabled = !readyToSync;
            SyncEnabledEnabled = !readyToSync;

            InfoPanelMessage = string.Empty;
            InfoPanelVisibility = Visibility.Collapsed;
            LoadSpinnerVisibility = Visibility.Collapsed;

            UpdateAllField();
        }

        /// <summary>
        /// Runs under RootFoldersLock and does nothing unless the application exists, the server is
        /// connected and authorized, and sync is enabled. ConfigureAwait(false) moves the rest onto
        /// a pool thread, which is why every change to the root's Items goes through
        /// Dispatcher.Invoke.
        /// </summary>
        public async Task PopulateRootFolders()
        {
            using (await RootFoldersLock.LockAsync())
            {
                if (Application.Current != null &&
                    ComponentsFactory.Server.ConnectedToServerAndAuthorized &&
                    StateModel.Instance.SyncEnabled)
                {

                    var bridafenFolder = FoldersSource[0];
                    // The root is disabled on the UI thread for the whole rebuild and re-enabled
                    // at the end.
                    Application.Current.Dispatcher.Invoke(() => bridafenFolder.Enabled = false);

                    var topFolders = await ComponentsFactory.SyncEngine.GetTopFoldersRevInfos(true, false, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    // topFolders can be null when exception is get
                    bool noChange = (topFolders == null);

                    List<FolderListItem> folderList;
                    // The static CallSave flag is held false while items are built and selected,
                    // and set back to true just before the root is re-enabled.
                    FolderListItem.CallSave = false;
                    try
                    {
                        if (topFolders != null && topFolders.Values.Any())
                        {
                            // Folders where the user only has a viewer role are left out.
                            // Continuous-sync folders get the ContinuousSyncFolder type and the
                            // auto-sync subtitle.
                            folderList = topFolders.Values.Where(topFolder => topFolder.UserRole == null || !topFolder.UserRole.ViewerOnly)
                                .Select(topFolder => topFolder.ContinuousSync
                                    ? new FolderListItem(topFolder.FolderId, topFolder.Path, true, false,
                                        FolderListItem.FolderType.ContinuousSyncFolder, CommonResource.AutoSyncFolder)
                                    : new FolderListItem(topFolder.FolderId, topFolder.Path, false, true))
                                .ToList();
                        }
                        else
                        {
                            // Fallback when the server gave nothing: the list is rebuilt from the
                            // stored FoldersToSync, and the entry whose Id equals Server.SyncDirId
                            // is marked as the continuous-sync folder.
                            folderList = ComponentsFactory.FoldersToSync.FoldersToSync.Select(folderToSync => folderToSync.Id == ComponentsFactory.Server.SyncDirId
                                ? new FolderListItem(
                                    folderToSync.Id,
                                    folderToSync.Name,
                                    true, false,
                                    FolderListItem.FolderType.ContinuousSyncFolder,
                                    CommonResource.AutoSyncFolder)
                                : new FolderListItem(folderToSync.Id, folderToSync.Name, false, true)).ToList();
                        }

                        // May add local-only folders to folderList and saves FoldersToSync, so the
                        // displayed list can hold more items than the server returned.
                        AddRemoveFoldersToFolderList(folderList, noChange);

                        // firstly add all folders and after that order by name
                        Application.Current.Dispatcher.Invoke(
                            () =>
                            {
                                // Clearing fires OnRootItemsChanged, which disables the root. Each
                                // Add re-enables it. Children are added sorted by Title.
                                bridafenFolder.Items.Clear();
                                foreach (var folderListItem in folderList.OrderBy(x => x.Title))
                                    bridafenFolder.Items.Add(folderListItem);
                            });
                    }
                    catch (Exception ex)
                    {
                        // Any exception is only logged. The steps after it still run, so _firstRun
                        // is cleared and the root is re-enabled even after a failure.
                        ComponentsFactory.Logger.LogException(ex);
                    }

                    _firstRun = false;
                    bridafenFolder.Initialize();
                    // Applies the stored Sync flags to the new children, matched by title.
                    SetIsSelectInTreeView(bridafenFolder);

                    InfoPanelVisibility = Visibility.Collapsed;
                    OtherControlsVisibility = Visibility.Visible;
                    // The folder list stays locked when a sync is already running.
                    IsFoldersListEnabled = !SyncInProgress;

                    UpdateAllField();
                    FolderListItem.CallSave = true;
                    Application.Current.Dispatcher.Invoke(() => bridafenFolder.Enabled = true);
                }
            }
        }

        /// <summary>
        /// Replaces the root's children with one Dummy item titled LoadingDummyLabel.
        /// OnRootItemsChanged spots that title and keeps the root disabled.
        /// </summary>
        public void AddDummyFolderToTree()
        {
            var bridafenFolder = FoldersSource[0];

            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    bridafenFolder.Items.Clear();
                    bridafenFolder.Items.Add(new FolderListItem(string.Empty, CommonResource.LoadingDummyLabel, false, false,
                        FolderListItem.FolderType.Dummy, string.Empty, bridafenFolder));
                });
            }
            catch (TaskCanceledException)
            {
                bridafenFolder.Items.Clear();
                bridafenFolder.Items.Add(new FolderListItem(string.Empty, CommonResource.LoadingDummyLabel, false, false,
                    FolderListItem.FolderType.Dummy, string.Empty, bridafenFolder));
            }

            bridafenFolder.Initialize();
            SetIsSelectInTreeView(bridafenFolder);

            InfoPanelVisibility = Visibility.Collapsed;
            OtherControlsVisibility = Visibility.Visible;

            UpdateAllField();
        }

        /// <summary>
        /// Returns at once for a null root or an empty stored list. Otherwise each stored
        /// FolderToSync copies its Sync flag to IsSelected on the direct child whose Title equals
        /// its Name.
        /// </summary>
        protected void SetIsSelectInTreeView(FolderListItem allFoldersIncludingNew)
        {
            if (allFoldersIncludingNew == null)
                return;

            if (ComponentsFactory.FoldersToSync.FoldersToSync != null && ComponentsFactory.FoldersToSync.FoldersToSync.Count > 0)
            {
                foreach (var folder in ComponentsFactory.FoldersToSync.FoldersToSync)
                {
                    var folderListFromTree = FindFolderListFromTreeView(folder.Name, allFoldersIncludingNew);
                    if (folderListFromTree != null)
                        folderListFromTree.IsSelected = folder.Sync;
                }
            }
        }

        protected FolderListItem FindFolderListFromTreeView(string riPath, FolderListItem parent)
        {
            // Searches only the parent's direct children with a case-sensitive comparison. With
            // duplicate titles the first match wins, and no match returns null.
            return parent.Items.FirstOrDefault(ws => ws.Title == riPath);
        }

        private void OnRefreshTree()
        {
            // Fire-and-forget on the thread pool. The tree rebuild itself marshals UI changes
            // through the dispatcher.
            Task.Run(async () => await PopulateRootFolders().ConfigureAwait(false));
        }

        private void OnRetryingToConnect(int attempts)
        {
            // Sync Now is disabled and its binding refreshed directly, and the rest of the
            // controls are hidden until the connection recovers.
            StateModel.Instance.SyncNowEnabled = false;
            RaisePropertyChanged(() => SyncNowButtonEnabled);
            OtherControlsVisibility = Visibility.Collapsed;
        }

        private void OnCreatingContainer()
        {
            // Snapshot before disabling, so RestoreSyncNowEnabled can bring back the earlier state
            // once the container is created or fails.
            _syncNowEnabledBeforeMigration = StateModel.Instance.SyncNowEnabled;
            StateModel.Instance.SyncNowEnabled = false;
        }

        private void OnContainerCreated(string driveLetter)
        {
            RestoreSyncNowEnabled();
        }

        private void OnMigrationStarted(string sourceFolder, string destinationFolder)
        {
            // Same snapshot-and-disable as container creation. Completion, failure and the Error
            // event all restore it.
            _syncNowEnabledBeforeMigration = StateModel.Instance.SyncNowEnabled;
            StateModel.Instance.SyncNowEnabled = false;
        }

        private void OnMigrationCompleted()
        {
            RestoreSyncNowEnabled();
        }

        private void OnMigrationFailed(ReadOnlyCollection<Exception> exceptions)
        {
            RestoreSyncNowEnabled();
        }

        private void OnSecureContainerError(string message, bool addToActivityWindow)
        {
            RestoreSyncNowEnabled();
        }

        private void RestoreSyncNowEnabled()
        {
            // Restores at most once per snapshot and then clears it. Without a snapshot,
            // SyncNowEnabled is left as it is.
            if (_syncNowEnabledBeforeMigration.HasValue)
            {
                StateModel.Instance.SyncNowEnabled = _syncNowEnabledBeforeMigration.Value;
                _syncNowEnabledBeforeMigration = null;
            }
        }

        private void Instance_SyncNowEnabledChanged(bool enabled)
        {
            RaisePropertyChanged(() => SyncNowButtonEnabled);
        }

        private void UpdateUiForSyncInProgress()
        {
            SyncInProgress = true;
            StateModel.Instance.SyncNowEnabled = false;
            // Disabling the folder list under Lock means a PopulateTree that takes the lock
            // afterwards sees the list disabled and skips the rebuild.
            lock (Lock)
                IsFoldersListEnabled = false;
        }

        /// <summary>
        /// Reverses UpdateUiForSyncInProgress. SyncCompleted and a stop with reason None or Done
        /// both come here.
        /// </summary>
        private void UpdateUiForSyncFinished()
        {
            this.SyncInProgress = false;
            
            StateModel.Instance.SyncNowEnabled = true;

            IsFoldersListEnabled = true;
        }

        private void OnRootItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (FoldersSource == null || !FoldersSource.Any())
                return;

            var root = FoldersSource[0];

            if (root == null)
                return;

            // The root is disabled while it has no children or while any child carries the loading
            // placeholder title. Otherwise it is enabled.
            if (root.Items == null || !root.Items.Any() ||
                root.Items.FirstOrDefault(el => el.Title.Equals(CommonResource.LoadingDummyLabel)) != null)
            {
                root.Enabled = false;
                return;
            }

            root.Enabled = true;
        }

        private async void OnAutoSyncCheckChanged()
        {
            // Toggling auto sync either way resets the poll to 1. Writing the configuration
            // directly skips OnAutoSyncSchedulePollChanged, so the next sync time is not
            // recalculated here.
            ComponentsFactory.Configuration.AutoSyncSchedulePoll = 1;
            RaisePropertyChanged(() => AutoSyncSchedulePoll);

            RaisePropertyChanged(() => NextSyncTime);
            RaisePropertyChanged(() => NextSyncTimeVisibility);
            RaisePropertyChanged(() => Foreground);

            // async void: the save runs after the handler returns, and ConfigureAwait(false) lets
            // it finish off the UI thread.
            await ComponentsFactory.Configuration.Save().ConfigureAwait(false);
        }

        private async void OnAutoSyncSchedulePollChanged(double newValue)
        {
            ComponentsFactory.Logger.WriteLine(Severity.Debug, string.Format("WSVM AutoSyncSchedulePoll {0}", newValue));

            // The next sync time is recalculated from the new poll before bindings refresh and the
            // configuration is saved.
            ComponentsFactory.Configuration.CalculateNextSyncTime();
            RaisePropertyChanged(() => NextSyncTime);

            await ComponentsFactory.Configuration.Save().ConfigureAwait(false);
        }

        #region event handler - sync

        private void OnSyncStopped(StopSyncReason reason)
        {
            switch (reason)
            {
                case StopSyncReason.None:
                case StopSyncReason.Done:
                    UpdateUiForSyncFinished();
                    break;
                // Low disk space stops the sync but keeps Sync Now disabled and hides the other
                // controls. Reasons not listed here leave the UI unchanged, so SyncInProgress
                // stays true.
                case StopSyncReason.InsufficientDiskSpace:
                    SyncInProgress = false;
                    StateModel.Instance.SyncNowEnabled = false;
                    RaisePropertyChanged(() => SyncNowButtonEnabled);
                    OtherControlsVisibility = Visibility.Collapsed;
                    break;
                default:
                    break;
            }
        }

        #endregion event handler - sync

        private void OnServerFileUploaded(string filePath)
        {
            // The uploaded path is converted to the repository's relative form. Only a root-level
            // folder entry leads to any change.
            var relativePath = ComponentsFactory.Configuration.GetRevInfoStylePath(filePath);

            //// in this case, filePath is the name of the folder created on the server by a user action (right click menu option)
            var revInfo = ComponentsFactory.FileInfoRepository.GetRevInfo(relativePath);

            if (revInfo != null && revInfo.IsFolder && revInfo.IsRoot)
            {
                //// the new folder was created into the kw root folder

                var folderToSync = ComponentsFactory.FoldersToSync.FoldersToSync.FirstOrDefault(f => f.Name == revInfo.FolderName);
                // The stored entry is matched by name. An existing one only gets its Id replaced
                // with the server's Id, and an unknown one is added with Sync set to true.
                if (folderToSync != null)
                {
                    // it does not need to add the folder to SyncData.xml
                    // just update id, because it has received the id from the server
                    if (folderToSync.Id != revInfo.FolderId)
                        folderToSync.Id = revInfo.FolderId;
                }
                else
                {
                    ComponentsFactory.FoldersToSync.FoldersToSync.Add(new FolderToSync(revInfo.FolderId, revInfo.FolderName, true));
                }

                // Saved before the background rebuild, so PopulateRootFolders reads the updated
                // list.
                ComponentsFactory.FoldersToSync.Save();

                Task.Run(async () => await PopulateRootFolders().ConfigureAwait(false));
            }
        }

        private void OnControllerSyncFolderVerified()
        {
            Update(populateTree: true, syncEnabledValue: false);
        }

        private void SyncFolderUpdated(string oldSyncLocation, string newSyncLocation)
        {
            // The temporary folder under the old location is removed whether or not the server is
            // connected.
            ComponentsFactory.SyncEngine.DeleteTemporaryFolder(oldSyncLocation);

            if (ComponentsFactory.Server.AuthState == AuthorizationState.Connected)
            {
                ComponentsFactory.UsersSignIns.UpdateLastSyncFolderInUserSignIn();
            }

            // The tree is rebuilt only when there was no previous location. For example, an empty
            // old path rebuilds it, while a move from one folder to another refreshes state
            // without touching the tree.
            var populateTree = string.IsNullOrEmpty(oldSyncLocation);
            Update(populateTree, false);
        }

        private void ServerConnectionStatusChanged(ConnectivityStatus pingResult, bool isSleeping)
        {
            // Only a good connection with access triggers a full Update. Any other status disables
            // Sync Now and refreshes SyncLocationEnabled, whose getter depends on StateModel.
            if (pingResult == ConnectivityStatus.GoodConnectionAndAccess)
            {
                Update(populateTree: true, syncEnabledValue: false);
            }
            else
            {
                StateModel.Instance.SyncNowEnabled = false;
                RaisePropertyChanged(() => SyncLocationEnabled);
            }
        }

        private void PopulateTree()
        {
            // The lock covers only the check and the choice of path. The background fetch runs
            // after the lock is released.
            lock (Lock)
            {
                // A disabled folder list (during a sync) skips the rebuild entirely and writes a
                // debug line.
                if (!IsFoldersListEnabled)
                {
                    ComponentsFactory.Logger.WriteLine(Severity.Debug,
                        "PopulateTree - false == IsFoldersListEnabled. Return.");
                    return;
                }

                if (_firstRun)
                {
                    AddDummyFolderToTree();
                }
                else
                {
                    Task.Run(async () => await PopulateRootFolders().ConfigureAwait(false));
                }
            }
        }

        /// <summary>
        /// Merges three sources into folderList and the stored FoldersToSync, then saves: the
        /// server list (when noChange is false), the stored entries, and the top-level directories
        /// in SyncLocation. It returns without saving when the list is null or SyncLocation is
        /// blank.
        /// </summary>
        private static void AddRemoveFoldersToFolderList(ICollection<FolderListItem> folderList, bool noChange)
        {
            if (folderList == null || string.IsNullOrWhiteSpace(ComponentsFactory.Configuration.SyncLocation))
                return;

            // add folder list to sync data xml file 
            if (!noChange)
            {
                // add new folders to folderToSync and file
                foreach (var folder in folderList)
                {
                    if (!ComponentsFactory.FoldersToSync.FoldersToSync.Any(f => f.Id == folder.Id))
                        ComponentsFactory.FoldersToSync.FoldersToSync.Add(new Gallerel.Sync.Common.FolderToSync(folder.Id, folder.Title, folder.IsSelected.HasValue && folder.IsSelected.Value));
                }

                // deleting the folder from folderToSync and file
                var removedFolders = new List<Gallerel.Sync.Common.FolderToSync>();
                foreach (var folder in ComponentsFactory.FoldersToSync.FoldersToSync)
                {
                    if (!folderList.Any(w => w.Id == folder.Id))
                        removedFolders.Add(folder);
                }

                foreach (var toRemoveFolder in removedFolders)
                {
                    ComponentsFactory.FoldersToSync.FoldersToSync.Remove(toRemoveFolder);
                }
            }

            // Second phase: each top-level directory on disk is matched to a stored entry by name,
            // ignoring case.
            foreach (var folderFullPath in IoUtils.GetSafeFolders(ComponentsFactory.Configuration.SyncLocation, SearchOption.TopDirectoryOnly))
            {
                var directoryName = Path.GetFileName(folderFullPath);

                if (directoryName == null)
                    continue;

                var folderToSyncExist = ComponentsFactory.FoldersToSync.FoldersToSync.FirstOrDefault(
                    f => f.Name.Equals(directoryName, StringComparison.OrdinalIgnoreCase));

                if (folderToSyncExist == null)
                {
                    // A directory with no stored entry is first checked for an adjusted name. If
                    // one comes back, the folder is renamed on disk without triggering watchers,
                    // and the new name is used only when the rename succeeded.
                    var adjustedDirectoryName = RevInfoHelper.GetNameWithAdjustedSharedBySuffix(directoryName, ComponentsFactory.Configuration);

                    if (!string.IsNullOrEmpty(adjustedDirectoryName))
                    {
                        var adjustedFolderFullPath = Path.Combine(Path.GetDirectoryName(folderFullPath), adjustedDirectoryName);
                        var folderNamerenamed = ComponentsFactory.SyncEngine.RenameFolderWithoutWatchers(folderFullPath, adjustedFolderFullPath);
                        if (folderNamerenamed)
                        {
                            directoryName = adjustedDirectoryName;
                        }

                        folderToSyncExist = ComponentsFactory.FoldersToSync.FoldersToSync.FirstOrDefault(
                            f => f.Name.Equals(directoryName, StringComparison.OrdinalIgnoreCase));

                        if (folderToSyncExist != null)
                        {
                            // If the renamed folder now matches a stored entry that is also in
                            // folderList, that entry and its list item are marked for sync,
                            // selected and enabled.
                            var folder = folderList.FirstOrDefault(w => w.Id == folderToSyncExist.Id);
                            if (folder != null)
                            {
                                folderToSyncExist.Sync = true;
                                folder.IsSelected = true;
                                folder.Enabled = true;
                            }
                        }
                    }
                    else
                    {
                        // the default value for directories in sync root should be true
                        var folderToSync = new FolderToSync(Guid.NewGuid().ToString(), directoryName, true);
                        ComponentsFactory.FoldersToSync.FoldersToSync.Add(folderToSync);

                        folderList.Add(new FolderListItem(folderToSync.Id, directoryName, true, true));
                    }
                }
                else
                {
                    var folder = folderList.FirstOrDefault(w => w.Id == folderToSyncExist.Id);
                    if (folder == null)
                    {
                        // A directory that is known but missing from folderList is shown using its
                        // stored name and Sync flag.
                        folderList.Add(new FolderListItem(folderToSyncExist.Id, folderToSyncExist.Name, folderToSyncExist.Sync, true));
                    }
                }
            }

            ComponentsFactory.FoldersToSync.Save();
        }

        private void OnUserConfigNextScheduleSyncNowUpdateChanged(DateTime syncNowUpdate)
        {
            ComponentsFactory.Logger.WriteLine(Severity.Debug, string.Format("WSVM UserConfig_nextScheduleSyncNowUpdateChanged {0}", syncNowUpdate));
            // Goes through the setter, which writes the value back to configuration and refreshes
            // the binding.
            NextSyncTime = syncNowUpdate;
        }
    }
}
