/*
 * Set-info record: a version tag followed by a union field, in that order.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    struct SET_VIRTUAL_DISK_INFO
    {
        public SET_VIRTUAL_DISK_INFO_VERSION Version;
        public SET_VIRTUAL_DISK_INFO_Union Union;
    }
}
