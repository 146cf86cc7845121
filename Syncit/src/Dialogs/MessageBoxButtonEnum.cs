namespace Syncit.Dialogs
{
    /// <summary>
    /// Used for "button" enumeration
    /// </summary>
    public enum MessageBoxButtonEnum
    {
        /// <summary>
        /// Names the button sets a custom message box can show.
        /// </summary>
        OK,
        OKCancel,
        Cancel,
        YesNoCancel,
        YesNo
    }
}
