/*
 * Keeps the list of top-level folders and whether each one is synchronized, persisted as an
 * XML-serialized list of FolderToSync at a file path. Load fills the list from that file or keeps
 * an empty list, rewrites old shared-by suffixes, sets IsLoaded and raises FoldersLoaded. The
 * mutating methods change the list in memory and then call Save, which rewrites the whole file.
 * AddNewFoldersToFoldersToSync merges local subdirectories of the sync location and folder entries
 * from the server into the list, matching by name first and id second. The path, logger,
 * configuration, repository and lock are static, so all instances share them, and only Load and
 * Save take the lock.
 */
namespace Gallerel.Components
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    using Gallerel.Sync.Common;
    using Gallerel.Sync.Common.Interfaces;
    using Gallerel.Sync.Common.Utilities;

    /// <summary>
    ///     This class represents FoldersToSync file. Is implementing <see cref="IFoldersToSync" />
    /// </summary>
    public class FoldersToSynchronize : IFoldersToSync
    {
        #region Constructor

        /// <summary>
        ///     Initializes a new instance of the <see cref="FoldersToSynchronize" /> class.
        /// </summary>
        public FoldersToSynchronize(IConfiguration syncConfig, ILogger logger, IFileInfoRepository fileInfoRepository)
        {
            // These are static fields, so constructing another instance replaces the dependencies
            // every instance uses.
            _logger = logger;
            _syncConfig = syncConfig;
            _fileInfoRepository = fileInfoRepository;
            // Starts empty so lookups work before Load; a successful Load replaces this list with
            // the file's contents.
            FoldersToSync = new List<FolderToSync>();
        }

        #endregion

        #region Properties

        public List<FolderToSync> FoldersToSync { get; set; }

        /// <summary>
        /// Set to false at the start of Load and to true at its end, whether the file was read,
        /// missing or unreadable.
        /// </summary>
        public bool IsLoaded { get; protected set; }

        #endregion

        #region Implementation of IFoldersToSync

        /// <summary>
        /// Raised only by AddNewFoldersToFoldersToSync, after a changed list has been saved.
        /// </summary>
        public event Action<List<FolderToSync>> FoldersToSyncUpdated;

        /// <summary>
        /// Starts with a no-op handler attached.
        /// </summary>
        public event Action<string, bool> FolderSyncableStateChanged = new Action<string, bool>((param0, param1) =>
        {
        });

        public event Action FoldersLoaded = new Action(() =>
        {
        });

        public FolderToSync GetFolderToSync(string name)
        {
            // Culture-sensitive, case-sensitive name match; returns the first matching entry, or
            // null when none matches.
            return FoldersToSync.FirstOrDefault(f => f.Name.Equals(name, StringComparison.CurrentCulture));
        }

        public FolderToSync GetFolderToSync(RevInfo folder)
        {
            // The name match is tried first and the id match is only a fallback. For example, with
            // entries {Name "A", Id "1"} and {Name "B", Id "2"}, a folder with FolderName "B" and
            // FolderId "1" yields the "B" entry.
            return FoldersToSync?.FirstOrDefault(f => f.Name.Equals(folder.FolderName, StringComparison.CurrentCulture))
                   ?? FoldersToSync?.FirstOrDefault(f => f.Id == folder.FolderId);
        }

        public IEnumerable<string> FoldersIdsToSync()
        {
            // Runs lazily, so each enumeration reads the list as it is at that moment. Entries
            // with Sync false are skipped, and synced entries with a blank Id are logged and
            // skipped.
            foreach (var folderToSync in FoldersToSync.Where(folderToSync => folderToSync.Sync))
            {
                if (string.IsNullOrWhiteSpace(folderToSync.Id))
                {
                    _logger.WriteLine(Severity.Verbose,
                        $"Folder Id is empty for the '{folderToSync.Name}' (Ok if client only folder)");
                    continue;
                }

                yield return folderToSync.Id;
            }
        }

        public void Load()
        {
            // Reuses the last path passed to Load(string); because _filePath is static, that path
            // may have been set through another instance.
            Load(_filePath);
        }

        public void Load(string filePath)
        {
            // The path is stored before reading, so Save writes to it even when the file is
            // missing or fails to parse.
            _filePath = filePath;
            lock (Lock)
            {
                IsLoaded = false;

                if (File.Exists(filePath))
                {
                    try
                    {
                        var reader =
                            new XmlSerializer(typeof(List<FolderToSync>));
                        using (var file = new StreamReader(filePath))
                            FoldersToSync = (List<FolderToSync>)reader.Deserialize(file);
                        // Runs after deserialization so names read from disk use the current
                        // shared-by markers; the rewritten names reach the file only at the next
                        // Save.
                        AdjustSharedBySuffixes();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex,
                            $"Loading of the '{filePath}' folders to sync file failed. New file will be created");
                        // Any read, parse or adjustment failure leaves an empty list, and the
                        // existing file stays on disk until the next Save overwrites it.
                        FoldersToSync = new List<FolderToSync>();
                    }
                }
                else
                {
                    // When there is no file, a list already held in memory is kept, for example
                    // entries added before the first Load.
                    if (FoldersToSync == null || FoldersToSync.Count == 0)
                    {
                        FoldersToSync = new List<FolderToSync>();
                    }

                    _logger.WriteLine(Severity.Warn, $"File '{filePath}' doesn't exists. New file will be created");
                }

                IsLoaded = true;
                // Raised while the lock is still held, so handlers run before another Load or Save
                // can enter.
                FoldersLoaded?.Invoke();
            }
        }

        public void Save()
        {
            // Returns without writing before any Load has set a path.
            if (string.IsNullOrWhiteSpace(_filePath))
            {
                return;
            }

            if (FoldersToSync == null)
            {
                return;
            }

            lock (Lock)
            {
                try
                {
                    _logger.WriteLine(Severity.Verbose, $"Saving FolderToSync file '{_filePath}'");

                    var serializer = new XmlSerializer(typeof(List<FolderToSync>));
                    // XmlTextWriter creates or overwrites the file, so each save writes the full
                    // current list rather than appending to it.
                    using (var writer = new System.Xml.XmlTextWriter(_filePath, System.Text.Encoding.UTF8))
                    {
                        writer.Formatting = System.Xml.Formatting.Indented;

                        serializer.Serialize(writer, FoldersToSync);
                    }
                }
                catch (Exception exception)
                {
                    // Failures are logged and swallowed, so callers are not told that the save
                    // failed.
                    _logger.LogException(exception, string.Empty);
                }
            }
        }

        public void UpdateFolder(string topFolderName, bool syncable)
        {
            // Collapses duplicate names by removing the first match while more than one remains,
            // which leaves the last one. For example, three entries named "Docs" lead to two
            // removals, and the third entry then receives the new Sync value.
            while (FoldersToSync.Count(f => f.Name.Equals(topFolderName, StringComparison.CurrentCulture)) > 1)
            {
                var ftsToRemove = GetFolderToSync(topFolderName);
                FoldersToSync.Remove(ftsToRemove);
            }

            var folderToSync = GetFolderToSync(topFolderName);
            if (folderToSync != null)
            {
                folderToSync.Sync = syncable;
            }
            else
            {
                // An unknown name gets a new entry with an empty Id and the requested state.
                FoldersToSync.Add(new FolderToSync(string.Empty, topFolderName, syncable));
            }

            // Listeners are notified before the file is written.
            FolderSyncableStateChanged?.Invoke(topFolderName, syncable);
            Save();
        }

        public void UpdateAllFolders(bool syncable)
        {
            if (_fileInfoRepository.IsLoaded)
            {
                // When the repository is loaded, folders flagged ContinuousSync stay enabled even
                // if syncable is false. For example, with syncable false, an entry with Id "7"
                // stays true when the repository holds a continuous-sync folder with FolderId "7".
                var includedIds = _fileInfoRepository.Values
                    .Where(v => v.IsFolder && v.ContinuousSync)
                    .Select(v => v.FolderId)
                    .ToArray();

                // Iterates over a copy because UpdateFolder can remove duplicates from
                // FoldersToSync; each call also saves, so the file is written once per entry.
                foreach (var folderToSync in FoldersToSync.ToList())
                {
                    UpdateFolder(folderToSync.Name, includedIds.Contains(folderToSync.Id) || syncable);
                }
            }
            else
            {
                foreach (var folderToSync in FoldersToSync.ToList())
                {
                    UpdateFolder(folderToSync.Name, syncable);
                }
            }
        }

        public void RenameFolderToSync(string path, string newName)
        {
            // Only a top-level path, one without a directory separator, names an entry; deeper
            // paths leave the list unchanged.
            if (!path.Contains(Path.DirectorySeparatorChar))
            {
                var folderToSync = GetFolderToSync(path);
                if (folderToSync != null)
                {
                    folderToSync.Name = newName;
                    Save();
                }
            }
        }

        public void RemoveUserFoldersToSync(string path)
        {
            if (!path.Contains(Path.DirectorySeparatorChar))
            {
                var folderToSync = GetFolderToSync(path);
                if (folderToSync != null)
                {
                    FoldersToSync.Remove(folderToSync);
                    Save();
                }
            }
        }

        public void RemoveFolderToSyncById(string id)
        {
            // Removes only the first entry with this id.
            var fts = FoldersToSync.FirstOrDefault(f => f.Id == id);
            if (fts != null)
            {
                FoldersToSync.Remove(fts);
                Save();
            }
        }

        public void AddNewFoldersToFoldersToSync(IEnumerable<RevInfo> folders, Dictionary<string, string> unsyncableFolders)
        {
            try
            {
                // An empty or null server list returns early, so local directories are not scanned
                // in that case either.
                if (folders == null || !folders.Any())
                {
                    return;
                }

                // add missing
                var shouldSave = false;

                // add folders which exist in sync folder, but not on the server
                if (!string.IsNullOrEmpty(_syncConfig.SyncLocation))
                {
                    // Each immediate subdirectory not yet listed by name gets an entry with a
                    // fresh GUID id and sync on, unless its name is a key or a value in
                    // unsyncableFolders.
                    var dirs = Directory.GetDirectories(_syncConfig.SyncLocation);
                    foreach (string t in dirs)
                    {
                        var dirName = Path.GetFileName(t);
                        if (unsyncableFolders.ContainsKey(dirName) || unsyncableFolders.ContainsValue(dirName))
                            continue;
                        if (!FoldersToSync.Any(f => f.Name.Equals(dirName, StringComparison.CurrentCulture)))
                        {
                            shouldSave = true;
                            FoldersToSync.Add(new FolderToSync(Guid.NewGuid().ToString(), dirName, true));
                        }
                    }
                }

                foreach (var folder in folders)
                {
                    if (!folder.IsFolder)
                    {
                        continue;
                    }

                    // Server folders are listed under a name derived from the repository contents
                    // and the configured shared-by markers.
                    var folderName = RevInfoHelper.GenerateTopFolderName(_fileInfoRepository.Values,
                                                                  folder,
                                                                  _syncConfig.SharedByLeft,
                                                                  _syncConfig.SharedByRight);

                    // Matches by the generated name first, then by FolderId, the same order
                    // GetFolderToSync(RevInfo) uses.
                    FolderToSync foundFolderToSync = FoldersToSync.FirstOrDefault(f
                                                                          => f.Name.Equals(folderName,
                                                                              StringComparison.CurrentCulture)) ??
                                                     FoldersToSync.FirstOrDefault(f => f.Id == folder.FolderId);

                    if (foundFolderToSync == null)
                    {
                        shouldSave = true;
                        // A folder that is new to the list starts with the server's ContinuousSync
                        // flag as its Sync value.
                        FoldersToSync.Add(new FolderToSync(folder.FolderId, folderName, folder.ContinuousSync));
                    }
                    else
                    {
                        // An entry found by name takes the server's id, so a local entry created
                        // above with a GUID id is re-keyed to the server FolderId.
                        if (!foundFolderToSync.Id.Equals(folder.FolderId))
                        {
                            shouldSave = true;
                            foundFolderToSync.Id = folder.FolderId;
                        }

                        // An entry found by id under a different name only marks the list for
                        // saving; its Name is left as it is.
                        if (!foundFolderToSync.Name.Equals(folderName, StringComparison.CurrentCulture))
                        {
                            shouldSave = true;
                        }
                    }
                }

                if (shouldSave)
                {
                    // The save and the notification happen once per call, and only when something
                    // changed.
                    Save();
                    FoldersToSyncUpdated?.Invoke(FoldersToSync);
                }
            }
            catch (IOException e)
            {
                // Only IOException is caught, for example from Directory.GetDirectories. It is
                // logged at Info, and entries already added in memory stay unsaved.
                _logger.WriteLine(Severity.Info, "IO Exception in AddNewFoldersToFoldersToSync: " + e.Message);
            }
        }
        #endregion

        #region Private and Static Fields

        /// <summary>
        ///     Path to the FoldersToSync file
        /// </summary>
        private static string _filePath;

        /// <summary>
        ///     All work with collection must be synchronized
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        ///     Logger
        /// </summary>
        private static ILogger _logger;

        /// <summary>
        ///     Sync configuration
        /// </summary>
        private static IConfiguration _syncConfig;

        /// <summary>
        ///     Current file info repository
        /// </summary>
        private static IFileInfoRepository _fileInfoRepository;

        #endregion

        /// <summary>
        /// Rewrites a trailing old-style shared-by suffix into the current
        /// SharedByLeft/SharedByRight form. For example, with old markers "(" and ")", "Docs(ann)"
        /// becomes "Docs" followed by SharedByLeft + "ann" + SharedByRight. The text from the first
        /// OldSharedByLeft to the end of the name is rewritten only when it ends with
        /// OldSharedByRight and is at least as long as both markers together.
        /// </summary>
        private void AdjustSharedBySuffixes()
        {
            foreach(var folderToSync in FoldersToSync)
            {
                // A null or empty result leaves the name unchanged; otherwise the rewritten name
                // replaces it in memory only.
                var adjustedName = RevInfoHelper.GetNameWithAdjustedSharedBySuffix(folderToSync.Name, _syncConfig);
                if (!string.IsNullOrEmpty(adjustedName))
                {
                    folderToSync.Name = adjustedName;
                }
            }
        }
    }
}
