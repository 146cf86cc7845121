/*
 * An attached file of an outgoing message: its full path, name and target folder id, with progress
 * counted against a maximum.
 */
namespace Gallerel.Sync.Common.Interfaces
{
    public interface IAttachment
    {
        int FolderId { get; set; }

        string FullPath { get; }

        string Name { get; }

        int Progress { get; set; }

        int MaxProgress { get; set; }
    }
}
