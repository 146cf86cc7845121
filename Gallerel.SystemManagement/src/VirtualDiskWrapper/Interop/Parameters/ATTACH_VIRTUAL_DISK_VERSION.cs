/*
 * Version tag for attach parameters; the members take implicit values, so UNSPECIFIED is 0 and
 * VERSION_1 is 1.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448559(v=vs.85).aspx"/>
    enum ATTACH_VIRTUAL_DISK_VERSION
    {
        ATTACH_VIRTUAL_DISK_VERSION_UNSPECIFIED,
        ATTACH_VIRTUAL_DISK_VERSION_1
    }
}
