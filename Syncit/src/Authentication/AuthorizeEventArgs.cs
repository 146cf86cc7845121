/*
 * Carries the result of an authorization attempt: its state, token, expiry, and user and client
 * identifiers. All of these are fixed at construction because every setter is private.
 */
using System;
using Gallerel.Sync.Common;

namespace Syncit.Authentication
{
    /// <summary>
    /// Authorization Event arguments
    /// </summary>
    public class AuthorizeEventArgs
    {
        /// <summary>
        /// Chains to the full constructor with a null hostname, app id and user client id, so
        /// handlers must allow those three to be null.
        /// </summary>
        public AuthorizeEventArgs(AuthorizationState state, string token, DateTime expire, string userid, string guid)
            : this(state, token, expire, userid, guid, null, null, null)
        {  }

        public AuthorizeEventArgs(AuthorizationState state, string token, DateTime expire,
            string userid, string guid, string hostname, string appid, string userClientId)
        {
            State = state;
            Token = token;
            Expire = expire;
            UserId = userid;
            Guid = guid;
            Hostname = hostname;
            AppId = appid;
            UserClientId = userClientId;
        }

        public AuthorizationState State { get; private set; }

        public string Token { get; private set; }

        public DateTime Expire { get; private set; }

        public string UserId { get; private set; }

        public string Guid { get; private set; }

        /// <summary>
        /// This is null whenever the short constructor was used.
        /// </summary>
        public string Hostname { get; private set; }

        public string AppId { get; private set; }

        public string UserClientId { get; private set; }
        
    }
}
