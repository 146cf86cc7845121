/*
 * Implicit values number the members 0, 1 and 2, in declaration order.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    enum STORAGE_DEPENDENCY_INFO_VERSION
    {
        STORAGE_DEPENDENCY_INFO_VERSION_UNSPECIFIED,
        STORAGE_DEPENDENCY_INFO_VERSION_1,
        STORAGE_DEPENDENCY_INFO_VERSION_2
    }
}
