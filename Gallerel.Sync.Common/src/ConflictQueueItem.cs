/*
 * Captures one sync conflict: the local and server revision records for a file, plus the client
 * file's length and last write time as seen when the conflict was found. Only ConflictResolution
 * can change afterwards, and it starts at the enum's zero value.
 */
using System;

namespace Gallerel.Sync.Common
{
    public class ConflictQueueItem
    {
        public ConflictQueueItem(RevInfo localRevInfo, RevInfo serverRevInfo, string fullFilePath, long clientFileLength, DateTime clientFileLastWriteTime)
        {
            ServerRevInfo = serverRevInfo;
            LocalRevInfo = localRevInfo;
            FullFilePath = fullFilePath;
            ClientFileLength = clientFileLength;
            ClientFileLastWriteTime = clientFileLastWriteTime;
        }

        public RevInfo ServerRevInfo { get; private set; }
        public RevInfo LocalRevInfo { get; private set; }
        public ConflictResolution ConflictResolution { get; set; }
        public long ClientFileLength { get; private set; }
        public DateTime ClientFileLastWriteTime { get; private set; }
        public string FullFilePath { get; private set; }
    }
}
