/*
 * Deserialized folder record plus a derived permission summary. After Json.NET fills the
 * properties, the OnDeserialized hook rebuilds RolePermissions from the Permissions list. The
 * summary therefore reflects only what the server sent, and it is never read from or written to
 * JSON itself. UserRolePermissions is the plain holder for the four flags. A Folder built in code
 * rather than deserialized keeps RolePermissions null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Gallerel.EnterpriseApi.Models
{
    public class UserRolePermissions
    {
        public bool CanCreate { get; set; }
        public bool CanUpdate { get; set; }
        public bool CanDelete { get; set; }
        public bool CanRenameFolder { get; set; }
    }

    public class Folder
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("created")]
        public DateTime? Created { get; set; }

        [JsonProperty("deleted")]
        public bool IsDeleted { get; set; }

        [JsonProperty("permDeleted")]
        public bool IsPermanentlyDeleted { get; set; }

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

        [JsonProperty("parent", ItemReferenceLoopHandling = ReferenceLoopHandling.Serialize)]
        public Folder Parent { get; set; }

        [JsonProperty("permalink")]
        public string Permalink { get; set; }

        [JsonProperty("creator")]
        public User Creator { get; set; }

        [JsonProperty("permissions")]
        public List<Permission> Permissions { get; set; }

        [JsonProperty("links")]
        public List<Link> Links { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("syncable")]
        public bool IsSyncable { get; set; }

        [JsonProperty("fileLifetime")]
        public string FileLifetime { get; set; }

        [JsonProperty("members")]
        public List<FolderMember> Members { get; set; }

        [JsonProperty("secure")]
        public bool IsSecure { get; set; }

        [JsonProperty("isFavorite")]
        public bool IsFavorite { get; set; }

        [JsonProperty("pushedFilesCount")]
        public int PushedFilesCount { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonIgnore]
        public UserRolePermissions RolePermissions { get; set; }

        //This function will break into each Permission and will do relevant operations on data
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Every flag starts at false, so a flag whose check never calls its setter stays
            // denied, for example when Permissions is null.
            RolePermissions = new UserRolePermissions()
            {
                CanCreate = false,
                CanUpdate = false,
                CanDelete = false,
                CanRenameFolder = false
            };

            // Each call names the permission keys that must all be present and allowed. Example:
            // for CanUpdate with file_add and folder_add allowed but no rename entry, the setter
            // runs with true, then true, then false, which leaves CanUpdate false.
            DetermineOverallPermission((value) => RolePermissions.CanCreate = value, "file_add", "folder_add");
            DetermineOverallPermission((value) => RolePermissions.CanUpdate = value, "file_add", "folder_add", "rename");
            DetermineOverallPermission((value) => RolePermissions.CanDelete = value, "folder_delete");
            DetermineOverallPermission((value) => RolePermissions.CanRenameFolder = value, "rename");
        }

        /// <summary>
        /// Calls the setter once per key, in order, and stops at the first key that is missing or
        /// not allowed. The last value written is therefore true only when every key is present and
        /// allowed. With no keys, or with a null Permissions list or setter, nothing is written and
        /// the flag keeps its prior value.
        /// </summary>
        private void DetermineOverallPermission(Action<bool> permissionSetter, params string[] permissionKeys)
        {
            if (permissionSetter != null && Permissions != null)
            {
            foreach (string permissionKey in permissionKeys)
            {
                    // When several entries share a name, the first matching entry is used.
                    Permission tempPermission = Permissions.FirstOrDefault(p => p.Name == permissionKey);
                if (tempPermission != null)
                {
                        permissionSetter(tempPermission.IsAllowed);
                    if (!tempPermission.IsAllowed)
                    {
                        break;
                    }
                }
                else
                {
                        permissionSetter(false);
                    break;
                }
            }
        }
    }
}
}
