/*
 * Set-info version tag; values 1 and 2 name parent path and identifier, and 0 is unspecified.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    enum SET_VIRTUAL_DISK_INFO_VERSION
    {
        SET_VIRTUAL_DISK_INFO_UNSPECIFIED = 0,
        SET_VIRTUAL_DISK_INFO_PARENT_PATH = 1,
        SET_VIRTUAL_DISK_INFO_IDENTIFIER = 2
    }
}
