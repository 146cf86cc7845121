/*
 * Sign-in states with five base values, NotAuthorized (0) to SslError (4). The aliases reuse those
 * numbers, and the names from Initial on get new numbers.
 */
namespace Gallerel.Sync.Common
{
    #region AuthorizationState

    public enum AuthorizationState
    {
        NotAuthorized, // 0

        Attempting, // 1

        Authorized, // 2

        Rejected,

        SslError,

        UnAuthorized = NotAuthorized,
        Authorizing = Attempting,
        Authenticated = Authorized,
        Complete = Authorized,
        Connected = Authorized,
        Succeed = Authorized,
        EmployeeLvl = Authorized,
        Failed = Rejected,
        SslCertificateProblem = SslError,
        /// <summary>
        /// Initial takes the number after SslCertificateProblem, which is SslError (4), so it is 5
        /// and the names below it count on to 12.
        /// </summary>
        Initial,
        NeedReAuthorization,
        Expired,
        ServerWiped,
        Blocked,
        Error,
        SdkNotSupported
    }

    #endregion
}
