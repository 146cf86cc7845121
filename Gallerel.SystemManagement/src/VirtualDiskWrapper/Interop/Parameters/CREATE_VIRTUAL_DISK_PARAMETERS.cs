/*
 * Create parameters: a version tag followed by a version-1 body, in that field order.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    struct CREATE_VIRTUAL_DISK_PARAMETERS
    {
        public CREATE_VIRTUAL_DISK_VERSION Version;
        public CREATE_VIRTUAL_DISK_PARAMETERS_Version1 Version1;
    }
}
