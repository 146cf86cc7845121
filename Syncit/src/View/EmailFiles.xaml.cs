/*
 * Code-behind for a window that passes the constructor's file names, drag-over and drop events,
 * and a veto over closing to an EmailFilesViewModel found in DataContext. When DataContext is not
 * that type, each handler does nothing.
 */
using System.ComponentModel;
using Syncit.ViewModel;
using System.Windows;

namespace Syncit.View
{
    /// <summary>
    /// Interaction logic for EmailFiles.xaml
    /// </summary>
    public partial class EmailFiles
    {
        public EmailFiles()
        {
            InitializeComponent();
        }

        public EmailFiles(string[] fileNames)
        {
            InitializeComponent();

            // DataContext is read only after InitializeComponent; if it is not an
            // EmailFilesViewModel by then, the file names are ignored.
            var viewModel = DataContext as EmailFilesViewModel;
            if (viewModel != null)
                viewModel.AddToAttachment(fileNames);
        }

        // Files dropped on the window go to the view model's drag commands.
        private void OnPreviewDragOver(object sender, DragEventArgs e)
        {
            RunDragCommand((DataContext as EmailFilesViewModel)?.PreviewDragOverCommand, e);
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            RunDragCommand((DataContext as EmailFilesViewModel)?.DropCommand, e);
        }

        private static void RunDragCommand(System.Windows.Input.ICommand command, DragEventArgs e)
        {
            // A null command or a false CanExecute leaves the drag event unhandled.
            if (command != null && command.CanExecute(e))
                command.Execute(e);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            var viewModel = DataContext as EmailFilesViewModel;
            // Closing continues without a view model or when NeedToClose returns true; otherwise
            // it is cancelled.
            if (viewModel == null || viewModel.NeedToClose()) return;
            e.Cancel = true;
        }
    }
}
