namespace Syncit
{
    /// <summary>
    /// Why sign-in was started (logged).
    /// </summary>
    public enum AuthInitiationReason
    {
        UserInvoked
    }
}
