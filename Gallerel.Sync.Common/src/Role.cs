/*
 * Permission flags for the current user on an item, stored with DataContract serialization.
 */
using System.Runtime.Serialization;

namespace Gallerel.Sync.Common
{
    [DataContract]
    public class Role
    {
        /// <summary>
        /// The delete flags are nullable and stay null when not passed. DataContractSerializer does
        /// not run constructors, and IsOwner has no DataMember, so IsOwner is false after
        /// deserialization.
        /// </summary>
        public Role(bool canUpdate, bool canCreate, bool canRenameFolder, bool viewerOnly, bool isOwner, bool? canDeleteFile = null, bool? canDeleteFolder = null)
        {
            CanDeleteFile = canDeleteFile;
            CanDeleteFolder = canDeleteFolder;
            CanUpdate = canUpdate;
            CanCreate = canCreate;
            CanRenameFolder = canRenameFolder;
            ViewerOnly = viewerOnly;
            IsOwner = isOwner;
        }
        [DataMember]
        public bool? CanDeleteFile { get; set; }
        [DataMember]
        public bool? CanDeleteFolder { get; set; }
        [DataMember]
        public bool CanUpdate { get; set; }
        [DataMember]
        public bool CanCreate { get; set; }
        [DataMember]
        public bool CanRenameFolder { get; set; }
        [DataMember]
        public bool ViewerOnly { get; set; }
        public bool IsOwner { get; private set; }
    }
}
