/*
 * Runs one synchronisation pass of the sync engine, plus the scheduled-sync trigger and the client
 * update check. A pass checks the secure-container drive and free disk space. It then filters out
 * shared-by suffix entries from the server revisions and processes them against the local
 * repository. Next it walks the local sync folder and cleans local revisions. Whenever no work
 * remains, the pass raises sync-completed and deletes the temp folder. The update check can defer
 * its download until a sync completes, by attaching one-shot handlers to the SyncCompleted and
 * SyncStopped events before calling SyncNow.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using Gallerel.Utilities;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;

using Gallerel.L10N.StringRepository;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.SystemManagement;
using Newtonsoft.Json;
using Gallerel.SystemManagement.VirtualDiskWrapper;
using System.Windows.Threading;
namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        public async Task Sync(bool syncNow, Dictionary<string, RevInfo> revInfosFromServer = null, CancellationToken cancellationToken = new CancellationToken())
        {
            try
            {
                // A pass runs only once the file repository is loaded, and, for a secure-container
                // login, only once the container is ready; otherwise nothing runs but the finally
                // block.
                if (_fileInfoRepository.IsLoaded && !(_usersSignIns.IsCurrentLoginUsesSecureContainer() && !_secureContainersManager.IsContainerReady))
                {
                    if (StopRequested)
                    {
                        await StartSync();
                    }
                    // The virtual disk size probe is repeated on every pass until the drive is
                    // marked expanded, so a failed or partial probe is retried next time.
                    if (!_scDriveExpanded && _usersSignIns.IsCurrentLoginUsesSecureContainer())
                    {
                        using (var vhdWrapper = new VirtualHardDiskWrapper())
                        {
                            try
                            {
                                vhdWrapper.Open(this._usersSignIns.GetCurrentUserSignIn().ContainerPath);
                                var ginfo = vhdWrapper.GetVirtualDiskInfo(VHD_INFO_REQUEST.GET_PHYSICAL_SIZE_INFO);
                                // A disk whose physical size has reached its virtual size is
                                // treated as fully expanded, which stops further probing.
                                if (ginfo.PhysicalSize >= ginfo.VirtualSize)
                                {
                                    _scDriveExpanded = true;
                                    _scDrivePhysicalSize = 0;
                                }
                                _scDrivePhysicalSize = (long)ginfo.PhysicalSize;
                            }
                            catch
                            {
                                // On any failure opening or querying the disk, the expanded flag
                                // and size are reset so the next pass probes again.
                                _scDriveExpanded = false;
                                _scDrivePhysicalSize = 0;
                            }
                        }
                    }
                    // The free-space check runs at most once a day: a last check at 10:00 on one
                    // day allows the next only after 10:00 on the following day.
                    if (this._lastLowSpaceDisplay.AddDays(1) < DateTime.Now)
                    {
                        bool spaceAvailableLowSpace;
                        try
                        {
                            spaceAvailableLowSpace = IoUtils.IsAvailableDiskSpace(-1, this._syncConfig.SyncFolder, this._usersSignIns.IsCurrentLoginUsesSecureContainer(), this._syncConfig.SecureContainerDrive, this._usersSignIns.GetCurrentUserSignIn().ContainerPath, _scDrivePhysicalSize, true);
                        }
                        catch (Exception e)
                        {
                            _logger.LogException(e, "");
                            // A failure of the space check ends the pass here, but the finally
                            // block still runs and can raise sync-completed.
                            return;
                        }
                        if (!spaceAvailableLowSpace)
                        {
                            _lowAmountOfSpace?.Invoke();
                            _logger.WriteLine(Severity.LowLevelError, "Not enough free space to sync");
                        }
                        // The timestamp is updated whether or not space was low, so the low-space
                        // callback fires at most once per 24 hours.
                        this._lastLowSpaceDisplay = DateTime.Now;
                    }

                    _logger.WriteLine(Severity.Information, string.Format("Sync with syncNow = {0}", syncNow));
                    var sharedBySuffix = new Dictionary<string, string>();
                    if (revInfosFromServer != null && revInfosFromServer.Any())
                    {
                        _logger.WriteLine(Severity.Verbose, "revs to check");
                        // Server revisions are applied only on an explicit sync or when the action
                        // queue is free; otherwise they are skipped for this pass.
                        if (syncNow || this._actionQueueManager.Free)
                        {
                            // Server-side folder renames are handled before any revision is
                            // processed, and a failure aborts the whole pass.
                            var success = this.HandleFoldersRenamedOnServer();
                            if (!success)
                            {
                                _logger.WriteLine(Severity.ModerateError, "HandleFoldersRenameOnServer returns false! Sync aborted!!!");
                                return;
                            }
                            sharedBySuffix = AdjustSharedBySuffixes();
                            foreach (var item in sharedBySuffix)
                            {
                                // Entries in the top folder named by the key or the value of a
                                // shared-by suffix pair are removed from the server revisions
                                // before processing.
                                var sharedByToRemoveList = revInfosFromServer.Where(info => IsInTopFolder(info.Key, item)).ToList();
                                // The matches were copied into a list first because the dictionary
                                // cannot be changed while a query over it is being enumerated.
                                // Removal changes the caller's dictionary.
                                foreach(var x in sharedByToRemoveList)
                                {
                                    revInfosFromServer.Remove(x.Key);
                                }
                            }
                            // The last argument is true on an explicit sync or when the local
                            // repository has no entries yet. Processing of remote revisions comes
                            // before both delete checks, which use the same filtered revisions.
                            await this.ProcessRemoteRevs(revInfosFromServer, sharedBySuffix, cancellationToken, syncNow || this._fileInfoRepository.All.Count == 0);
                            await this.CheckForServerDeletesFromLocalFiles(this._syncConfig.SyncLocation, syncNow, revInfosFromServer, sharedBySuffix);
                            await this.CheckForServerDeletesFromLocalRevs(revInfosFromServer);
                        }
                        _logger.WriteLine(Severity.Verbose, "revs complete");
                    }
                    else
                    {
                        _logger.WriteLine(Severity.Verbose, "No revs");
                    }
                    // A stop requested during the remote stage skips all local-folder work and
                    // cleanup of local revisions.
                    if (!StopRequested)
                    {
                        if (revInfosFromServer != null && revInfosFromServer.Any())
                        {
                            _logger.WriteLine(Severity.Verbose, "checking local files");
                            if (syncNow || this._actionQueueManager.Free)
                            {
                                // Only folder revisions that are roots or top-level shares are
                                // offered as new folders to sync.
                                this._foldersToSync.AddNewFoldersToFoldersToSync(revInfosFromServer.Values.Where(r => r.IsFolder && (r.IsRoot || r.IsTopShared)), sharedBySuffix);
                                this.AreFoldersUploaded(this._syncConfig.SyncLocation, revInfosFromServer, syncNow, cancellationToken);
                                this.LocalDirSearch(this._syncConfig.SyncLocation, revInfosFromServer, syncNow, cancellationToken, sharedBySuffix);

                                // Every repository path that contains neither the key nor the
                                // value of any suffix pair, as a plain substring anywhere in the
                                // path, has its unsynced flag cleared. With no suffix pairs, every
                                // path is cleared.
                                foreach (var riPath in this._fileInfoRepository.Keys)
                                {
                                    bool matchFound = false;
                                    foreach(var how in sharedBySuffix)
                                    {
                                        if (riPath.Contains(how.Key) || riPath.Contains(how.Value))
                                        {
                                            matchFound = true;
                                            break;
                                        }
                                    }
                                    if (!matchFound)
                                    {
                                        this._fileInfoRepository.SetContainsUnsyncItems(riPath, false);
                                    }
                                }
                            }
                            _logger.WriteLine(Severity.Verbose, "local files checked");
                        }

                        if (revInfosFromServer != null && revInfosFromServer.Any() && (syncNow || this._actionQueueManager.Free))
                        {
                            // The syncNow flag is passed for both of the first two parameters.
                            await CleanLocalRevs(syncNow, syncNow, revInfosFromServer,cancellationToken);
                        }             
                    }
                }

            }
            catch (Exception e)
            {
                // Exceptions are logged and reported through the unknown-client-exception callback
                // rather than rethrown, so awaiting callers do not see them.
                _logger.LogException(e, "");
                _unknownClientException?.Invoke(e);
            }
            finally
            {
                // Completion is signalled only when no work is left, including after early returns
                // above. Temp-folder deletion is recursive, and its failures are only logged.
                if (!WorkToDo)
                {
                    OnSyncCompleted();

                    try
                    {
                        //Remove downloaded and decrypted temporary files if any
                        var tempLocation = this._syncConfig.GetTempSyncLocation(_syncConfig.SyncLocation);
                        if (Directory.Exists(tempLocation))
                            Directory.Delete(tempLocation, true);
                    }
                    catch (Exception e)
                    {
                        _logger.LogException(e, "");
                    }
                }
            }
        }

        public async Task<bool> CheckScheduledSync()
        {
            // A five-second tolerance lets a poll that arrives slightly early still trigger: with
            // the next sync due at 12:00:00, a poll at 11:59:56 runs it.
            if (_syncConfig.AutoSync && DateTime.Now > _syncConfig.NextScheduleSyncNow - TimeSpan.FromSeconds(5))
            {
                await SyncNow();
                // The next schedule is counted from when SyncNow finishes, by AutoSyncSchedulePoll
                // hours. The return value reports whether a sync was started.
                _syncConfig.NextScheduleSyncNow = DateTime.Now.AddHours(_syncConfig.AutoSyncSchedulePoll);
                return true;
            }
            return false;
        }

        public async Task CheckForUpdate(object calledByUserObject)
        {
            // The argument is unboxed as a bool, so any other value throws InvalidCastException.
            var calledByUser = (bool)calledByUserObject;
            // Automatic checks wait until the next check time, while a user request always
            // proceeds.
            if (!calledByUser && !(DateTime.Now >= _nextVersionCheck))
            {
                return;
            }
            if (_isRetryingToConnect || _connectivityStatus != ConnectivityStatus.Connected)
            {
                if (calledByUser)
                {
                    Application.Current.Dispatcher.Invoke(new Action(this.OnCantCheckForUpdateMessage));
                }
                return;
            }

            _logger.WriteLine(Severity.Information, string.Format("Checking for an Update. Called By User = {0}", calledByUser));
            // A user request blocks the current thread in five-second sleeps until pending work
            // finishes. An automatic check gives up if work is pending.
            while (calledByUser && WorkToDo)
            {
                Thread.Sleep(5000);
            }
            if (WorkToDo)
            {
                return;
            }

            // The next check time is only advanced after a valid, enabled, error-free response, so
            // automatic checks after a null, disabled or failed response are retried on the next
            // call.
            var latestVersionFromServer = _serverFacade.GetClientVersion(_version);
            if (latestVersionFromServer == null)
            {
                _logger.WriteLine(Severity.Warning, "GetClientVersion error - currentVersionData is null!");
                return;
            }
            if (!latestVersionFromServer.AutoUpdateEnabled)
            {
                var message = CommonResource.VersionUpdateDisabled;
                _logger.WriteLine(Severity.Information, message);
                if (calledByUser)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => _checkForNewVersionMessage?.Invoke(message)));
                }
                return;
            }
            if (latestVersionFromServer.ErrorCode != 0)
            {
                // When ErrorCode is non-zero, Location carries a server message shown to the user,
                // whoever made the call.
                if (!string.IsNullOrWhiteSpace(latestVersionFromServer.Location))
                {
                    var errorMessage = latestVersionFromServer.Location;
                    _logger.WriteLine(Severity.Warning, string.Format("GetClientVersion message from server - {0}", errorMessage));
                    Application.Current.Dispatcher.Invoke(new Action(() => _checkForNewVersionMessage?.Invoke(errorMessage)));
                }
                _logger.WriteLine(Severity.Warning, string.Format("GetClientVersion error - {0}", latestVersionFromServer.ErrorCode));
                return;
            }

            _nextVersionCheck = DateTime.Now.AddHours(8);
            // A non-empty Location on a successful response is taken to mean a new version exists,
            // and it is passed on to DownloadUpdate.
            if (!string.IsNullOrEmpty(latestVersionFromServer.Location))
            {
                _logger.WriteLine(Severity.Information, "New Version Available");
                // Without a registered prompt handler, the update is treated as declined.
                var updateAccepted = await (_askToInstallNewVersion?.Invoke() ?? Task.FromResult(false));
                if (updateAccepted)
                {
                    if (_usersSignIns.GetCurrentUserSignIn().IsSyncEnabled)
                    {
                        // Both handlers are declared before they are assigned so that each lambda
                        // can unsubscribe itself and the other.
                        Action updateOnSyncCompleted = null;
                        Action<StopSyncReason> onSyncStopped = null;
                        // After a completed sync, the stop handler is removed and the update is
                        // downloaded. This handler then unsubscribes itself, so the download runs
                        // at most once for this request.
                        updateOnSyncCompleted = () =>
                        {
                            try
                            {
                                SyncStopped -= onSyncStopped;
                                DownloadUpdate(latestVersionFromServer);
                            }
                            catch (Exception e)
                            {
                                _logger.LogException(e, "Downloading client file");
                            }
                            finally
                            {
                                SyncCompleted -= updateOnSyncCompleted;
                            }
                        };
                        // If the sync stops first, the pending download is cancelled by removing
                        // the completion handler, and this handler removes itself.
                        onSyncStopped = reason =>
                        {
                            try
                            {
                                SyncCompleted -= updateOnSyncCompleted;
                            }
                            catch (Exception e)
                            {
                                _logger.LogException(e, "");
                            }
                            finally
                            {
                                SyncStopped -= onSyncStopped;
                            }
                        };
                        // Handlers are attached before SyncNow is awaited so that a sync which
                        // finishes quickly still triggers them.
                        SyncCompleted += updateOnSyncCompleted;
                        SyncStopped += onSyncStopped;
                        _logger.WriteLine(Severity.Information, "Synchronize before update...");
                        await SyncNow();
                    }
                    else
                    {
                        // With sync disabled for the current sign-in, the update is downloaded at
                        // once, without syncing first.
                        DownloadUpdate(latestVersionFromServer);
                    }
                }
            }
            else
            {
                if (calledByUser)
                {
                    Application.Current.Dispatcher.Invoke(new Action(this.OnNoNewVersionAvailable));
                }
                _logger.WriteLine(Severity.Information, "No new Version Available");
            }
            // This runs on both the new-version and no-new-version paths, logging the next check
            // time set above.
            _logger.WriteLine(Severity.Information, string.Format("Next update check {0}", _nextVersionCheck));
        }
    }
}
