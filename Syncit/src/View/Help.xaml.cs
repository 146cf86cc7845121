namespace Syncit.View
{
    using System.Windows;

    using Syncit.ViewModel;

    /// <summary>
    /// Help window; shows HelpViewModel.HelpHtml whenever it is set.
    /// </summary>
    public partial class Help : Window
    {
        public Help()
        {
            InitializeComponent();
            var viewModel = new HelpViewModel();
            DataContext = viewModel;
            viewModel.PropertyChanged += (sender, e) => Browser.NavigateToString(viewModel.HelpHtml);
        }
    }
}
