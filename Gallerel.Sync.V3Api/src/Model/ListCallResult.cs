/*
 * Holds one list call's folders and files keyed by their ids, plus the result hash and no-change
 * flag.
 */
using System.Collections.Generic;
using Gallerel.Sync.V3Api.PayloadObjects;
using Newtonsoft.Json;

namespace Gallerel.Sync.V3Api.Model
{
    public class ListCallResult
    {
        public Dictionary<string, Folder> Folders;
        public Dictionary<string, File> Files;
        public string ResultHash { get; set; }
        public bool NoChangeOnServer { get; set; }
    }
}
