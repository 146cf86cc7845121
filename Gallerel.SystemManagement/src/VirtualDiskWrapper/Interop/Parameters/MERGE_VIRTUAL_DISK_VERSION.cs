/*
 * Version tag for merge parameters, with explicit values 0 and 1.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    enum MERGE_VIRTUAL_DISK_VERSION
    {
        MERGE_VIRTUAL_DISK_VERSION_UNSPECIFIED = 0,
        MERGE_VIRTUAL_DISK_VERSION_1 = 1
    }
}
