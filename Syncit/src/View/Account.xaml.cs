/*
 * Hosts the account settings view with its own AccountViewModel as data context. Outside the
 * designer it listens to the shared secure-containers manager, so the whole control is disabled
 * when a container is being connected or created and enabled again when either finishes.
 * Dispatcher.Invoke applies each change on the control's own thread, whatever thread raises the
 * event.
 */
namespace Syncit.View {
    using System.Windows.Controls;

    using Syncit.ViewModel;
    using Gallerel.Utilities;

    public partial class Account : UserControl {
        private readonly AccountViewModel _accountViewModel;

        public Account() {
            this.InitializeComponent();
            this._accountViewModel = new AccountViewModel();
            this.DataContext = this._accountViewModel;
            if (!WpfUtilities.IsInDesignMode) {
                this.SubscribeToEvents();
            }
        }

        private void SubscribeToEvents() {
            // Both start events share one handler and both completion events share the other, so
            // either operation toggles the same IsEnabled flag.
            ComponentsFactory.SecureContainersManager.ConnectingToContainer += this.DisableSettings;
            ComponentsFactory.SecureContainersManager.CreatingContainer += this.DisableSettings;

            ComponentsFactory.SecureContainersManager.ContainerConnected += this.EnableSettings;
            ComponentsFactory.SecureContainersManager.ContainerCreated += this.EnableSettings;
        }

        private void DisableSettings() {
            Dispatcher.Invoke(() => this.IsEnabled = false);
        }

        private void EnableSettings(string driveLetter) {
            Dispatcher.Invoke(() => this.IsEnabled = true);
        }
    }
}
