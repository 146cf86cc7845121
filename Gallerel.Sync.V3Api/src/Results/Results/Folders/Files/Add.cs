/*
 * Models the result of adding a file to a folder. It holds the folder id plus three pairs for a
 * new file, a new version or an existing file, each deserialized through KeyJsonPairConverter.
 */
using System;
using Newtonsoft.Json;

namespace Gallerel.Sync.V3Api.Results.Results.Folders.Files {
    [Serializable]
    public class Add : ResultBase {
        public string FolderId;

        [JsonConverter(typeof(KeyJsonPairConverter))]
        public KeyValuePair<string, File> @new;

        [JsonConverter(typeof(KeyJsonPairConverter))]
        public KeyValuePair<string, File> version;

        [JsonConverter(typeof(KeyJsonPairConverter))]
        public KeyValuePair<string, File> existing;

        /// <summary>
        /// This nested generic class is unrelated to the framework's KeyValuePair struct and
        /// accepts only reference types, so an unset key, result or pair field is null.
        /// </summary>
        [Serializable]
        public class KeyValuePair<T,V> where T:class where V: class {
            public T key;
            public V result;
        }

        [Serializable]
        public class File {
            public DateTime last_update_time;
            public string id;
        }

    }
}
