/*
 * Shows a modal message window whose constructors choose the text and which controls appear: OK,
 * Yes/No or Cancel buttons, optional caller-supplied buttons, a button that reveals a file in
 * Explorer, and a suppress check box. Each public constructor first runs the private one, which
 * sets default visibility, localized captions and the product-name title. SetDisplayButtons then
 * overrides the button visibility. Clicking a button sets DialogResult, which closes the window,
 * and ShowDialog turns that result into a plain bool.
 */
namespace Syncit
{
    using Gallerel.L10N.StringRepository.Resources.Common;
    using Gallerel.Sync.Common;
    using MessagesQueuing;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using Gallerel.Sync.Common.Interfaces;
    using Dialogs;
    using MVVMCore;
    using Model;

    /// <summary>
    /// Interaction logic for MessageDialog.xaml
    /// </summary>
    public partial class MessageDialog
    {
        private MessageBoxButtonEnum _displayButtons;

        private MessageDialog()
        {
            this.InitializeComponent();
            OkButton.Visibility = Visibility.Visible;
            YesButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;
            ShowFileButton.Visibility = Visibility.Collapsed;
            ActionCheckBox.Visibility = Visibility.Collapsed;
            OkButton.Content = CommonResource.OK;
            YesButton.Content = CommonResource.Yes;
            NoButton.Content = CommonResource.No;
            Title = ComponentsFactory.Brandable.FullProductName;
        }

        internal MessageDialog(string message, MessageBoxButton messageBoxButton = MessageBoxButton.OK) : this()
        {
            MessageTextBlock.Text = message;
            SetDisplayButtons(messageBoxButton);
            ShowFileButton.Visibility = Visibility.Collapsed;
            ActionCheckBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A Yes/No question with its own title.
        /// </summary>
        internal MessageDialog(string title, string message) : this(message, MessageBoxButton.YesNo)
        {
            // Runs after the chained constructors, so it replaces the product-name title set in
            // the private one.
            Title = title;
        }

        internal MessageDialog(string message, CustomButtonModel[] buttons, MessageBoxButtonEnum messageBoxButton = MessageBoxButtonEnum.OK) : this()
        {
            MessageTextBlock.Text = message;
            SetDisplayButtons(messageBoxButton, buttons);
            ShowFileButton.Visibility = Visibility.Collapsed;
            ActionCheckBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// MoveFile is checked first, so an item with both MoveFile and EnableOptionToSuppress set
        /// gets Yes/No and the show-file button but no check box. The path is kept in Tag for
        /// OnShowFileButtonClick.
        /// </summary>
        internal MessageDialog(MessageQueueItem item) : this()
        {
            MessageTextBlock.Text = item.Message;
            if (item.MoveFile)
            {
                SetDisplayButtons(MessageBoxButton.YesNo);
                ShowFileButton.Visibility = Visibility.Visible;
                ShowFileButton.Tag = item.FullPath;
                ActionCheckBox.Visibility = Visibility.Collapsed;
            }
            else if (item.EnableOptionToSuppress)
            {
                SetDisplayButtons(MessageBoxButton.OK);
                ActionCheckBox.Visibility = Visibility.Visible;
                ActionCheckBox.Content = item.SuppressOptionMessage;
            }
            else
            {
                SetDisplayButtons(MessageBoxButton.OK);
                ShowFileButton.Visibility = Visibility.Collapsed;
                ActionCheckBox.Visibility = Visibility.Collapsed;
            }
        }

        private void SetDisplayButtons(MessageBoxButton messageBoxButton)
        {
            // The cast keeps the numeric value, so each MessageBoxButton maps to the
            // MessageBoxButtonEnum member with the same number.
            SetDisplayButtons((MessageBoxButtonEnum)messageBoxButton, null);
        }

        //Change default captions for buttons Yes, No, OK
        public string YesButtonCaption
        {
            set { YesButton.Content = value; }
        }

        public string NoButtonCaption
        {
            set { NoButton.Content = value; }
        }

        public string OkButtonCaption
        {
            set { OkButton.Content = value; }
        }

        /// <summary>
        /// Hides Window.ShowDialog, so only callers holding a MessageDialog reference get this bool
        /// version. A Win32Exception from showing the window is logged and yields false. Closing
        /// the window without a button also yields false, since the result is then not true.
        /// </summary>
        public new bool ShowDialog()
        {
            bool? show = null;

            try { show = base.ShowDialog(); }
            catch (Win32Exception ex) { ComponentsFactory.Logger.LogException(ex); }
            finally
            {
                // With the suppress check box shown, a confirmed dialog reports the box instead:
                // OK with the box unticked returns false, and OK with it ticked returns true.
                if (show.HasValue && show.Value && ActionCheckBox.Visibility == Visibility.Visible)
                {
                    show = ActionCheckBox.IsChecked == true;
                }
            }
            return show == true;
        }

        private void OnShowFileButtonClick(object sender, RoutedEventArgs e)
        {
            string arg = string.Empty;
            if (ShowFileButton.Tag != null)
            {
                arg = ShowFileButton.Tag.ToString();
            }
            // Opens Explorer with the file selected. With no Tag, the argument is /select followed
            // by an empty quoted path.
            Process.Start("explorer.exe", "/select, \"" + arg + "\"");
        }

        private void OnNoButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnYesButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modally shown window closes it and becomes the value that
            // base.ShowDialog returns.
            DialogResult = true;
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        private void SetDisplayButtons(MessageBoxButtonEnum value, CustomButtonModel[] buttons = null)
        {
            //Adding custom buttons if any
            if (buttons != null)
            {
                
                // Each custom button's Command is replaced by a DelegateCommandsCollection holding
                // the caller's command and a DelegateCommand that sets DialogResult to true. The
                // button model is then added to the CustomButtons items control.
                foreach (CustomButtonModel button in buttons)
                {
                    var row = button;
                    var innerCommand = row.Command;
                    row.Command = new  DelegateCommandsCollection(innerCommand, new DelegateCommand(() => DialogResult = true));
                    CustomButtons.Items.Add(row);
                }
            }
            // Custom buttons are added alongside the standard buttons chosen below, not instead of
            // them.
            _displayButtons = value;
            switch (_displayButtons)
            {
                case MessageBoxButtonEnum.OK:
                    OkButton.Visibility = Visibility.Visible;
                    YesButton.Visibility = Visibility.Collapsed;
                    NoButton.Visibility = Visibility.Collapsed;
                    CancelButton.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxButtonEnum.YesNo:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    OkButton.Visibility = Visibility.Collapsed;
                    CancelButton.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxButtonEnum.Cancel:
                    CancelButton.Visibility = Visibility.Visible;
                    YesButton.Visibility = Visibility.Collapsed;
                    NoButton.Visibility = Visibility.Collapsed;
                    OkButton.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButtonEnum.OKCancel:
                case MessageBoxButtonEnum.YesNoCancel:
                    // Only the OK, YesNo and Cancel layouts can be shown; these two combinations
                    // throw.
                    throw new Exception("Cancel button is not implemented!");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
