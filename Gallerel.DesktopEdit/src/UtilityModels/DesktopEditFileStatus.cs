/*
 * Stages of one edited file, set by FileProvider from download through upload to Done or Error.
 */
namespace Gallerel.DesktopEdit.UtilityModels
{
    internal enum DesktopEditFileStatus
    {
        Unknown = 0,
        Created,
        Downloading,
        Downloaded,
        Editing,
        Saving,
        Uploading,
        Uploaded,
        Done,
        Error
    }
}
