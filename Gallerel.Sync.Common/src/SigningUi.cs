namespace Gallerel.Sync.Common
{
    /// <summary>
    /// What IUsersSignIns.HandleSigning does with the current LoginInfo.
    /// </summary>
    public enum SigningUi
    {
        SignIn,
        LogOut
    }
}
