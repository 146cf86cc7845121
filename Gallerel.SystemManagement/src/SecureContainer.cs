/*
 * Drives a secure virtual-disk container by sending line-per-field commands to an external
 * scheduled task through ScheduledTaskWrapper.RunTelbeTix. Each public operation writes a verb
 * (create, lock, unlock, attach or detach) followed by its arguments in a fixed order. It then
 * blocks until the task replies or times out. Create splits the reply into a drive letter and a
 * volume id, Attach returns the reply as the drive letter, and Wipe detaches the disk before
 * permanently deleting its file. Two events expose progress hooks whose handler fields are updated
 * without locks.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.SystemManagement.ScheduledTasks;

namespace Gallerel.SystemManagement
{
    public class SecureContainer : Internal.ISecureContainer
    {
        #region Data Members
        /// <summary>
        /// Logger
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the drive letter to start searching from and the folder used for the command
        /// and reply files.
        /// </summary>
        private readonly IConfiguration _syncConfig;
        #endregion Data Members

        #region Event Callbacks
        /// <summary>
        /// Starting from an empty delegate lets the handler be invoked without a null check;
        /// outside callers cannot remove this no-op, so the field stays non-null.
        /// </summary>
        private Action CreatingAndFormattingVirtualDriveHandler = () => { };
        private Action EncryptingDriveHandler = () => { };

        public event Action CreatingAndFormattingVirtualDrive
        {
            add
            {
                // Delegates are immutable, so a new combined delegate is built and stored only if
                // no other thread changed the field since it was read; otherwise the loop retries.
                for (;;)
                {
                    var old = CreatingAndFormattingVirtualDriveHandler;
                    var sum = (Action)Delegate.Combine(old, value);
                    if (Interlocked.CompareExchange(ref CreatingAndFormattingVirtualDriveHandler, sum, old) == old)
                        break;
                }
            }
            remove
            {
                for (;;)
                {
                    var old = CreatingAndFormattingVirtualDriveHandler;
                    var sum = (Action)Delegate.Remove(old, value);
                    if (Interlocked.CompareExchange(ref CreatingAndFormattingVirtualDriveHandler, sum, old) == old)
                        break;
                }
            }
        }
        public event Action EncryptingDrive
        {
            add
            {
                for (;;)
                {
                    var old = EncryptingDriveHandler;
                    var sum = (Action)Delegate.Combine(old, value);
                    if (Interlocked.CompareExchange(ref EncryptingDriveHandler, sum, old) == old)
                        break;
                }
            }
            remove
            {
                for (;;)
                {
                    var old = EncryptingDriveHandler;
                    var sum = (Action)Delegate.Remove(old, value);
                    if (Interlocked.CompareExchange(ref EncryptingDriveHandler, sum, old) == old)
                        break;
                }
            }
        }
        #endregion Event Callbacks

        #region Constructors
        public SecureContainer(ILogger logger, IConfiguration syncConfig)
        {
            _logger = logger;
            _syncConfig = syncConfig;
        }
        #endregion Constructors

        /// <summary>
        /// Creates VHD, formats the volume and encrypts the volume
        /// </summary>
        /// <param name="physicalPath">Full path, "C:\files\abc.vhd</param>
        /// <param name="preferredDriveLetter">Null is acceptable</param>
        /// <returns>Drive Letter</returns>
        public string Create(string physicalPath, string preferredDriveLetter, string userId, out string newDiskVolumeId, string data, ulong size = 107374182400UL)
        {
            // An existing file at the path is refused before any task work starts.
            if (File.Exists(physicalPath))
            {
                throw new Internal.InternalException(string.Format("File '{0}' already exist!", physicalPath));
            }
            _logger.WriteLine(Severity.L8, string.Format("Creating Secure Container..."));

            var sb = new StringBuilder();
            sb.AppendLine("create");
            sb.AppendLine(physicalPath);
            // AppendLine with a null string writes an empty line, so a missing preferred letter
            // keeps every later field on its expected line.
            sb.AppendLine(preferredDriveLetter);
            sb.AppendLine(_syncConfig.DriveLetterToStartSearchWith);
            sb.AppendLine(userId);
            // The default size is 100 × 1024³ bytes, that is 100 GiB.
            sb.AppendLine(size.ToString());
            var result = ScheduledTaskWrapper.RunTelbeTix(sb, _syncConfig);
            // The reply must contain at least one '|'. For "E:|abc" the letter is "E:" and the
            // volume id is "abc"; a reply without a '|' makes results[1] throw
            // IndexOutOfRangeException.
            var results = result.Split('|');
            string newDriveLetter = results[0];
            newDiskVolumeId = results[1];
            _logger.WriteLine(Severity.L8, string.Format("Secure Container created as '{0}'", newDriveLetter));
            // This is raised only after the task has replied, so subscribers run once creation has
            // finished.
            EncryptingDriveHandler();
            return newDriveLetter;
        }

        public void Lock(string driveLetter)
        {
            _logger.WriteLine(Severity.L8, string.Format("Locking Secure Container..."));

            var sb = new StringBuilder();
            sb.AppendLine("lock");
            sb.AppendLine(driveLetter);
            // The reply is discarded, so failures surface only as exceptions from RunTelbeTix.
            ScheduledTaskWrapper.RunTelbeTix(sb, _syncConfig);
            _logger.WriteLine(Severity.L8, string.Format("Secure Container locked"));
        }

        public void Unlock(string driveLetter, string data)
        {
            _logger.WriteLine(Severity.L8, string.Format("Unlocking Secure Container..."));

            var sb = new StringBuilder();
            sb.AppendLine("unlock");
            sb.AppendLine(driveLetter);
            sb.AppendLine(data);
            ScheduledTaskWrapper.RunTelbeTix(sb, _syncConfig);
            _logger.WriteLine(Severity.L8, string.Format("Secure Container unlocked"));
        }

        public string Attach(string physicalPath, string volumeId, string preferredDriveLetter, string driveLetterToStartSearchWith, string data)
        {
            var sb = new StringBuilder();
            sb.AppendLine("attach");
            sb.AppendLine(physicalPath);
            sb.AppendLine(volumeId);
            sb.AppendLine(preferredDriveLetter);
            sb.AppendLine(driveLetterToStartSearchWith);
            sb.AppendLine(data);
            _logger.WriteLine(Severity.L8, string.Format("Attaching Secure Container..."));
            // The whole reply is taken as the drive letter, unlike Create, which splits on '|'.
            var driveLetter = ScheduledTaskWrapper.RunTelbeTix(sb, _syncConfig);
            _logger.WriteLine(Severity.L8, string.Format("Secure Container attached to '{0}'", driveLetter));
            return driveLetter;
        }

        /// <summary>
        /// Wipes the VHD given a path. VHD can be in dismounted state or mounted state.
        /// </summary>
        /// <param name="physicalPath">Full physical path to the VHD. Eg: "G://files//abc.vhd"</param>
        public void Wipe(string physicalPath)
        {
            // Every exception is logged and swallowed, so callers cannot tell whether the wipe
            // succeeded.
            try
            {
                _logger.WriteLine(Severity.L8, string.Format("Wiping '{0}'", physicalPath));

                var sb = new StringBuilder();
                sb.AppendLine("detach");
                sb.AppendLine(physicalPath);
                // If the detach request throws, control jumps to the catch below and the file is
                // not deleted.
                ScheduledTaskWrapper.RunTelbeTix(sb, _syncConfig);

                // DeletePermanently bypasses the recycle bin, and OnlyErrorDialogs shows a dialog
                // only if the deletion fails.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(physicalPath, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently);

                _logger.WriteLine(Severity.L8, string.Format("'{0}' wiped", physicalPath));
            }
            catch (Exception x)
            {
                _logger.LogException(x, "");
            }
        }
    }
}
