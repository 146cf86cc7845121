/*
 * Progress snapshot: a signed status plus current and completion counters as 64-bit unsigned
 * values.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    struct VIRTUAL_DISK_PROGRESS
    {
        public System.Int32 OperationStatus;
        public System.UInt64 CurrentValue;
        public System.UInt64 CompletionValue;
    }
}
