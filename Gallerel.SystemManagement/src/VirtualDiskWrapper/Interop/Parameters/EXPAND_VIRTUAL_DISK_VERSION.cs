/*
 * Version tag for expand parameters, with explicit values 0 and 1.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    enum EXPAND_VIRTUAL_DISK_VERSION
    {
        EXPAND_VIRTUAL_DISK_VERSION_UNSPECIFIED = 0,
        EXPAND_VIRTUAL_DISK_VERSION_1 = 1
    }
}
