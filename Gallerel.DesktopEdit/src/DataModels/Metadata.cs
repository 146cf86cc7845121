/*
 * JSON model of an edited file's metadata: id, host, token, file name, temp folder name and
 * last-modified time.
 */
using System;
using Gallerel.Sync.Common;
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class Metadata
    {
        [JsonProperty(PropertyName = "fileId")]
        public string FileId { get; set; }

        [JsonProperty(PropertyName = "host")]
        public string Host { get; set; }

        [JsonProperty(PropertyName = "token")]
        public GallerelToken Token { get; set; }

        [JsonProperty(PropertyName = "fileName")]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "tempFolderName")]
        public string TempFolderName { get; set; }

        /// <summary>
        /// Read as a DateTime here, whereas Progress carries its last-modified value as a nullable
        /// long.
        /// </summary>
        [JsonProperty(PropertyName = "lastModifiedTimeStamp")]
        public DateTime LastModifiedTimeStamp { get; set; }
    }
}
