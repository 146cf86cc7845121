/*
 * A TextBox whose template switches between the full text input and a compact view. The compact
 * view shows as many separator-delimited entries as fit, plus a "more" label counting the rest.
 * Width changes and loss of focus run CheckSize, which measures shorter and shorter prefixes
 * through CheckOnFitSize and then picks MoreMode or FullMode. Clicking the compact text or running
 * MoreCommand returns to FullMode. The mode is switched by setting FullModeVisibility and
 * MoreVisibility, while LabelText and MoreText carry the compact view's text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syncit.MVVMCore;
using Gallerel.L10N.StringRepository.Resources.Common;

namespace Syncit.Controls
{
    public class ExtendedItemInput : TextBox
    {
        
        #region Commands

        public static readonly DependencyProperty MoreCommandProperty =
            DependencyProperty.Register("MoreCommand", typeof (ICommand), typeof (ExtendedItemInput),
                new PropertyMetadata(null));

        public ICommand MoreCommand
        {
            get { return (ICommand) GetValue(MoreCommandProperty); }
            set { SetValue(MoreCommandProperty, value); }
        }

        #endregion

        #region WhenFullModeProperties

        public static readonly DependencyProperty FullModeVisibilityProperty =
            DependencyProperty.Register("FullModeVisibility", typeof (Visibility), typeof (ExtendedItemInput),
                new PropertyMetadata(Visibility.Visible));

        public Visibility FullModeVisibility
        {
            get { return (Visibility) GetValue(FullModeVisibilityProperty); }
            set { SetValue(FullModeVisibilityProperty, value); }
        }

        public static readonly DependencyProperty MoreVisibilityProperty =
            DependencyProperty.Register("MoreVisibility", typeof (Visibility), typeof (ExtendedItemInput),
                new PropertyMetadata(Visibility.Collapsed));

        public Visibility MoreVisibility
        {
            get { return (Visibility) GetValue(MoreVisibilityProperty); }
            set { SetValue(MoreVisibilityProperty, value); }
        }

        #endregion

        #region WhenSmallModePropeties

        /// <summary>
        /// The default label counts one hidden entry, formatted from the same resource that
        /// CheckOnFitSize uses.
        /// </summary>
        public static readonly DependencyProperty MoreTextProperty =
            DependencyProperty.Register("MoreText", typeof(String), typeof(ExtendedItemInput),
                new PropertyMetadata(String.Format(CommonResource.MoreButtonLabel, 1)));

        public string MoreText
        {
            get { return (string)GetValue(MoreTextProperty); }
            set { SetValue(MoreTextProperty, value); }
        }

        public static readonly DependencyProperty LabelTextProperty =
            DependencyProperty.Register("LabelText", typeof(String), typeof(ExtendedItemInput),
                new PropertyMetadata(String.Empty));

        public string LabelText
        {
            get { return (string)GetValue(LabelTextProperty); }
            set { SetValue(LabelTextProperty, value); }
        }

        #endregion

        public static readonly DependencyProperty BeforeLabelProperty =
            DependencyProperty.Register("BeforeLabel", typeof(String), typeof(ExtendedItemInput),
                new PropertyMetadata(String.Empty));

        public string BeforeLabel
        {
            get { return (string)GetValue(BeforeLabelProperty); }
            set { SetValue(BeforeLabelProperty, value); }
        }


        /// <summary>
        /// These are template parts resolved in OnApplyTemplate. CheckSize and CheckOnFitSize
        /// dereference _input, _more and _inputColumn, so the template needs parts named TextInput,
        /// More and TextBoxColmn before any resize or focus loss arrives.
        /// </summary>
        TextBox _input;
        Button _more;
        ColumnDefinition _inputColumn;
        TextBlock _replacer;
        /// <summary>
        /// This starts false even though FullModeVisibility defaults to Visible, so the first
        /// FullMode call still runs and focuses the input.
        /// </summary>
        bool _isInFullMode = false;

        public ExtendedItemInput()
        {
            // DefaultStyleKey makes WPF look up the style keyed by this type rather than the
            // TextBox style. MoreCommand is set locally so that it switches back to full mode.
            this.DefaultStyleKey = typeof(ExtendedItemInput);
            MoreCommand = new DelegateCommand(MoreCommandExecute);
        }


        public override void OnApplyTemplate()
        {
            this.SizeChanged += OnSizeChanged;

            _input = GetTemplateChild("TextInput") as TextBox;
            if (_input != null)
            {
                _input.Focus();
                _input.LostFocus += OnTextBoxFocusLost;
            }

            _replacer = GetTemplateChild("TextInputReplacer") as TextBlock;
            if (_replacer != null)
                _replacer.MouseLeftButtonUp += OnReplacerClick;

            _more = GetTemplateChild("More") as Button;
            _inputColumn = GetTemplateChild("TextBoxColmn") as ColumnDefinition;

        }

        public void ClearText()
        {
            if (_input != null)
                _input.Clear();
        }

        void OnReplacerClick(object sender, MouseButtonEventArgs e)
        {
            FullMode();
        }

        void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width affects how much text fits, so changes to height alone are ignored.
            if (e.WidthChanged)
                CheckSize();
        }
        void OnTextBoxFocusLost(object sender, RoutedEventArgs e)
        {
            CheckSize();
        }

        private void CheckSize()
        {
            // A blank input leaves the current mode unchanged.
            if (String.IsNullOrWhiteSpace(_input.Text))
                return;

            // Entries are split on semicolons, commas and spaces, and empty entries are dropped.
            // An indexOfLastFittedEmail equal to emails.Length means everything fits.
            string[] delimiters = new string[] { ";", ",", " " };

            string workingText = Text.Trim();
            string[] emails = workingText.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            int indexOfLastFittedEmail = emails.Length;

            // If the whole text with a label for 0 fits, FullMode follows. Otherwise entries are
            // cut from the end. For "a@x, b@x, c@x", i = 2 cuts from the last "c@x" and tests
            // "a@x, b@x, " with a label for 1. If that fails, i = 1 tests "a@x, " with a label for
            // 2.
            if (emails.Length > 0 && !CheckOnFitSize(workingText, 0))
            {
                indexOfLastFittedEmail = emails.Length - 1;
                for (; indexOfLastFittedEmail > 0; indexOfLastFittedEmail--)
                {
                    int emailsLeft = emails.Length - indexOfLastFittedEmail;

                    int deleteFrom = workingText.LastIndexOf(emails[indexOfLastFittedEmail], StringComparison.CurrentCulture);
                    int lengthToRemove = workingText.Length - deleteFrom;
                    workingText = workingText.Remove(deleteFrom, lengthToRemove);

                    bool fits = CheckOnFitSize(workingText, emailsLeft);

                    if (fits)
                        break;
                }
            }

            // Any value below emails.Length selects MoreMode. This includes 0, reached when even
            // the first entry with its label did not fit; LabelText and MoreText then keep
            // whatever the last successful fit set.
            if (indexOfLastFittedEmail < emails.Length)
            {
                MoreMode();
            }
            else
            {
                FullMode();
            }
        }

        /// <summary>
        /// The candidate text is measured in the input's font and the label in the button's font.
        /// Only when their combined width is strictly below the column's ActualWidth are both
        /// stored in LabelText and MoreText and true returned, so a failed check changes nothing.
        /// </summary>
        private bool CheckOnFitSize(string workingText, int emailsLeft)
        {
            bool result = false;

            FormattedText text = new FormattedText(workingText,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(_input.FontFamily, _input.FontStyle, _input.FontWeight, _input.FontStretch),
            _input.FontSize, Brushes.Black);

            string moreText = String.Format(CommonResource.MoreButtonLabel, emailsLeft);

            FormattedText more = new FormattedText(moreText,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
             new Typeface(_more.FontFamily, _more.FontStyle, _more.FontWeight, _more.FontStretch),
             _more.FontSize, Brushes.Black);

            if (text.Width + more.Width  < _inputColumn.ActualWidth)
            {
                LabelText = workingText;
                MoreText = moreText;
                result = true;
            }

            return result;
        }



        void MoreCommandExecute()
        {
            FullMode();
        }

        /// <summary>
        /// The guard on _isInFullMode stops repeated calls from refocusing the input each time.
        /// </summary>
        void FullMode()
        {
            if (!_isInFullMode)
            {
                MoreVisibility = Visibility.Collapsed;
                FullModeVisibility = Visibility.Visible;
                _input.Focus();

                _isInFullMode = true;
            }
        }

        /// <summary>
        /// This runs with no guard and clears _isInFullMode, so a later FullMode call switches
        /// back.
        /// </summary>
        void MoreMode()
        {
            MoreVisibility = Visibility.Visible;
            FullModeVisibility = Visibility.Collapsed;

            _isInFullMode = false;
        }
    }
}
