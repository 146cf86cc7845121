/*
 * Turns a polled RevInfoContainer into a dictionary of server RevInfos keyed by RevInfo-style
 * path, the same keys the file info repository is searched with. CreateRevInfoCache first rewrites
 * stored folder keys that still use the old shared-by delimiters. It then names each top folder
 * with GenerateTopFolderName and compares the folder's stored time stamp with the server's.
 * ProcessFolder walks the changed folders, or every folder on a full poll, and unchanged folders
 * go in alone. Path, TimeStamp, Unchanged and ContinuousSync are written onto the container's own
 * RevInfo objects.
 */
namespace Gallerel.Sync.Common.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Gallerel.Sync.Common.Interfaces;

    #region RevInfoHelper

    public static class RevInfoHelper
    {
        /// <summary>
        /// ProcessFolder uses this to join each parent path and child name, so changing it changes
        /// every key built afterwards.
        /// </summary>
        public static char DirectorySeparatorChar = '\\';

        /// <summary>
        /// Used as lastCheck when no record is stored. Any ModifyTime earlier than this counts as
        /// unset, and CreateTime then gives the time stamp instead.
        /// </summary>
        private static readonly DateTime Old = new DateTime(1960, 7, 4);

        /// <summary>
        /// Returns an empty dictionary for a null container and null when a top folder whose name
        /// is null gets walked; otherwise it returns the new dictionary.
        /// </summary>
        public static Dictionary<string, RevInfo> CreateRevInfoCache(
            IFileInfoRepository fileInfoRepository,
            ILogger logger,
            RevInfoContainer container,
            bool fullPoll,
            bool syncNow,
            IConfiguration configuration)
        {
            var result = new Dictionary<string, RevInfo>();

            if (container == null)
            {
                logger.WriteLine(Severity.Information, "CreateRevInfoCache - container == null");
                return result;
            }

            logger.WriteLine(Severity.Verbose, "CreateRevInfoCache");

            // Runs before the lookups below, so a shared top folder stored under the old
            // delimiters is found under its current name.
            AdjustSharedBySuffixes(fileInfoRepository, configuration);

            foreach (var topFolder in container.TopFolders)
            {
                // Viewer-only top folders and everything below them are left out of the result.
                if (topFolder.UserRole != null && topFolder.UserRole.ViewerOnly)
                {
                    continue;
                }

                // Passes the container's own top folders as the list searched for same-named
                // shared folders; this loop fills in their Path as it goes.
                var fsTopFolderName = GenerateTopFolderName(
                    container.TopFolders,
                    topFolder,
                    configuration.SharedByLeft,
                    configuration.SharedByRight);

                var lastCheck = fsTopFolderName != null && fileInfoRepository.Contains(fsTopFolderName)
                                    ? fileInfoRepository.GetRevInfo(fsTopFolderName).TimeStamp
                                    : Old;

                if (fullPoll || lastCheck != topFolder.ModifyTime.ToLocalTime())
                {
                    // ProcessFolder fills and returns this same dictionary. A null result is
                    // passed on at once, and the entries gathered so far are dropped.
                    result = ProcessFolder(result, topFolder, container, fsTopFolderName, syncNow, logger);
                    if (result == null)
                    {
                        return null;
                    }
                }
                else
                {
                    // For an unchanged top folder only its own entry goes in, with Unchanged true
                    // and none of its files or subfolders.
                    topFolder.Path = fsTopFolderName;
                    topFolder.TimeStamp = topFolder.ModifyTime < Old
                                              ? topFolder.CreateTime.ToLocalTime()
                                              : topFolder.ModifyTime.ToLocalTime();

                    topFolder.Unchanged = true;
                    result.Add(fsTopFolderName, topFolder);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the empty string when name has no old shared-by part. Otherwise it re-wraps the
        /// tail that starts at the first OldSharedByLeft in the new delimiters. For example, with
        /// old delimiters "{" and "}" and new ones "[" and "]", "Docs {a@x}" gives index 5, tail
        /// "{a@x}", email "a@x" and the result "Docs [a@x]".
        /// </summary>
        public static string GetNameWithAdjustedSharedBySuffix(string name, IConfiguration configuration)
        {
            var result = string.Empty;
            var indexOfStartOfSharedByPart = name.IndexOf(configuration.OldSharedByLeft, StringComparison.Ordinal);
            // The length test makes sure the tail holds both delimiters, so the Substring below
            // never gets a negative length when the delimiters overlap.
            if (indexOfStartOfSharedByPart != -1
                && name.EndsWith(configuration.OldSharedByRight, StringComparison.Ordinal)
                && name.Length - indexOfStartOfSharedByPart >= configuration.OldSharedByLeft.Length + configuration.OldSharedByRight.Length)
            {
                var nameWithoutLeftPart = name.Substring(indexOfStartOfSharedByPart);
                // The name ends with the old right delimiter; the email is the text
                // between both delimiters.
                var email = nameWithoutLeftPart.Substring(configuration.OldSharedByLeft.Length,
                    nameWithoutLeftPart.Length - configuration.OldSharedByRight.Length - configuration.OldSharedByLeft.Length);
                var mailWithNewDelimiters = string.Format(
                    "{0}{1}{2}",
                    configuration.SharedByLeft,
                    email,
                    configuration.SharedByRight);
                result = name.Replace(nameWithoutLeftPart, mailWithNewDelimiters);
            }

            return result;
        }

        /// <summary>
        /// Only folder paths that end with the old right delimiter change, so a subfolder path such
        /// as "Docs {a@x}\Sub" is not matched itself. ToList takes a snapshot because
        /// AdjustKeysOnRename rewrites repository keys inside the loop, and Save(true) writes after
        /// each renamed folder.
        /// </summary>
        private static void AdjustSharedBySuffixes(IFileInfoRepository fileInfoRepository, IConfiguration configuration)
        {
            // In case user updates from version where SharedByLeft is "shared by " and SharedByRight "" to version where are changed. 
            // So we adjust paths for Shared Folders. 
            if (fileInfoRepository.Values != null)
            {
                var folders = fileInfoRepository.Values.Where(ri => ri.IsFolder).ToList();
                foreach (var revInfo in folders)
                {
                    var path = revInfo.Path;
                    var newPath = GetNameWithAdjustedSharedBySuffix(path, configuration);
                    if (!string.IsNullOrEmpty(newPath))
                    {
                        fileInfoRepository.AdjustKeysOnRename(path, newPath, string.Empty, string.Empty, null);
                        fileInfoRepository.Save(true);
                    }
                }
            }
        }

        /// <summary>
        /// Root folders, unshared folders and shared folders without a creator email keep their
        /// server name; other shared top folders get the creator email wrapped in the shared-by
        /// delimiters.
        /// </summary>
        public static string GenerateTopFolderName(
            IEnumerable<RevInfo> revs,
            RevInfo topFolder,
            string sharedByLeft,
            string sharedByRight)
        {
            if (topFolder.IsRoot || !topFolder.IsTopShared)
            {
                return topFolder.FolderName;
            }

            if (topFolder.Creator == null || topFolder.Creator.Email == null)
            {
                return topFolder.FolderName;
            }

            var email = sharedByLeft + topFolder.Creator.Email;
            var countOftopSharedFoldersWithTheSameName = 0;
            if (revs != null)
            {
                foreach (var rev in revs.Where(r => r != null && r.IsFolder && !string.IsNullOrWhiteSpace(r.Path)))
                {
                    // Counts folders whose path contains email and whose text before the first
                    // match equals this folder's name, ignoring case.
                    var indexOfEmail = rev.Path.IndexOf(email, StringComparison.OrdinalIgnoreCase);
                    if (indexOfEmail != -1)
                    {
                        var name = rev.Path.Substring(0, indexOfEmail);
                        if (name.Equals(topFolder.FolderName, StringComparison.OrdinalIgnoreCase))
                        {
                            countOftopSharedFoldersWithTheSameName += 1;
                        }
                    }
                }
            }

            // With delimiters "[" and "]", folder "Docs" of creator "a@x" gives "Docs [a@x]", or
            // "Docs [a@x - 2]" when the count is 2.
            return countOftopSharedFoldersWithTheSameName != 0
                       ? string.Format(
                           "{0} {1} - {2}{3}",
                           topFolder.FolderName,
                           email,
                           countOftopSharedFoldersWithTheSameName,
                           sharedByRight)
                       : string.Format("{0} {1}{2}", topFolder.FolderName, email, sharedByRight);
        }

        /// <summary>
        /// Sets the folder's time stamp and path and adds it under path. A key already in revs is
        /// kept as it is, and its content is not walked again. Returns revs itself, or null for a
        /// null path.
        /// </summary>
        private static Dictionary<string, RevInfo> ProcessFolder(
            Dictionary<string, RevInfo> revs,
            RevInfo folder,
            RevInfoContainer container,
            string path,
            bool syncNow,
            ILogger logger)
        {
            if (path == null)
            {
                return null;
            }

            logger.WriteLine(Severity.Verbose, "ProcessFolder: " + path);

            folder.TimeStamp = folder.ModifyTime < Old ? folder.CreateTime.ToLocalTime() : folder.ModifyTime.ToLocalTime();
            folder.Unchanged = false;
            folder.Path = path;
            if (!revs.ContainsKey(folder.Path))
            {
                revs.Add(folder.Path, folder);

                // Each child copies the folder's ContinuousSync, so without syncNow the top
                // folder's flag decides for its whole subtree.
                if (syncNow || folder.ContinuousSync)
                {
                    try
                    {
                        if (container.FileBuckets.ContainsKey(folder.FolderId))
                        {
                            var fileRevs = container.FileBuckets[folder.FolderId];
                            foreach (var fileRev in fileRevs.Values)
                            {
                                // With the default separator, folder "Docs" and file "a.txt" give
                                // the key "Docs\a.txt".
                                fileRev.Path = path + DirectorySeparatorChar + fileRev.FileName;
                                fileRev.ContinuousSync = folder.ContinuousSync;
                                fileRev.TimeStamp = fileRev.ModifyTime < Old
                                                        ? fileRev.CreateTime.ToLocalTime()
                                                        : fileRev.ModifyTime.ToLocalTime();

                                if (!revs.ContainsKey(fileRev.Path))
                                {
                                    revs.Add(fileRev.Path, fileRev);
                                }
                            }
                        }

                        if (container.FolderBuckets.ContainsKey(folder.FolderId))
                        {
                            var folderRevs = container.FolderBuckets[folder.FolderId];
                            foreach (var folderRev in folderRevs.Values)
                            {
                                folderRev.ContinuousSync = folder.ContinuousSync;
                                var folderPath = path + DirectorySeparatorChar + folderRev.FolderName;

                                ProcessFolder(revs, folderRev, container, folderPath, syncNow, logger);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception ends the rest of this folder's files and subfolders but
                        // keeps what was added and is only logged. Each recursion level has its
                        // own try, so a failure deeper down stops only that level.
                        logger.LogException(e);
                    }
                }
            }

            return revs;
        }
    }

    #endregion
}
