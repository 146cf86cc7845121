/*
 * An upload outcome: a success code, a result value and an error code.
 */
namespace Gallerel.Sync.Common
{
    public class UploadFolderState<T>
    {
        public UploadFolderSuccessCode SuccessCode { get; set; }
        public T State { get; set; }
        public string ErrorCode { get; set; }
    }
}
