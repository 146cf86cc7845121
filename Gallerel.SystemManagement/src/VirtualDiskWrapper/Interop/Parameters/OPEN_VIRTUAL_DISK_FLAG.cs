/*
 * Bit flags for opening a virtual disk; the Flags attribute allows them to be combined, so
 * NO_PARENTS | BOOT_DRIVE is 0x5, while NONE is zero.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448380(v=vs.85).aspx"/>
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448630(v=vs.85).aspx"/>
    [System.Flags]
    enum OPEN_VIRTUAL_DISK_FLAG
    {
        OPEN_VIRTUAL_DISK_FLAG_NONE = 0x00000000,
        OPEN_VIRTUAL_DISK_FLAG_NO_PARENTS = 0x00000001,
        OPEN_VIRTUAL_DISK_FLAG_BLANK_FILE = 0x00000002,
        OPEN_VIRTUAL_DISK_FLAG_BOOT_DRIVE = 0x00000004
    }
}
