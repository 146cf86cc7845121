/*
 * Holds the chosen attachment restriction with its link expiry and the ACL and expiry-link
 * switches, and translates the restriction into the string form the API expects. A predicate
 * supplied at construction decides which restrictions count as active. Listing and cloning reuse
 * that same delegate, so every copy filters the same way.
 */
using System;
using System.Collections.Generic;
using Gallerel.Sync.Common;

namespace Syncit
{
    public class AttachmentRestrictionSettings
    {
        private readonly Func<AttachmentRestriction, bool> _isActiveAttachmentRestriction;

        public AttachmentRestrictionSettings(AttachmentRestriction attachmentRestriction,
                                             Func<AttachmentRestriction, bool> isActiveAttachmentRestriction,
                                             DateTime defaultLinkExpiry, bool isAclEnabled, bool isExpiryLinkEnabled)
        {
            AttachmentRestriction = attachmentRestriction;
            _isActiveAttachmentRestriction = isActiveAttachmentRestriction;
            // The default expiry only seeds Expire; later changes to Expire replace it, and Clone
            // copies the current value.
            Expire = defaultLinkExpiry;
            IsAclEnabled = isAclEnabled;
            IsExpiryLinkEnabled = isExpiryLinkEnabled;
        }

        public AttachmentRestriction AttachmentRestriction { get; set; }

        public string AttachmentRestrictionApiStyle
        {
            get
            {
                switch (AttachmentRestriction)
                {
                    #region Switch implementation

                    case AttachmentRestriction.VerifyRecipient:
                        return "verify_recipient";

                    case AttachmentRestriction.InternalAndRecipient:
                        return "internal_and_recipient";

                    case AttachmentRestriction.AuthenticateUser:
                        return "auth";

                    case AttachmentRestriction.AnyoneWithLink:
                        return "no_auth";

                    // Any enum member not listed above, or an integer cast to the enum outside its
                    // members, makes the getter throw instead of returning an unmapped value.
                    default:
                        throw new Exception("Unknown AttachmentRestriction. Please add");

                    #endregion Switch implementation
                }
            }
        }

        public DateTime Expire { get; set; }

        public IEnumerable<AttachmentRestriction> GetActiveAttachmentRestrictionNames()
        {
            // Enum.GetValues returns the values ordered by their underlying number. Because the
            // method uses yield, the predicate runs again on each enumeration rather than once
            // when the method is called.
            foreach (object value in Enum.GetValues(typeof (AttachmentRestriction)))
            {
                var actualValue = (AttachmentRestriction) value;
                if (_isActiveAttachmentRestriction(actualValue))
                {
                    yield return actualValue;
                }
            }
        }

        public AttachmentRestrictionSettings Clone()
        {
            return new AttachmentRestrictionSettings(AttachmentRestriction, _isActiveAttachmentRestriction, Expire, IsAclEnabled, IsExpiryLinkEnabled);
        }        

        public bool IsAclEnabled { get; set; }

        public bool IsExpiryLinkEnabled { get; set; }
        
    }
}
