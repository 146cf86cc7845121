/*
 * One version 2 storage dependency entry; GetDependencyData reads its host volume name, dependent
 * volume name and relative path, copying each string while the native buffer is still allocated.
 */
using System;

namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <summary>
    /// The four names are pointers to native strings (PWSTR).
    /// </summary>
    struct STORAGE_DEPENDENCY_INFO_TYPE_2
    {
        public DEPENDENT_DISK_FLAG DependencyTypeFlags;
        public uint ProviderSpecificFlags;
        public VIRTUAL_STORAGE_TYPE VirtualStorageType;
        public uint AncestorLevel;
        public IntPtr DependencyDeviceName;
        public IntPtr HostVolumeName;
        public IntPtr DependentVolumeName;
        public IntPtr DependentVolumeRelativePath;
    }
}
