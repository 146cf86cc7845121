/*
 * Contract for a virtual drive kept at a physical path, locked and unlocked with data, with events
 * for the creation stages.
 */
using System;

namespace Gallerel.SystemManagement.Internal
{
    internal interface ISecureContainer
    {
        event Action CreatingAndFormattingVirtualDrive;
        event Action EncryptingDrive;

        /// <summary>
        /// The default size, 107374182400 bytes, is 100 × 1024³, or 100 GiB.
        /// </summary>
        string Create(string physicalPath, string preferredDriveLetter, string userId, out string newDiskVolumeId, string data, ulong size = 107374182400UL);
        void Lock(string driveLetter);
        void Unlock(string driveLetter, string data);
        string Attach(string physicalPath, string volumeId, string preferredDriveLetter, string driveLetterToStartSearchWith, string data);
        void Wipe(string physicalPath);
    }
}
