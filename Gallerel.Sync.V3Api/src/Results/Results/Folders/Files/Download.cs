/*
 * A download result that combines server-side location id, version and browser fields with the
 * name, path and size details required by IAttachmentDetails.
 */
using System;
using Gallerel.Sync.V3Api.Model;

namespace Gallerel.Sync.V3Api.Results.Results.Folders.Files {
    [Serializable]
    public class Download : ResultBase, IAttachmentDetails {


        public string loc_id;
        public string version;
        public string browser;
        public string FullPath { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
    }
}
