/*
 * Records one failed rename: the server error, the path and the file identifier.
 */
namespace Gallerel.Sync.Common
{
    public class RenameFailed
    {
        public string EAPIError { get; set; }
        public string Path { get; set; }
        public string FileId { get; set; }
    }
}
