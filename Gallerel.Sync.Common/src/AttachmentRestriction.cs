/*
 * Four sharing levels for emailed attachment links, from OnlyRecipients (0) to Anyone (3); every
 * later name is an alias that holds the same number as one of those four.
 */
namespace Gallerel.Sync.Common
{
    /// <summary>
    /// Email attachment sharing restriction.
    /// </summary>
    public enum AttachmentRestriction
    {
        OnlyRecipients,

        InternalUsers,

        AuthenticatedUsers,

        Anyone,

        VerifyRecipient = OnlyRecipients,
        OnlyPeopleToWhomIHaveShared = OnlyRecipients,
        InternalAndRecipient = InternalUsers,
        OnlyMyOrganizationCanAccess = InternalUsers,
        Auth = AuthenticatedUsers,
        AuthenticateUser = AuthenticatedUsers,
        EveryBodyWhoIsLoggedInCan = AuthenticatedUsers,
        NoAuth = Anyone,
        AnyoneWithLink = Anyone,
        AnybodyWithTheLinkCan = Anyone
    }
}
