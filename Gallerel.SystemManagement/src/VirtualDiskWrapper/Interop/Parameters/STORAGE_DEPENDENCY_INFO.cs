/*
 * Storage dependency records: a header holding a version tag and an entry count comes before a
 * union whose version-1 and version-2 views overlay the same bytes.
 */
using System.Runtime.InteropServices;

namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448407(v=vs.85).aspx"/>
    struct STORAGE_DEPENDENCY_INFO
    {
        public STORAGE_DEPENDENCY_INFO_VERSION Version;
        public uint NumberEntries;
        public STORAGE_DEPENDENCY_INFO_Union Union;
    }

    struct STORAGE_DEPENDENCY_INFO_TYPE_1
    {
        public DEPENDENT_DISK_FLAG DependencyTypeFlags;
        public uint ProviderSpecificFlags;
        public VIRTUAL_STORAGE_TYPE VirtualStorageType;
    }

    /// <summary>
    /// With explicit layout, both fields start at offset 0, so the union is as large as its bigger
    /// member; read only the view that Version selects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct STORAGE_DEPENDENCY_INFO_Union
    {
        [FieldOffset(0)]
        public STORAGE_DEPENDENCY_INFO_TYPE_1 Version1Entries;
        [FieldOffset(0)]
        public STORAGE_DEPENDENCY_INFO_TYPE_2 Version2Entries;
    }
}
