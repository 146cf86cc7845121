/*
 * Proxy settings window whose view model receives the password box control itself rather than a
 * bound value.
 */
namespace Syncit.View {
    using System.Windows;
    using Syncit.ViewModel;

    public partial class Proxy : Window {
        public Proxy() {
            this.InitializeComponent();
            this.DataContext = new ProxyViewModel(this.tbProxyPassword);
        }
    }
}
