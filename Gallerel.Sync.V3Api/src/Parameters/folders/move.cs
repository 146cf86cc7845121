/*
 * Folder move parameters with integer ids; both carry Name, objectId Mandatory and parentId
 * Optional.
 */
using System;

using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.Parameters;

namespace Gallerel.Sync.V3Api.Parameters.folders
{
    [Serializable]
    public class move
    {
        [Name,Mandatory]
        public int objectId;
        [Optional,Name]
        public int parentId;
    }
}
