/*
 * Backs the proxy settings form. The constructor loads the proxy type, server, port,
 * authentication flag, user name and unprotected password from the shared configuration. IsAuto,
 * IsManual and IsNone all read and write the one _proxyType field. The password is kept only in
 * the PasswordBox passed in, so both loading and saving go through that control. SaveCommand
 * copies the form back into the configuration, protecting the password, then closes the window,
 * saves, and asks the server connection to update its internet proxy.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gallerel.Sync.Common;
using Gallerel.Utilities;
using Syncit.MVVMCore;

namespace Syncit.ViewModel
{
    /// <summary>
    /// Proxy form. The password is read from the PasswordBox, which cannot be bound, and is saved
    /// protected; OK saves the settings and hands them to the server connection.
    /// </summary>
    public class ProxyViewModel : BindableBase
    {
        private readonly PasswordBox _passwordBox;
        private ProxyType _proxyType;

        public ProxyViewModel(PasswordBox passwordBox)
        {
            _passwordBox = passwordBox;
            SaveCommand = new DelegateCommand<Window>(Save);
            // In design mode the constructor returns right after creating the command, so
            // ComponentsFactory is never touched and every field keeps its default value.
            if (WpfUtilities.IsInDesignMode)
            {
                return;
            }

            var configuration = ComponentsFactory.Configuration;
            _proxyType = configuration.ProxyType;
            Server = configuration.ProxyServer;
            Port = configuration.ProxyPort;
            UseAuth = configuration.ProxyCheck;
            UserName = configuration.ProxyUserName;
            _passwordBox.Password = Cryptography.UnprotectStringWithPrefix(configuration.ProxyPassword,
                exception => ComponentsFactory.Logger.LogException(exception, "Proxy password"));
        }

        public ICommand SaveCommand { get; private set; }

        public bool IsAuto
        {
            get { return _proxyType == ProxyType.Auto; }
            set { SetProxyType(value, ProxyType.Auto); }
        }

        public bool IsManual
        {
            get { return _proxyType == ProxyType.Manual; }
            set { SetProxyType(value, ProxyType.Manual); }
        }

        public bool IsNone
        {
            get { return _proxyType == ProxyType.None; }
            set { SetProxyType(value, ProxyType.None); }
        }

        public string Server { get; set; }

        public string Port { get; set; }

        public bool UseAuth { get; set; }

        public string UserName { get; set; }

        private void SetProxyType(bool selected, ProxyType proxyType)
        {
            // Clearing an option (false) leaves the type unchanged. Only the option that is set to
            // true replaces the type.
            if (selected)
            {
                _proxyType = proxyType;
                UpdateAllField();
            }
        }

        private async void Save(Window window)
        {
            var configuration = ComponentsFactory.Configuration;
            configuration.ProxyType = _proxyType;
            configuration.ProxyServer = Server;
            configuration.ProxyPort = Port;
            configuration.ProxyCheck = UseAuth;
            configuration.ProxyUserName = UserName;
            configuration.ProxyPassword = Cryptography.ProtectStringWithPrefix(_passwordBox.Password,
                exception => ComponentsFactory.Logger.LogException(exception, "Proxy password"));
            // The window closes before the save is awaited, so the form does not wait for it.
            // UpdateInternetProxy runs only after the save has finished.
            window.Close();
            await configuration.Save();
            ComponentsFactory.Server.UpdateInternetProxy();
        }
    }
}
