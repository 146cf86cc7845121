namespace Syncit.View
{
    /// <summary>
    /// Status bar of the main window (DataContext FooterViewModel).
    /// </summary>
    public partial class Footer
    {
        public Footer()
        {
            InitializeComponent();
        }
    }
}
