/*
 * Names a server folder and whether the user chose to sync it.
 */
using System.Runtime.Serialization;

namespace Gallerel.Sync.Common
{
    [DataContract]
    public class FolderToSync
    {
        public FolderToSync()
        {
        }

        public FolderToSync(string id, string name, bool sync) : this()
        {
            Id = id;
            Name = name;
            Sync = sync;
        }
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Sync { get; set; }

        /// <summary>
        /// Leaves Id out; for example, Name "Photos" with Sync true gives "Name - 'Photos', Sync -
        /// True".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Name - '{0}', Sync - {1}", Name, Sync);
        }
    }
}
