/*
 * Options for expanding; the zero value is the only member defined.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    enum EXPAND_VIRTUAL_DISK_FLAG
    {
        EXPAND_VIRTUAL_DISK_FLAG_NONE = 0x00000000
    }
}
