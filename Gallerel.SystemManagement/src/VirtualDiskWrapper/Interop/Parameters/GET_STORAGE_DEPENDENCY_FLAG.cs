/*
 * Options for querying storage dependencies; there is no Flags attribute, but HOST_VOLUMES (0x1)
 * and DISK_HANDLE (0x2) use separate bits, so OR-ing them yields 0x3.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/hh448773(v=vs.85).aspx"/>
    enum GET_STORAGE_DEPENDENCY_FLAG
    {
        GET_STORAGE_DEPENDENCY_FLAG_NONE = 0x00000000,
        GET_STORAGE_DEPENDENCY_FLAG_HOST_VOLUMES = 0x00000001,
        GET_STORAGE_DEPENDENCY_FLAG_DISK_HANDLE = 0x00000002
    }
}
