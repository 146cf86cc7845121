/*
 * An email that shares files: recipient, subject, body, file ids and attachments, plus read-only
 * ACL and expiry texts and an expiry switch.
 */
namespace Gallerel.Sync.Common.Interfaces
{
    using System.Collections.ObjectModel;

    public interface IMessage
    {
        string To { get; set; }

        string Subject { get; set; }

        string Body { get; set; }

        string Acl { get; }

        string Expire { get; }

        string[] FilesId { get; set; }

        bool IsExpiryLinkEnabled { get; }

        ObservableCollection<IAttachment> Attachments { get; set; }
    }
}
