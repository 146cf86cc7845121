namespace Gallerel.L10N.StringRepository.Resources.Common
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class CommonResource
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal CommonResource()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Gallerel.L10N.StringRepository.Resources.Common.CommonResource", typeof(CommonResource).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string AnyoneCan => ResourceManager.GetString("AnyoneCan", resourceCulture);
        public static string AreYouSureYouWantCancelUpload => ResourceManager.GetString("AreYouSureYouWantCancelUpload", resourceCulture);
        public static string AuthenticatedUsersCan => ResourceManager.GetString("AuthenticatedUsersCan", resourceCulture);
        public static string AutoSyncFolder => ResourceManager.GetString("AutoSyncFolder", resourceCulture);
        public static string AwaitingForMd5FromServerFile => ResourceManager.GetString("AwaitingForMd5FromServerFile", resourceCulture);
        public static string BalloonTipDelete => ResourceManager.GetString("BalloonTipDelete", resourceCulture);
        public static string BalloonTipDownloaded => ResourceManager.GetString("BalloonTipDownloaded", resourceCulture);
        public static string BalloonTipUpdateOnClient => ResourceManager.GetString("BalloonTipUpdateOnClient", resourceCulture);
        public static string BalloonTipUpdateOnServer => ResourceManager.GetString("BalloonTipUpdateOnServer", resourceCulture);
        public static string BridafenEditNotificationAppName => ResourceManager.GetString("BridafenEditNotificationAppName", resourceCulture);
        public static string BtnCancel => ResourceManager.GetString("BtnCancel", resourceCulture);
        public static string BtnInstall => ResourceManager.GetString("BtnInstall", resourceCulture);
        public static string CalculatingTotalFilesSizeToMove => ResourceManager.GetString("CalculatingTotalFilesSizeToMove", resourceCulture);
        public static string CantCheckForUpdate => ResourceManager.GetString("CantCheckForUpdate", resourceCulture);
        public static string CantMoveInUseFile => ResourceManager.GetString("CantMoveInUseFile", resourceCulture);
        public static string CantSyncBrAppName => ResourceManager.GetString("CantSyncBrAppName", resourceCulture);
        public static string Caution => ResourceManager.GetString("Caution", resourceCulture);
        public static string CautionMessageForSyncitExit => ResourceManager.GetString("CautionMessageForSyncitExit", resourceCulture);
        public static string CheckingFilesProgress => ResourceManager.GetString("CheckingFilesProgress", resourceCulture);
        public static string CheckingForLockedFiles => ResourceManager.GetString("CheckingForLockedFiles", resourceCulture);
        public static string CleaningSourceFolder => ResourceManager.GetString("CleaningSourceFolder", resourceCulture);
        public static string ClientFileUpdated => ResourceManager.GetString("ClientFileUpdated", resourceCulture);
        public static string ClientVersionExtracted => ResourceManager.GetString("ClientVersionExtracted", resourceCulture);
        public static string ClientVersionUpgradeBrAppName => ResourceManager.GetString("ClientVersionUpgradeBrAppName", resourceCulture);
        public static string ConflictWarnForDownloader => ResourceManager.GetString("ConflictWarnForDownloader", resourceCulture);
        public static string Connected => ResourceManager.GetString("Connected", resourceCulture);
        public static string Connecting => ResourceManager.GetString("Connecting", resourceCulture);
        public static string ConnectingToContainer => ResourceManager.GetString("ConnectingToContainer", resourceCulture);
        public static string ConnectionFound => ResourceManager.GetString("ConnectionFound", resourceCulture);
        public static string ConnectionWithoutVpn => ResourceManager.GetString("ConnectionWithoutVpn", resourceCulture);
        public static string ContainerConnected => ResourceManager.GetString("ContainerConnected", resourceCulture);
        public static string ContainerCreated => ResourceManager.GetString("ContainerCreated", resourceCulture);
        public static string ContainerLocked => ResourceManager.GetString("ContainerLocked", resourceCulture);
        public static string CreateSecureContainerFailed => ResourceManager.GetString("CreateSecureContainerFailed", resourceCulture);
        public static string CreatingAndFormattingVirtualDrive => ResourceManager.GetString("CreatingAndFormattingVirtualDrive", resourceCulture);
        public static string CreatingContainer => ResourceManager.GetString("CreatingContainer", resourceCulture);
        public static string CreatingDestinationTree => ResourceManager.GetString("CreatingDestinationTree", resourceCulture);
        public static string DeletedOnClient => ResourceManager.GetString("DeletedOnClient", resourceCulture);
        public static string DeletedOnServer => ResourceManager.GetString("DeletedOnServer", resourceCulture);
        public static string DeleteMyFolder => ResourceManager.GetString("DeleteMyFolder", resourceCulture);
        public static string DeletingOnClient => ResourceManager.GetString("DeletingOnClient", resourceCulture);
        public static string DeletingOnServer => ResourceManager.GetString("DeletingOnServer", resourceCulture);
        public static string DialogDescription => ResourceManager.GetString("DialogDescription", resourceCulture);
        public static string DLPLockedFileMessage => ResourceManager.GetString("DLPLockedFileMessage", resourceCulture);
        public static string DoNotShowSimilarMessages => ResourceManager.GetString("DoNotShowSimilarMessages", resourceCulture);
        public static string DownloadCanceled => ResourceManager.GetString("DownloadCanceled", resourceCulture);
        public static string Downloaded => ResourceManager.GetString("Downloaded", resourceCulture);
        public static string DownloaderCreateFile => ResourceManager.GetString("DownloaderCreateFile", resourceCulture);
        public static string DownloaderCreateFolder => ResourceManager.GetString("DownloaderCreateFolder", resourceCulture);
        public static string DownloaderDelete => ResourceManager.GetString("DownloaderDelete", resourceCulture);
        public static string DownloaderRename => ResourceManager.GetString("DownloaderRename", resourceCulture);
        public static string DownloaderUpdate => ResourceManager.GetString("DownloaderUpdate", resourceCulture);
        public static string DownloadFailed => ResourceManager.GetString("DownloadFailed", resourceCulture);
        public static string Downloading => ResourceManager.GetString("Downloading", resourceCulture);
        public static string EmailingOrAttachingFileInProgress => ResourceManager.GetString("EmailingOrAttachingFileInProgress", resourceCulture);
        public static string EmailValidationMessage => ResourceManager.GetString("EmailValidationMessage", resourceCulture);
        public static string EncryptingDrive => ResourceManager.GetString("EncryptingDrive", resourceCulture);
        public static string Error => ResourceManager.GetString("Error", resourceCulture);
        public static string Every15Minutes_DropDownBoxValue => ResourceManager.GetString("Every15Minutes_DropDownBoxValue", resourceCulture);
        public static string ExceptionWhileAttemptingRenameFolder => ResourceManager.GetString("ExceptionWhileAttemptingRenameFolder", resourceCulture);
        public static string FileDownloadedButBeingUsedByAnotherProcess => ResourceManager.GetString("FileDownloadedButBeingUsedByAnotherProcess", resourceCulture);
        public static string FileDownloadedButOpened => ResourceManager.GetString("FileDownloadedButOpened", resourceCulture);
        public static string FileNotFoundExceptionOnDoubleRename => ResourceManager.GetString("FileNotFoundExceptionOnDoubleRename", resourceCulture);
        public static string FileScanningOnServer => ResourceManager.GetString("FileScanningOnServer", resourceCulture);
        public static string FileSizeExceedsMaxSizeToSend => ResourceManager.GetString("FileSizeExceedsMaxSizeToSend", resourceCulture);
        public static string FileUploadFailed => ResourceManager.GetString("FileUploadFailed", resourceCulture);
        public static string FileUploadFailedShort => ResourceManager.GetString("FileUploadFailedShort", resourceCulture);
        public static string FileWasQuarantined => ResourceManager.GetString("FileWasQuarantined", resourceCulture);
        public static string FillToField => ResourceManager.GetString("FillToField", resourceCulture);
        public static string FolderDoubleRename => ResourceManager.GetString("FolderDoubleRename", resourceCulture);
        public static string FolderInUseCanntRename => ResourceManager.GetString("FolderInUseCanntRename", resourceCulture);
        public static string FolderName => ResourceManager.GetString("FolderName", resourceCulture);
        public static string FolderRenameandDeleted => ResourceManager.GetString("FolderRenameandDeleted", resourceCulture);
        public static string FolderRenameandDeletedRoot => ResourceManager.GetString("FolderRenameandDeletedRoot", resourceCulture);
        public static string FolderWithSameName => ResourceManager.GetString("FolderWithSameName", resourceCulture);
        public static string HelpPage => ResourceManager.GetString("HelpPage", resourceCulture);
        public static string HelpUserPage => ResourceManager.GetString("HelpUserPage", resourceCulture);
        public static string HoldingProcesses => ResourceManager.GetString("HoldingProcesses", resourceCulture);
        public static string HostNameUnreachable => ResourceManager.GetString("HostNameUnreachable", resourceCulture);
        public static string Hourly_DropDownBoxValue => ResourceManager.GetString("Hourly_DropDownBoxValue", resourceCulture);
        public static string InsufficientDiskSpaceForLogger => ResourceManager.GetString("InsufficientDiskSpaceForLogger", resourceCulture);
        public static string InternalError => ResourceManager.GetString("InternalError", resourceCulture);
        public static string InternalUsersCan => ResourceManager.GetString("InternalUsersCan", resourceCulture);
        public static string InvalidEmailFormatInField => ResourceManager.GetString("InvalidEmailFormatInField", resourceCulture);
        public static string ItemAcLog => ResourceManager.GetString("ItemAcLog", resourceCulture);
        public static string ItemChangedFile => ResourceManager.GetString("ItemChangedFile", resourceCulture);
        public static string ItemExit => ResourceManager.GetString("ItemExit", resourceCulture);
        public static string ItemHelp => ResourceManager.GetString("ItemHelp", resourceCulture);
        public static string ItemLog => ResourceManager.GetString("ItemLog", resourceCulture);
        public static string ItemOpenWebInterface => ResourceManager.GetString("ItemOpenWebInterface", resourceCulture);
        public static string ItemsEnqueuedForSync => ResourceManager.GetString("ItemsEnqueuedForSync", resourceCulture);
        public static string KitedriveNotificationBrAppName => ResourceManager.GetString("KitedriveNotificationBrAppName", resourceCulture);
        public static string LbSyncFolder => ResourceManager.GetString("LbSyncFolder", resourceCulture);
        public static string LoadingDummyLabel => ResourceManager.GetString("LoadingDummyLabel", resourceCulture);
        public static string LockedByOtherUserFileDeleted => ResourceManager.GetString("LockedByOtherUserFileDeleted", resourceCulture);
        public static string LockedByOtherUserFileRenamed => ResourceManager.GetString("LockedByOtherUserFileRenamed", resourceCulture);
        public static string LockedByOtherUserFileUpdated => ResourceManager.GetString("LockedByOtherUserFileUpdated", resourceCulture);
        public static string LockedFileDeleted => ResourceManager.GetString("LockedFileDeleted", resourceCulture);
        public static string LockedFileRenamed => ResourceManager.GetString("LockedFileRenamed", resourceCulture);
        public static string LockingContainer => ResourceManager.GetString("LockingContainer", resourceCulture);
        public static string LockingSecureContainerFailed => ResourceManager.GetString("LockingSecureContainerFailed", resourceCulture);
        public static string LoggerError => ResourceManager.GetString("LoggerError", resourceCulture);
        public static string MainWindowTittle => ResourceManager.GetString("MainWindowTittle", resourceCulture);
        public static string MessageAnotherInstance => ResourceManager.GetString("MessageAnotherInstance", resourceCulture);
        public static string MessageBodyEmpty => ResourceManager.GetString("MessageBodyEmpty", resourceCulture);
        public static string MessageSent => ResourceManager.GetString("MessageSent", resourceCulture);
        public static string MessageUserValidationFailed_AutoRememberPassword_MigrationStatus_Inprogress => ResourceManager.GetString("MessageUserValidationFailed_AutoRememberPassword_MigrationStatus_Inprogress", resourceCulture);
        public static string MessageWaitWhileItemsLoaded => ResourceManager.GetString("MessageWaitWhileItemsLoaded", resourceCulture);
        public static string MessageYou_are_not_connected => ResourceManager.GetString("MessageYou_are_not_connected", resourceCulture);
        public static string MigrationErrors => ResourceManager.GetString("MigrationErrors", resourceCulture);
        public static string MigrationFailed => ResourceManager.GetString("MigrationFailed", resourceCulture);
        public static string MigrationFailedActions => ResourceManager.GetString("MigrationFailedActions", resourceCulture);
        public static string MigrationStarted => ResourceManager.GetString("MigrationStarted", resourceCulture);
        public static string MissingWmiObject => ResourceManager.GetString("MissingWmiObject", resourceCulture);
        public static string MoreButtonLabel => ResourceManager.GetString("MoreButtonLabel", resourceCulture);
        public static string MoveCompleted => ResourceManager.GetString("MoveCompleted", resourceCulture);
        public static string MoveFilesButtonCaption => ResourceManager.GetString("MoveFilesButtonCaption", resourceCulture);
        public static string MovingFileOnServer => ResourceManager.GetString("MovingFileOnServer", resourceCulture);
        public static string MovingFileOnServerCompleted => ResourceManager.GetString("MovingFileOnServerCompleted", resourceCulture);
        public static string MovingFiles => ResourceManager.GetString("MovingFiles", resourceCulture);
        public static string MovingFilesProgress => ResourceManager.GetString("MovingFilesProgress", resourceCulture);
        public static string MovingFolderOnServer => ResourceManager.GetString("MovingFolderOnServer", resourceCulture);
        public static string MovingFolderOnServerCompleted => ResourceManager.GetString("MovingFolderOnServerCompleted", resourceCulture);
        public static string MovingRepositoryFile => ResourceManager.GetString("MovingRepositoryFile", resourceCulture);
        public static string NameOnServerWithInvalidCharacters => ResourceManager.GetString("NameOnServerWithInvalidCharacters", resourceCulture);
        public static string NewBitmapImage => ResourceManager.GetString("NewBitmapImage", resourceCulture);
        public static string NewJournalDocument => ResourceManager.GetString("NewJournalDocument", resourceCulture);
        public static string NewMicrosoftAccessDatabase => ResourceManager.GetString("NewMicrosoftAccessDatabase", resourceCulture);
        public static string NewMicrosoftExcelWorksheet => ResourceManager.GetString("NewMicrosoftExcelWorksheet", resourceCulture);
        public static string NewMicrosoftPowerPointPresentation => ResourceManager.GetString("NewMicrosoftPowerPointPresentation", resourceCulture);
        public static string NewMicrosoftPublisherDocument => ResourceManager.GetString("NewMicrosoftPublisherDocument", resourceCulture);
        public static string NewMicrosoftWordDocument => ResourceManager.GetString("NewMicrosoftWordDocument", resourceCulture);
        public static string NewTextDocument => ResourceManager.GetString("NewTextDocument", resourceCulture);
        public static string NewVersionAvailable => ResourceManager.GetString("NewVersionAvailable", resourceCulture);
        public static string No => ResourceManager.GetString("No", resourceCulture);
        public static string NoFilesAttached => ResourceManager.GetString("NoFilesAttached", resourceCulture);
        public static string NoFilesInRecentlyChangedFiles => ResourceManager.GetString("NoFilesInRecentlyChangedFiles", resourceCulture);
        public static string NoNewVersionAvailable => ResourceManager.GetString("NoNewVersionAvailable", resourceCulture);
        public static string NoRightsToDeleteFolder => ResourceManager.GetString("NoRightsToDeleteFolder", resourceCulture);
        public static string NotConnected => ResourceManager.GetString("NotConnected", resourceCulture);
        public static string NotEnoughFreeSpace => ResourceManager.GetString("NotEnoughFreeSpace", resourceCulture);
        public static string NotEnoughFreeSpaceToSync => ResourceManager.GetString("NotEnoughFreeSpaceToSync", resourceCulture);
        public static string NotEnoughSpace => ResourceManager.GetString("NotEnoughSpace", resourceCulture);
        public static string NotEnoughSpaceForMigration => ResourceManager.GetString("NotEnoughSpaceForMigration", resourceCulture);
        public static string OK => ResourceManager.GetString("OK", resourceCulture);
        public static string OnlyRecipientsCan => ResourceManager.GetString("OnlyRecipientsCan", resourceCulture);
        public static string OpenFileToClose => ResourceManager.GetString("OpenFileToClose", resourceCulture);
        public static string OpenSyncFolder => ResourceManager.GetString("OpenSyncFolder", resourceCulture);
        public static string OpenSyncSettings => ResourceManager.GetString("OpenSyncSettings", resourceCulture);
        public static string PleaseEnterHostName => ResourceManager.GetString("PleaseEnterHostName", resourceCulture);
        public static string PossibleProxyAuthFailure => ResourceManager.GetString("PossibleProxyAuthFailure", resourceCulture);
        public static string QueryingFilesToMove => ResourceManager.GetString("QueryingFilesToMove", resourceCulture);
        public static string QuitButtonCaption => ResourceManager.GetString("QuitButtonCaption", resourceCulture);
        public static string RecipientRequired => ResourceManager.GetString("RecipientRequired", resourceCulture);
        public static string RecyleBinName => ResourceManager.GetString("RecyleBinName", resourceCulture);
        public static string Renamed => ResourceManager.GetString("Renamed", resourceCulture);
        public static string RenamedFolderOnServerWithInvalidCharacters => ResourceManager.GetString("RenamedFolderOnServerWithInvalidCharacters", resourceCulture);
        public static string RenamedFolderOnServerWithInvalidTrailingCharacter => ResourceManager.GetString("RenamedFolderOnServerWithInvalidTrailingCharacter", resourceCulture);
        public static string RenamedOnServer => ResourceManager.GetString("RenamedOnServer", resourceCulture);
        public static string RenameMyFolder => ResourceManager.GetString("RenameMyFolder", resourceCulture);
        public static string RenamingClientFile => ResourceManager.GetString("RenamingClientFile", resourceCulture);
        public static string RenamingClientFolder => ResourceManager.GetString("RenamingClientFolder", resourceCulture);
        public static string RenamingFileOnServer => ResourceManager.GetString("RenamingFileOnServer", resourceCulture);
        public static string RenamingFolderOnServer => ResourceManager.GetString("RenamingFolderOnServer", resourceCulture);
        public static string ReSyncFolder => ResourceManager.GetString("ReSyncFolder", resourceCulture);
        public static string RootDirDenyBrAppName => ResourceManager.GetString("RootDirDenyBrAppName", resourceCulture);
        public static string SecureContainerSettingsChangedMainMessage => ResourceManager.GetString("SecureContainerSettingsChangedMainMessage", resourceCulture);
        public static string SecureContainerSettingsChangedToUseSecureContainer => ResourceManager.GetString("SecureContainerSettingsChangedToUseSecureContainer", resourceCulture);
        public static string SecureContainerSettingsChangedToUseSyncFolder => ResourceManager.GetString("SecureContainerSettingsChangedToUseSyncFolder", resourceCulture);
        public static string SelectFilesToAttach => ResourceManager.GetString("SelectFilesToAttach", resourceCulture);
        public static string SelectionConfirm => ResourceManager.GetString("SelectionConfirm", resourceCulture);
        public static string SendEmailInProgressWindowCannotBeClosed => ResourceManager.GetString("SendEmailInProgressWindowCannotBeClosed", resourceCulture);
        public static string SendFile => ResourceManager.GetString("SendFile", resourceCulture);
        public static string Sending => ResourceManager.GetString("Sending", resourceCulture);
        public static string SendingEmail => ResourceManager.GetString("SendingEmail", resourceCulture);
        public static string ServerError => ResourceManager.GetString("ServerError", resourceCulture);
        public static string ServerFileOverMax => ResourceManager.GetString("ServerFileOverMax", resourceCulture);
        public static string ServerFileTemporarilyUnavailable => ResourceManager.GetString("ServerFileTemporarilyUnavailable", resourceCulture);
        public static string ServerFileUpdated => ResourceManager.GetString("ServerFileUpdated", resourceCulture);
        public static string ServerFileUploaded => ResourceManager.GetString("ServerFileUploaded", resourceCulture);
        public static string ServerFolderOverMax => ResourceManager.GetString("ServerFolderOverMax", resourceCulture);
        public static string SignInMenu => ResourceManager.GetString("SignInMenu", resourceCulture);
        public static string SignInToSeeSC => ResourceManager.GetString("SignInToSeeSC", resourceCulture);
        public static string SignInWindowTittle => ResourceManager.GetString("SignInWindowTittle", resourceCulture);
        public static string SignOutMenu => ResourceManager.GetString("SignOutMenu", resourceCulture);
        public static string SignOutToChange => ResourceManager.GetString("SignOutToChange", resourceCulture);
        public static string SomeFilesRenamed => ResourceManager.GetString("SomeFilesRenamed", resourceCulture);
        public static string SpecialFolderDeny2BrAppName => ResourceManager.GetString("SpecialFolderDeny2BrAppName", resourceCulture);
        public static string SslCertificateProblem => ResourceManager.GetString("SslCertificateProblem", resourceCulture);
        public static string StorageQuotaExceeded => ResourceManager.GetString("StorageQuotaExceeded", resourceCulture);
        public static string SubjectEmpty => ResourceManager.GetString("SubjectEmpty", resourceCulture);
        public static string SuffixRenameFailed => ResourceManager.GetString("SuffixRenameFailed", resourceCulture);
        public static string SyncCompleted => ResourceManager.GetString("SyncCompleted", resourceCulture);
        public static string SyncFolder => ResourceManager.GetString("SyncFolder", resourceCulture);
        public static string SyncFolderDoesNotExist => ResourceManager.GetString("SyncFolderDoesNotExist", resourceCulture);
        public static string SyncLocation => ResourceManager.GetString("SyncLocation", resourceCulture);
        public static string SyncNow => ResourceManager.GetString("SyncNow", resourceCulture);
        public static string SyncStarted => ResourceManager.GetString("SyncStarted", resourceCulture);
        public static string SyncStopped => ResourceManager.GetString("SyncStopped", resourceCulture);
        public static string TitleHelp => ResourceManager.GetString("TitleHelp", resourceCulture);
        public static string To => ResourceManager.GetString("To", resourceCulture);
        public static string UnableToSignIn => ResourceManager.GetString("UnableToSignIn", resourceCulture);
        public static string UnsupportedWindows => ResourceManager.GetString("UnsupportedWindows", resourceCulture);
        public static string Updating => ResourceManager.GetString("Updating", resourceCulture);
        public static string Uploading => ResourceManager.GetString("Uploading", resourceCulture);
        public static string VersionUpdateDisabled => ResourceManager.GetString("VersionUpdateDisabled", resourceCulture);
        public static string Yes => ResourceManager.GetString("Yes", resourceCulture);
        public static string YOUR_SYS_ADMIN => ResourceManager.GetString("YOUR_SYS_ADMIN", resourceCulture);
        public static string YourAccountFolderHasBeenDeleted => ResourceManager.GetString("YourAccountFolderHasBeenDeleted", resourceCulture);
        public static string YourSecureContainerFolder => ResourceManager.GetString("YourSecureContainerFolder", resourceCulture);
    }
}
