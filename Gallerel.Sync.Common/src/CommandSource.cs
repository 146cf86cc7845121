namespace Gallerel.Sync.Common
{
    /// <summary>
    /// Where a change asked of the server comes from.
    /// </summary>
    public enum CommandSource
    {
        Ui
    }
}
