/*
 * Fields shared by file and folder entries: name, parent id, integer created, modified and deleted
 * times, path, tags, creator, lock holder and role.
 */
using System;

namespace Gallerel.Sync.V3Api.PayloadObjects
{
    [Serializable]
    public class FileFolderBase
    {
        public string name;
        public string parentId;
        public int created;
        public int modified;
        public int deleted;
        public string path;
        public string tags;
        public User creator;
        public User lockedUser;
        /// <summary>
        /// ToRole reads this; null leads to the default Role.
        /// </summary>
        public Role userRole;
    }
}
