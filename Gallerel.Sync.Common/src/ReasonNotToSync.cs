namespace Gallerel.Sync.Common
{
    /// <summary>
    /// Values are not distinct bits: TempFile (3) equals SystemFile or Hidden and OfficeTemp (5)
    /// overlaps SystemFile, so do not test them with bitwise flags. Values from 129 are plain
    /// sequential codes.
    /// </summary>
    public enum ReasonNotToSync
    {
        SystemFile = 0x00000001,

        Hidden = 0x00000002,

        TempFile = 0x00000003,

        OfficeTemp = 0x00000005,

        Quarantined = 0x00000010,

        AwaitingForMd5FromServer = 0x00000020,

        ForbiddenFileTypeOnServer = 0x00000040,

        TemporarilyUnavailable = 0x00000080,

        ExceedsMaxSizeToUpload = 129,

        ExceedsMaxSizeToSend = 130,

        PathTooLong = 131,

        InvalidChars = 132,

        BackupFile = 133,

        ShortcutFile = 134,

        /// <summary>
        /// Message "The file cannot be synced because the maximum file size that can be synced is 2 GB." in 
        /// case when user uploads a file that exceeds 2 GB.
        /// </summary>
        BigFile = 135,

        // Other names the sync engine uses.
        Quarantine = Quarantined,
        AwaitingMD5FromServer = AwaitingForMd5FromServer,
        DoesnotAllowUpload = ForbiddenFileTypeOnServer,
        NotInAllowFileTypes = ForbiddenFileTypeOnServer,
        ExceedsMaxFileSizeLimit = ExceedsMaxSizeToSend,
        PATH_TOO_LONG = PathTooLong,
        InvalidName = InvalidChars,
        NotSyncableHidden = Hidden,
        NotSyncableSystemfile = SystemFile,
        NeverSyncableSystemFile = ShortcutFile,
        InvalidTempFile = OfficeTemp,
        NotSyncableFilename = TempFile,
        NotSyncablePath = 136,
        NoUpdatePermission = 137
    }
}
