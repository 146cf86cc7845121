namespace Gallerel.Sync.Common
{
    /// <summary>
    /// The sign-in being handled (IUsersSignIns.HandleSigning).
    /// </summary>
    public class LoginInfo
    {
        public string User { get; set; }

        public string Server { get; set; }

        public GallerelToken Token { get; set; }
    }
}
