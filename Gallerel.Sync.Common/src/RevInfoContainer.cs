/*
 * Indexes a sync snapshot: top-level folders in a list, plus file and folder records grouped into
 * keyed buckets, with a lookup that finds a folder wherever it sits.
 */
using System.Collections.Generic;
using System.Linq;

namespace Gallerel.Sync.Common
{
    public class RevInfoContainer
    {
        public RevInfoContainer()
        {
            FileBuckets = new Dictionary<string, Dictionary<string, RevInfo>>();
            FolderBuckets = new Dictionary<string, Dictionary<string, RevInfo>>();
        }

        public List<RevInfo> TopFolders { get; set; }
        public Dictionary<string, Dictionary<string, RevInfo>> FileBuckets { get; private set; }
        public Dictionary<string, Dictionary<string, RevInfo>> FolderBuckets { get; private set; }
        public bool UnchangedFromLastSync { get; set; }

        /// <summary>
        /// Checks TopFolders by FolderId first, then each folder bucket by key, and returns the
        /// first hit or null. TopFolders may be null because the constructor leaves it unset.
        /// </summary>
        public RevInfo GetFolderById(string id)
        {
            RevInfo folder = TopFolders == null ? null : TopFolders.FirstOrDefault(f => f.FolderId == id);

            if (folder == null)
            {
                foreach (Dictionary<string, RevInfo> d in FolderBuckets.Values)
                {
                    if (d.ContainsKey(id))
                    {
                        folder = d[id];
                        break;
                    }
                }
            }

            return folder;
        }
    }
}
