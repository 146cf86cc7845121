/*
 * File entry from a flat list, adding id, location, mime type, size, fingerprint and lock,
 * quarantine and availability fields to the shared fields.
 */
namespace Gallerel.Sync.V3Api.PayloadObjects
{
    /// <summary>
    /// POCO to store parsed FlatList data
    /// </summary>
    public class File : FileFolderBase
    {
        public string fileId;
        public string location;
        public string mime;
        public long size;
        public string fingerprint;
        public bool locked;
        public bool quarantined;
        public string temporarilyUnavailable;
        /// <summary>
        /// Alias for the inherited creator field: setting either changes both, so JSON with both
        /// names keeps one value.
        /// </summary>
        public User modifier
        {
            get { return creator; }
            set { creator = value; }
        }
    }
}
