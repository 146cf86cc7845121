/*
 * Processes request files dropped into a shared program-data folder to create, attach, detach,
 * lock and unlock BitLocker-protected virtual hard disks through WMI and a VHD wrapper. Main scans
 * the folder for *.task files. The alist.task request runs DetachAll. Any other request file names
 * an application folder, whose task.txt holds the action name and its parameters. Before
 * dispatching, Main sets the static _resultFileName, and every handler writes a single outcome
 * line to that file, so the field must be set first. Attached containers are tracked under
 * HKLM\Software\Gallerel in subkeys named after the container path, and their values are written
 * DPAPI-protected by AddToAttachedList. Asynchronous WMI Put calls signal the shared _waitHandle
 * through _watcher_Completed, and the caller waits on it with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Gallerel.Components;
using Gallerel.SystemManagement.VirtualDiskWrapper;
using Gallerel.SystemManagement.Wmi;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using telbeTix.Properties;
using Microsoft.Win32;

namespace telbeTix
{
    /// <summary>
    /// All state lives in static fields, so requests are handled one after another in a single
    /// process, and each handler relies on Main having already set _resultFileName for the current
    /// request.
    /// </summary>
    public class TelbeTix
    {
        //WMI strings
        private const string Win32EncryptableVolumeApi = "Win32_EncryptableVolume";
        /// <summary>
        /// Win32_Volume lookups are made in root\CIMV2 by DeviceID, while Win32_EncryptableVolume
        /// lookups are made by drive letter in the BitLocker namespace below.
        /// </summary>
        private const string Win32_VolumeAPI = "Win32_Volume";
        /// <summary>
        /// DeviceID identifies a volume independently of its letter; it is how a freshly attached
        /// or partitioned volume is found, by comparing the lists taken before and after.
        /// </summary>
        private const string DeviceID = "DeviceID";
        private const string DriveLetter = "DriveLetter";
        /// <summary>
        /// Every encryptable-volume lookup in this class passes this namespace, because
        /// Win32_EncryptableVolume is not queried from root\CIMV2.
        /// </summary>
        private const string MicrosoftVolumeEncryption = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
        /// <summary>
        /// Public, and also used for the Win32_DiskDrive and Win32_DiskPartition queries in
        /// FindScvhd.
        /// </summary>
        public const string Cimv2 = @"root\CIMV2";

        //old registry strings, used to migrate from the previous version
        private const string OldDriveLetter = "DriveLetter";
        /// <summary>
        /// Each Old* name is an earlier registry value name, and its K* partner is the name that
        /// current code reads and writes; FindScDrivePassword copies values from the old names to
        /// the new ones and deletes the old ones.
        /// </summary>
        private const string DriveLetterKey = "K2";
        private const string OldData = "Data";
        /// <summary>
        /// DataKey holds the container passphrase. Its presence is what marks a subkey as a
        /// container entry in the cleanup pass of DetachAll.
        /// </summary>
        private const string DataKey = "K3";
        /// <summary>
        /// The old guid value has no K* counterpart; migration only deletes it.
        /// </summary>
        private const string OldGuid = "guid";
        private const string OldId = "ID";
        private const string IdKey = "K4";
        private const string OldAttached = "Attached";
        /// <summary>
        /// AttachedKey is an unprotected integer: 1 while attached, 0 once detached or after
        /// DetachAll.
        /// </summary>
        private const string AttachedKey = "K5";
        private const string OldVkpId = "VKPID";
        /// <summary>
        /// VkpIdKey stores the VolumeKeyProtectorID returned by ProtectKeyWithPassphrase when the
        /// container was created.
        /// </summary>
        private const string VkpIdKey = "K6";

        //logging strings
        private const string CreateAndFormatError = "Cannot Create and format VHD '{0}': ";

        /// <summary>
        /// Loaded only during Main's version check, to read CurrentVersion from the application
        /// folder's configuration.
        /// </summary>
        private static IConfiguration _configuration;
        /// <summary>
        /// Path of the one-line outcome file. Main sets it for each request before dispatching.
        /// ProtectString and UnprotectString also write their errors here before ending the
        /// process.
        /// </summary>
        private static string _resultFileName;

        /// <summary>
        /// Replaced with a fresh AutoResetEvent by OpenAndAttach and VhdCreateAndFormat before each
        /// asynchronous Put, then read by the WMI callback. Because every call replaces the event,
        /// the code assumes only one Put is pending at a time.
        /// </summary>
        private static volatile EventWaitHandle _waitHandle = null;
        /// <summary>
        /// Handles every *.task file in the shared folder in turn. An exception outside the
        /// per-request handling ends the whole run after logging.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                // All request files, and the AList.lst list read by DetachAll, live under the
                // common application data folder, which is shared by all users of the machine.
                var directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Gallerel\\bridafen";
                // The alist.task file is a special request meaning detach every tracked container.
                // It is recognised by comparing full paths, ignoring case.
                var completedFilePath = directoryPath + "\\alist.task";

                // GetFiles throws when the folder is missing; the outer catch logs that and the
                // run ends.
                var taskFiles = Directory.GetFiles(directoryPath, "*.task");
                // With no pending request there is nothing to log or report, so the method returns
                // before any trace listener is redirected.
                if (!taskFiles.Any())
                {
                    return;
                }

                // Each request file is handled completely before the next one, in whatever order
                // GetFiles returns them.
                foreach (var requestFilePath in taskFiles)
                {
                    if (string.Equals(requestFilePath, completedFilePath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //If we received the alist.task file we will detach the VHDs that 
                        //are saved in the alist.lst file and in the registry

                        //update log flie
                        var traceListener = (DefaultTraceListener)Trace.Listeners[0];
                        // A detach-all request carries no application folder, so its log and
                        // result files go directly into the shared folder, prefixed with the
                        // product name.
                        var appPath = directoryPath + Path.DirectorySeparatorChar + Settings.Default.ProductName + "TaskLog.log";
                        traceListener.LogFileName = appPath;
                        _resultFileName = directoryPath + Path.DirectorySeparatorChar + Settings.Default.ProductName + "task.result";

                        // Detaches the containers listed in AList.lst and those registered under
                        // Software\Gallerel, then writes its own result line.
                        DetachAll();
                        // The request file is deleted only after DetachAll returns. If DetachAll
                        // throws, the outer catch ends the run and the file stays pending for the
                        // next run.
                        File.Delete(requestFilePath);
                        continue;
                    }

                    // handle request to secure/mount VHD.
                    var requestData = File.ReadAllLines(requestFilePath);
                    // For any other request file, the first line is the application folder; the
                    // log, result and task.txt paths are all built from it. An empty request file
                    // makes this index throw into the outer catch.
                    var appFolderPath = requestData[0];
                    // For example, an application folder C:\App with product name P gives the log
                    // path C:\App\PTaskLog.log.
                    var logPath = appFolderPath + Path.DirectorySeparatorChar + Settings.Default.ProductName + "TaskLog.log";

                    //update log flie
                    var traceLister = (DefaultTraceListener)Trace.Listeners[0];

                    // Redirects the default trace listener so that every later Trace.WriteLine for
                    // this request goes into the application folder's log.
                    traceLister.LogFileName = logPath;
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} telbeTixs - Started");
                    // Logs the version of the assembly that is actually running, which may be a
                    // copy outside the application folder that hands the request off below.
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Application version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");

                    //check if we are running the latest version of the task.
                    //if we are not, we will start the update version of the application and exit
                    var curLoc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // When this executable does not run from inside the application folder, it
                    // tries to hand the request to the versioned copy. In that case it exits
                    // before the request file is deleted, so the started copy finds the request
                    // still pending.
                    if (curLoc != null && !curLoc.StartsWith(appFolderPath))
                    {
                        // The configuration is read only for this check; the handlers below never
                        // use _configuration.
                        _configuration = ComponentsFactory.GetConfiguration(appFolderPath);
                        _configuration.Load();
                        Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Current Version from config '{_configuration.CurrentVersion}'");
                        if (!string.IsNullOrWhiteSpace(_configuration.CurrentVersion))
                        {
                            // For example, folder C:\App with CurrentVersion 2.1 gives C:\App\2.1,
                            // and the candidate executable C:\App\2.1\telbeTix.exe.
                            var workingFolder = appFolderPath + Path.DirectorySeparatorChar + _configuration.CurrentVersion;
                            if (Directory.Exists(workingFolder))
                            {
                                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Directory '{workingFolder}' Exists");
                                var exePath = Path.Combine(workingFolder, "telbeTix.exe");
                                if (File.Exists(exePath))
                                {
                                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Executable '{exePath}' Exists");
                                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Starting telbeTix in the application's Update folder '{workingFolder}'");
                                    // Started without arguments; Main ignores args and rediscovers
                                    // the pending task files itself. Returning here also leaves
                                    // any other request files for that copy to handle.
                                    Process.Start(exePath);
                                    return;
                                }
                                // If the versioned folder or executable is missing, this copy goes
                                // on and handles the request itself.
                                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Executable '{exePath}' doesn't exists");
                            }
                            else
                            {
                                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Directory '{workingFolder}' doesn't exists");
                            }
                        }
                    }

                    //delete the request file as we already copied the contect on the array of lines
                    File.Delete(requestFilePath);
                    // task.txt holds the action on its first line and its parameters on the
                    // following lines. Its contents replace the request lines read earlier.
                    var filePath = appFolderPath + Path.DirectorySeparatorChar + @"task.txt";
                    // The result file sits next to task.txt in the application folder, where the
                    // requester is expected to read it.
                    _resultFileName = appFolderPath + Path.DirectorySeparatorChar + @"task.result";

                    if (File.Exists(filePath))
                    {
                        try
                        {
                            // The file is read and then deleted before dispatch, so each task is
                            // handled once even if its handler fails.
                            requestData = File.ReadAllLines(filePath);
                            File.Delete(filePath);

                            Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" telbeTixs - Handling {requestData[0]}");
                            // Action names are matched case-insensitively through ToLower.
                            // Handlers other than create check their own parameter count.
                            switch (requestData[0].ToLower())
                            {
                                case "create":
                                    {
                                        //create, format and attach
                                        //param(0) => action
                                        //param(1) => use to create the secure container
                                        //param(2) => drive letter to try
                                        //param(3) => hidden cache path
                                        //param(4) => user's id
                                        //param(5) => desired secure container size
                                        CreateAndFormat(requestData);
                                        break;
                                    }
                                case "attach":
                                    {
                                        //open and attach
                                        //param(0) => action
                                        //param(1) => Secure Container path
                                        //param(2) => Volume ID
                                        //param(3) => volume letter to use if not already attached
                                        //param(4) => hidden cache path
                                        //param(5) => user's id
                                        OpenAndAttach(requestData);
                                        break;
                                    }
                                case "detach":
                                    {
                                        //detach
                                        //param(0) => action
                                        //param(1) => Secure Container path
                                        Detach(requestData);
                                        break;
                                    }
                                case "unlock":
                                    {
                                        //unlock
                                        //param(0) => action
                                        //param(1) => Secure Container Drive Letter
                                        //param(2) => User's id
                                        Unlock(requestData, true);
                                        break;
                                    }
                                case "lock":
                                    {
                                        //lock
                                        //param(0) => action
                                        //param(1) => Secure Container Drive Letter
                                        Lock(requestData);
                                        break;
                                    }
                                default:
                                    {
                                        Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " telbeTixs - ERROR Unknown Action");
                                        // The unknown action name is echoed in the result so the
                                        // requester can see what was sent.
                                        File.WriteAllText(_resultFileName, "Error - Unknown Action " + requestData[0]);
                                        break;
                                    }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception escaping a handler is logged with its stack trace and
                            // reported in the result file, replacing whatever the handler had
                            // written.
                            Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" telbeTixs - {ex.Message} {ex.StackTrace}");
                            File.WriteAllText(_resultFileName, "Error - Unknown Action " + ex.Message + " " + ex.StackTrace);
                        }
                    }
                    else
                    {
                        // A request file with no matching task.txt still produces an error result,
                        // so the requester is not left waiting for one.
                        Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " telbeTixs - ERROR called without task file");
                        File.WriteAllText(_resultFileName, "Error - telbeTixs - called without tasks file");
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing is written to a result file here. Exceptions that reach this point, such
                // as a missing folder or an unreadable request file, stop the processing of any
                // remaining request files.
                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" Unexpected Exception: {ex.Message} {ex.StackTrace}");
            }
        }

        // Lock secure container
        private static void Lock(string[] requestData)
        {
            // Expects exactly two lines, the action and the drive letter as matched against
            // Win32_EncryptableVolume.DriveLetter; any other count is reported as an error.
            if (requestData.Length != 2)
            {
                var logError = $"Error telbeTixs - wrong number of parameter to lock: {requestData.Length}";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                File.WriteAllText(_resultFileName, logError);
                return;
            }

            // LockStatus returns either the WMI value or the strings "NULL" or "Exception". Only
            // an exact "1" skips the lock; every other status goes on to the lock attempt.
            var lockStatus = LockStatus(requestData[1]).ToString();
            if (lockStatus == "1")
            {
                //drive already locked
                const string info = "telbeTixs - Drive already Locked";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                File.WriteAllText(_resultFileName, info);
                return;
            }

            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Locking Secure Container...");
            var win32EncryptableVolume = WmiUtilities.GetObjectByPropertyValue(Win32EncryptableVolumeApi,
                DriveLetter, requestData[1], MicrosoftVolumeEncryption);
            if (win32EncryptableVolume == null)
            {
                const string info = "Error telbeTixs - lock failed. No Win32_EncryptableVolume";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                File.WriteAllText(_resultFileName, info);
                return;
            }

            //It is mandatory to dismount the volume while locking it, otherwise the disk will still be accessible after lock operation
            var lockAndDismountParams = win32EncryptableVolume.GetMethodParameters("Lock");
            // ForceDismount is set to true so the lock goes ahead even when the volume has open
            // handles.
            lockAndDismountParams["ForceDismount"] = true;
            // No observer is passed, so the call is synchronous. A missing output object and a
            // missing ReturnValue are reported as separate failures.
            var outLockAndDismountParams = win32EncryptableVolume.InvokeMethod("Lock", lockAndDismountParams, null);
            if (outLockAndDismountParams == null)
            {
                const string info = "Error telbeTixs - lock failed. No return parameters for Lock operation";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                File.WriteAllText(_resultFileName, info);
                return;
            }

            var ret = outLockAndDismountParams["ReturnValue"];
            if (ret == null)
            {
                const string info = "Error telbeTixs - lock failed. No ReturnValue for Lock operation";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                File.WriteAllText(_resultFileName, info);
                return;
            }

            // A nonzero ReturnValue is the Lock method's error code, and it is written in
            // hexadecimal to both the log and the result file.
            var value = Convert.ToUInt32(ret);
            if (value != 0)
            {
                var info = $"Error telbeTixs - lock failed. ReturnValue for Lock operation is {value.ToString("X")}";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                File.WriteAllText(_resultFileName, info);
                return;
            }

            var logInfo = "telbeTixs - lock completed";
            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logInfo}");
            File.WriteAllText(_resultFileName, logInfo);
        }

        //Unlock secure container
        private static void Unlock(string[] requestData, bool bLog)
        {
            // bLog controls reporting only. When it is false, no outcome, success included,
            // touches the log or the result file. That lets FindScvhd call this method during its
            // search without overwriting the request's result.
            if (requestData.Length != 3)
            {
                if (bLog)
                {
                    var logError = $"Error telbeTixs - wrong number of parameter to unlock: {requestData.Length}";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                    File.WriteAllText(_resultFileName, logError);
                }
                return;
            }

            var driveLetter = requestData[1];
            var userId = requestData[2];
            // Only an exact "0" counts as already unlocked. "NULL" and "Exception" statuses go on
            // to the WMI lookup below.
            var lockSatus = LockStatus(driveLetter).ToString();
            if (lockSatus == "0")
            {
                if (bLog)
                {
                    const string info = "telbeTixs - Drive already unlocked";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                    File.WriteAllText(_resultFileName, info);
                }
                return;
            }

            var win32EncryptableVolume = WmiUtilities.GetObjectByPropertyValue(Win32EncryptableVolumeApi,
                DriveLetter, driveLetter, MicrosoftVolumeEncryption);
            if (win32EncryptableVolume == null)
            {
                if (bLog)
                {
                    const string info = "Error telbeTixs - unlock failed. No Win32_EncryptableVolume";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                    File.WriteAllText(_resultFileName, info);
                }
                return;
            }

            // The passphrase comes from the registry entry whose drive letter and user id both
            // match, or is derived from the user id when no entry matches.
            var password = FindScDrivePassword(driveLetter, userId);

            //unlocking the drive 
            var unlockParams = win32EncryptableVolume.GetMethodParameters("UnlockWithPassphrase");
            unlockParams["Passphrase"] = password;
            var outUnlockParams = win32EncryptableVolume.InvokeMethod("UnlockWithPassphrase", unlockParams, null);

            if (outUnlockParams == null)
            {
                if (bLog)
                {
                    const string info = "Error telbeTixs - unlock failed. No return parameters for Unlock operation";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                    File.WriteAllText(_resultFileName, info);
                }
                return;
            }

            var ret = outUnlockParams["ReturnValue"];
            if (ret == null)
            {
                if (bLog)
                {
                    const string info = "Error telbeTixs - No ReturnValue for Unlock operation";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                    File.WriteAllText(_resultFileName, info);
                }
                return;
            }

            // Any nonzero ReturnValue from UnlockWithPassphrase counts as failure and is reported
            // in hexadecimal.
            var value = Convert.ToUInt32(ret);
            if (value != 0)
            {
                if (bLog)
                {
                    var info = $"Error telbeTixs - unlock failed. ReturnValue for Unlock operation is {value.ToString("X")}";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                    File.WriteAllText(_resultFileName, info);
                }
                return;
            }

            // Success is reported only when bLog is true; callers passing false re-read LockStatus
            // themselves to learn the outcome.
            if (bLog)
            {
                const string info = "telbeTixs - unlock completed";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {info}");
                File.WriteAllText(_resultFileName, info);
            }
        }

        //called when the service is stopped or unexpected shutdown to make sure all the existing SC are detached and not locked
        private static void DetachAll()
        {
            // The list file holds one container per line as path|driveLetter|userId. It is
            // processed first, and then the registry entries written by AddToAttachedList are
            // processed.
            var fileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Gallerel\\bridafen\\AList.lst";
            if (File.Exists(fileName))
            {
                // lines in this file are of:  FilePath|driveLetter|userId
                var attachedPathAndLetter = File.ReadAllLines(fileName);
                foreach (var line in attachedPathAndLetter)
                {
                    // Split must yield at least three fields. A shorter line makes the indexing
                    // below throw outside the per-line try, which ends DetachAll.
                    var lineData = line.Split('|');
                    var path = lineData[0];
                    var driveLetter = lineData[1];
                    var userId = lineData[2];
                    //ensure that the drive existing, in case the user deleted it while sync was shutdown
                    if (!File.Exists(path))
                    {
                        // A line whose VHD file no longer exists is skipped and gets no unlock or
                        // detach.
                        continue;
                    }

                    //find if locked
                    object lockStatusInt = 1;
                    // lockStatusInt starts at 1, so when GetLockStatus returns nothing the drive
                    // is treated as locked and an unlock is attempted.
                    try
                    {
                        var win32EncryptableVolume = WmiUtilities.GetObjectByPropertyValue(Win32EncryptableVolumeApi,
                            DriveLetter, driveLetter, MicrosoftVolumeEncryption);
                        // If no encryptable volume matches the drive letter, that container is
                        // neither unlocked nor detached.
                        if (win32EncryptableVolume != null)
                        {
                            var inParamsLockStatus = win32EncryptableVolume.InvokeMethod("GetLockStatus", null, null);
                            if (inParamsLockStatus != null)
                            {
                                lockStatusInt = inParamsLockStatus["LockStatus"];   // 0 - drive unlocked, 1 - drive locked
                            }

                            // The comparison is on text, so both the initial boxed int 1 and a WMI
                            // value of 1 match.
                            if (lockStatusInt.ToString() == "1")
                            {
                                //unlocking the drive 
                                var unlockParams = win32EncryptableVolume.GetMethodParameters("UnlockWithPassphrase");
                                // For list entries, the passphrase is always derived from the user
                                // id on the line; the registry is not consulted.
                                unlockParams["Passphrase"] = DerivePasswordFromUserId(userId);
                                // The unlock result is not checked; the detach below runs either
                                // way.
                                win32EncryptableVolume.InvokeMethod("UnlockWithPassphrase", unlockParams, null);
                            }

                            try
                            {
                                // A detach failure is logged for this container only, and the loop
                                // moves on to the next line.
                                using (var vhd = new VirtualHardDiskWrapper())
                                {
                                    vhd.OpenToDetach(path);
                                    vhd.Detach();
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Detach Failed - {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Detach Failed - {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                    }
                }

                //cleanup
                try
                {
                    // The list file is deleted once every line has been visited, whatever the
                    // per-line outcomes were; a failure to delete is ignored.
                    File.Delete(fileName);
                }
                catch
                {
                    // ignored
                }
            }

            //registry upgrade section
            var rkGallerel = Registry.LocalMachine.OpenSubKey("Software\\Gallerel", true);
            // Second pass: every subkey that has both the drive letter value and the passphrase
            // value is treated as a container, and the subkey name is its path.
            if (rkGallerel != null)
            {
                var subKeys = rkGallerel.GetSubKeyNames();
                foreach (var outerSubKeyName in subKeys)
                {
                    var outerSubKey = rkGallerel.OpenSubKey(outerSubKeyName, true);
                    if (outerSubKey == null)
                    {
                        continue;
                    }

                    if (outerSubKey.GetValue(DriveLetterKey) == null || outerSubKey.GetValue(DataKey) == null)
                    {
                        continue;
                    }

                    // These two values are decrypted outside the try. A value that UnprotectString
                    // cannot decrypt ends the whole process, before DetachAll writes its result.
                    var driveLetter = UnprotectString((string)outerSubKey.GetValue(DriveLetterKey));
                    var data = UnprotectString((string)outerSubKey.GetValue(DataKey));
                    // For example, the subkey C:|Data|SDrive.vhd maps back to the file
                    // C:\Data\SDrive.vhd.
                    var path = outerSubKeyName.Replace('|', '\\');  // outerSubKey path is saved replacing the \ with | since windows doesn't let us use \ in a registry key name, as \ is the path separator 
                    //ensure that the drive existing, in case the user deleted it while sync was shutdown
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    //find if locked
                    object lockStatusInt = 1;
                    try
                    {
                        var win32EncryptableVolume = WmiUtilities.GetObjectByPropertyValue(Win32EncryptableVolumeApi,
                            DriveLetter, driveLetter, MicrosoftVolumeEncryption);
                        if (win32EncryptableVolume != null)
                        {
                            var inParamsLockStatus = win32EncryptableVolume.InvokeMethod("GetLockStatus", null, null);
                            if (inParamsLockStatus != null)
                            {
                                lockStatusInt = inParamsLockStatus["LockStatus"];   // 0 - drive unlocked, 1 - drive locked
                            }

                            if (lockStatusInt.ToString() == "1")
                            {
                                //unlocking the drive 
                                var unlockParams = win32EncryptableVolume.GetMethodParameters("UnlockWithPassphrase");
                                // Registry entries are unlocked with their stored passphrase
                                // rather than one derived from the user id.
                                unlockParams["Passphrase"] = data;
                                win32EncryptableVolume.InvokeMethod("UnlockWithPassphrase", unlockParams, null);
                            }

                            try
                            {
                                using (var vhd = new VirtualHardDiskWrapper())
                                {
                                    vhd.OpenToDetach(path);
                                    vhd.Detach();
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Detach Failed - {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Detach Failed - {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                    }
                }

                //cleanup
                foreach (var outerSubKeyName in subKeys)
                {
                    var outerSubKey = rkGallerel.OpenSubKey(outerSubKeyName, true);
                    if (outerSubKey?.GetValue(DataKey) != null)
                    {
                        outerSubKey.SetValue(AttachedKey, 0);   // mark all the containers under the Software\\Gallerel key as not attached
                    }
                }
            }

            // This completion line is written whenever DetachAll returns normally, even if
            // individual detaches failed and were only logged.
            var logInfo = $"telbeTixs - Detach All completed";
            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logInfo}");
            File.WriteAllText(_resultFileName, logInfo);
        }

        /// <summary>
        /// Detaches the VHD at the given path and then marks its registry entry as not attached.
        /// The registry is updated only after the detach succeeds.
        /// </summary>
        private static void Detach(string[] requestData)
        {
            // Expects exactly the action and the container path; any other count is reported as an
            // error.
            if (requestData.Length != 2)
            {
                var logError = $"Error telbeTixs - wrong number of parameter to Detach: {requestData.Length}";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                File.WriteAllText(_resultFileName, logError);
                return;
            }

            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Detach - {requestData[1]}");

            try
            {

                using (var vhd = new VirtualHardDiskWrapper())
                {
                    // The wrapper is disposed by the using block whether or not the detach
                    // succeeds.
                    vhd.OpenToDetach(requestData[1]);
                    vhd.Detach();
                }
            }
            catch (Exception ex)
            {
                var logError = $"Error telbeTixs - Detach failed: {ex.Message}{Environment.NewLine}{ex.StackTrace}";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                File.WriteAllText(_resultFileName, logError);
                return;
            }

            // Reached only after a successful detach. On failure, the entry keeps its attached
            // flag of 1.
            RemoveFromAttachedList(requestData[1]);

            var logInfo = $"telbeTixs - detach completed";
            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logInfo}");
            File.WriteAllText(_resultFileName, logInfo);
        }

        /// <summary>
        /// Completion callback for the ManagementOperationObserver attached to the asynchronous Put
        /// calls. It runs on a WMI callback thread and sets whichever event is currently stored in
        /// _waitHandle.
        /// </summary>
        private static void _watcher_Completed(object sender, CompletedEventArgs e)
        {
            _waitHandle.Set();
        }

        /// <summary>
        /// Searches the attached virtual disks for the one backed by the given file. It goes from
        /// disk index to partition DeviceID, then through the logical-disk-to-partition links to a
        /// drive letter, and unlocks each locked candidate so its backing path can be read. It
        /// returns the dependency data with DriveLetter set, or null when nothing matches or any
        /// call throws.
        /// </summary>
        private static VhdDependencyData FindScvhd(string path)
        {
            try
            {
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Searching for SC VHD drive");

                // All logical-disk-to-partition links are fetched once, and that collection is
                // rescanned for every partition.
                var managementObjectSearcher = new ManagementObjectSearcher("Select * from Win32_LogicalDiskToPartition");
                var collection = managementObjectSearcher.Get();

                string wmiQueryFilterCriteria;
                // Virtual disks report a different Win32_DiskDrive caption on Windows 7, so the
                // filter chooses the caption by OS.
                if (IoUtils.IsWindows7())
                {
                    wmiQueryFilterCriteria = "SELECT * FROM Win32_DiskDrive WHERE CAPTION = \"Msft Virtual Disk SCSI Disk Device\"";
                }
                else
                {
                    wmiQueryFilterCriteria = "SELECT * FROM Win32_DiskDrive WHERE CAPTION = \"Microsoft Virtual Disk\"";
                }
                var diskIndexes = WmiUtilities.GetPropertyValueListForObjects<uint>("Win32_DiskDrive", "Index", Cimv2, wmiQueryFilterCriteria);

                //handle every scvhd
                foreach (var diskIndex in diskIndexes)
                {
                    // Every partition DeviceID on the virtual disk is tried in turn.
                    var deviceIds = WmiUtilities.GetPropertyValueListForObjects<string>("Win32_DiskPartition", DeviceID, Cimv2,
                        $"SELECT * FROM Win32_DiskPartition WHERE DiskIndex = {diskIndex}");

                    // ReSharper disable once RedundantJumpStatement
                    foreach (var deviceId in deviceIds)
                    {
                        // A link belongs to the current partition when the text of its Antecedent
                        // object path contains the partition DeviceID, which is a substring match.
                        foreach (var cimObj in collection)
                        {
                            //we are not interested in unrelated Win32_Volume
                            if (!cimObj["Antecedent"].ToString().Contains(deviceId))
                            {
                                continue;
                            }

                            var dependent = cimObj["Dependent"].ToString();
                            // The Dependent path ends like DeviceID="E:" with a closing quote. The
                            // last three characters are E:" and the first two of those give E:.
                            var driveLetter = dependent.Substring(dependent.Length - 3, 2);    // get the substring of the  last '3' characters and then take the '2' characters disregarding the ':' char
                            var lockStatus = LockStatus(driveLetter).ToString();
                            if (lockStatus == "1")
                            {
                                //we need to unlock it first
                                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} telbeTixs - Drive is locked");
                                // Unlock is called with bLog false and an empty user id, so no
                                // result line is written. Any exception is swallowed and the
                                // status is read again.
                                var unlockParams = new[] { "unlock", driveLetter, "" };
                                try
                                {
                                    Unlock(unlockParams, false);
                                    lockStatus = LockStatus(driveLetter).ToString();
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                            // A drive that is still not unlocked ends the scan of this partition's
                            // links, and the search moves on to the next partition.
                            if (lockStatus != "0")
                            {
                                //cannot continue since not unlocked
                                break;
                            }

                            //we want to know if this is the distination VHD
                            using (var vhd = new VirtualHardDiskWrapper())
                            {
                                // The backing path is compared exactly, including case. A mismatch
                                // also leaves the link loop through break, so the search moves on
                                // to the next partition.
                                var dependentDisk = vhd.GetDependencyData(driveLetter);
                                if (dependentDisk == null || dependentDisk.FullPath != path)
                                {
                                    break;
                                }

                                dependentDisk.DriveLetter = driveLetter;
                                return dependentDisk;
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
            // Reached when no disk matched or when any WMI or wrapper call threw, since the catch
            // swallows every exception.
            return null;
        }
        /// <summary>
        /// Attaches an existing container, finds the drive it appeared as, updates its registry
        /// entry, assigns the drive letter, and then either unlocks the drive or disables
        /// auto-unlock. On success the result line is letter|volumeId. With an empty volume ID, the
        /// new volume is found by comparing Win32_Volume DeviceIDs taken before and after the
        /// attach.
        /// </summary>
        public static void OpenAndAttach(string[] requestData)
        {
            //param(0) => action
            //param(1) => Secure Container path
            //param(2) => Volume ID
            //param(3) => volume letter to use if not already attached
            //param(4) => hidden cache path
            //param(5) => user's id
            if (requestData.Length != 6)
            {
                var logError = $"Error telbeTixs - wrong number of parameter to OpenAndAttach: {requestData.Length}";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                File.WriteAllText(_resultFileName, logError);
                return;
            }

            var scPath = requestData[1];
            var volumeId = requestData[2];
            var preferredDriveLetter = requestData[3];
            var hiddenCachePath = requestData[4];
            var userId = requestData[5];

            List<string> driveLettersFoundOnSystem;
            // A free letter is chosen around the preferred one. It is replaced by the disk's
            // actual letter if FindScvhd locates the disk below.
            var newDriveLetter = IoUtils.GetNewDriveLetter(preferredDriveLetter, hiddenCachePath, out driveLettersFoundOnSystem);

            // Snapshot of volume DeviceIDs taken before the attach. It is used only when no volume
            // ID was supplied, to spot the volume that appears.
            var deviceIdBefore = WmiUtilities.GetPropertyValueListForObjects<string>(Win32_VolumeAPI, DeviceID, Cimv2);

            //open the SC and attach it
            using (var vhd = new VirtualHardDiskWrapper())
            {
                try
                {
                    vhd.Open(scPath);
                    vhd.AttachWithoutDriveLetter();
                }
                catch (Exception ex)
                {
                    // HRESULT 0x80004005 is only logged. Other errors are written to the result
                    // file, but the method does not return, so later steps can still overwrite
                    // that result.
                    if (ex.HResult == -2147467259)  //same as 80004005
                    {
                        Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " telbeTixs - OpenAndAttach - File in use? " + ex.Message + Environment.NewLine + ex.StackTrace);
                    }
                    else
                    {
                        var logError = $"Error telbeTixs - {ex.HResult} {ex.Message}{Environment.NewLine}{ex.StackTrace}";
                        Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                        File.WriteAllText(_resultFileName, logError);
                    }
                }
            }

            //find the drive we just attached
            var scvhd = FindScvhd(scPath);
            if (scvhd != null)
            {
                newDriveLetter = scvhd.DriveLetter;
                // With the disk found and no volume ID supplied, the method reports the found
                // letter and volume ID. It returns before the registry update, letter assignment
                // and unlock.
                if (volumeId == "")
                {
                    //this happens in case we try to attach and (the attach actualy successed??) but the returned hr doesn't apper to be a success
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} telbeTixs - attach - Found SC VHD already attached");
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} telbeTixs - attach completed - DriveLetter={scvhd.DriveLetter}");
                    File.WriteAllText(_resultFileName, scvhd.DriveLetter + "|" + scvhd.VolumeId);
                    return;
                }
            }
            else if (volumeId == "")
            {
                //we got here from create, let's see what volume was added, which should be it
                var deviceIdAfter = WmiUtilities.GetPropertyValueListForObjects<string>(Win32_VolumeAPI, DeviceID, Cimv2);
                // Except keeps only DeviceIDs that appeared after the attach. If several appeared,
                // the last one in the list is used.
                var deviceIdsList = deviceIdAfter.Except(deviceIdBefore).ToList();

                if (!deviceIdsList.Any())
                {
                    var logError = $"Error {string.Format(CreateAndFormatError, scPath)}Win32_Volume did not return new disc DeviceID";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                    File.WriteAllText(_resultFileName, logError);
                    return;
                }
                else
                {
                    // This volume ID is the one used below for the letter assignment and reported
                    // in the result line.
                    volumeId = deviceIdsList.LastOrDefault();
                }
            }

            // update the SC entry in the registry and get its password
            var password = UpdateAttachedList(scPath, newDriveLetter, userId);

            //assign drive letter
            _waitHandle = new AutoResetEvent(false);
            // A fresh observer is wired to _watcher_Completed for this Put alone, and the handler
            // is removed in finally once the wait is over.
            var watch = new ManagementOperationObserver();
            watch.Completed += _watcher_Completed;
            try
            {
                // The volume is found by DeviceID. An unknown ID reports an error and returns
                // before any unlock.
                var win32Volume = WmiUtilities.GetObjectByPropertyValue(Win32_VolumeAPI, DeviceID, volumeId, Cimv2);
                if (win32Volume != null)
                {
                    win32Volume.SetPropertyValue(DriveLetter, newDriveLetter);
                    // Put with an observer returns immediately, and completion signals _waitHandle
                    // through _watcher_Completed.
                    win32Volume.Put(watch);
                }
                else
                {
                    var logError = $"Error {string.Format(CreateAndFormatError, scPath)}error Cannot find Win32_Volume with the DeviceID '{volumeId}'";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                    File.WriteAllText(_resultFileName, logError);
                    return;
                }

                // Waits up to one minute. A timeout is only logged, and the method still goes on
                // to the unlock step.
                var completed = _waitHandle.WaitOne(TimeSpan.FromMinutes(1));
                if (completed)
                {
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Drive letter assignment completed successfully!");
                }
                else
                {
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Drive letter assignment did not finish in expected time!");
                }
            }
            finally
            {
                watch.Completed -= _watcher_Completed;
            }

            //unlock the drive
            var win32EncryptableVolume = WmiUtilities.GetObjectByPropertyValue(Win32EncryptableVolumeApi,
                DriveLetter, newDriveLetter, MicrosoftVolumeEncryption);
            // Only a status of exactly "1" triggers an unlock. "0", "NULL" and "Exception" all
            // take the else branch.
            var lockStatus = LockStatus(newDriveLetter).ToString();

            if (lockStatus == "1")
            {
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} telbeTixs - Drive is locked driveletter: {newDriveLetter} UserID: {userId}");
                var unlockParams = new[] { "unlock", newDriveLetter, userId };
                // Unlock writes its own result line, and the final attach result below then
                // overwrites it.
                Unlock(unlockParams, true);
            }
            else
            {
                //since we are not locked, disable automatic unlock
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} telbeTixs - Drive is unlocked");
                // Auto-unlock is disabled only when a volume was found and IsAutoLockEnabled
                // reports a real protector ID. The DisableAutoUnlock return value is logged but
                // does not change the outcome.
                if (win32EncryptableVolume != null && IsAutoLockEnabled(win32EncryptableVolume))
                {
                    var inIsAutoUnlockEnabledParams = win32EncryptableVolume.InvokeMethod("DisableAutoUnlock", null, null);
                    if (inIsAutoUnlockEnabledParams == null)
                    {
                        Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" Cannot get DisableAutoUnlock for drive '{newDriveLetter}'");
                    }
                    else
                    {
                        var ret = inIsAutoUnlockEnabledParams["ReturnValue"];
                        if (ret != null)
                        {
                            Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" ReturnValue for outDisableAutoUnlockParams {ret}");
                        }
                    }
                }
            }

            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} telbeTixs - attach completed - DriveLetter={newDriveLetter}");
            // On success the result is the drive letter, a bar, and the Win32_Volume DeviceID, for
            // example E:| followed by that DeviceID.
            File.WriteAllText(_resultFileName, newDriveLetter + "|" + volumeId);
        }

        /// <summary>
        /// Creates a container VHD and protects it with a passphrase made from a fresh GUID. It
        /// records the container in the registry, starts BitLocker encryption and reports
        /// letter|volumeId. Every failure writes an error result and returns; when
        /// VhdCreateAndFormat returns null, it has already written its own error.
        /// </summary>
        private static void CreateAndFormat(string[] requestData)
        {
            //param(0) => action
            //param(1) => use to create the secure container
            //param(2) => drive letter to try
            //param(3) => hidden cache path
            //param(4) => user's id
            //param(5) => desired secure container size
            // part 1 -  check if bit lockers are available
            try
            {
                // Probes whether the BitLocker WMI class can be reached on this machine. Any
                // exception while building these objects is reported as Bitlocker WMI being
                // unavailable.
                var path = new ManagementPath(@"\ROOT\CIMV2\Security\MicrosoftVolumeEncryption") { ClassName = Win32EncryptableVolumeApi };
                var scope = new ManagementScope(path);
                path.Server = Environment.MachineName;
                var managementClass = new ManagementClass(scope, path, new ObjectGetOptions());
                managementClass.ClassPath.ToString();
            }
            catch
            {
                //WMI is not avaialble
                const string logError = "Error - Create Secure Container Failed: Bitlocker WMI is not available on this system";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                File.WriteAllText(_resultFileName, logError);
                return;
            }

            string driveLetter;
            string newDiskVolumeId;
            try
            {
                // Parameters are read at indexes 1 to 5. A request with fewer lines, or a size
                // that is not a number, throws into the catch at the end.
                var vhdFileLocation = requestData[1];   // the full path to the file of the new SDrive.vhd being created
                var preferredDriveLetter = requestData[2];
                var driveLetterToTryFirst = requestData[3];
                var userId = requestData[4];
                var diskSize = Convert.ToUInt64(requestData[5]);
                // ReSharper disable once TooWideLocalVariableScope
                // ReSharper disable once OutParameterValueIsAlwaysDiscarded.LocalVariableScope
                List<string> driveLettersOnTheSystem;
                // The passphrase is a new GUID string. The same value is kept as data so it can be
                // stored in the registry, where later unlocks look it up.
                var password = Guid.NewGuid().ToString();
                var data = password;

                driveLetter = VhdCreateAndFormat(vhdFileLocation, preferredDriveLetter,
                    driveLetterToTryFirst, out driveLettersOnTheSystem, userId, out newDiskVolumeId, diskSize);

                // Null means VhdCreateAndFormat has already written the error result, so this
                // method returns without writing another.
                if (driveLetter == null)
                {
                    return;
                }

                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" Connected drives on the system: {String.Join(" ", driveLettersOnTheSystem.ToArray())}");

                //secure the disk with bitlocker 
                var win32EncryptableVolume = WmiUtilities.GetObjectByPropertyValue(Win32EncryptableVolumeApi,
                    DriveLetter, driveLetter, MicrosoftVolumeEncryption);

                if (win32EncryptableVolume != null)
                {
                    var protectWithPassParams = win32EncryptableVolume.GetMethodParameters("ProtectKeyWithPassphrase");
                    // The protector is added with the friendly name bridafen, and the new
                    // protector's ID is read from the output to be stored with the entry.
                    protectWithPassParams["FriendlyName"] = "bridafen";
                    protectWithPassParams["Passphrase"] = password;
                    var outProtectWithPassParams = win32EncryptableVolume.InvokeMethod("ProtectKeyWithPassphrase", protectWithPassParams, null);
                    if (outProtectWithPassParams == null)
                    {
                        Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " Can't get ProtectKeyWithPassphrase Key");
                    }

                    var volumeKeyProtectorId = "";
                    if (outProtectWithPassParams != null)
                    {
                        var volumeKeyProtectorIdObj = outProtectWithPassParams["VolumeKeyProtectorID"];
                        if (volumeKeyProtectorIdObj != null)
                        {
                            volumeKeyProtectorId = (string)volumeKeyProtectorIdObj;
                            Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" VolumeKeyProtectorID is {volumeKeyProtectorId}");
                        }
                    }

                    //save vhdFileLocation, driveLetter, data and user id in the registry
                    AddToAttachedList(vhdFileLocation, driveLetter, data, userId, volumeKeyProtectorId);

                    //it was only created so now it is for sure unlocked. No need to check status

                    System.Threading.Thread.Sleep(3000);
                    // Encryption starts only when auto-unlock is off and GetConversionStatus
                    // returns 0 or -1 (unreadable). Otherwise auto-unlock is disabled instead and
                    // no Encrypt call is made here.
                    if (IsAutoLockEnabled(win32EncryptableVolume) == false && GetConversionStatus(win32EncryptableVolume) <= 0)
                    {
                        //start encryption
                        var inEncryptParams = win32EncryptableVolume.GetMethodParameters("Encrypt");
                        // encryptedBefore counts Encrypt attempts from 1 to 3.
                        var encryptedBefore = 1;

                        inEncryptParams["EncryptionMethod"] = 3;   //AES 128-bit

                        // EncryptionFlags is set to 1 when the OS major version is above 6, or is
                        // 6 with a minor version of at least 2. For example, 6.1 leaves it unset,
                        // 6.2 sets it, and 10.0 sets it.
                        if (Environment.OSVersion.Version.Major > 6)
                        {
                            inEncryptParams["EncryptionFlags"] = 1;
                        }
                        else
                        {
                            if (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2)
                            {
                                inEncryptParams["EncryptionFlags"] = 1;
                            }
                        }

                        // At most three Encrypt calls are made. The first uses method 3; if it
                        // returns 0x80310065 the second uses 1, and the third uses 0. Any other
                        // return code sets the counter to 9999 and breaks out. A null result
                        // counts as an attempt with the same method.
                        while (encryptedBefore <= 3)
                        {
                            var outEncryptParams = win32EncryptableVolume.InvokeMethod("Encrypt", inEncryptParams, null);
                            if (outEncryptParams != null)
                            {
                                var ret = outEncryptParams["ReturnValue"];
                                if (ret != null)
                                {
                                    Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" ReturnValue for outEncryptParams {ret}");
                                    if ((uint)ret == 0x80310065)    //if the encryption has failed (ret val=0x80310065)
                                    {
                                        //retry encryption with different encryption method
                                        if (encryptedBefore == 1)
                                        {
                                            inEncryptParams["EncryptionMethod"] = 1;  //try AES 128-bit with Diffuser
                                        }
                                        else if (encryptedBefore == 2)
                                        {
                                            inEncryptParams["EncryptionMethod"] = 0;   //last try, default encryption method
                                        }
                                    }
                                    else
                                    {
                                        encryptedBefore = 9999;
                                        break;
                                    }
                                }
                            }
                            encryptedBefore++;
                        }

                        // On versions other than Windows 7, the code polls for up to 600 seconds.
                        // A timeout writes an error result, but the success line at the end later
                        // overwrites it.
                        if (!(IoUtils.IsWindows7()))
                        {
                            //wait for at most 10 minutes for the disk to be encrypted
                            Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " Waiting for drive to encrypt");
                            var encrypted = WaitForBitLockerToFinishEncryption(10 * 60, win32EncryptableVolume);
                            if (!encrypted)
                            {
                                var logError = string.Format(CreateAndFormatError, vhdFileLocation) + "Encryption did not finish in expected time";
                                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                                File.WriteAllText(_resultFileName, logError);
                            }
                            else
                            {
                                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " drive encrypted");
                            }
                        }
                        else
                        {
                            // Windows 7 gets a fixed two-minute sleep and no status check.
                            Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " Windows 7, will not wait for the drive to encrypt. Waiting for 2 minuites instead");
                            //give some time to the encryption to start
                            Thread.Sleep(120000);
                        }
                    }
                    else
                    {
                        Thread.Sleep(3000);
                        // Taken when auto-unlock is already on or a conversion is reported as
                        // underway. The return value is only logged.
                        var outDisableAutoUnlockParams = win32EncryptableVolume.InvokeMethod("DisableAutoUnlock", null, null);
                        if (outDisableAutoUnlockParams == null)
                        {
                            Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" Cannot get DisableAutoUnlock for drive '{driveLetter}'");
                        }
                        else
                        {
                            var ret = outDisableAutoUnlockParams["ReturnValue"];
                            if (ret != null)
                            {
                                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" ReturnValue for outDisableAutoUnlockParams {ret}");
                            }
                        }
                    }
                }
                else
                {
                    // Without an encryptable volume nothing is added to the registry, and an error
                    // is reported even though the VHD file exists.
                    var logError = $"Error - win32EncryptableVolume == null for the drive '{driveLetter}'";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                    File.WriteAllText(_resultFileName, logError);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parameter parsing, WMI calls or registry writes all end up here,
                // and only the message is reported.
                var logError = "Error - Create Secure Container Failed: " + ex.Message;
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                File.WriteAllText(_resultFileName, logError);
                return;
            }

            Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" telbeTixs - CreateAndFormat completed - DriveLetter={driveLetter} newDiskVolumeId={newDiskVolumeId}");
            // Result line format letter|volumeId, the same shape OpenAndAttach reports.
            File.WriteAllText(_resultFileName, driveLetter + "|" + newDiskVolumeId);
        }

        //vhdCreateAndFormat part 1
        //Initialize and formats a raw unformatted virtual hard disk (VHD) file. 
        //Return the new drive letter
        private static string VhdCreateAndFormat(string diskPath, string preferredDriveLetter, string driveLetterToTryFirst, out List<string> driveLettersFoundOnSystem, string userId, out string newDiskVolumeId, ulong size = 0)
        {
            // Creates a fully allocated VHD, attaches it without a letter, partitions it, finds
            // the new volume by comparing DeviceID lists, quick-formats it as NTFS, and sets its
            // letter and label. It returns the letter, or null after writing an error result.
            // newDiskVolumeId stays empty unless the new volume is found.
            driveLettersFoundOnSystem = new List<string>();
            newDiskVolumeId = "";   //Unique identifier of the new volume
            //Create the VHD
            //VhdCreateAndFormat Part1
            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} VHD Create and Format VHD");
            //Hard coded to 20 GB for the legacy system (Windows 7)
            if (size == 0)
            {
                // A size of 0 selects a default: 20 GiB on Windows 7 and 100 GiB elsewhere. For
                // example, 1024*1024*1024*20 = 21,474,836,480 bytes, and the 100 GiB default is
                // 107,374,182,400 bytes.
                if (IoUtils.IsWindows7())
                {
                    size = 1024UL * 1024 * 1024 * 20;
                }
                else
                {
                    size = 1024UL * 1024 * 1024 * 100;
                }
            }

            string physicalPath;
            try
            {
                // Full physical allocation reserves the whole size on disk when the file is
                // created. The physical path is read while the wrapper is open, and later steps
                // use only that path.
                using (var vhd = VirtualHardDiskWrapper.Create(diskPath, size, VHD_CREATE_FLAG.VHD_CREATE_FULL_PHYSICAL_ALLOCATION))
                {
                    vhd.AttachWithoutDriveLetter();
                    physicalPath = vhd.GetPhysicalPath();
                }
                // An empty physical path leaves nothing to partition, so it is reported as a
                // failure.
                if (string.IsNullOrWhiteSpace(physicalPath))
                {
                    var logError = "Error " + string.Format(CreateAndFormatError, diskPath) + " PhysicalPath Is Null Or WhiteSpace!";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                    File.WriteAllText(_resultFileName, logError);
                    return null;
                }
            }
            catch (Exception ex)
            {
                var logError = "Error " + string.Format(CreateAndFormatError, diskPath) + " " + ex.Message;
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                File.WriteAllText(_resultFileName, logError);
                return null;
            }

            //retrieve the DeviceID of the disk we just attached
            string diskDeviceId = string.Empty;
            // Collects the trailing digits of the physical path, scanning backwards until a
            // non-digit. For example, \\.\PhysicalDrive3 gives "3".
            for (var index = physicalPath.Length - 1; index >= 0; index--)
            {
                if (!char.IsDigit(physicalPath[index]))
                {
                    break;
                }

                diskDeviceId = physicalPath[index] + diskDeviceId;
            }

            //get list of all the VolumeIds
            var beforeVolumeList = WmiUtilities.GetPropertyValueListForObjects<string>(Win32_VolumeAPI, DeviceID, Cimv2);
            // get new drive letter. 
            var newDriveLetter = IoUtils.GetNewDriveLetter(preferredDriveLetter, driveLetterToTryFirst, out driveLettersFoundOnSystem);

            //initialize  and partition
            IoUtils.InitAndPartitionDisk(physicalPath, size);

            //get the volume id that didn't exists before
            var afterVolumeList = WmiUtilities.GetPropertyValueListForObjects<string>(Win32_VolumeAPI, DeviceID, Cimv2);
            // Only volumes that appeared during partitioning remain. If several appeared, the last
            // one is taken.
            var volumeIds = afterVolumeList.Except(beforeVolumeList).ToList();

            if (!volumeIds.Any())
            {
                var logError = "Error " + string.Format(CreateAndFormatError, diskPath) + "Win32_Volume did not return new disc DeviceID";
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                File.WriteAllText(_resultFileName, logError);
                return null;
            }

            //format the disk
            _waitHandle = new AutoResetEvent(false);
            // This observer carries the asynchronous Put that applies the letter and label. Its
            // handler is removed in finally on every path, including the early null returns.
            var watch = new ManagementOperationObserver();
            watch.Completed += _watcher_Completed;
            try
            {
                newDiskVolumeId = volumeIds.LastOrDefault();
                var win32Volume = WmiUtilities.GetObjectByPropertyValue(Win32_VolumeAPI, DeviceID, newDiskVolumeId, Cimv2);
                if (win32Volume != null)
                {
                    var formatParams = win32Volume.GetMethodParameters("Format");
                    formatParams["FileSystem"] = "NTFS";
                    // Cluster size is given in bytes.
                    formatParams["ClusterSize"] = 8192;
                    formatParams["QuickFormat"] = true;
                    // Format is invoked synchronously with an unlimited timeout, so the call
                    // blocks until WMI returns.
                    var outFormatParams = win32Volume.InvokeMethod("Format", formatParams, new InvokeMethodOptions(null, TimeSpan.MaxValue));

                    if (outFormatParams == null)
                    {
                        var logError = "Error " + string.Format(CreateAndFormatError, diskPath) + $"Cannot get format for drive '{newDiskVolumeId}'";
                        Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                        File.WriteAllText(_resultFileName, logError);
                        return null;
                    }

                    var returnValue = Convert.ToUInt32(outFormatParams["ReturnValue"]);
                    Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $"ReturnValue for Format is {returnValue}");
                    // The letter and the label are applied together in one asynchronous Put, and
                    // only after Format returns 0. The label is "Secure Container " followed by
                    // the user id.
                    if (returnValue == 0)
                    {
                        //assign drive letter
                        win32Volume.SetPropertyValue(DriveLetter, newDriveLetter);

                        //label the volume with the name of the user
                        win32Volume.SetPropertyValue("Label", "Secure Container " + userId);

                        win32Volume.Put(watch);
                    }
                    else
                    {
                        var logError = "Error " + string.Format(CreateAndFormatError, diskPath) + @"Win32_Volume did not format the drive. Return value was: " + returnValue + "";
                        Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                        File.WriteAllText(_resultFileName, logError);
                        return null;
                    }
                }
                else
                {
                    var logError = "Error " + string.Format(CreateAndFormatError, diskPath) + "Win32_Volume did not return new disc DeviceID";
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} {logError}");
                    File.WriteAllText(_resultFileName, logError);
                    return null;
                }

                // Waits up to two minutes for the Put. A timeout is only logged, and the chosen
                // letter is still returned.
                var completed = _waitHandle.WaitOne(TimeSpan.FromMinutes(2));
                if (completed)
                {
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + "Format completed successfully!");
                }
                else
                {
                    Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + $"Format did not finish in expected time!!");
                }
            }
            finally
            {
                watch.Completed -= _watcher_Completed;
            }
            return newDriveLetter;
        }

        //vhdCreateAndFormat part 1
        //this function will check if auto lock is enabled in the bitlock subsystem
        //its important since even if the sc is locked, if automatic lock was enabled
        //the system will decrypt the disk automatically
        private static bool IsAutoLockEnabled(ManagementObject win32EncryptableVolume)
        {
            // Calls the volume's IsAutoUnlockEnabled method and returns true only when it reports
            // a non-empty protector ID other than the all-zero GUID. A null result or a missing ID
            // gives false, and no other output field is read.
            var isAutoUnlockEnabledReturnValue = win32EncryptableVolume.InvokeMethod("IsAutoUnlockEnabled", null, null);
            if (isAutoUnlockEnabledReturnValue == null)
            {
                return false;
            }
            var volumeKeyProtectorId = (string)isAutoUnlockEnabledReturnValue["VolumeKeyProtectorID"];
            if (volumeKeyProtectorId != null)
            {
                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" IsAutoLockEnabled VolumeKeyProtectorID is {volumeKeyProtectorId}");
                if (volumeKeyProtectorId.Length > 0 && volumeKeyProtectorId != "{00000000-0000-0000-0000-000000000000}")
                {
                    return true;
                }
            }

            return false;
        }

        //vhdCreateAndFormat part 1
        //this function checks if the disk is currently being encrypted. It is important since we can' trigger encryption
        //twice. Returns -1 when the status cannot be read
        private static int GetConversionStatus(ManagementObject win32EncryptableVolume)
        {
            // Returns the ConversionStatus value cast to int, or -1 when the method result or the
            // value is missing. CreateAndFormat treats -1 and 0 alike when deciding whether to
            // encrypt.
            var getConversionStatusRetval = win32EncryptableVolume.InvokeMethod("GetConversionStatus", null, null);
            if (getConversionStatusRetval == null)
            {
                return -1;
            }

            var ret = getConversionStatusRetval["ConversionStatus"];
            if (ret != null)
            {
                var conversionStatus = Convert.ToUInt32(getConversionStatusRetval["ConversionStatus"]);
                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" GetConversionStatus ConversionStatus is {conversionStatus}");
                return (int)conversionStatus;
            }

            return -1;
        }

        //saves the path(registry key), driveLetter (Key2), password (Key3), user id (Key4), attached flag (Key5) and volume key protector id (Key6) in the registry
        //the values are protected with DPAPI to prevent the data from local access
        private static void AddToAttachedList(string path, string driveLetter, string data, string userId, string volumeKeyProtectorId)
        {
            // For example, C:\Data\SDrive.vhd becomes the subkey C:|Data|SDrive.vhd under
            // Software\Gallerel; DetachAll reverses the replacement.
            var regPath = path.Replace('\\', '|');  //replace the \ with | since windows doesn't let us use \ in a registry key name, as \ is the path separator

            //Saving all the useful information in the registry
            var rkGallerel = Registry.LocalMachine.OpenSubKey("Software\\Gallerel", true) ?? Registry.LocalMachine.CreateSubKey("Software\\Gallerel");
            if (rkGallerel != null)
            {
                // An existing subkey for the same path is reused and overwritten, so re-creating a
                // container at one path keeps a single entry.
                var rkSC = rkGallerel.OpenSubKey(regPath, true) ?? rkGallerel.CreateSubKey(regPath);
                if (rkSC != null)
                {
                    rkSC.SetValue(DriveLetterKey, ProtectString(driveLetter));  //Key2
                    rkSC.SetValue(DataKey, ProtectString(data));    //Key3
                    rkSC.SetValue(IdKey, ProtectString(userId));    //Key4
                    // The attached flag is written as a plain integer without protection. Every
                    // other value passes through ProtectString and so can be read back only by the
                    // same Windows user.
                    rkSC.SetValue(AttachedKey, 1);  //Key5
                    rkSC.SetValue(VkpIdKey, ProtectString(volumeKeyProtectorId));   //Key6
                }
            }
        }

        /// <summary>
        /// Returns the passphrase of the registry entry whose decrypted drive letter and user id
        /// both match exactly under ordinal comparison, migrating old-format entries along the way.
        /// It falls back to the user-id derivation when the key is missing or no entry matches.
        /// </summary>
        private static string FindScDrivePassword(string driveLetter, string userId)
        {
            const string registryPath = @"Software\Gallerel";
            var rkGallerel = Registry.LocalMachine.OpenSubKey(registryPath, true);
            if (rkGallerel == null)
            {
                return DerivePasswordFromUserId(userId);
            }

            var scIdsFromRegistry = rkGallerel.GetSubKeyNames();
            foreach (var scIdsFromRegistrye in scIdsFromRegistry)
            {
                var subKey = rkGallerel.OpenSubKey(scIdsFromRegistrye, true);
                if (subKey != null)
                {
                    // An entry still holding the old Data value has its values copied to the K*
                    // names and the old names deleted. A failure is logged and reported in the
                    // result file, and the loop then continues.
                    if (subKey.GetValue(OldData) != null)
                    {
                        try
                        {
                            subKey.SetValue(DriveLetterKey, ProtectString((string)subKey.GetValue("DriveLetter")));
                            subKey.SetValue(DataKey, (string)subKey.GetValue(OldData));
                            subKey.SetValue(IdKey, ProtectString((string)subKey.GetValue(OldId)));
                            subKey.SetValue(AttachedKey, subKey.GetValue(OldAttached));
                            subKey.SetValue(VkpIdKey, subKey.GetValue(OldVkpId));
                            subKey.DeleteValue("DriveLetter");
                            subKey.DeleteValue(OldData);
                            subKey.DeleteValue(OldGuid);
                            subKey.DeleteValue(OldId);
                            subKey.DeleteValue(OldAttached);
                            subKey.DeleteValue(OldVkpId);
                            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} FindSCDrivePassword Migrated {scIdsFromRegistrye}");
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + $"FindSCDrivePassword Exception migrating : {ex.Message} {ex.StackTrace}");
                            File.WriteAllText(_resultFileName, $"Error - FindSCDrivePassword:  {ex.Message} {ex.StackTrace}");
                        }
                    }

                    // Entries missing any one of the three values needed for a match are skipped.
                    if (subKey.GetValue(DriveLetterKey) == null || subKey.GetValue(IdKey) == null || subKey.GetValue(DataKey) == null)
                    {
                        continue;
                    }

                    // UnprotectString ends the process if either value cannot be decrypted, so one
                    // unreadable entry stops the whole search.
                    var driveLetterFromRegistry = UnprotectString((string)subKey.GetValue(DriveLetterKey));
                    var idFromRegistry = UnprotectString((string)subKey.GetValue(IdKey));
                    if (string.Compare(driveLetterFromRegistry, driveLetter, StringComparison.Ordinal) == 0 &&
                        string.Compare(idFromRegistry, userId, StringComparison.Ordinal) == 0)
                    {
                        //got the info we needed
                        return UnprotectString((string)subKey.GetValue(DataKey));
                    }
                }
            }
            return DerivePasswordFromUserId(userId);
        }

        //updates the SC entry in the registry
        //returns the SC password so we will be allowed to unloc it
        private static string UpdateAttachedList(string path, string driveLetter, string userId)
        {
            // Updates only an existing entry for the path: it sets the letter, the attached flag
            // and the user id, then returns the stored passphrase. Without the Software\Gallerel
            // key or the path's subkey, nothing is written and a derived password is returned.
            Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " UpdateAttachedList");
            var rkGallerel = Registry.LocalMachine.OpenSubKey("Software\\Gallerel", true);
            if (rkGallerel == null)
            {
                //could not find registry, send back pass
                return DerivePasswordFromUserId(userId);
            }

            var regPath = path.Replace('\\', '|');
            var rkSc = rkGallerel.OpenSubKey(regPath, true);
            if (rkSc == null)
            {
                //could not find registry, send back pass
                return DerivePasswordFromUserId(userId);
            }
            rkSc.SetValue(DriveLetterKey, ProtectString(driveLetter));
            rkSc.SetValue(AttachedKey, 1);
            rkSc.SetValue(IdKey, ProtectString(userId));
            // An entry without a passphrase value makes UnprotectString end the process.
            return UnprotectString((string)rkSc.GetValue(DataKey));
        }

        //marks the SC as not attached in the registry
        private static void RemoveFromAttachedList(string path)
        {
            // Clears the attached flag only. The entry and its passphrase stay, so a later attach
            // or unlock can still find them.
            var rkGallerel = Registry.LocalMachine.OpenSubKey("Software\\Gallerel", true);
            if (rkGallerel == null)
            {
                return;
            }
            var regPath = path.Replace('\\', '|');
            var rkSc = rkGallerel.OpenSubKey(regPath, true);
            rkSc?.SetValue(AttachedKey, 0);
        }

        //get the SC password from the userid using RFC 2898 key derivation
        private static string DerivePasswordFromUserId(string user)
        {
            // The user id must parse as an int, or Convert throws. Both nine-byte arrays get a
            // single byte set to the id truncated to a byte: position 2 in the first array and
            // position 7 in the second. For example, user 300 sets those bytes to 44, since 300 -
            // 256 = 44.
            var firstSalt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            firstSalt[2] = (byte)Convert.ToInt32(user);
            var secondSalt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            secondSalt[7] = (byte)Convert.ToInt32(user);

            // The iteration count is the user id itself, reduced by 18000 when above 20000. For
            // example, 25000 gives 7000 iterations, and 300 gives 300. An id of 0 or less is
            // rejected by Rfc2898DeriveBytes.
            var index = Convert.ToInt32(user);
            if (index > 20000)
            {
                index -= 18000;
            }

            // The first array is the password input and the second is the salt. The 32 derived
            // bytes are returned as Base64, which is a 44-character string.
            using (var keyGenerator = new Rfc2898DeriveBytes(firstSalt, secondSalt, index))
            {
                return Convert.ToBase64String(keyGenerator.GetBytes(32));
            }
        }

        //waits at most the given number of seconds for the drive to be encrypted
        private static bool WaitForBitLockerToFinishEncryption(int secondsToWaitForEncryption, ManagementObject win32EncryptableVolume)
        {
            // Sleeps one second before each poll and stops when ConversionStatus reaches 1 or
            // after secondsToWaitForEncryption polls. A null result or an exception returns false
            // immediately.
            uint conversionStatus;
            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")} Waiting for BitLocker to finish encryption...");

            try
            {
                var count = 0;
                do
                {
                    //give the system some time to encrypt
                    Thread.Sleep(1000);
                    var outConversionStatusObj = win32EncryptableVolume.InvokeMethod("GetConversionStatus", null, null);
                    if (outConversionStatusObj == null)
                    {
                        Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}GetConversionStatus == null");
                        return false;
                    }
                    conversionStatus = Convert.ToUInt32(outConversionStatusObj["ConversionStatus"]);
                    count++;
                } while (conversionStatus != 1 && count < secondsToWaitForEncryption);
                if (conversionStatus != 1)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + ex.Message);
                return false;
            }

            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + " Encrypted!");
            return true;
        }

        // Lock Status returned by Win32_EncryptableVolume.GetLockStatus
        // 0 - drive unlocked
        // 1 - drive locked
        private static object LockStatus(string driveLetter)
        {
            // Returns the raw LockStatus value from WMI, the string "NULL" when the volume or the
            // method result is missing, or "Exception" when a call throws. Callers compare
            // ToString() with "0" and "1", so both strings count as neither locked nor unlocked.
            object lockStatus;
            Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + $" Checking drive '{driveLetter}' lock status...");
            try
            {
                var win32EncryptableVolume = WmiUtilities.GetObjectByPropertyValue(Win32EncryptableVolumeApi,
                    DriveLetter, driveLetter, MicrosoftVolumeEncryption);
                if (win32EncryptableVolume == null)
                {
                    Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" win32EncryptableVolume == null for the drive '{driveLetter}'");
                    return "NULL";
                }
                var inParamsLockStatus = win32EncryptableVolume.InvokeMethod("GetLockStatus", null, null);
                if (inParamsLockStatus == null)
                {
                    Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + $" Cannot get GetLockStatus for drive '{driveLetter}'");
                    return "NULL";
                }
                lockStatus = inParamsLockStatus["LockStatus"];  // 0 - drive unlocked, 1 - drive locked
                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " LockStatus Returned: " + lockStatus);
            }
            catch (Exception e)
            {
                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + e.Message);
                lockStatus = "Exception";
            }
            if (lockStatus.ToString() == "1")
            {
                //locked
                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " Drive locked");
            }
            else if (lockStatus.ToString() == "0")
            {
                Trace.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " Drive unlocked");
            }
            else
            {
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + $" - lockStatus = '{lockStatus}'");
            }
            return lockStatus;
        }

        //protects the given string using DPAPI
        public static string ProtectString(string toEncrypt)
        {
            // Encrypts the UTF-8 bytes with DPAPI in CurrentUser scope and returns Base64, so only
            // the same Windows user can decrypt the result. On failure it writes the result file
            // and ends the process with exit code 1, so callers never receive the null.
            try
            {
                //code to encrypt the string using dpapi
                byte[] entropy = { 0, 0, 0, 0, 0, 0, 0, 0 };
                var dataToEncrypt = Encoding.UTF8.GetBytes(toEncrypt);
                var encryptedData = ProtectedData.Protect(dataToEncrypt, entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encryptedData);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + "ProtectString: " + ex.Message + " " + ex.StackTrace);
                File.WriteAllText(_resultFileName, "Error - ProtectString:  " + ex.Message + " " + ex.StackTrace);
                Environment.Exit(1);
            }
            return null;    // Will never be executed
        }

        /// <summary>
        /// Reverses ProtectString: it decodes the Base64, decrypts with DPAPI using the same
        /// entropy and scope, and returns the UTF-8 text. A null input, bad Base64, or data
        /// protected under another user is logged together with the input, and the process then
        /// ends with exit code 2.
        /// </summary>
        public static string UnprotectString(string cypherString)
        {
            try
            {
                //code to decrypt the string using dpapi
                byte[] entropy = { 0, 0, 0, 0, 0, 0, 0, 0 };
                var dataToDecrypt = Convert.FromBase64String(cypherString);
                var decryptedData = ProtectedData.Unprotect(dataToDecrypt, entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decryptedData);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + "UnprotectString: " + cypherString);
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")}" + "UnprotectString: " + ex.Message + " " + ex.StackTrace);
                File.WriteAllText(_resultFileName, "Error - ProtectString:  " + ex.Message + " " + ex.StackTrace);
                Environment.Exit(2);
            }
            return null;    // Will never be executed
        }
    }
}
