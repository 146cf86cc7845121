/*
 * Converts deserialized server payload objects and raw list-call JSON into the sync layer's common
 * model types: Role, User, Profile, ListCallResult, CurrentVersion and RevInfo. Most conversions
 * catch every exception, log it through the injected logger and return a fallback instead of
 * throwing. The fallback is a permissive default Role, null for Profile, CurrentVersion and
 * RevInfo, or a partly filled ListCallResult. GetListCallResult does not catch: it throws on
 * unparseable content and reports a server error through its out parameter with a null result.
 * UploadedFolderToRevInfo builds on ToUser and ToRole to fill a folder entry's creator and role.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Gallerel.Sync.V3Api.Model;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.PayloadObjects.Profile;

using Newtonsoft.Json;

using Role = Gallerel.Sync.Common.Role;
using User = Gallerel.Sync.Common.User;

namespace Gallerel.Sync.V3Api.Adapters
{
    public class V3Adapter
    {
        /// <summary>
        /// Every caught exception and role problem in this class is reported through this logger.
        /// </summary>
        private readonly ILogger _logger;
        public V3Adapter(ILogger logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// Looks up each permission for the payload's role id in AvailablePermissionControlTable;
        /// the first two Role arguments both come from the Upload row. If the role is missing, its
        /// id is not a defined UserRole, or a lookup throws, the fallback Role(true, true, true,
        /// false, true, true, true) is returned. Only a missing role on a Folder is logged; a File
        /// with no role gets the fallback silently.
        /// </summary>
        public Role ToRole(FileFolderBase payloadFileOrFolder)
        {
            var payloadRole = payloadFileOrFolder.userRole;

            Role role = null;
            try
            {
                if (payloadRole != null)
                {
                    // Casting a number to an enum never fails, so the next line checks that the
                    // value is a defined member; an id outside the enum is logged and falls back
                    // to the default Role.
                    var payloadRoleType = (PayloadObjects.UserRole)payloadRole.roleId;
                    if (Enum.GetValues(typeof(PayloadObjects.UserRole)).OfType<PayloadObjects.UserRole>().Contains(payloadRoleType))
                    {
                        role = new Role(AvailablePermissionControlTable.Table[AvailablePermissionControl.Upload][payloadRoleType],
                                        AvailablePermissionControlTable.Table[AvailablePermissionControl.Upload][payloadRoleType],
                                        AvailablePermissionControlTable.Table[AvailablePermissionControl.RenameFolder][payloadRoleType],
                                        payloadRoleType == PayloadObjects.UserRole.ViewerOnly,
                                        payloadRoleType == PayloadObjects.UserRole.Owner,
                                        AvailablePermissionControlTable.Table[AvailablePermissionControl.DeleteFiles][payloadRoleType],
                                        AvailablePermissionControlTable.Table[AvailablePermissionControl.DeleteFolders][payloadRoleType]);
                    }
                    else
                    {
                        _logger.WriteLine(Severity.Error, string.Format("roleId = {0} doesn't exist - returning default Role!",
                                                                        payloadRoleType));
                    }
                }
                else if (payloadFileOrFolder is PayloadObjects.Folder)
                {
                    _logger.WriteLine(Severity.Error, "payloadRole == null in ToRole - returning default Role!");
                }
            }
            catch ( Exception ex )
            {
                _logger.LogException( ex, string.Format( "payloadRole = '{0}' Returning default Role", payloadRole ) );
            }
            // One fallback covers the undefined-id, null-role and exception paths above.
            return role ?? new Role( true, true, true, false, true, true, true);
        }
        /// <summary>
        /// Never returns null: a null payload user yields an empty User. The payload's name field
        /// is stored as Email.
        /// </summary>
        public User ToUser(PayloadObjects.User payloadUser)
        {
            var user = new User();
            if (payloadUser != null)
            {
                user.Email = payloadUser.name;
                user.UserId = payloadUser.userId;
            }
            return user;
        }
        /// <summary>
        /// Returns null when the input is null, or when payload, app or user is null or reading
        /// them throws; the exception is logged with an empty message. UserId is formatted with the
        /// invariant culture so its text does not depend on the machine's locale.
        /// </summary>
        public Profile ToProfile(ProfileData payloadProfileData)
        {
            if (payloadProfileData == null)
            {
                _logger.WriteLine(Severity.Error, "payloadProfileData == null");
                return null;
            }

            Profile profile = null;

            try
            {
                var pl = payloadProfileData.payload;

                profile = new Profile
                {
                    SecureContainerRequired = pl.app.secureContainerRequired,
                    UserId = pl.user.userId.ToString( CultureInfo.InvariantCulture ),
                    UserClientId = pl.consumerId,
                    GettingStartedLink = pl.app.gettingStartedLink,
                    WinHelpLink = pl.app.winHelpLink,
                };
            }
            catch ( Exception ex )
            {
                _logger.LogException( ex, "" );
            }
            return profile;
        }

        /// <summary>
        /// Deserializes a flat list string with the shared JsonHelper settings and copies folders
        /// and files into dictionaries keyed by their ids. Any failure, such as a null payload, a
        /// missing list or a duplicate id that makes ToDictionary throw, is logged. The partly
        /// filled result is still returned, so Folders or Files can be null; for example, a failure
        /// on the files list leaves Folders set and Files null.
        /// </summary>
        public ListCallResult JsonListCallToListCallResult(string jsonListCallContent)
        {
            ListCallResult lcr = new ListCallResult();
            try
            {
                FlatList fl = JsonConvert.DeserializeObject<FlatList>(jsonListCallContent,ServerAccessUtilities.JsonHelper.Settings);

                if (fl == null || fl.payload == null)
                {
                    throw new Exception("Error parsing JSON jsonListCallContent!");
                }
                lcr.Folders = fl.payload.folders.ToDictionary(f => f.folderId);
                lcr.Files = fl.payload.files.ToDictionary(f => f.fileId);
                // no_change is read from "304_no_change"; Convert.ToBoolean maps 0 to false and
                // any other number to true.
                lcr.NoChangeOnServer = Convert.ToBoolean(fl.payload.no_change);
                lcr.ResultHash = fl.payload.result_hash;
            }
            catch ( Exception ex )
            {
                _logger.LogException( ex, "" );
            }
            return lcr;
        }
        /// <summary>
        /// Reads the response through a JsonTextReader with a default JsonSerializer, not the
        /// shared settings used by JsonListCallToListCallResult. Exceptions escape to the caller.
        /// Disposing the StreamReader also closes responseStream.
        /// </summary>
        public ListCallResult GetListCallResult(Stream responseStream, out PayloadObjects.Payload errorPayload)
        {
            ListCallResult lcr = new ListCallResult();
            using (StreamReader reader = new StreamReader(responseStream))
            {
                using (var jsonReader = new JsonTextReader(reader))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    FlatList fl = serializer.Deserialize<FlatList>(jsonReader);

                    if (fl == null || fl.payload == null)
                    {
                        throw new Exception("Error parsing JSON jsonListCallContent!");
                    }

                    // Only an error value of exactly 1 returns null; any other value, including
                    // other non-zero ones, takes the success path.
                    if (fl.error == 1)
                    {
                        errorPayload = fl.payload;
                        return null;
                    }

                    lcr.Folders = fl.payload.folders.ToDictionary(f => f.folderId);
                    lcr.Files = fl.payload.files.ToDictionary(f => f.fileId);
                    lcr.NoChangeOnServer = Convert.ToBoolean(fl.payload.no_change);
                    lcr.ResultHash = fl.payload.result_hash;

                    errorPayload = null;
                }

            }
            return lcr;
        }
        /// <summary>
        /// Returns null, after logging, if the data or its payload is null. Example: error 0 with
        /// an empty location gives IsUpdateAvailable false and no Error.
        /// </summary>
        public CurrentVersion ToCurrentVersion(PayloadObjects.Version.CurrentVersionData currentVersionData)
        {
            CurrentVersion currentVersion = null;

            try
            {
                currentVersion = new CurrentVersion
                {
                    ErrorCode = currentVersionData.error,
                    Location = currentVersionData.payload.location,
                    AutoUpdateEnabled = currentVersionData.payload.autoUpdate
                };
                currentVersion.IsUpdateAvailable = !string.IsNullOrWhiteSpace(currentVersion.Location);

                // With a non-zero error code the location text is copied into Error as the
                // message.
                if ( currentVersion.ErrorCode != 0 ) currentVersion.Error = currentVersion.Location;
            }
            catch ( Exception ex )
            {
                _logger.LogException( ex, "" );
            }
            return currentVersion;
        }

        /// <summary>
        /// Returns null after logging any exception, for example when payloadFolder is null. IsRoot
        /// is a string comparison of parentId with baseDirId.
        /// </summary>
        public RevInfo UploadedFolderToRevInfo(PayloadObjects.Folder payloadFolder, string riPath, string baseDirId)
        {
            try
            {
                // Only the modified value is used, so CreateTime, ModifyTime and TimeStamp are
                // always equal; created is ignored.
                var folderTimeStamp = DateTimeHelper.UnixTimeStampToDateTime(payloadFolder.modified);

                var ri = new RevInfo
                {
                    IsFolder = true,
                    Path = riPath,
                    CreateTime = folderTimeStamp,
                    ModifyTime = folderTimeStamp,
                    TimeStamp = folderTimeStamp,
                    ParentId = payloadFolder.parentId,
                    IsRoot = payloadFolder.parentId == baseDirId,
                    ContinuousSync = payloadFolder.continuousSync,
                    ServerFolderName = payloadFolder.name,
                    FolderId = payloadFolder.folderId,
                    Creator = ToUser( payloadFolder.creator ),
                    UserRole = ToRole( payloadFolder ),
                };
                return ri;
            }
            catch ( Exception ex )
            {
                _logger.LogException( ex, "" );
            }
            return null;
        }

    }
}
