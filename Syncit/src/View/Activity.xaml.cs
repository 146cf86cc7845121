namespace Syncit.View
{
    using System.ComponentModel;
    using System.Windows;

    using Syncit.ViewModel;

    /// <summary>
    /// Activity log window. Closing only hides it while CancelClosing is true (until the
    /// program closes).
    /// </summary>
    public partial class Activity : Window
    {
        public Activity()
        {
            InitializeComponent();
        }

        public bool CancelClosing { get; set; } = true;

        public void ClearContent()
        {
            ((ActivityViewModel)DataContext).ClearLogs();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (CancelClosing)
            {
                e.Cancel = true;
                Hide();
            }

            base.OnClosing(e);
        }
    }
}
