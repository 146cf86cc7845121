/*
 * Expand parameters: a version tag, then a version-1 body that holds the requested new size as a
 * 64-bit unsigned value.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/dn323612(v=vs.85).aspx"/>
    struct EXPAND_VIRTUAL_DISK_PARAMETERS
    {
        public EXPAND_VIRTUAL_DISK_VERSION Version;
        public EXPAND_VIRTUAL_DISK_PARAMETERS_Version1 Version1;
    }

    struct EXPAND_VIRTUAL_DISK_PARAMETERS_Version1
    {
        public ulong NewSize;
    }
}
