/*
 * Version tag for compact parameters, with explicit values 0 and 1.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    enum COMPACT_VIRTUAL_DISK_VERSION
    {
        COMPACT_VIRTUAL_DISK_VERSION_UNSPECIFIED = 0,
        COMPACT_VIRTUAL_DISK_VERSION_1 = 1
    }
}
