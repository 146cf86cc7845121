/*
 * Folder creation parameters: parentId and name are Mandatory and tagged Parent and Name.
 * description defaults to an empty string; syncable defaults to No and carries a comma separator
 * and the Internal marker.
 */
using System;
using Gallerel.Sync.V3Api.Parameters;
using Gallerel.ServerAccessUtilities;

namespace Gallerel.Sync.V3Api.Parameters.folders
{
    [Serializable]
    public class create
    {
        [Parent, Mandatory]
        public string parentId;
        [Name, Mandatory]
        public string name;
        [DefaultValue(""), Optional]
        public string description;

        [Seperator( ","), DefaultValue(YesNoValue.No), Internal, Optional]
        public YesNoValue syncable;
    }
}
