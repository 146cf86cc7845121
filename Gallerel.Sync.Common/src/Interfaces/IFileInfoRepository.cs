/*
 * A store of RevInfo records keyed by RevInfo-style path, loaded from a file and saved to one. It
 * offers parent and top-folder lookups, per-path flags for unsynced items and delete conflicts,
 * and key rewriting on renames. RevInfoHelper reads Values, Contains and GetRevInfo to compare
 * stored time stamps with server ones, and it rewrites keys through AdjustKeysOnRename followed by
 * Save(true).
 */
namespace Gallerel.Sync.Common.Interfaces
{
    using System;
    using System.Collections.Generic;

    public interface IFileInfoRepository
    {
        event Action RepositoryChanged;

        RevInfo MyFolder { get; }

        bool Contains(string riPath, bool caseSensitive = true);

        bool LockedByOtherUser(string riPath, string userId);

        int GetDeleteConflicts(string riPath);

        void IncrementDeleteConflicts(string riPath);

        bool ContainsUnsyncItems(string riPath);

        IEnumerable<RevInfo> Values { get; }

        RevInfo GetTopRevInfo(RevInfo ri);

        RevInfo GetRevInfo(string riPath);
        
        void Remove(string revToDelete, bool caseSensitive = true);

        void Load(string filePath);

        void Save(bool forceSave = false);

        /// <summary>
        /// Date and time of the latest polling.
        /// </summary>
        DateTime LastCheck { get; set; }

        void SetContainsUnsyncItems(string key, bool value);

        IEnumerable<string> Keys { get; }

        /// <summary>
        /// RevInfoHelper passes empty server names and a null entity id when it only moves a
        /// folder's key to the new shared-by delimiters.
        /// </summary>
        void AdjustKeysOnRename(string oldRiPath, string newRiPath, string oldNameOnServer, string newNameOnServer, string newEntityId = null);

        void AdjustSubKeysOnRename(string newParentPath, string oldParentPath);

        Dictionary<string, RevInfo> All { get; }

        /// <summary>
        /// Adds a new record to the track of RevInfos.
        /// </summary>
        void Add(string path, RevInfo revInfo);

        bool CanCreate(string revInfoPath);

        void SetRevInfo(string path, RevInfo revInfo);

        void RemoveWithChildren(RevInfo folderRevInfoToDelete);

        RevInfo GetParentRevInfo(RevInfo revInfo);

        RevInfo GetParentRevInfo(string riPath);

        bool IsLoaded { get; }

        void Set_DeletedDuringUnsyncableState_InFolder(RevInfo folderRevInfo, bool uncheckedToSync);
    }
}
