/*
 * Names the permission controls in one enum whose members are numbered implicitly.
 */
namespace Gallerel.Sync.V3Api.Adapters {
    /// <summary>
    /// Members count up from zero in declaration order, so InternalUserUsesaLicenseSeat is 0 and
    /// SetFolderQuota is 27; inserting or reordering members shifts the number of every later one.
    /// </summary>
    public enum AvailablePermissionControl {
        InternalUserUsesaLicenseSeat,
        ExternalUserUsesaLicenseSeat,
        ViewFile,
        ViewActivityReport,
        Download,
        SendMessage,
        AddComment,
        SubscribeforNotification,
        Upload,
        Edit,
        ViewPromoteVersions,
        DeleteVersions,
        ViewUsers,
        LockUnlock,
        AssignTasks,
        DeleteFiles,
        ManageDeletedFiles,
        CreateNestedFolder,
        DeleteFolders,
        ManageDeletedFolders,
        RenameFolder,
        PermanentlyDelete,
        EnableDisableSync,
        ManageUsers,
        DeleteEditOthersComments,
        ViewOtherStasks,
        DeleteEditOthersTags,
        SetFolderQuota
    }
}
