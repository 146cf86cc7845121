/*
 * Option bits for attaching a virtual disk; the Flags attribute lets callers combine them with
 * bitwise OR, so READ_ONLY | NO_DRIVE_LETTER gives 0x3.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448558(v=vs.85).aspx"/>
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448559(v=vs.85).aspx"/>
    [System.Flags]
    enum ATTACH_VIRTUAL_DISK_FLAG
    {
        /// <summary>
        /// Zero sets no bit, so OR-ing it with any other member leaves that member unchanged.
        /// </summary>
        ATTACH_VIRTUAL_DISK_FLAG_NONE = 0x00000000,
        ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY = 0x00000001,
        ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER = 0x00000002,
        ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME = 0x00000004,
        ATTACH_VIRTUAL_DISK_FLAG_NO_LOCAL_HOST = 0x00000008
    }
}
