/*
 * Wraps a virtual disk handle from virtdisk.dll. Create, Open or OpenToDetach stores the handle in
 * _handle, and AttachWithoutDriveLetter, Detach, GetPhysicalPath and GetVirtualDiskInfo act on it,
 * so one of the first three must run before them. Every virtdisk call returns a Win32 error code,
 * and Check turns a nonzero code into a Win32Exception. GetDependencyData works the other way
 * round: it starts from a mounted volume, finds the disk file behind it and does not touch the
 * handle. Dispose closes the handle but leaves an attached disk attached; Detach on an open handle
 * removes it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters;
using Microsoft.Win32.SafeHandles;

namespace Gallerel.SystemManagement.VirtualDiskWrapper
{
    /// <summary>
    /// Each value equals the native create flag, so Create can cast it straight through.
    /// </summary>
    public enum VHD_CREATE_FLAG
    {
        VHD_CREATE_FULL_PHYSICAL_ALLOCATION = (int)CREATE_VIRTUAL_DISK_FLAG.CREATE_VIRTUAL_DISK_FLAG_FULL_PHYSICAL_ALLOCATION
    }

    /// <summary>
    /// Used as the Version field of GET_VIRTUAL_DISK_INFO, which selects the information the native
    /// call fills in.
    /// </summary>
    public enum VHD_INFO_REQUEST
    {
        GET_PHYSICAL_SIZE_INFO = 1 // GET_VIRTUAL_DISK_INFO_SIZE
    }

    /// <summary>
    /// A VHD file opened through virtdisk.dll; errors come back as Win32Exception.
    /// </summary>
    public class VirtualHardDiskWrapper : IDisposable
    {
        /// <summary>
        /// Access mask used by Create and Open; OpenToDetach passes the detach mask below instead.
        /// </summary>
        private const uint VirtualDiskAccessAll = 0x003f0000;
        private const uint VirtualDiskAccessDetach = 0x00040000;
        /// <summary>
        /// Read access for the volume handle that GetDependencyData opens.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        /// <summary>
        /// Vendor id sent with every storage type that VhdStorageType builds.
        /// </summary>
        private static readonly Guid VendorMicrosoft = new Guid("EC984AEC-A0F9-47e9-901F-71415A66345B");

        /// <summary>
        /// Native virtual disk handle; it is zero when nothing is open and after Dispose.
        /// </summary>
        private IntPtr _handle;

        /// <summary>
        /// Creates the disk file at path with size as its maximum size in bytes and 512 byte
        /// sectors; the other version 1 fields stay zero. The wrapper is returned only when
        /// CreateVirtualDisk returns 0; otherwise Check throws a Win32Exception.
        /// </summary>
        public static VirtualHardDiskWrapper Create(string path, ulong size, VHD_CREATE_FLAG flag)
        {
            var storageType = VhdStorageType();
            var parameters = new CREATE_VIRTUAL_DISK_PARAMETERS { Version = CREATE_VIRTUAL_DISK_VERSION.CREATE_VIRTUAL_DISK_VERSION_1 };
            parameters.Version1.MaximumSize = size;
            parameters.Version1.SectorSizeInBytes = 512;
            var vhd = new VirtualHardDiskWrapper();
            // The handle is written straight into the new object's field, so the returned wrapper
            // is already open.
            Check(CreateVirtualDisk(ref storageType, path, VirtualDiskAccessAll, IntPtr.Zero, (CREATE_VIRTUAL_DISK_FLAG)flag, 0, ref parameters, IntPtr.Zero, out vhd._handle));
            return vhd;
        }

        /// <summary>
        /// Opens an existing disk with full access and stores its handle in _handle.
        /// </summary>
        public void Open(string path)
        {
            OpenDisk(path, VirtualDiskAccessAll);
        }

        public void OpenToDetach(string path)
        {
            OpenDisk(path, VirtualDiskAccessDetach);
        }

        /// <summary>
        /// Attaches for the system's lifetime (it stays attached after Dispose), with no drive letter.
        /// </summary>
        public void AttachWithoutDriveLetter()
        {
            Check(AttachVirtualDisk(_handle, IntPtr.Zero, ATTACH_VIRTUAL_DISK_FLAG.ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER | ATTACH_VIRTUAL_DISK_FLAG.ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME, 0, IntPtr.Zero, IntPtr.Zero));
        }

        public void Detach()
        {
            Check(DetachVirtualDisk(_handle, DETACH_VIRTUAL_DISK_FLAG.DETACH_VIRTUAL_DISK_FLAG_NONE, 0));
        }

        /// <summary>
        /// The attached disk's device path, e.g. \\.\PhysicalDrive3.
        /// </summary>
        public string GetPhysicalPath()
        {
            // The native call measures the buffer in bytes: 1024 bytes hold 512 UTF-16 characters,
            // which is the StringBuilder capacity.
            var size = 1024;
            var path = new StringBuilder(size / 2);
            Check(GetVirtualDiskPhysicalPath(_handle, ref size, path));
            return path.ToString();
        }

        public GET_VIRTUAL_DISK_INFO GetVirtualDiskInfo(VHD_INFO_REQUEST request)
        {
            // Version selects the native union member. Size is the marshaled size, 32 bytes: the 4
            // byte Version is padded to 8, followed by two 8 byte sizes and two 4 byte fields.
            var info = new GET_VIRTUAL_DISK_INFO { Version = (uint)request };
            var size = (uint)Marshal.SizeOf(info);
            Check(GetVirtualDiskInformation(_handle, ref size, ref info, IntPtr.Zero));
            return info;
        }

        /// <summary>
        /// The VHD file behind the volume with the given drive letter ("F:"), or null when the
        /// volume does not sit on a virtual disk.
        /// </summary>
        public VhdDependencyData GetDependencyData(string driveLetter)
        {
            // A letter given as F:\ is trimmed to F: and opened as the volume device \\.\F:.
            // CreateFile sets the last error, which the parameterless Win32Exception reports.
            using (var volume = CreateFile(@"\\.\" + driveLetter.TrimEnd('\\'), GenericRead, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero))
            {
                if (volume.IsInvalid)
                    throw new Win32Exception();

                // 4096 bytes hold the header and its entries; size is passed in, then overwritten
                // with the number of bytes used.
                var size = 4096;
                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    // The header's Version is written into the buffer first because the native
                    // call reads it to choose the version 2 entry layout.
                    Marshal.StructureToPtr(new STORAGE_DEPENDENCY_INFO { Version = STORAGE_DEPENDENCY_INFO_VERSION.STORAGE_DEPENDENCY_INFO_VERSION_2 }, buffer, false);
                    Check(GetStorageDependencyInformation(volume, GET_STORAGE_DEPENDENCY_FLAG.GET_STORAGE_DEPENDENCY_FLAG_HOST_VOLUMES, size, buffer, out size));
                    var info = (STORAGE_DEPENDENCY_INFO)Marshal.PtrToStructure(buffer, typeof(STORAGE_DEPENDENCY_INFO));
                    // With no entries, the volume does not depend on a virtual disk.
                    if (info.NumberEntries == 0)
                        return null;

                    // Only the first entry is read.
                    var entry = info.Union.Version2Entries;
                    // The host volume's GUID name is turned into its mount paths, and the
                    // StringBuilder keeps the first one, for example C:\.
                    var hostRoot = new StringBuilder(1024);
                    if (!GetVolumePathNamesForVolumeName(Marshal.PtrToStringUni(entry.HostVolumeName), hostRoot, hostRoot.Capacity, out _))
                        throw new Win32Exception();

                    // The leading backslash is trimmed because Path.Combine drops its first
                    // argument when the second is rooted: C:\ and \vhd\a.vhd give C:\vhd\a.vhd.
                    return new VhdDependencyData
                    {
                        FullPath = Path.Combine(hostRoot.ToString(), Marshal.PtrToStringUni(entry.DependentVolumeRelativePath).TrimStart('\\')),
                        VolumeId = Marshal.PtrToStringUni(entry.DependentVolumeName),
                        DriveLetter = driveLetter
                    };
                }
                finally
                {
                    // Every string was copied out above, so the buffer is freed only after all
                    // reads, including when an exception is thrown.
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        public void Dispose()
        {
            // Resetting the handle to zero makes a second Dispose do nothing; the disk itself
            // stays attached.
            if (_handle != IntPtr.Zero)
                CloseHandle(_handle);
            _handle = IntPtr.Zero;
        }

        /// <summary>
        /// Shared by Open and OpenToDetach, which differ only in the access mask; it uses version 1
        /// parameters with RWDepth 1.
        /// </summary>
        private void OpenDisk(string path, uint access)
        {
            var storageType = VhdStorageType();
            var parameters = new OPEN_VIRTUAL_DISK_PARAMETERS { Version = OPEN_VIRTUAL_DISK_VERSION.OPEN_VIRTUAL_DISK_VERSION_1, RWDepth = 1 };
            Check(OpenVirtualDisk(ref storageType, path, access, OPEN_VIRTUAL_DISK_FLAG.OPEN_VIRTUAL_DISK_FLAG_NONE, ref parameters, out _handle));
        }

        private static VIRTUAL_STORAGE_TYPE VhdStorageType()
        {
            return new VIRTUAL_STORAGE_TYPE { DeviceId = STORAGE_TYPE_DEVICE.VIRTUAL_STORAGE_TYPE_DEVICE_VHD, VendorId = VendorMicrosoft };
        }

        /// <summary>
        /// A nonzero return is a Win32 error code; 0 means success.
        /// </summary>
        private static void Check(int error)
        {
            if (error != 0)
                throw new Win32Exception(error);
        }

        /// <summary>
        /// Unicode makes path strings marshal as UTF-16.
        /// </summary>
        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateVirtualDisk(ref VIRTUAL_STORAGE_TYPE virtualStorageType, string path, uint virtualDiskAccessMask, IntPtr securityDescriptor, CREATE_VIRTUAL_DISK_FLAG flags, uint providerSpecificFlags, ref CREATE_VIRTUAL_DISK_PARAMETERS parameters, IntPtr overlapped, out IntPtr handle);

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int OpenVirtualDisk(ref VIRTUAL_STORAGE_TYPE virtualStorageType, string path, uint virtualDiskAccessMask, OPEN_VIRTUAL_DISK_FLAG flags, ref OPEN_VIRTUAL_DISK_PARAMETERS parameters, out IntPtr handle);

        [DllImport("virtdisk.dll")]
        private static extern int AttachVirtualDisk(IntPtr virtualDiskHandle, IntPtr securityDescriptor, ATTACH_VIRTUAL_DISK_FLAG flags, uint providerSpecificFlags, IntPtr parameters, IntPtr overlapped);

        [DllImport("virtdisk.dll")]
        private static extern int DetachVirtualDisk(IntPtr virtualDiskHandle, DETACH_VIRTUAL_DISK_FLAG flags, uint providerSpecificFlags);

        /// <summary>
        /// diskPathSizeInBytes goes in as the buffer size in bytes; diskPath receives the device
        /// path.
        /// </summary>
        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int GetVirtualDiskPhysicalPath(IntPtr virtualDiskHandle, ref int diskPathSizeInBytes, StringBuilder diskPath);

        [DllImport("virtdisk.dll")]
        private static extern int GetVirtualDiskInformation(IntPtr virtualDiskHandle, ref uint virtualDiskInfoSize, ref GET_VIRTUAL_DISK_INFO virtualDiskInfo, IntPtr sizeUsed);

        /// <summary>
        /// Takes a SafeFileHandle so the volume handle stays valid for the whole call.
        /// </summary>
        [DllImport("virtdisk.dll")]
        private static extern int GetStorageDependencyInformation(SafeFileHandle objectHandle, GET_STORAGE_DEPENDENCY_FLAG flags, int storageDependencyInfoSize, IntPtr storageDependencyInfo, out int sizeUsed);

        /// <summary>
        /// SetLastError lets the Win32Exception thrown after a failed call report the right error
        /// code.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes, FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathNamesForVolumeName(string volumeName, StringBuilder volumePathNames, int bufferLength, out int returnLength);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
