/*
 * Base for file call parameters, giving each subclass a Mandatory fileId.
 */
using Gallerel.Sync.V3Api.Parameters;

namespace Gallerel.Sync.V3Api.Parameters.files
{
    public class fileBase
    {
        [Mandatory]
        public string fileId;
    }
}
