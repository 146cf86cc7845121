/*
 * Add-file parameters: file and folderId are marked Mandatory, while name has no marker.
 */
using Gallerel.Sync.V3Api.Parameters;
using Gallerel.ServerAccessUtilities;

namespace Gallerel.Sync.V3Api.Parameters.files
{
    public class add
    {
        [Mandatory]
        public string file;
        [Mandatory]
        public string folderId;
        public string name;
    }
}
