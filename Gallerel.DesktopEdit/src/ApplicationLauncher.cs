/*
 * Takes edit requests for remote files, checks that each is well formed and comes from the
 * signed-in client host, and hands each accepted request to its own worker thread. The worker
 * refreshes the file through a FileProvider, checks that its extension is supported, downloads it
 * into a random folder under a per-user Temp folder, launches the matching application and starts
 * monitoring. Processes are started on the UI thread of a hidden window, which briefly takes the
 * foreground so the new process can come to the front. Worker threads are tracked in a list under
 * one lock, and Dispose sets a shutdown flag that workers check between steps before it joins
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Gallerel.DesktopEdit.Extensions;
using Gallerel.DesktopEdit.Utilities;
using static Gallerel.DesktopEdit.Utilities.Components;
using Gallerel.DesktopEdit.UtilityModels;
using Gallerel.L10N.StringRepository.Resources.DesktopEdit;
using Gallerel.Sync.Common;

namespace Gallerel.DesktopEdit
{
    public sealed class ApplicationLauncher : IDisposable
    {
        /// <summary>
        /// Worker threads started by HandleNewRequest; read and changed only while holding
        /// _threadsLock, which also keeps new workers from starting during Dispose.
        /// </summary>
        private readonly List<Thread> _threads;
        private readonly object _threadsLock = new object();

        /// <summary>
        /// Hidden window used as each request's ParentForm and as the UI thread that starts
        /// processes; StartProcessInForeground recreates it if it has been disposed.
        /// </summary>
        private Utilities.PseudoWindow _hiddenWindow;

        /// <summary>
        /// Set once by Dispose; after that HandleNewRequest starts no more workers, and running
        /// workers check it between steps to stop early.
        /// </summary>
        private bool _shutdown;
        
        /// <summary>
        /// Holds only the most recent request; each worker gets its own FileProvider built from it
        /// when the thread starts.
        /// </summary>
        private DesktopEditFileData _fileData;
        internal event Action<DesktopEditFileData> ApplicationClosed;
        internal event Action<DesktopEditFileData> HostnameMismatchOccurred;

        internal ApplicationLauncher()
        {
            _hiddenWindow = new Utilities.PseudoWindow();
            _shutdown = false;
            
            _threads = new List<Thread>();
        }

        /// <summary>
        /// Joins while holding the lock, so a concurrent HandleNewRequest waits, then sees
        /// _shutdown and returns without starting a thread.
        /// </summary>
        public void Dispose()
        {
            _hiddenWindow.Dispose();
            lock (_threadsLock)
            {
                _shutdown = true;
                foreach (var thread in _threads)
                {
                    thread.Join();
                }
                _threads.Clear();
            }
        }

        /// <summary>
        /// Creates the shared Temp folder from GetBaseFolder if it is missing; a creation failure
        /// is logged and not rethrown.
        /// </summary>
        internal static void SetupWorkingDirectory()
        {
            var baseTempFolderPath = GetBaseFolder();

            if (Directory.Exists(baseTempFolderPath))
                return;
            try
            {
                Directory.CreateDirectory(baseTempFolderPath);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Validates a request and checks its host before any worker starts; an invalid request
        /// sends a host error notification, a host problem raises HostnameMismatchOccurred, and
        /// neither starts a thread.
        /// </summary>
        internal void HandleNewRequest(DesktopEditFileData data)
        {
            _fileData = data;
            _fileData.ParentForm = _hiddenWindow;
            _fileData.Validate();

            if (!_fileData.IsValid)
            {
                Logger.WriteLine(Severity.Error, "Received malformed request.");
                Logger.WriteLine(Severity.Error, _fileData.ErrorMessage);
                // Host may be null on a malformed request, so an empty string is formatted in its
                // place.
                DesktopEditEventAggregator.SendNotification(string.Format(DesktopEditResource.HostError, _fileData.Host != null ? _fileData.Host : string.Empty), Severity.Error);
                return;
            }

            var clientHost = DesktopEditEventAggregator.RequestClientHost();
            // A missing access token or client host also counts as a mismatch; string.Equals
            // compares exactly, so hosts that differ only in letter case do not match.
            if(string.IsNullOrEmpty(ServerFacade.AccessToken) || string.IsNullOrEmpty(clientHost) || 
               !_fileData.Host.Equals(clientHost))
            {
                Logger.WriteLine(Severity.Debug, "DesktopEdit: Hostname mismatch");
                DesktopEditEventAggregator.DisplayError(string.Format(DesktopEditResource.HostMismatch, clientHost));

                if (HostnameMismatchOccurred != null)
                    HostnameMismatchOccurred(_fileData);
                return;
            }

            Thread thread;
            lock (_threadsLock)
            {
                if(_shutdown)
                    return;

                // Added and started under the same lock Dispose takes, so every started thread is
                // in the list Dispose joins.
                thread = new Thread(HandleBridafenEditRequest);
                _threads.Add(thread);
                thread.Start(new FileProvider(_fileData));
            }
        }

        /// <summary>
        /// Worker body run on its own thread. A failed refresh, an empty path or an unsupported
        /// type removes the file from FileData's list before returning. Because the method is async
        /// void, if the awaited task is not already complete, the rest runs on a thread-pool thread
        /// that Dispose's Join does not wait for.
        /// </summary>
        private async void HandleBridafenEditRequest(object data)
        {
            string error;
            string filePath;
            string mimeType;
            var provider = data as FileProvider;

            // Checked here, after Refresh and after the download, so a shutdown stops the work
            // between steps.
            if (_shutdown || provider == null)
                return;

            if (!provider.Refresh(out error))
            {
                // When Refresh gives no error text, a generic host error is logged; otherwise the
                // provider's own message goes to NotifyError.
                if (string.IsNullOrWhiteSpace(error))
                {
                    var exception = new Exception(string.Format(DesktopEditResource.HostError, provider.FileData.Host));
                    provider.LogError(Severity.Error, exception);
                    Logger.LogException(exception);
                }
                else
                    provider.NotifyError(error);

                provider.FileData.RemoveFileFromList();     //Remove from FileData list (Remote edit from web client)
                return;
            }
            
            if(_shutdown)
                return;

            // Peek yields the remote path and MIME type; an empty path ends the request.
            provider.Peek(out filePath, out mimeType);

            DesktopEdit.Extensions.StringExtensions.SupportedExtension mimeExtensionType = DesktopEdit.Extensions.StringExtensions.SupportedExtension.unknown;        //MimeExtensionType for application works

            if (string.IsNullOrEmpty(filePath))
            {
                provider.FileData.RemoveFileFromList();     //Remove from FileData list (Remote edit from web client)
                return;
            }

            try
            {
                // Path.GetExtension returns e.g. ".docx", which becomes "docx" for the
                // supported-type lookup; if anything here throws, mimeExtensionType stays unknown
                // and the check below rejects the request.
                var extension = Path.GetExtension(filePath);
                string extensionMimeType;
                mimeExtensionType = extension.Replace(".", "").IsSupportedExtension(out extensionMimeType);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                provider.FileData.RemoveFileFromList();
            }
                
            if (mimeExtensionType == DesktopEdit.Extensions.StringExtensions.SupportedExtension.unknown)
            {
                var filename = filePath;
                // For example, path "notes.abc" with MIME type "text/plain" is reported as
                // "notes.abc(text/plain)"; a null MIME type adds nothing.
                filename += mimeType == null ? string.Empty : "(" + mimeType + ")";
                var message = string.Format(DesktopEditResource.FileNotSupported, filename);
                var exception = new Exception(message);
                provider.LogError(Severity.Error, exception);
                Logger.LogException(exception);
                
                provider.FileData.RemoveFileFromList(); //remove when file type is not supported
                return;
            }

            var baseTempFolderPath = GetBaseFolder();
            // Each request downloads into its own random subfolder, so two files with the same
            // name do not overwrite each other.
            var tempFolderPath = Path.Combine(baseTempFolderPath, Path.GetRandomFileName());

            provider.Download(tempFolderPath);

            // Download signals failure by leaving FileData invalid.
            if (!provider.FileData.IsValid)
                return;
            
            await provider.GetFileInfo();

            // LocalFilePath is copied only after GetFileInfo has completed.
            provider.FileData.LocalPath = provider.LocalFilePath;

            // On shutdown after the download, the file is marked Done and no application is
            // launched.
            if (_shutdown)
            {
                provider.FileData.Status = DesktopEditFileStatus.Done;
                return;
            }

            // Monitoring starts and Status becomes Editing only when LaunchApp returns true; on
            // false the status is left as it was.
            if (LaunchApp(mimeExtensionType, provider))
            {
                provider.StartMonitoring();
                provider.FileData.Status = DesktopEditFileStatus.Editing;
            }
        }

        /// <summary>
        /// Returns true once the process has been started and both callbacks are set; any exception
        /// is logged, recorded through LogError with FileCannotOpen, and yields false.
        /// </summary>
        private bool LaunchApp(DesktopEdit.Extensions.StringExtensions.SupportedExtension mimeExtensionType, FileProvider fileProvider)
        {
            var isLaunched = false;

            try
            {
                //Process will be located in its registered path
                //Setting working directory to something else causes problems with 
                //Adobe plugin for identifying the application. 
                bool registeredApplication;    //UseShellExecute

                if (mimeExtensionType != DesktopEdit.Extensions.StringExtensions.SupportedExtension.unknown)
                {
                    // When registeredApplication is false, FileName is treated below as an
                    // executable name to search for among running processes.
                    ProcessStartInfo startInfo = DesktopEdit.Extensions.StringExtensions.GetOfficeStartInfo(fileProvider.LocalFilePath, mimeExtensionType, out registeredApplication);

                    var process = new Process
                    {
                        StartInfo = startInfo,
                        EnableRaisingEvents = true
                    };
                    
                    // By default the newly created process is the one later brought to the front
                    // or killed.
                    var processToMonitor = process;
                    
                    if (!registeredApplication)
                    {
                        // Drops the last four characters, e.g. "WINWORD.EXE" becomes "winword",
                        // because GetProcessesByName takes a name without extension.
                        var applicationNameLower = startInfo.FileName.ToLower().Substring(0, startInfo.FileName.Length - 4);
                        var currentSessionId = Process.GetCurrentProcess().SessionId;
                        // Only processes in this session are considered, so another user's
                        // instance is never picked.
                        var processes = Process.GetProcessesByName(applicationNameLower)
                                               .Where(p => p.SessionId == currentSessionId).ToArray();

                        // If the application is already running in this session, that instance is
                        // monitored instead of the newly created Process object.
                        if (processes.Length > 0)
                        {
                            processToMonitor = processes.First();
                            // Turned on so the chosen instance raises its Exited event.
                            if (!processToMonitor.EnableRaisingEvents)
                                processToMonitor.EnableRaisingEvents = true;
                        }
                    }

                    try
                    {
                        // StartMonitoringThread runs only when this first start attempt succeeds.
                        StartProcessInForeground(process);
                        fileProvider.StartMonitoringThread();
                    }
                    catch(Win32Exception)
                    {
                        //Filename cannot be opened with administrator rights, disable runas functionality and start process in foreground.
                        process.StartInfo.Verb = string.Empty;
                        // A further failure here reaches the outer handler, and LaunchApp returns
                        // false.
                        StartProcessInForeground(process);
                    }

                    // Both callbacks act on processToMonitor, which may be an instance that was
                    // already running; on failure they store the exception message in
                    // FileData.ErrorMessage, log it and return false.
                    fileProvider.BringAppToForeground = () =>
                        {
                            try
                            {
                                return NativeMethods.SetForegroundWindow(processToMonitor.MainWindowHandle);
                            }
                            catch (Exception bringProcessToFrontException)
                            {
                                fileProvider.FileData.ErrorMessage = bringProcessToFrontException.Message;
                                Logger.LogException(bringProcessToFrontException, "BringAppToForeground Exception");
                                return false;
                            }
                        };
                    fileProvider.ForceAppToClose = () =>
                        {
                            try
                            {
                                processToMonitor.Kill();
                                return true;
                            }
                            catch (Exception killProcessException)
                            {
                                fileProvider.FileData.ErrorMessage = killProcessException.Message;
                                Logger.LogException(killProcessException, "ForceAppToClose Exception");
                                return false;
                            }
                        };

                    isLaunched = true;
                }
                else
                {
                    Logger.WriteLine(Severity.Error, "MimeExtensionType is not supported");
                }
            }
            catch (Exception ex)
            {
                fileProvider.LogError(Severity.Error,
                    string.Format(DesktopEditResource.FileCannotOpen, fileProvider.FileName));

                Logger.LogException(ex, ex.Message);
            }
            return isLaunched;
        }

        /// <summary>
        /// Builds the application data folder from IoUtils plus CompanyName, ProductName,
        /// BridafenEditProductName and "Temp"; SetupWorkingDirectory and the workers both use it.
        /// </summary>
        private static string GetBaseFolder()
        {
            var applicationFolder = Path.Combine(BrandableStrings.CompanyName, BrandableStrings.ProductName);
            var folder = Path.Combine(Gallerel.Utilities.IoUtils.GetApplicationDataFolder(), applicationFolder);
            return Path.Combine(folder, BrandableStrings.BridafenEditProductName, "Temp");
        }        
        
        /// <summary>
        /// Starts the process from the hidden window's UI thread and blocks the calling worker
        /// until the start attempt has finished.
        /// </summary>
        private void StartProcessInForeground(Process process)
        {
            //Disposed Windows Pseudo Window
            if (_hiddenWindow.IsDisposed)
                _hiddenWindow = new PseudoWindow();

            using (var stopWaiting = new AutoResetEvent(false))
            {
                // Invoke runs the delegate on the thread that owns the hidden window.
                _hiddenWindow.Invoke(new Action(() =>
                {
                    var currentForegroundWindow = NativeMethods.GetForegroundWindow();
                    // The first id belongs to the thread of the current foreground window, the
                    // second to the hidden window's thread.
                    var thisWindowThreadID = NativeMethods.GetWindowThreadProcessId(
                        currentForegroundWindow, IntPtr.Zero);
                    var currentForegroundWindowThreadID = NativeMethods.GetWindowThreadProcessId(
                        _hiddenWindow.Handle, IntPtr.Zero);

                    // Windows limits which threads may call SetForegroundWindow; attaching input
                    // to the foreground thread lets the hidden window take the foreground, and
                    // input is detached straight after.
                    if (thisWindowThreadID != currentForegroundWindowThreadID)
                    {
                        if (NativeMethods.AttachThreadInput(
                            thisWindowThreadID, currentForegroundWindowThreadID, true))
                        {
                            NativeMethods.SetForegroundWindow(_hiddenWindow.Handle);
                            NativeMethods.AttachThreadInput(
                                thisWindowThreadID, currentForegroundWindowThreadID, false);
                        }
                    }

                    try
                    {
                        // If the plain start throws, it is retried through the shell with the
                        // runas verb, which asks Windows to run the process elevated.
                        process.Start();
                    }
                    catch (Exception)
                    {
                        process.StartInfo.UseShellExecute = true;
                        process.StartInfo.Verb = "runas";
                        process.Start();
                    }
                    finally
                    {
                        // Set in finally so the event is signalled whether or not Start throws.
                        stopWaiting.Set();
                    }                                      
                }));
                stopWaiting.WaitOne();    
            }  
        }
    }
}
