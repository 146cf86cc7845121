/*
 * Carries one queued message and how MessageDialog should present it. Id and
 * EnableOptionToSuppress are fixed by the constructor, and the rest is set afterwards. The dialog
 * checks MoveFile before EnableOptionToSuppress and uses FullPath only when MoveFile is true.
 */
namespace Syncit.MessagesQueuing
{
    using System;

    internal class MessageQueueItem
    {
        internal MessageQueueItem(string id, bool enableOptionToSuppress)
        {
            Id = id;
            EnableOptionToSuppress = enableOptionToSuppress;
        }

        public string Id { get; private set; }
        public bool EnableOptionToSuppress { get; private set; }

        public string Message { get; set; }
        public string SuppressOptionMessage { get; set; }
        public bool MoveFile { get; set; }
        public string FullPath { get; set; }
        public TimeSpan TimeIntervalToSuppress { get; set; }
        public MessageBoxAction Action { get; set; }
        public Model.CustomButtonModel[] CustomButtons { get; set; }
        public Dialogs.MessageBoxButtonEnum DefaultButtons { get; set; }
    }
}
