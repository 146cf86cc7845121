namespace Syncit.View
{
    using System.Windows;

    /// <summary>
    /// Base of secondary windows that are closed when sync stops for a reset.
    /// </summary>
    public class SubWindows : Window
    {
    }
}
