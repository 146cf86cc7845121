/*
 * Keeps a path-keyed map of RevInfo entries for synced items and reads and writes it as one file
 * with DataContractSerializer. Every public member takes the same lock, so callers on different
 * threads see a consistent map. The getters hand out new lists or dictionaries, but the RevInfo
 * objects in them are the stored ones. Each change sets a flag that Save checks, and Load must run
 * first to give Save a path. Renames and deletes act on a key together with every key that
 * continues it after a separator: Below finds those keys and Move rewrites them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.Components
{
    /// <summary>
    /// The cache of what is known about each synced file and folder, keyed by its path below the
    /// sync folder, kept in the file given to Load (in the user's data folder). Readers get
    /// copies, so the engine, the queue and the server facade can use it from their threads.
    /// </summary>
    public class FileInfoRepository : IFileInfoRepository
    {
        /// <summary>
        /// Both separator forms count, so keys written with either form split into the same
        /// segments.
        /// </summary>
        private static readonly char[] Separators = { '\\', '/' };
        private readonly object _lock = new object();
        private readonly ILogger _logger;
        /// <summary>
        /// These counts live only in memory; Load and Save leave them out.
        /// </summary>
        private readonly Dictionary<string, int> _deleteConflicts = new Dictionary<string, int>();
        /// <summary>
        /// Load replaces the whole map. Keys compare ordinally and case-sensitively, except where a
        /// caller asks Key for the case-insensitive fallback.
        /// </summary>
        private Dictionary<string, RevInfo> _revInfos = new Dictionary<string, RevInfo>();
        private string _filePath;
        /// <summary>
        /// Every change sets this flag, and Load and a successful Save clear it. A failed Save
        /// leaves it set, so the next Save tries again.
        /// </summary>
        private bool _changed;

        public FileInfoRepository(IConfiguration configuration, ILogger logger, IUsersSignIns usersSignIns,
            ISecureContainersManager secureContainersManager)
        {
            _logger = logger;
        }

        /// <summary>
        /// Raised only by Load, after the lock is released and even when reading failed.
        /// </summary>
        public event Action RepositoryChanged;

        /// <summary>
        /// Scans a snapshot of Values and returns the first entry flagged IsMyFolder, or null.
        /// </summary>
        public RevInfo MyFolder => Values.FirstOrDefault(r => r.IsMyFolder);

        public IEnumerable<RevInfo> Values
        {
            get { lock (_lock) return _revInfos.Values.ToList(); }
        }

        public IEnumerable<string> Keys
        {
            get { lock (_lock) return _revInfos.Keys.ToList(); }
        }

        public Dictionary<string, RevInfo> All
        {
            get { lock (_lock) return new Dictionary<string, RevInfo>(_revInfos); }
        }

        public DateTime LastCheck { get; set; }

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// With caseSensitive false, a path that differs from a stored key only in letter case also
        /// counts.
        /// </summary>
        public bool Contains(string riPath, bool caseSensitive = true)
        {
            return Key(riPath, caseSensitive) != null;
        }

        public RevInfo GetRevInfo(string riPath)
        {
            lock (_lock)
                return riPath != null && _revInfos.TryGetValue(riPath, out var revInfo) ? revInfo : null;
        }

        public bool LockedByOtherUser(string riPath, string userId)
        {
            var revInfo = GetRevInfo(riPath);
            return revInfo != null && revInfo.IsLockedByOtherUser(userId);
        }

        public int GetDeleteConflicts(string riPath)
        {
            lock (_lock)
                return _deleteConflicts.TryGetValue(riPath, out var count) ? count : 0;
        }

        public void IncrementDeleteConflicts(string riPath)
        {
            // The nested GetDeleteConflicts call re-enters the same lock, which a Monitor lock
            // allows on one thread. A path with no count goes from 0 to 1.
            lock (_lock)
                _deleteConflicts[riPath] = GetDeleteConflicts(riPath) + 1;
        }

        public bool ContainsUnsyncItems(string riPath)
        {
            var revInfo = GetRevInfo(riPath);
            return revInfo != null && revInfo.ContainsUnsyncItems;
        }

        public void SetContainsUnsyncItems(string key, bool value)
        {
            // The entry is the stored object, so setting its property changes the cache. The flag
            // is raised only on a real change, so an unchanged value causes no save.
            var revInfo = GetRevInfo(key);
            if (revInfo != null && revInfo.ContainsUnsyncItems != value)
            {
                revInfo.ContainsUnsyncItems = value;
                _changed = true;
            }
        }

        /// <summary>
        /// The entry of the top folder the item lies in (the item itself for a top folder).
        /// </summary>
        public RevInfo GetTopRevInfo(RevInfo ri)
        {
            // Example: "A/B/c.txt" splits to "A", whose entry is looked up. A key with no
            // separator looks up itself.
            return ri?.Path == null ? null : GetRevInfo(ri.Path.Split(Separators)[0]);
        }

        public RevInfo GetParentRevInfo(RevInfo revInfo)
        {
            return GetParentRevInfo(revInfo?.Path);
        }

        /// <summary>
        /// Null for a top folder, which has no parent entry.
        /// </summary>
        public RevInfo GetParentRevInfo(string riPath)
        {
            // Example: "A/B/c.txt" has its last separator at index 3, giving the parent key "A/B".
            // "A" has no separator and gives null.
            var end = riPath?.LastIndexOfAny(Separators) ?? -1;
            return end < 0 ? null : GetRevInfo(riPath.Substring(0, end));
        }

        /// <summary>
        /// Unknown paths, and entries without a role, allow it.
        /// </summary>
        public bool CanCreate(string revInfoPath)
        {
            var revInfo = GetRevInfo(revInfoPath);
            return revInfo?.UserRole == null || revInfo.UserRole.CanCreate;
        }

        public void Add(string path, RevInfo revInfo)
        {
            SetRevInfo(path, revInfo);
        }

        public void SetRevInfo(string path, RevInfo revInfo)
        {
            lock (_lock)
            {
                // Overwrites any entry already under this key; the key is taken as given and need
                // not match revInfo.Path.
                _revInfos[path] = revInfo;
                _changed = true;
            }
        }

        public void Remove(string revToDelete, bool caseSensitive = true)
        {
            lock (_lock)
            {
                // Key resolves the path to its stored spelling, so a case-insensitive match
                // removes the stored key. Entries below it stay.
                var key = Key(revToDelete, caseSensitive);
                if (key != null)
                {
                    _revInfos.Remove(key);
                    _changed = true;
                }
            }
        }

        public void RemoveWithChildren(RevInfo folderRevInfoToDelete)
        {
            lock (_lock)
            {
                // Below returns a copied list, so removing from the dictionary inside the loop is
                // allowed. The flag is set even when nothing matched.
                foreach (var key in Below(folderRevInfoToDelete.Path, true))
                {
                    _revInfos.Remove(key);
                }
                _changed = true;
            }
        }

        /// <summary>
        /// Moves the entry and everything below it to the new path. The entry takes the new name,
        /// the new server name when one is given and the new id when one is given.
        /// </summary>
        public void AdjustKeysOnRename(string oldRiPath, string newRiPath, string oldNameOnServer, string newNameOnServer, string newEntityId = null)
        {
            lock (_lock)
            {
                // Move runs before the lookup, so the entry is found under its new key. With no
                // entry at the old path, only the children move and the method returns early.
                Move(oldRiPath, newRiPath, true);
                var revInfo = GetRevInfo(newRiPath);
                if (revInfo == null)
                {
                    return;
                }

                // Backslashes are turned into slashes first so the last segment is taken, e.g.
                // "A\B\c.txt" gives "c.txt".
                var name = Path.GetFileName(newRiPath.Replace('\\', '/'));
                if (revInfo.IsFolder)
                {
                    revInfo.FolderName = name;
                    // A null or empty server name keeps the old one.
                    if (!string.IsNullOrEmpty(newNameOnServer)) revInfo.ServerFolderName = newNameOnServer;
                    if (newEntityId != null) revInfo.FolderId = newEntityId;
                }
                else
                {
                    revInfo.FileName = name;
                    if (newEntityId != null) revInfo.FileId = newEntityId;
                }
            }
        }

        /// <summary>
        /// Moves the entries below the old folder path under the new one.
        /// </summary>
        public void AdjustSubKeysOnRename(string newParentPath, string oldParentPath)
        {
            // Because withItself is false, the folder's own entry stays under its old key and only
            // deeper keys move.
            lock (_lock)
                Move(oldParentPath, newParentPath, false);
        }

        public void Set_DeletedDuringUnsyncableState_InFolder(RevInfo folderRevInfo, bool uncheckedToSync)
        {
            lock (_lock)
            {
                // This includes the folder's own entry. Every key from Below is present, so the
                // indexer finds each one.
                foreach (var key in Below(folderRevInfo.Path, true))
                {
                    _revInfos[key].DeletedDuringUnsyncableState = uncheckedToSync;
                }
                _changed = true;
            }
        }

        /// <summary>
        /// An unreadable or missing file gives an empty repository.
        /// </summary>
        public void Load(string filePath)
        {
            lock (_lock)
            {
                _filePath = filePath;
                // The map is cleared before reading, so a missing or unreadable file leaves an
                // empty map rather than the previous contents.
                _revInfos = new Dictionary<string, RevInfo>();
                try
                {
                    if (File.Exists(filePath))
                    {
                        using (var stream = File.OpenRead(filePath))
                            _revInfos = (Dictionary<string, RevInfo>)new DataContractSerializer(typeof(Dictionary<string, RevInfo>)).ReadObject(stream);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogException(e, $"Loading of the cache file '{filePath}' failed. A new one will be made");
                }
                // The loaded state counts as saved, so Save without force writes nothing until a
                // change.
                _changed = false;
                IsLoaded = true;
            }
            RepositoryChanged?.Invoke();
        }

        /// <summary>
        /// Writes the file when something changed since the last save, or always when forced.
        /// </summary>
        public void Save(bool forceSave = false)
        {
            lock (_lock)
            {
                // Before Load there is no path, so nothing is written.
                if (_filePath == null || !(_changed || forceSave))
                {
                    return;
                }

                try
                {
                    // File.Create truncates the file, so it holds only the current map in the same
                    // serialized form that Load reads.
                    using (var stream = File.Create(_filePath))
                        new DataContractSerializer(typeof(Dictionary<string, RevInfo>)).WriteObject(stream, _revInfos);
                    _changed = false;
                }
                catch (Exception e)
                {
                    _logger.LogException(e, $"Saving of the cache file '{_filePath}' failed");
                }
            }
        }

        /// <summary>
        /// Tries an exact match first. Only with caseSensitive false does it scan all keys for the
        /// first one equal to riPath when case is ignored. Remove calls it while already holding
        /// the lock.
        /// </summary>
        private string Key(string riPath, bool caseSensitive)
        {
            lock (_lock)
            {
                if (riPath == null) return null;
                if (_revInfos.ContainsKey(riPath)) return riPath;
                return caseSensitive ? null : _revInfos.Keys.FirstOrDefault(k => k.Equals(riPath, StringComparison.OrdinalIgnoreCase));
            }
        }

        private List<string> Below(string path, bool withItself)
        {
            // Callers must hold the lock. A key counts when it equals path (if withItself) or
            // continues it right after a separator: for "A/B", "A/B/c" matches but "A/BC" does
            // not. ToList lets callers change the dictionary while walking the result.
            return _revInfos.Keys.Where(k => (withItself && k == path) || (k.StartsWith(path) && k.Length > path.Length && Separators.Contains(k[path.Length]))).ToList();
        }

        private void Move(string oldPath, string newPath, bool withItself)
        {
            foreach (var key in Below(oldPath, withItself))
            {
                var revInfo = _revInfos[key];
                _revInfos.Remove(key);
                // Example: moving "A/B" to "A/X" turns "A/B/c.txt" into "A/X" + "/c.txt". The
                // entry's Path is updated as well, so key and Path agree.
                revInfo.Path = newPath + key.Substring(oldPath.Length);
                _revInfos[revInfo.Path] = revInfo;
            }
            _changed = true;
        }
    }
}
