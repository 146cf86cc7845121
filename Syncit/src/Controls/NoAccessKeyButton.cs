/*
 * A Button that calls WpfUtilities.TurnRecognizesAccessKeyOff on itself before applying its base
 * template.
 */
namespace Syncit.Controls
{
    #region References

    using System.Windows.Controls;

    using Gallerel.Utilities;

    #endregion

    public class NoAccessKeyButton : Button
    {
        public override void OnApplyTemplate()
        {
            WpfUtilities.TurnRecognizesAccessKeyOff(this);
            base.OnApplyTemplate();
        }
    }
}
