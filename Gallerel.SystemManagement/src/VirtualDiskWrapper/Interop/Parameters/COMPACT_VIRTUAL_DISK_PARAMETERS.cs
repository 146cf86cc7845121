/*
 * Compact parameters pair a version tag with a version-1 body whose one field is a reserved uint.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    struct COMPACT_VIRTUAL_DISK_PARAMETERS
    {
        public COMPACT_VIRTUAL_DISK_VERSION Version;
        public COMPACT_VIRTUAL_DISK_PARAMETERS_Version1 Version1;
    }

    struct COMPACT_VIRTUAL_DISK_PARAMETERS_Version1
    {
        public uint Reserved;
    }
}
