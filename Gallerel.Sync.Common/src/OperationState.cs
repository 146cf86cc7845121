/*
 * Pairs a success flag with a result value and an error code.
 */
namespace Gallerel.Sync.Common
{
    public class OperationState<T>
    {
        public bool Success { get; set; }
        public T State { get; set; }
        public string ErrorCode { get; set; }
    };
}
