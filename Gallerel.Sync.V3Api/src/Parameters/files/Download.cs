/*
 * Download call parameters: the inherited fileId and a Mandatory Path, with Size marked Ignore.
 */
using System;

using Gallerel.Sync.V3Api.Model;

namespace Gallerel.Sync.V3Api.Parameters.files
{
    [Serializable]
    public class download : fileBase, IAttachmentLocation
    {
        [Gallerel.Sync.V3Api.Parameters.Mandatory]
        public string Path { get; set; }

        [Gallerel.Sync.V3Api.Parameters.Ignore]
        public long Size { get; set; }
    }
}
