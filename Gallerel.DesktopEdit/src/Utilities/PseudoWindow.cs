/*
 * Topmost form whose native handle is created at construction without the form being shown.
 */
using System.Windows.Forms;

namespace Gallerel.DesktopEdit.Utilities
{
    public sealed class PseudoWindow : Form
    {
        public PseudoWindow()
        {
            TopMost = true;
            CreateHandle();
        }
    }
}
