/*
 * Converts file, folder, role and user payload objects into the common RevInfo, Role and User
 * types used by the listing code. The file and folder conversions catch any exception, log it and
 * return null. The role conversion falls back to a default role, and the user conversion to an
 * empty User.
 */
using System;
using System.Globalization;
using System.Linq;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Utilities;
using File = Gallerel.Sync.V3Api.PayloadObjects.File;
using UserRole = Gallerel.Sync.V3Api.PayloadObjects.UserRole;

namespace Gallerel.Sync.V3Api.Adapters
{
    public static class RevInfoAdapter
    {
        public static RevInfo ToRevInfo(this File file, ILogger logger)
        {
            RevInfo revInfo = null;
            try
            {
                // AwaitingForMd5FromServer is true when the fingerprint starts with "Generating".
                // A null fingerprint throws here, which makes the method return null. Created and
                // modified times are converted from Unix timestamps.
                revInfo = new RevInfo
                {
                    FileId = file.fileId,
                    FileName = file.name,
                    ParentId = file.parentId,
                    Size = file.size,
                    Md5Sum = file.fingerprint,
                    AwaitingForMd5FromServer = file.fingerprint.StartsWith("Generating"),
                    Quarantined = file.quarantined,
                    TemporarilyUnavailableState = file.temporarilyUnavailable,
                    CreateTime = DateTimeHelper.UnixTimeStampToDateTime(file.created),
                    ModifyTime = DateTimeHelper.UnixTimeStampToDateTime(file.modified),
                    UserRole =
                        file.userRole.ToCommonRole(logger),
                    Creator = file.creator.ToCommonUser()
                };

                // The lock owner fields stay unset unless both modifier and lockedUser are
                // present. The id is formatted with the invariant culture so the text does not
                // vary with the machine's locale.
                if (file.modifier != null && file.lockedUser != null)
                {
                    revInfo.LockOwnerId = file.lockedUser.userId.ToString(CultureInfo.InvariantCulture);
                    revInfo.LockOwnerName = file.lockedUser.name;
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "");
            }

            return revInfo;
        }

        public static RevInfo ToRevInfo(this Folder folder, String baseDirId, ILogger logger)
        {
            RevInfo revInfo = null;
            try
            {
                // IsRoot compares parentId with baseDirId using ordinal string equality.
                // FolderName and ServerFolderName both start as the name sent by the server.
                revInfo = new RevInfo
                {
                    IsFolder = true,
                    FolderId = folder.folderId,
                    ParentId = folder.parentId,
                    IsRoot = folder.parentId == baseDirId,
                    FolderName = folder.name,
                    ServerFolderName = folder.name,
                    ContinuousSync = folder.continuousSync,
                    CreateTime = DateTimeHelper.UnixTimeStampToDateTime(folder.created),
                    ModifyTime = DateTimeHelper.UnixTimeStampToDateTime(folder.modified),
                    UserRole =
                        folder.userRole.ToCommonRole(logger),
                    Creator = folder.creator.ToCommonUser()
                };
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "");
            }

            return revInfo;
        }

        /// <summary>
        /// Casts roleId to UserRole, checks that it is a declared enum value, and builds a Role
        /// from the table. The Upload row is passed twice, followed by the RenameFolder row, the
        /// ViewerOnly and Owner tests, and the DeleteFiles and DeleteFolders rows. Example:
        /// Collaborator gives (true, true, false, false, false, true, false). A null payload, an
        /// undeclared id or a lookup exception all yield the default role.
        /// </summary>
        private static Common.Role ToCommonRole(this PayloadObjects.Role payloadRole, ILogger logger)
        {
            Common.Role role = null;
            try
            {
                if (payloadRole != null)
                {
                    var userRole = (UserRole) payloadRole.roleId;
                    var isDefined = Enum.GetValues(typeof (UserRole)).OfType<UserRole>().Contains(userRole);
                    if (isDefined)
                    {
                        role = new Common.Role(
                            AvailablePermissionControlTable.Table[AvailablePermissionControl.Upload][userRole],
                            AvailablePermissionControlTable.Table[AvailablePermissionControl.Upload][userRole],
                            AvailablePermissionControlTable.Table[AvailablePermissionControl.RenameFolder][userRole],
                            (userRole == UserRole.ViewerOnly),
                            (userRole == UserRole.Owner),
                            AvailablePermissionControlTable.Table[AvailablePermissionControl.DeleteFiles][userRole],
                            AvailablePermissionControlTable.Table[AvailablePermissionControl.DeleteFolders][userRole]);
                    }
                    else
                    {
                        logger.WriteLine(Severity.Debug,
                            String.Format("roleId = {0} doesn't exist - returning default Role!", userRole));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex,
                    String.Format("payloadRole = '{0}' Returning default Role", payloadRole));
            }

            // The default (true, true, true, false, true, true, true) is the same Role that the
            // Owner role produces from the table.
            return role ?? new Common.Role(true, true, true, false, true, true, true);
        }

        /// <summary>
        /// Email is filled from the payload's name field. A null payload gives a User with default
        /// property values.
        /// </summary>
        private static Common.User ToCommonUser(this PayloadObjects.User payloadUser)
        {
            var userObject = new Common.User();
            if (payloadUser != null)
            {
                userObject.Email = payloadUser.name;
                userObject.UserId = payloadUser.userId;
            }
            return userObject;
        }
    }
}
