using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Gallerel.Utilities;
using Syncit.Model;
using Syncit.MVVMCore;

namespace Syncit.ViewModel
{
    /// <summary>
    /// Account and General tabs: server host, device name, start with Windows, and the buttons
    /// the main view model handles through the events.
    /// </summary>
    public class AccountViewModel : BindableBase
    {
        private string _hostName;
        private string _deviceName;
        private bool _checkForUpdatesButtonEnabled = true;

        public event Action CheckForUpdatesClicked = () => { };
        public event Action SignInClicked = () => { };
        public event Action ShowActivityLogClicked = () => { };
        public event Action EditProxyClicked = () => { };
        public event Action<bool> SystemStartupCheckClicked = check => { };

        public AccountViewModel()
        {
            CheckForUpdatesCommand = new DelegateCommand(() => CheckForUpdatesClicked());
            SignInCommand = new DelegateCommand(() => SignInClicked());
            ShowActivityLogCommand = new DelegateCommand(() => ShowActivityLogClicked());
            EditProxyCommand = new DelegateCommand(() => EditProxyClicked());
            if (!WpfUtilities.IsInDesignMode)
            {
                Update();
            }
        }

        public ICommand CheckForUpdatesCommand { get; private set; }
        public ICommand SignInCommand { get; private set; }
        public ICommand ShowActivityLogCommand { get; private set; }
        public ICommand EditProxyCommand { get; private set; }

        public string HostName
        {
            get { return _hostName; }
            set
            {
                _hostName = value;
                // A server typed while signed out is the one the sign-in item connects to.
                if (!StateModel.Instance.IsUserAuthorized)
                {
                    ComponentsFactory.Configuration.Auth = (value ?? string.Empty).ToLowerRemoveSpaces();
                }
                RaisePropertyChanged();
            }
        }

        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                _deviceName = value;
                RaisePropertyChanged();
            }
        }

        public bool IsSignedIn
        {
            get { return StateModel.Instance.IsSignedIn; }
        }

        public bool CheckForUpdatesButtonEnabled
        {
            get { return _checkForUpdatesButtonEnabled; }
            set
            {
                _checkForUpdatesButtonEnabled = value;
                RaisePropertyChanged();
            }
        }

        public bool SystemStartupCheck
        {
            get { return ComponentsFactory.Configuration.SystemStartupCheck; }
            set { SystemStartupCheckClicked(value); }
        }

        /// <summary>
        /// Reloads the fields from the configuration; an unsaved host name is kept while no host
        /// is configured.
        /// </summary>
        public void Update()
        {
            if (!string.IsNullOrEmpty(ComponentsFactory.Configuration.Auth))
            {
                _hostName = ComponentsFactory.Configuration.Auth;
            }

            _deviceName = string.IsNullOrEmpty(ComponentsFactory.Configuration.Device)
                ? Environment.MachineName
                : ComponentsFactory.Configuration.Device;
            UpdateAllField();
        }

        public void UpdatedProxyButton()
        {
            UpdateAllField();
        }

        /// <summary>
        /// Shows the signed-out state; with clearHostName the host name is emptied as well.
        /// </summary>
        public void SignOut(bool clearHostName = true)
        {
            if (clearHostName)
            {
                _hostName = string.Empty;
            }

            UpdateAllField();
        }

        public void LogOut()
        {
            SignOut(false);
        }

        /// <summary>
        /// The saved session ends: the token is dropped and expires now, so the next start asks
        /// to sign in.
        /// </summary>
        public async Task ExpireUser()
        {
            ComponentsFactory.Configuration.Image1 = string.Empty;
            ComponentsFactory.Configuration.CheckUpdate = DateTime.Now;
            await ComponentsFactory.Configuration.Save();
            Application.Current.Dispatcher.Invoke(LogOut);
        }

        /// <summary>
        /// As ExpireUser, and the user's sign-in record is deleted as well.
        /// </summary>
        public async Task RemoveAndLogOffUser()
        {
            var userSignIn = ComponentsFactory.UsersSignIns.GetCurrentUserSignIn();
            if (userSignIn != null)
            {
                ComponentsFactory.UsersSignIns.Delete(userSignIn.User, userSignIn.Server);
            }

            await ExpireUser();
        }

        /// <summary>
        /// Lets the user pick another sync folder; true when the folder was changed.
        /// </summary>
        public Task<bool> ProposeLocationChange()
        {
            var oldFolder = ComponentsFactory.Configuration.SyncFolder;
            Application.Current.Dispatcher.Invoke(Controller.ChangeSyncLocation);
            return Task.FromResult(ComponentsFactory.Configuration.SyncFolder != oldFolder);
        }
    }
}
