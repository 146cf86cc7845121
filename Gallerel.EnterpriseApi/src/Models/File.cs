/*
 * Maps one file record from the server's JSON onto properties through Newtonsoft attributes.
 * Timestamps are nullable, so a missing or null date stays null instead of becoming
 * DateTime.MinValue. The plain int, bool and long fields fall back to 0 or false when their key is
 * absent. The antivirus, DLP and quarantine statuses arrive as strings and go through
 * JsonEnumConverter, which matches enum member names case-insensitively.
 */
using System;
using System.Collections.Generic;
using Gallerel.EnterpriseApi.Models.Enums;
using Gallerel.EnterpriseApi.Utilities;
using Newtonsoft.Json;

namespace Gallerel.EnterpriseApi.Models
{
    public class File
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("created")]
        public DateTime? Created { get; set; }

        [JsonProperty("deleted")]
        public bool IsDeleted { get; set; }

        [JsonProperty("permDeleted")]
        public bool IsPermanentlyDeleted { get; set; }

        /// <summary>
        /// Kept as the raw string the server sends; nothing here parses it into a date.
        /// </summary>
        [JsonProperty("expire")]
        public string Expire { get; set; }

        [JsonProperty("modified")]
        public DateTime? Modified { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("parentId")]
        public int ParentId { get; set; }

        [JsonProperty("userId")]
        public int UserId { get; set; }

        [JsonProperty("permalink")]
        public Uri Permalink { get; set; }

        [JsonProperty("links")]
        public List<Link> Links { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Typed as an integer rather than a bool, so whatever number the server sends is kept as
        /// is.
        /// </summary>
        [JsonProperty("locked")]
        public int Locked { get; set; }

        [JsonProperty("fingerprint")]
        public string Fingerprint { get; set; }

        [JsonProperty("clientCreated")]
        public DateTime? ClientCreated { get; set; }

        [JsonProperty("clientModified")]
        public DateTime? ClientModified { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("mime")]
        public string MimeType { get; set; }

        [JsonProperty("overriddenExpire")]
        public bool IsOverriddenExpire { get; set; }

        /// <summary>
        /// Nullable, so it stays null when the JSON has no original file id.
        /// </summary>
        [JsonProperty("originalFileId")]
        public int? OriginalFileId { get; set; }

        /// <summary>
        /// An unknown status string makes Enum.Parse throw, which fails deserialization of the
        /// whole file.
        /// </summary>
        [JsonConverter(typeof(JsonEnumConverter<AntivirusScanStatus>))]
        [JsonProperty("avStatus")]
        public AntivirusScanStatus AntivirusScanStatus { get; set; }

        [JsonConverter(typeof(JsonEnumConverter<DlpScanStatus>))]
        [JsonProperty("dlpStatus")]
        public DlpScanStatus DlpScanStatus { get; set; }

        [JsonConverter(typeof(JsonEnumConverter<AdminQuarantineStatus>))]
        [JsonProperty("adminQuarantineStatus")]
        public AdminQuarantineStatus AdminQuarantineStatus { get; set; }

        [JsonProperty("storageAvailable")]
        public bool IsStorageAvailable { get; set; }
    }
}
