/*
 * Records one failed delete: the server error string and the item's path and identifiers.
 */
namespace Gallerel.Sync.Common
{
    public class DeleteFailed
    {
        public string EAPIError { get; set; }
        public string Path { get; set; }
        public string FileId { get; set; }
        public string FolderId { get; set; }
    }
}
