/*
 * Version 1 merge settings, holding a single MergeDepth count.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    struct MERGE_VIRTUAL_DISK_PARAMETERS_Version1
    {
        public uint MergeDepth;
    }
}
