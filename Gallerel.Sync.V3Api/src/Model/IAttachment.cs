/*
 * Splits attachment data into a location part (path and size) and details that add name and full
 * path.
 */
namespace Gallerel.Sync.V3Api.Model {
    internal interface IAttachmentDetails: IAttachmentLocation {
        string Name { get; set; }
        string FullPath { get; set; }
    }

    internal interface IAttachmentLocation {
        string Path { get; set; }
        long Size { get; set; }
    }
}
