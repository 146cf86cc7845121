/*
 * Turns a listing result into a RevInfoContainer. Folders and files are converted through
 * RevInfoAdapter and grouped into buckets keyed first by parent id, then by their own id, and a
 * separate list of top folders is built. Top folders are those whose parent is the base directory,
 * plus folders created by another user whose parent is absent from the listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.V3Api.Model;

namespace Gallerel.Sync.V3Api.Adapters
{
    public static class ListHelper
    {
        /// <summary>
        /// Folders are converted twice, once for TopFolders and once for the buckets. Because of
        /// that, IsTopShared set on the top-folder copy is not present on the bucket copy. When two
        /// items under the same parent share an id, the first one seen wins.
        /// </summary>
        public static RevInfoContainer ToRevInfoContainer(this ListCallResult listCallResult, String baseDirId,
            String currentUserId, ILogger logger)
        {
            var revInfoContainer = new RevInfoContainer
            {
                TopFolders = listCallResult.EnumerateTopFolders(baseDirId, currentUserId, logger)
            };

            var folders = listCallResult.Folders.Values.Select(f => f.ToRevInfo(baseDirId, logger));
            foreach (var infoFolder in folders)
            {
                if (revInfoContainer.FolderBuckets.ContainsKey(infoFolder.ParentId))
                {
                    if (!revInfoContainer.FolderBuckets[infoFolder.ParentId].ContainsKey(infoFolder.FolderId))
                    {
                        revInfoContainer.FolderBuckets[infoFolder.ParentId][infoFolder.FolderId] = infoFolder;
                    }
                }
                else
                {
                    revInfoContainer.FolderBuckets.Add(infoFolder.ParentId,
                        new Dictionary<string, RevInfo> {{infoFolder.FolderId, infoFolder}});
                }
            }

            var files = listCallResult.Files.Select(f => f.Value.ToRevInfo(logger));
            foreach (var infoFile in files)
            {
                if (revInfoContainer.FileBuckets.ContainsKey(infoFile.ParentId))
                {
                    if (!revInfoContainer.FileBuckets[infoFile.ParentId].ContainsKey(infoFile.FileId))
                    {
                        revInfoContainer.FileBuckets[infoFile.ParentId][infoFile.FileId] = infoFile;
                    }
                }
                else
                {
                    revInfoContainer.FileBuckets.Add(infoFile.ParentId,
                        new Dictionary<string, RevInfo> {{infoFile.FileId, infoFile}});
                }
            }
            return revInfoContainer;
        }

        /// <summary>
        /// Example with baseDirId "10" and currentUserId "3": a folder whose parent is "10" is a
        /// root. A folder with parent "55" that is absent from the listing and was created by user
        /// 7 is a shared top. A folder whose parent is in the listing is neither. currentUserId
        /// goes through int.Parse only for non-root folders, so a non-numeric value throws
        /// FormatException only when such a folder exists.
        /// </summary>
        public static List<RevInfo> EnumerateTopFolders(this ListCallResult listCallResult, String baseDirId,
            String currentUserId, ILogger logger)
        {
            //top folders = 
            //1. own root
            var topFolders = new List<RevInfo>();
            var revInfos = listCallResult.Folders.Select(f => f.Value.ToRevInfo(baseDirId, logger));
            foreach (var revInfo in revInfos)
            {
                if (revInfo.IsRoot)
                {
                    topFolders.Add(revInfo);
                }
                //2. shared root
                else if (revInfo.Creator.UserId != int.Parse(currentUserId) &&
                         !listCallResult.Folders.ContainsKey(revInfo.ParentId))
                {
                    revInfo.IsTopShared = true;
                    topFolders.Add(revInfo);
                    //parent null or not under base_dir
                }
            }
            return topFolders;
        }
    }
}
