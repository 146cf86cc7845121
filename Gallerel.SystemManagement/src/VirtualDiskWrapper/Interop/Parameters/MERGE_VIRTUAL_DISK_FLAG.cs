/*
 * Options for merging; the zero value is the only member defined.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    enum MERGE_VIRTUAL_DISK_FLAG
    {
        MERGE_VIRTUAL_DISK_FLAG_NONE = 0x00000000
    }
}
