/*
 * Open parameters: a version tag followed directly by an unsigned field named RWDepth.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448631(v=vs.85).aspx"/>
    struct OPEN_VIRTUAL_DISK_PARAMETERS
    {
        public OPEN_VIRTUAL_DISK_VERSION Version;
        public uint RWDepth;
    }
}
