/*
 * Create options without the Flags attribute; the enum defines NONE as 0 and
 * FULL_PHYSICAL_ALLOCATION as 1.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448614(v=vs.85).aspx"/>
    enum CREATE_VIRTUAL_DISK_FLAG
    {
        CREATE_VIRTUAL_DISK_FLAG_NONE = 0x00000000,
        CREATE_VIRTUAL_DISK_FLAG_FULL_PHYSICAL_ALLOCATION = 0x00000001
    }
}
