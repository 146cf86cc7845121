namespace Gallerel.Sync.Common
{
    /// <summary>
    /// The Explorer shell extension set on the sync folder (saved in the configuration).
    /// </summary>
    public class ShellExtenstions
    {
        public string Folder { get; set; }

        public bool IsMenuOnly { get; set; }
    }
}
