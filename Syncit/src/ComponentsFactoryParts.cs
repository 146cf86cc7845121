namespace Syncit
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;

    using Gallerel.Sync.Common;

    using Syncit.Model;

    /// <summary>
    /// Sync folder and sign-in settings as the start-up and folder handlers set them.
    /// </summary>
    internal class SyncSettings
    {
        public void SetSyncFolder(string syncFolder)
        {
            ComponentsFactory.Configuration.SyncFolder = syncFolder;
            StateModel.Instance.SyncFolder = syncFolder;
            Controller.VerifySyncFolder(syncFolder);
        }

        /// <summary>
        /// True when a server is set, so its state can be checked.
        /// </summary>
        public Task<bool> SetAuthState(string auth)
        {
            return Task.FromResult(!string.IsNullOrWhiteSpace(auth));
        }
    }

    /// <summary>
    /// Restarts sync after the sync root changed (secure container set up or left).
    /// </summary>
    internal class SyncStateMachine
    {
        public async Task TheProgram(bool restart)
        {
            if (restart)
            {
                await ComponentsFactory.SyncEngine.Stop(StopSyncReason.ChangeOfFolder);
            }

            ComponentsFactory.SyncEngine.CreateAndStartSyncFolderWatcher();
        }

        public async void StartSyncAfterDelayIfNeeded()
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (StateModel.Instance.IsReadyToSync)
            {
                await ComponentsFactory.SyncEngine.StartSync();
            }
        }
    }

    /// <summary>
    /// Files waiting to be synced after a migration.
    /// </summary>
    internal class SyncList
    {
        public readonly List<string> FileToSyncList = new List<string>();
    }

    internal class ActivityList
    {
        /// <summary>
        /// Empties the activity log window.
        /// </summary>
        public void RemoveActivityList()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var window in Application.Current.Windows.OfType<View.Activity>())
                {
                    window.ClearContent();
                }
            });
        }
    }

    internal class FolderManager
    {
        /// <summary>
        /// Deletes the folder with its content; a failure is only logged.
        /// </summary>
        public void TryRemove(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception exception)
            {
                ComponentsFactory.Logger.LogException(exception, "TryRemove " + folder);
            }
        }
    }
}
