/*
 * Lists the kinds of operation a queued sync action can carry.
 */
namespace Gallerel.Sync.Engine
{
    enum QueueAction
    {
        Create,
        Delete,
        Rename,
        Update,
        MoveFolder,
        MoveFile,
        Skip
    }
}
