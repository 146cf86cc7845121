/*
 * The conflict item is wrapped in a ConflictDialogViewModel for binding. Each button stores a
 * ConflictResolution and sets DialogResult, which closes the dialog. The caller then reads
 * ConflictResolution and IsApplyToAll.
 */
namespace Syncit
{
    using System.Windows;

    using Gallerel.Sync.Common;

    using Syncit.Dialogs;

    /// <summary>
    /// Asks how to resolve one conflict: upload the local file or download the server's. Closing
    /// it without a choice returns false (sync stops).
    /// </summary>
    public partial class ConflictDialog : Window
    {
        public ConflictDialog(ConflictQueueItem conflictQueueItem)
        {
            InitializeComponent();
            DataContext = new ConflictDialogViewModel(conflictQueueItem);
        }

        public bool ShowApplyToAll
        {
            set { ApplyToAllCheckBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ConflictResolution ConflictResolution { get; private set; }

        public bool IsApplyToAll
        {
            // IsChecked is a nullable bool. Comparing it with true makes an unset or indeterminate
            // box count as unchecked.
            get { return ApplyToAllCheckBox.IsChecked == true; }
        }

        public void CloseForm()
        {
            // Close must run on the window's thread. Dispatcher.Invoke lets CloseForm be called
            // from any thread.
            Dispatcher.Invoke(Close);
        }

        private void OnUploadClick(object sender, RoutedEventArgs e)
        {
            ConflictResolution = ConflictResolution.CopyAsWellAsConflict;
            DialogResult = true;
        }

        private void OnDownloadClick(object sender, RoutedEventArgs e)
        {
            ConflictResolution = ConflictResolution.CreateConflictCopy;
            DialogResult = true;
        }
    }
}
