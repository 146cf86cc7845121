/*
 * Bit flags describing a storage dependency; each member is a distinct power of two from 0x1 to
 * 0x400, so the eleven options fit in the low eleven bits.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448772(v=vs.85).aspx"/>
    [System.Flags]
    enum DEPENDENT_DISK_FLAG
    {
        /// <summary>
        /// Testing a value such as 0x84 with HasFlag or a bitwise AND finds READ_ONLY (0x4) and
        /// NO_DRIVE_LETTER (0x80) set.
        /// </summary>
        DEPENDENT_DISK_FLAG_NONE = 0x00000000,
        DEPENDENT_DISK_FLAG_MULT_BACKING_FILES = 0x00000001,
        DEPENDENT_DISK_FLAG_FULLY_ALLOCATED = 0x00000002,
        DEPENDENT_DISK_FLAG_READ_ONLY = 0x00000004,
        DEPENDENT_DISK_FLAG_REMOTE = 0x00000008,
        DEPENDENT_DISK_FLAG_SYSTEM_VOLUME = 0x00000010,
        DEPENDENT_DISK_FLAG_SYSTEM_VOLUME_PARENT = 0x00000020,
        DEPENDENT_DISK_FLAG_REMOVABLE = 0x00000040,
        DEPENDENT_DISK_FLAG_NO_DRIVE_LETTER = 0x00000080,
        DEPENDENT_DISK_FLAG_PARENT = 0x00000100,
        DEPENDENT_DISK_FLAG_NO_HOST_DISK = 0x00000200,
        DEPENDENT_DISK_FLAG_PERMANENT_LIFETIME = 0x00000400
    }
}
