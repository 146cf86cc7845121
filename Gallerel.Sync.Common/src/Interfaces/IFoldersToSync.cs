/*
 * Tracks which top folders are chosen for sync as a list of FolderToSync, loaded from a file and
 * saved to one. Events fire when a folder's syncable flag changes, when the list changes and when
 * loading ends. Folders are found by name or by RevInfo, added from server folders together with a
 * map of unsyncable ones, and renamed or removed by path or id.
 */
namespace Gallerel.Sync.Common.Interfaces
{
    using System;
    using System.Collections.Generic;
    
    public interface IFoldersToSync
    {
        event Action<string, bool> FolderSyncableStateChanged;

        event Action<List<FolderToSync>> FoldersToSyncUpdated;

        event Action FoldersLoaded;

        bool IsLoaded { get; }

        FolderToSync GetFolderToSync(string name);

        FolderToSync GetFolderToSync(RevInfo folder);

        void UpdateAllFolders(bool syncable);

        void UpdateFolder(string topFolderName, bool syncable);

        List<FolderToSync> FoldersToSync { get; set; }

        void RemoveUserFoldersToSync(string path);

        void RemoveFolderToSyncById(string id);

        void RenameFolderToSync(string path, string newName);

        void AddNewFoldersToFoldersToSync(IEnumerable<RevInfo> folders, Dictionary<string, string> unsyncableFolders);

        void Load(string filePath);

        /// <summary>
        /// Loads the file given to the last Load(filePath) again.
        /// </summary>
        void Load();

        void Save();

        IEnumerable<string> FoldersIdsToSync();
    }
}
