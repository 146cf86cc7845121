using System;
using System.Windows;

namespace Syncit.Model
{
    /// <summary>
    /// UI state shared by the controller and the view models. The events fire only when a value
    /// changes.
    /// </summary>
    public class StateModel
    {
        public static readonly StateModel Instance = new StateModel();

        private bool _syncEnabled;
        private bool _syncNowEnabled;
        private string _syncFolder;
        private string _syncFolderMessage;

        public event Action<bool> SyncEnabledChanged = enabled => { };
        public event Action<bool> SyncNowEnabledChanged = enabled => { };
        public event Action<string, string> SyncFolderUpdated = (oldFolder, newFolder) => { };
        public event Action Restart = () => { };

        /// <summary>
        /// A change is kept on the current sign-in too, where the sync engine reads it.
        /// </summary>
        public bool SyncEnabled
        {
            get { return _syncEnabled; }
            set
            {
                if (_syncEnabled != value)
                {
                    _syncEnabled = value;
                    ComponentsFactory.UsersSignIns.GetCurrentUserSignIn().IsSyncEnabled = value;
                    ComponentsFactory.UsersSignIns.Save();
                    SyncEnabledChanged(value);
                }
            }
        }

        public bool SyncNowEnabled
        {
            get { return _syncNowEnabled; }
            set
            {
                if (_syncNowEnabled != value)
                {
                    _syncNowEnabled = value;
                    SyncNowEnabledChanged(value);
                }
            }
        }

        public bool IsUserAuthorized { get; set; }

        /// <summary>
        /// True once the sync folder has been verified, that is while no folder message is set.
        /// </summary>
        public bool IsSyncFolderVerified { get; set; }

        public bool IsConnectToServer { get; set; }

        public bool IsMigrated { get; set; }

        public bool IsSignedIn
        {
            get { return IsUserAuthorized; }
        }

        public bool IsReadyToSync
        {
            get { return IsUserAuthorized && SyncEnabled && IsSyncFolderVerified; }
        }

        /// <summary>
        /// True when sync was turned on before signing in, so the new sign-in takes that choice.
        /// </summary>
        public bool UseEmptyUserIsSyncEnabled
        {
            get
            {
                var emptyUser = ComponentsFactory.UsersSignIns.EmptyUserSignIn;
                return emptyUser != null && emptyUser.IsSyncEnabled;
            }
        }

        public Visibility SyncControlsVisibility
        {
            get { return IsUserAuthorized ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// The configured sync folder until one is chosen.
        /// </summary>
        public string SyncFolder
        {
            get { return _syncFolder ?? ComponentsFactory.Configuration.SyncFolder; }
            set
            {
                if (SyncFolder != value)
                {
                    var oldFolder = SyncFolder;
                    _syncFolder = value;
                    SyncFolderUpdated(oldFolder, value);
                }
            }
        }

        public string SyncFolderMessage
        {
            get { return _syncFolderMessage; }
            set
            {
                _syncFolderMessage = value;
                IsSyncFolderVerified = value == null;
            }
        }
    }
}
