/*
 * Supplies the help window's data. The title is built on first read from a localized resource and
 * the product name. The help HTML notifies bindings when it changes, and the navigation command is
 * assigned from outside. A static helper fills an HTML template's help-link placeholder only for
 * logged-in users.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows.Input;
using Gallerel.L10N.StringRepository.Resources.Common;

namespace Syncit.ViewModel
{
    /// <summary>
    /// ViewModel for Help Window.
    /// </summary>
    public class HelpViewModel : MVVMCore.BindableBase
    {
        private string _windowTittle;
        private string _helpHtml = string.Empty;

        public string WindowTittle
        {
            get
            {
                // The formatted title is cached and rebuilt only while the stored value is null or
                // whitespace.
                if( string.IsNullOrWhiteSpace( _windowTittle ) )
                {
                    _windowTittle = string.Format( CommonResource.TitleHelp, ComponentsFactory.Brandable.ProductName );
                }
                return _windowTittle;
            }
        }

        /// <summary>
        /// For a logged-in user, BridafenViewModel.WinHelpLink is substituted into the format:
        /// "Open {0}" with link L gives "Open L". Otherwise the format is returned untouched,
        /// placeholders included.
        /// </summary>
        public static string FormatHtmlHelpParameters( string format, bool forLoggedInUser )
        {
            return ( forLoggedInUser
                         ? new StringBuilder().AppendFormat( format, BridafenViewModel.WinHelpLink ).ToString()
                         : format );
        }

        public string HelpHtml
        {
            get
            {
                return _helpHtml;
            }

            set
            {
                // Raises PropertyChanged only on a real change.
                if ( _helpHtml != value )
                {
                    _helpHtml = value;
                    RaisePropertyChanged( "HelpHtml" );
                }
            }
        }

        public ICommand NavigatingCommand { get; set; }

        #region Commands

        /// <summary>
        /// Navigation is always allowed.
        /// </summary>
        public bool CanNavigateCommand( object parameter)
        {
            return true;
        }
        #endregion

        [ExcludeFromCodeCoverage]
        public HelpViewModel()
        {
            
        }
    }
}
