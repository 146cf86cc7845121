/*
 * Folder entry adding its id and sync and deletion flags; ToRole logs only when a Folder lacks a
 * role.
 */
using System;

using Gallerel.Sync.V3Api.PayloadObjects;

namespace Gallerel.Sync.V3Api.PayloadObjects
{
    [Serializable]
    public class Folder : FileFolderBase
    {
        public string folderId;
        public bool continuousSync;
        public bool isSyncable;
        public bool isDeleted;
    };
}
