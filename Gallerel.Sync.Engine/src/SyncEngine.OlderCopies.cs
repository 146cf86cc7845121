/*
 * Starts the engine's check for an updated sync without the caller waiting for it. The check runs
 * only while the object obtained from UpdateLock.LockAsync is held, and that object is disposed
 * once the check ends.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Entities;
using Gallerel.Sync.Common.Exceptions;
using Gallerel.Sync.Common.Helpers;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Gallerel.Utilities.File;
using Gallerel.Utilities.Logger;
using Gallerel.Utilities.Threading;
using Gallerel.Utilities.Web;
using Newtonsoft.Json;
using WindowsFileAttributes = System.IO.FileAttributes;
using FileAccessStatus = Gallerel.Sync.Common.FileAccessStatus;
using FileAttributes = Gallerel.Sync.Common.FileAttributes;
using FileOperation = Gallerel.Sync.Common.FileOperation;
using WindowsFileInfo = System.IO.FileInfo;
using WindowsDirectory = System.IO.Directory;
using WindowsFile = System.IO.File;

namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        /// <summary>
        /// Being async void, this hands back no task, so control returns to the caller at the first
        /// await. The calledByUser flag is passed through unchanged.
        /// </summary>
        public async void CallCheckForUpdatedSync(bool calledByUser)
        {
            // The using block disposes the lock object after the check finishes, including when it
            // throws.
            using(await UpdateLock.LockAsync())
                await CheckForUpdatedSync(calledByUser);
        }
    }
}
