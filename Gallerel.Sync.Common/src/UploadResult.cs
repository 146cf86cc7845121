/*
 * The raw server response text with a success flag for one upload.
 */
namespace Gallerel.Sync.Common
{
    public class UploadResult
    {
        public string Response { get; set; }
        public bool IsSuccess { get; set; }
    }
}
