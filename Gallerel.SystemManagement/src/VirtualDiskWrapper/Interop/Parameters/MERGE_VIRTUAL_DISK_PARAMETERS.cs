/*
 * Merge parameters: a version tag followed by a version-1 body, kept in that order because struct
 * fields are laid out sequentially.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/dn323613(v=vs.85).aspx"/>
    struct MERGE_VIRTUAL_DISK_PARAMETERS
    {
        public MERGE_VIRTUAL_DISK_VERSION Version;
        public MERGE_VIRTUAL_DISK_PARAMETERS_Version1 Version1;
    }
}
