/*
 * Holds a fixed lookup that says, for each permission control and each of five user roles, whether
 * that role may perform the control. A static constructor fills the table once, and the Table
 * property exposes it. Callers index it first by control, then by role, and get a Boolean.
 * RevInfoAdapter's role conversion reads the Upload, RenameFolder, DeleteFiles and DeleteFolders
 * rows to build a common role. Nothing in this class changes the entries after construction.
 */
using System;
using System.Collections.Generic;
using Gallerel.Sync.V3Api.PayloadObjects;

namespace Gallerel.Sync.V3Api.Adapters
{
    // SAMP: Permission Controls = Actions a role can perform
    public static class AvailablePermissionControlTable
    {
        /// <summary>
        /// The runtime runs this constructor once, before the first access to Table, so every
        /// reader sees the fully built table. An exception thrown here would surface as a
        /// TypeInitializationException on each later access to the class.
        /// </summary>
        static AvailablePermissionControlTable()
        {
            // There are twenty-eight controls, and each maps Downloader, Collaborator, Manager,
            // Owner and ViewerOnly to a flag. The rows form a ladder: each control ViewerOnly has
            // (InternalUserUsesaLicenseSeat, ViewFile, ViewActivityReport) Downloader also has,
            // each Downloader control Collaborator has, and Collaborator's set lies inside
            // Manager's. Manager and Owner agree on every row. Collaborator is refused
            // CreateNestedFolder, DeleteFolders, ManageDeletedFolders, RenameFolder,
            // PermanentlyDelete, EnableDisableSync, ManageUsers, both DeleteEditOthers rows and
            // SetFolderQuota. SetFolderQuota is false for all five roles. A new control needs an
            // entry for every role, because lookups use the indexer.
            Table = new Dictionary<AvailablePermissionControl, Dictionary<UserRole, Boolean>>
            {
                {
                    AvailablePermissionControl.InternalUserUsesaLicenseSeat,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, true},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, true}
                    }
                },
                {
                    AvailablePermissionControl.ExternalUserUsesaLicenseSeat,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.ViewFile,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, true},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, true}
                    }
                },
                {
                    AvailablePermissionControl.ViewActivityReport,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, true},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, true}
                    }
                },
                {
                    AvailablePermissionControl.Download,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, true},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.SendMessage,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, true},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.AddComment,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, true},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.SubscribeforNotification,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, true},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.Upload,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.Edit,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.ViewPromoteVersions,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.DeleteVersions,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.ViewUsers,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, true},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.LockUnlock,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.AssignTasks,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.DeleteFiles,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.ManageDeletedFiles,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.CreateNestedFolder,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.DeleteFolders,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.ManageDeletedFolders,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.RenameFolder,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.PermanentlyDelete,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.EnableDisableSync,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.ManageUsers,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.DeleteEditOthersComments,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.ViewOtherStasks,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, true},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.DeleteEditOthersTags,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, true},
                        {UserRole.Owner, true},
                        {UserRole.ViewerOnly, false}
                    }
                },
                {
                    AvailablePermissionControl.SetFolderQuota,
                    new Dictionary<UserRole, Boolean>
                    {
                        {UserRole.Downloader, false},
                        {UserRole.Collaborator, false},
                        {UserRole.Manager, false},
                        {UserRole.Owner, false},
                        {UserRole.ViewerOnly, false}
                    }
                }
            };
        }

        /// <summary>
        /// Only the static constructor assigns this property, so the reference never changes. The
        /// outer and inner Dictionary objects are still ordinary mutable dictionaries, so a change
        /// made through them is seen by every later lookup, including the role conversion. Example:
        /// Table[AvailablePermissionControl.Download][UserRole.ViewerOnly] is false, while the
        /// Downloader entry of that row is true. An enum value with no row, or a role with no inner
        /// entry, throws KeyNotFoundException rather than returning false.
        /// </summary>
        public static Dictionary<AvailablePermissionControl, Dictionary<UserRole, Boolean>> Table { get; private set; }
    }
}
