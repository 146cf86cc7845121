/*
 * Turns a ConflictQueueItem into the display strings the conflict dialog shows for the server and
 * client copies of a file. Server values come from ServerRevInfo; client values come from the
 * item's file length, its last write time and LocalRevInfo. The parameterless constructor builds a
 * fixed sample item, so the view model can be created without real data.
 */
namespace Syncit.Dialogs
{
    using System;
    using System.Globalization;
    using Gallerel.Sync.Common;
    using Gallerel.Utilities;
    public class ConflictDialogViewModel
    {
        private readonly ConflictQueueItem _conflictQueueItem;
        public ConflictDialogViewModel(ConflictQueueItem conflictQueueItem)
        {
            _conflictQueueItem = conflictQueueItem;
        }

        public ConflictDialogViewModel()
        {
            var info1 = new RevInfo
            {
                Creator = new User { Email = "Server.User@sample.example" },
                TimeStamp = DateTime.Now - TimeSpan.FromDays(3),
                Size = 666
            };

            var info2 = new RevInfo
            {
                Creator = new User { Email = "Client.User@sample.example" },
                TimeStamp = DateTime.Now,
                Size = 711
            };

            _conflictQueueItem = new ConflictQueueItem(info2, info1, @"C:\Somefolder\1.txt", 666, DateTime.Now);
        }

        public string ServerSize
        {
            get { return _conflictQueueItem.ServerRevInfo.Size.ToMemorySizeString(); }
        }
        public string ServerUser
        {
            get { return _conflictQueueItem.ServerRevInfo.Creator.Email; }
        }
        public string ServerTime
        {
            get
            {
                DateTime dateTime = _conflictQueueItem.ServerRevInfo.TimeStamp;
                // Server time is converted to local time before formatting, while ClientTime below
                // is formatted as stored.
                return dateTime.ToLocalTime().ToString(CultureInfo.CurrentCulture);
            }
        }

        public string ClientSize
        {
            get
            {
                // A length of -1 yields an empty string: |-1 - (-1)| = 0, which is not above
                // Constants.Tolerance. A length of 711 gives 712, so it is formatted.
                if (Math.Abs(_conflictQueueItem.ClientFileLength - (-1)) > Constants.Tolerance)
                {
                    return _conflictQueueItem.ClientFileLength.ToMemorySizeString();
                }
                return string.Empty;
            }
        }
        public string ClientUser
        {
            get
            {
                // Empty when the item has no local revision info.
                if (_conflictQueueItem.LocalRevInfo != null)
                {
                    return _conflictQueueItem.LocalRevInfo.Creator.Email;
                }

                return string.Empty;
            }
        }
        public string ClientTime
        {
            get { return _conflictQueueItem.ClientFileLastWriteTime.ToString(CultureInfo.CurrentCulture); }
        }
    }
}
