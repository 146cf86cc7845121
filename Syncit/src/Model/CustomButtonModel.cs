/*
 * Pairs a caption text with an ICommand for one button.
 */
namespace Syncit.Model
{
    using System.Windows.Input;

    public class CustomButtonModel
    {
        public ICommand Command { get; set; }
        public string Text { get; set; }
    }
}
