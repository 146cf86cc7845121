/*
 * Device types backed by uint rather than int, with UNKNOWN 0, ISO 1 and VHD 2 given explicitly.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/dd323700(v=vs.85).aspx"/>
    enum STORAGE_TYPE_DEVICE : uint
    {
        VIRTUAL_STORAGE_TYPE_DEVICE_UNKNOWN = 0x00000000,
        VIRTUAL_STORAGE_TYPE_DEVICE_ISO = 0x00000001,
        VIRTUAL_STORAGE_TYPE_DEVICE_VHD = 0x00000002
    }
}
