/*
 * Code-behind for a sync view: the three button handlers each pass their click straight to the
 * matching Controller call, and the tree handler loads folders lazily. When a tree row whose bound
 * FolderListItem is flagged as an unloaded folder is expanded, it calls the view model found in
 * DataContext to populate root folders.
 */
using System.Windows;
using System.Windows.Controls;
using Syncit.ViewModel;
using Application = System.Windows.Application;
using Gallerel.L10N.StringRepository;
using Gallerel.Sync.Common;
using System;
using System.Threading.Tasks;

namespace Syncit.View
{
    /// <summary>
    /// Interaction logic for Sync.xaml
    /// </summary>
    public partial class Sync : UserControl
    {
        public Sync()
        {
            InitializeComponent();
        }
        private void OnSyncLocationButtonClick(object sender, RoutedEventArgs e)
        {
            Controller.ChangeSyncLocation();
        }

        private void OnSyncNowButtonClick(object sender, RoutedEventArgs e)
        {
            Controller.ExecuteSyncNow();
        }

        private void OnStopSyncButtonClick(object sender, RoutedEventArgs e)
        {
            Controller.ExecuteStopSync();
        }

        private void OnTreeViewItemExpanded(object sender, RoutedEventArgs e)
        {
            // Marking the event handled stops Expanded from bubbling up to ancestor TreeViewItems,
            // so one expansion runs this logic once.
            e.Handled = true;
            // OriginalSource is the item that was actually expanded.
            TreeViewItem parent = (TreeViewItem)e.OriginalSource;
            // The cast throws if a row's DataContext is not a FolderListItem.
            FolderListItem parentRow = (FolderListItem)parent.DataContext;
            if (parentRow.IsUnloadedBridafenFolder)
            {
                SyncViewModel syncViewModel = (SyncViewModel)DataContext;
                // The fetch runs off the UI thread so the tree stays responsive; a failure is
                // logged.
                Task.Run(async () =>
                {
                    try
                    {
                        // The expanded row is not passed; the view model repopulates root folders
                        // whichever unloaded row triggered it.
                        await syncViewModel.PopulateRootFolders();
                    }
                    catch (Exception ex)
                    {
                        ComponentsFactory.Logger.LogException(ex);
                    }
                });
            }
        }
    }
}
