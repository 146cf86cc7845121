/*
 * Records one action of type QueueAction against a file or folder, with its current and previous
 * name and path, an MD5 string, optional revision info and a creation time. The time is readable
 * only inside the class, through AddedSecondAgo.
 */
using System;
using Gallerel.Sync.Common;

namespace Gallerel.Sync.Engine
{
    internal class ActionQueueItem
    {
        
        public ActionQueueItem(QueueAction action, bool isFolder, string name, string fullPath, string oldName, string oldFullPath, DateTime time, string md5, RevInfo itemToMoveRevInfo = null, RevInfo destinationFolderRevInfo = null) {
           
            Action = action;
            IsFolder = isFolder;
            Name = name;
            FullPath = fullPath;
            OldName = oldName;
            OldFullPath = oldFullPath;
            Time = time;
            Md5 = md5;
            ItemToMoveRevInfo = itemToMoveRevInfo;
            DestinationFolderRevInfo = destinationFolderRevInfo;            
        }

        public QueueAction Action { get; set; }
        public bool IsFolder { get; private set; }
        public String Name { get; private set; }
        public string FullPath { get; set; }
        public String OldName { get; private set; }
        public String OldFullPath { get; private set; }
        public DateTime Time { private get; set; }
        public String Md5 { get; set; }
        public RevInfo ItemToMoveRevInfo { get; set; }
        public RevInfo DestinationFolderRevInfo { get; set; }


        /// <summary>
        /// When the old path is null, empty or whitespace, only the action and current path are
        /// shown; otherwise both paths are shown.
        /// </summary>
        public override string ToString() {
            if (string.IsNullOrWhiteSpace(this.OldFullPath)) {
                return $"{this.Action} '{this.FullPath}'";
            }
            return $"{this.Action} FullPath - '{this.FullPath}' OldFullPath - '{this.OldFullPath}'";
        }

        /// <summary>
        /// True while Time plus one second is still later than now, so an item timed 10:00:00.500
        /// returns true at 10:00:01.200 and false from 10:00:01.500.
        /// </summary>
        internal bool AddedSecondAgo() {
            return Time.AddSeconds(1) > DateTime.Now;
        }


    }


}
