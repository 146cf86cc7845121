namespace Syncit.Authentication
{
    using System;

    using Gallerel.L10N.StringRepository.Resources.ServerErrorsV3;

    using Syncit.MessagesQueuing;

    /// <summary>
    /// The sign-in module's messages: a remote wipe is announced to the user, then handed on.
    /// </summary>
    public class LoginModuleUiVM
    {
        public event Action<string> WipeConfirmed = remoteWipeToken => { };

        public void ShowWipeMessage(string remoteWipeToken)
        {
            MessagesQueue.ShowBlockingMessage(ServerErrorsV3Resource.remote_wipe);
            WipeConfirmed(remoteWipeToken);
        }
    }
}
