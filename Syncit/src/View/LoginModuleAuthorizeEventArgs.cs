/*
 * Carries the outcome of a sign-in attempt to AuthorizeEvent subscribers: the state, a token whose
 * error field holds the reason on failure, and the computer id.
 */
namespace Syncit.View
{
    using System;

    using Gallerel.Sync.Common;

    public class LoginModuleAuthorizeEventArgs
    {
        /// <summary>
        /// Token and guid are optional, though every call in LoginModuleUi passes both.
        /// </summary>
        public LoginModuleAuthorizeEventArgs(AuthorizationState state, GallerelToken token = null, string guid = "")
        {
            this.State = state;
            this.Token = token;
            this.Guid = guid;
        }

        public AuthorizationState State { get; private set; }
        public GallerelToken Token { get; private set; }
        public string Guid { get; private set; }
    }
}
