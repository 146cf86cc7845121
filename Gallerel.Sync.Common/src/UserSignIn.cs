/*
 * Stores one signed-in account: user, server, sync choice, last token and secure container state.
 * Helpers normalise the sync flag and clear the container data.
 */
using System.Runtime.Serialization;

namespace Gallerel.Sync.Common
{
    [DataContract]
    public class UserSignIn
    {
        /// <summary>
        /// LastSyncFolder starts empty here, but DataContractSerializer skips constructors, so a
        /// deserialized record that lacks it holds null.
        /// </summary>
        public UserSignIn(string user, string server, bool syncEnabled)
        {
            User = user;
            Server = server;
            SyncEnabled = syncEnabled;
            LastSyncFolder = string.Empty;
        }

        [DataMember]
        public string User { get; set; }

        [DataMember]
        public string Server { get; set; }

        [DataMember]
        public string LastSyncFolder;

        [DataMember]
        public string VhdVolumeId;

        [DataMember]
        public string SecureContainerDriveLetter;

        [DataMember]
        public bool IsMigrated;

        [DataMember]
        public bool IsWiped;

        [DataMember]
        public bool IsUsingSecureContainer;

        [DataMember]
        public bool IsProfileRequiredSecureContainer;

        [DataMember]
        public string ContainerPath;

        [DataMember]
        public string Email;

        /// <summary>
        /// The token of the last sign-in (IUsersSignIns.HandleSigning).
        /// </summary>
        [DataMember]
        public GallerelToken Token;

        /// <summary>
        /// Nullable, so a record saved without this member reads back as null rather than false.
        /// </summary>
        [DataMember]
        public bool? SyncEnabled;

        /// <summary>
        /// Reading this property turns a null SyncEnabled into a stored false, so a read changes
        /// what is serialized next.
        /// </summary>
        public bool IsSyncEnabled
        {
            get
            {
                if (!SyncEnabled.HasValue)
                {
                    SyncEnabled = false;
                }
                return (bool)SyncEnabled;
            }
            set
            {
                SyncEnabled = value;
            }
        }

        public bool IsScRequiredButNotSet
        {
            get { return IsProfileRequiredSecureContainer && !IsUsingSecureContainer; }
        }

        /// <summary>
        /// Clears the volume id, the drive letter, and the migrated and wiped flags.
        /// IsUsingSecureContainer, IsProfileRequiredSecureContainer and ContainerPath are left as
        /// they are.
        /// </summary>
        public void ResetSecureContainerFields()
        {
            VhdVolumeId = string.Empty;
            SecureContainerDriveLetter = string.Empty;
            IsMigrated = false;
            IsWiped = false;
        }
    }
}
