/*
 * Mail settings for sharing links: which attachment restrictions are active, the default
 * restriction, link expiry default and maximum, and on/off switches.
 */
namespace Gallerel.Sync.Common.Interfaces
{
    using System;

    public interface IMailSettings
    {
        bool IsActiveAttachmentRestriction(AttachmentRestriction attachmentRestriction);

        AttachmentRestriction GetDefaultRestriction();

        DateTime DefaultLinkExpiry { get; }

        DateTime MaxLinkExpiry { get; }

        bool IsAclEnabled { get; }

        bool IsExpiryLinkEnabled { get; }
    }
}
