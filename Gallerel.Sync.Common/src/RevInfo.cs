/*
 * Holds the sync state of one file or folder as known on the server and locally, and is stored
 * with DataContract serialization. Computed properties combine the restriction flags into
 * decisions, such as whether an item may be created on the client. After deserialization, a hook
 * fills FolderName or FileName from Path. UpdateWithUploadedFile copies the server's times into
 * the record after an upload.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Gallerel.Sync.Common
{
    [DataContract]
    public class RevInfo
    {
        /// <summary>
        /// Backing field for ServerFolderName, written only while IsFolder is true.
        /// </summary>
        private string _serverFolderName;
        [DataMember]
        public string Path { get; set; }
        [DataMember]
        public DateTime TimeStamp { get; set; }
        [DataMember]
        public string FileId { get; set; }
        [DataMember]
        public string FolderId { get; set; }
        [DataMember]
        public long Size { get; set; }
        [DataMember]
        public string Md5Sum { get; set; }
        [DataMember]
        public string ParentId { get; set; }
        [DataMember]
        public DateTime CreateTime { get; set; }
        [DataMember]
        public DateTime ModifyTime { get; set; }
        [DataMember]
        public string LockOwnerId { get; set; }
        [DataMember]
        public string LockOwnerName { get; set; }
        [DataMember]
        public User Creator { get; set; }
        [DataMember]
        public Role UserRole { get; set; }
        /// <summary>
        /// The setter drops the value unless IsFolder is already true, so IsFolder must be set
        /// first. DataContractSerializer's default alphabetical member order reads IsFolder before
        /// ServerFolderName.
        /// </summary>
        [DataMember]
        public string ServerFolderName
        {
            get
            {
                return _serverFolderName;
            }
            set
            {
                if (IsFolder)
                {
                    _serverFolderName = value;
                }
            }
        }
        [DataMember]
        public bool IsFolder { get; set; }
        [DataMember]
        public bool IsRoot { get; set; }
        [DataMember]
        public bool IsTopShared { get; set; }
        [DataMember]
        public DateTime LocalWriteTime { get; set; }
        /// <summary>
        /// Not a DataMember, so it comes back false after a serialization round trip.
        /// MessageDisplayCounter is the same and comes back as 0.
        /// </summary>
        public bool Unchanged { get; set; }
        [DataMember]
        public bool ContinuousSync { get; set; }
        [DataMember]
        public bool ContainsUnsyncItems { get; set; }
        public int MessageDisplayCounter { get; set; }
        [DataMember]
        public bool DeletedDuringUnsyncableState { get; set; }
        [DataMember]
        public bool Quarantined { get; set; }
        /// <summary>
        /// this is the desktop client mirroing measure for server side DLP restrictions
        /// both server restriction precedes being quarantined, which precedes any operation on the UI
        /// this field will only be hydrated when the fields=auto_expire query paramter is passed, see comments on ServerAccess#GetFilev3FloldersById
        /// </summary>
        [DataMember]
        public string TemporarilyUnavailableState { get; set; }

        /// <summary>
        /// A blank or missing state counts as allowed, as does "allowed" in any letter case; any
        /// other text blocks the item.
        /// </summary>
        public bool IsAllowed { get { return string.IsNullOrWhiteSpace(TemporarilyUnavailableState) || TemporarilyUnavailableState.Equals("allowed", StringComparison.InvariantCultureIgnoreCase); } }
        [DataMember]
        public bool AwaitingForMd5FromServer { get; set; }
        [DataMember]
        public string TemporaryFilePath { get; set; }
        [DataMember]
        public string TemporaryFileMd5 { get; set; }
        [DataMember]
        public long FileSystemId { get; set; }
        [DataMember]
        public string FolderName { get; set; }
        [DataMember]
        public string FileName { get; set; }

        public bool IsMyFolder
        {
            get { return ContinuousSync && IsRoot; }
        }

        /// <summary>
        /// True only when the item is not quarantined, is not waiting for a server MD5, and is not
        /// restricted by TemporarilyUnavailableState.
        /// </summary>
        public bool CanBeCreatedOnClient
        {
            get { return !Quarantined && !AwaitingForMd5FromServer && IsAllowed; }
        }

        /// <summary>
        /// Sets both CreateTime and ModifyTime from the uploaded record's CreateTime and converts
        /// its TimeStamp to local time. Size, MD5 and write time come from the caller's local
        /// measurements.
        /// </summary>
        public void UpdateWithUploadedFile(RevInfo uploadedRevInfo, string fullPath, string mD5Sum, long fileSize, DateTime writeTime)
        {
            CreateTime = uploadedRevInfo.CreateTime;
            ModifyTime = uploadedRevInfo.CreateTime;
            TimeStamp = uploadedRevInfo.TimeStamp.ToLocalTime();
            Size = fileSize;
            Md5Sum = mD5Sum;
            LocalWriteTime = writeTime;
        }

        /// <summary>
        /// A blank userId throws ArgumentNullException. Otherwise the lock owner must match exactly
        /// (ordinal, case-sensitive), and an item with no owner counts as unlocked.
        /// </summary>
        public bool IsLockedByUser(string userId)
        {
            return string.IsNullOrWhiteSpace(userId)
                ? throw new ArgumentNullException("userId")
                : !string.IsNullOrWhiteSpace(LockOwnerId) && LockOwnerId.Equals(userId);
        }

        /// <summary>
        /// Same blank-userId rule. Returns true only when a different, non-blank owner holds the
        /// lock, so an unlocked item gives false here as well as in IsLockedByUser.
        /// </summary>
        public bool IsLockedByOtherUser(string userId)
        {
            return string.IsNullOrWhiteSpace(userId)
                ? throw new ArgumentNullException("userId")
                : !string.IsNullOrWhiteSpace(LockOwnerId) && !LockOwnerId.Equals(userId);
        }

        public override string ToString()
        {
            // The placeholders are numbered out of order: {8} is Md5Sum, {9} is LocalWriteTime and
            // {10} is TimeStamp, and both times print with milliseconds.
            return string.Format("path - '{0}', fileId - '{1}', LocalWriteTime {9:yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff}, TimeStamp {10:yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff}, Md5Sum - '{8}',  folderId - '{2}', isFolder - '{3}', IsRoot - '{4}',IsTopShared - '{5}', parent_id - '{6}', continuousSync - '{7}'", Path, FileId, FolderId, IsFolder, IsRoot, IsTopShared, ParentId, ContinuousSync, Md5Sum, LocalWriteTime, TimeStamp);
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            // There is nothing to derive from a blank Path.
            if (string.IsNullOrWhiteSpace(Path)) return;
            if (IsFolder)
            {
                // A root folder keeps the whole Path as its name; any other folder takes the last
                // non-empty segment. For example, on Windows "Team\Docs\Q1\" gives "Q1".
                FolderName = IsRoot ? Path : Path.Split(new[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Last();
            }
            else
            {
                // A FileName already present in the data is kept; only a missing one is taken from
                // the last Path segment.
                if (string.IsNullOrWhiteSpace(FileName))
                {
                    FileName = Path.Split(new[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Last();
                }
            }
        }
    }
}
