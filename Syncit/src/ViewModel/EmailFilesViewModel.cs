/*
 * Backs a WPF window that emails files: it holds recipients, subject, body and an observable list
 * of attachments, validates them through IDataErrorInfo, and sends through
 * ComponentsFactory.Server. A dictionary of per-field verification items is refilled by the
 * indexer and by the attachment-change handler, then folded into the Error status text, whose
 * colour comes from the highest severity found. WindowState moves to AttachingFiles when a send
 * starts, to Sending on the server's start event, and back to UserInput on completion, error or
 * invalid access; command guards and enabled flags read it. InitializeViewModelExecute must run
 * first to hook the server events and load the restriction settings on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Gallerel.Utilities.PInvoke;
using Syncit.MessagesQueuing;
using Syncit.MVVMCore;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Syncit.View;
using System.Diagnostics.CodeAnalysis;

namespace Syncit.ViewModel
{
    /// <summary>
    /// The IDataErrorInfo indexer is where validation runs: WPF queries it per bound property name,
    /// and each query also refreshes the status line.
    /// </summary>
    public class EmailFilesViewModel : ViewModelBase, IMessage, IDataErrorInfo
    {
        /// <summary>
        /// Backing flag for IsNeedToClose; it becomes true after a confirmed cancel, a successful
        /// send or an invalid-access event.
        /// </summary>
        bool isNeedToClose;

        /// <summary>
        /// A null value means the field has no problem. The constructor seeds one key per FieldName
        /// constant, keyed by the constant's field name; writes through the dictionary indexer add
        /// any key that is missing.
        /// </summary>
        readonly Dictionary<string, FieldVerificationItem> _fieldsVerificationResult = new Dictionary<string, FieldVerificationItem>();
        /// <summary>
        /// Sample recipients, used only to fill the designer view.
        /// </summary>
        const string TestEmails = "anna.berg@mail.example, tom.reyes@mail.example, lena.marsh@mail.example, oscar.holt@mail.example";

        string _to;
        string _subject;
        string _body;
        string _statusMessage = string.Empty;

        bool _isNotValidMail;
        ObservableCollection<IAttachment> _attachments;
        EmailWindowState _windowState;
        AttachmentRestrictionSettings _attachmentRestrictionSettings;
        /// <summary>
        /// Severity that picks BrushForStatus. BuildStatusMessage or SetStatus sets it, and it must
        /// be set before Error changes because the Error setter raises the brush notification.
        /// </summary>
        private ItemSeverity _messageItemSeverity = ItemSeverity.Message;

        /// <summary>
        /// Constants used as verification keys. The To value also equals the bound property name
        /// that the indexer checks.
        /// </summary>
        private class FieldName
        {
            public const string To = "To";
            public const string Message = "Body";
            public const string Subject = "Subject";
            public const string Attachment = "Attachment";
            /// <summary>
            /// Key that holds the "no files attached" error written by CheckOtherFields.
            /// </summary>
            public const string SubjectMessageAttachment = "SubjectMessageAttachment";
        }
        public EmailFilesViewModel()
        {
            // The collection is created before the handler is attached, so every later add, remove
            // or clear revalidates the form.
            Attachments = new ObservableCollection<IAttachment>();
            Attachments.CollectionChanged += OnAttachmentsCollectionChanged;
            {
                //Fill dictionaty with fields that need to validate
                foreach (FieldInfo field in typeof(FieldName).GetFields())
                {
                    // GetFields returns the public const fields, and field.Name is the constant's
                    // name, not its value. For Message the value "Body" differs, so writes through
                    // FieldName.Message create a separate "Body" entry, while the other four names
                    // equal their values.
                    _fieldsVerificationResult.Add(field.Name, null);
                }
            }
            // Both drag commands can run only while WindowState is UserInput;
            // DeleteAttachmentCommand and the others have no guard.
            PreviewDragOverCommand = new DelegateCommand<DragEventArgs>(PreviewDragOver, CanPreviewDragOver);
            DropCommand = new DelegateCommand<DragEventArgs>(Drop, CanDrop);
            DeleteAttachmentCommand = new DelegateCommand<AttachmentViewModel>(DeleteAttachedFile);
            SendMailCommand = new DelegateCommand(SendMailExecute);
            AttachmentRestrictionCommand = new DelegateCommand(AttachmentRestrictionExecute);
            AddFilesCommand = new DelegateCommand(AddFilesExecute);
            CancelCommand = new DelegateCommand(CancelExecute);
            
            // Design-time sample values are written to the backing fields, so no change
            // notifications fire for them.
            if (WpfUtilities.IsInDesignMode)
            {
                /* Fill for design view */
                _to = "TO@.test.com," + TestEmails;
                _subject = @"Germany Routs Brazil 7-1, Reaches World Cup Final";
                _body =
                    @"Nobody ever expected this.
                          The Germans tore apart Brazil's porous defense time and time again Tuesday, routing the hosts 7-1 in the World Cup semifinals, 
                          the largest margin of defeat at this stage in the history of the tournament.
                          'We wanted to make the people happy ... unfortunately we couldn't,' said Brazil defender David Luiz, who had scored in each of the
                          last two matches. 'We apologize to all Brazilians.'
                          The astounding scoreline is sure to overshadow Miroslav Klose's record-setting 16th career World Cup goal. 
                          The strike pushed Klose past Brazil great Ronaldo, who was at the Mineirao Stadium on Tuesday as the Germans advanced to their eighth World Cup final.
                          Germany will face either Argentina or the Netherlands on Sunday at the Maracana Stadium in Rio de Janeiro with a 
                          chance to win for the fourth time.";

                // Takes the first three files from a system folder as sample attachments. The loop
                // breaks once the count passes 2, and each Add runs
                // OnAttachmentsCollectionChanged.
                string[] filesPath = Directory.GetFiles(@"C:\Windows", "*.*", SearchOption.TopDirectoryOnly);
                foreach (string s in filesPath)
                {
                    Attachments.Add(new AttachmentViewModel(s));
                    if (Attachments.Count > 2)
                        break;
                }
                // This runs after the adds, so the sample error survives the status rebuilds that
                // those adds triggered. Severity is set before Error so the designer shows the red
                // brush.
                _messageItemSeverity = ItemSeverity.Error;
                Error = "Sample Error";
            }
        }

        public ICommand CancelCommand { get; private set; }

        public ICommand AddFilesCommand { get; private set; }

        public ICommand AttachmentRestrictionCommand { get; private set; }

        public ICommand SendMailCommand { get; private set; }

        public ICommand DeleteAttachmentCommand { get; private set; }

        public ICommand PreviewDragOverCommand { get; private set; }

        public ICommand DropCommand { get; private set; }

        /// <summary>
        /// Dereferences AttachmentRestrictionSettings, which stays null until
        /// SetupAttachmentRestrictionSettings finishes, so it must not be read before then.
        /// </summary>
        public string Acl
        {
            get { return AttachmentRestrictionSettings.AttachmentRestrictionApiStyle; }
        }

        public string Expire
        {
            // Formats the expiry as zero-padded year-month-day, unlike
            // AttachmentRestrictionMessage, which uses the long date form.
            get { return AttachmentRestrictionSettings.Expire.ToString("yyyy-MM-dd"); }
        }

        public bool IsExpiryLinkEnabled
        {
            get { return AttachmentRestrictionSettings.IsExpiryLinkEnabled; }
        }


        /// <summary>
        /// The private setter raises the notification only when the value changes, so setting true
        /// twice notifies once.
        /// </summary>
        public bool IsNeedToClose
        {
            get
            {
                return isNeedToClose;
            }
            private set
            {
                if (isNeedToClose != value)
                {
                    isNeedToClose = value;
                    RaisePropertyChanged("IsNeedToClose");
                }
            }
        }

        /// <summary>
        /// The setter only notifies; the To checks happen when the binding then queries this["To"].
        /// </summary>
        public string To
        {
            get { return _to; }
            set
            {
                if (_to != value)
                {
                    _to = value;
                    RaisePropertyChanged("To");
                }
            }
        }

        public string Subject
        {
            get { return _subject; }
            set
            {
                if (_subject != value)
                {
                    _subject = value;
                    RaisePropertyChanged("Subject");
                }
            }
        }

        public string Body
        {
            get { return _body; }
            set
            {
                if (_body != value)
                {
                    _body = value;
                    RaisePropertyChanged("Body");
                }
            }
        }

        /// <summary>
        /// The restriction text is used as a format string and receives the long expiry date as
        /// argument 0. The result is empty while the settings are null, or when the restriction
        /// maps to no text.
        /// </summary>
        public string AttachmentRestrictionMessage
        {
            get
            {
                string message = string.Empty;
                if (AttachmentRestrictionSettings != null)
                {
                    message = AttachmentRestrictionsToCanText(AttachmentRestrictionSettings.AttachmentRestriction);
                    message = string.Format(message, AttachmentRestrictionSettings.Expire.ToLongDateString());
                }
                return message;
            }
        }

        /// <summary>
        /// Replacing the collection notifies the view, but the CollectionChanged subscription made
        /// in the constructor stays on the first instance.
        /// </summary>
        public ObservableCollection<IAttachment> Attachments
        {
            get
            {
                return _attachments;
            }
            set
            {
                if (!ReferenceEquals(_attachments, value))
                {
                    _attachments = value;
                    RaisePropertyChanged("Attachments");
                    RaisePropertyChanged(() => TextBlockDropFilesHereVisibility);
                }
            }
        }

        /// <summary>
        /// All three must hold: UserInput mode, no To entry (empty or badly formatted recipients
        /// both set one), and at least one attachment. For example, valid recipients with zero
        /// files returns false.
        /// </summary>
        public bool IsSendButtonEnabled
        {
            get
            {
                if (WindowState != EmailWindowState.UserInput)
                {
                    return false;
                }
                if (_fieldsVerificationResult[FieldName.To] == null && Attachments.Any())
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Collapsed when files are attached or when Shell32.IsUserAnAdmin reports an
        /// administrator; in the designer it is always visible.
        /// </summary>
        public Visibility TextBlockDropFilesHereVisibility
        {
            get
            {
                if (WpfUtilities.IsInDesignMode)
                {
                    return Visibility.Visible;
                }
                if (Attachments.Any())
                {
                    return Visibility.Collapsed;
                }
                if (Shell32.IsUserAnAdmin())
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility AttachmentsVisibility
        {
            get
            {
                if (!Attachments.Any())
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }

        }

        /// <summary>
        /// Needs UserInput mode and loaded settings, and then at least one of ACL or link expiry
        /// enabled.
        /// </summary>
        public bool IsAttachmentRestrictionsDialogEnabled
        {
            get
            {
                if ((WindowState != EmailWindowState.UserInput)|| (_attachmentRestrictionSettings == null))

                {
                    return false;
                }
                return _attachmentRestrictionSettings.IsAclEnabled || _attachmentRestrictionSettings.IsExpiryLinkEnabled;
            }
        }

        public bool InUserInputMode
        {
            get { return WindowState == EmailWindowState.UserInput; }
        }

        public bool InUserInputModeOrAttachingFilesMode
        {
            get { return (WindowState == EmailWindowState.UserInput) || (WindowState == EmailWindowState.AttachingFiles); }
        }

        /// <summary>
        /// Only a real change raises InUserInputModeOrAttachingFilesMode and calls UpdateAllField,
        /// so setting the same state twice does nothing.
        /// </summary>
        public EmailWindowState WindowState
        {
            get
            {
                return _windowState;
            }
            set
            {
                if (_windowState != value)
                {
                    _windowState = value;
                    RaisePropertyChanged(() => InUserInputModeOrAttachingFilesMode);
                    UpdateAllField();
                }
            }
        }

        /// <summary>
        /// The setter compares by reference and only raises AttachmentRestrictionMessage;
        /// SetupAttachmentRestrictionSettings raises the dialog-enabled flag itself.
        /// </summary>
        public AttachmentRestrictionSettings AttachmentRestrictionSettings
        {
            get
            {
                return _attachmentRestrictionSettings;
            }
            set
            {
                if (!ReferenceEquals(_attachmentRestrictionSettings, value))
                {
                    _attachmentRestrictionSettings = value;
                    RaisePropertyChanged(() => AttachmentRestrictionMessage);
                }
            }
        }

        public string[] FilesId { get; set; }

        /// <summary>
        /// Subscribes to the four server events that drive WindowState and closing. The settings
        /// load runs through Task.Run, so AttachmentRestrictionSettings and the properties that
        /// read it are null or empty until it completes.
        /// </summary>
        internal override void InitializeViewModelExecute()
        {
            ComponentsFactory.Server.EmailFilesCompletedSuccessfully += OnEmailFilesCompletedSuccessfully;
            ComponentsFactory.Server.EmailFilesError += OnEmailFilesError;
            ComponentsFactory.Server.SendingMessageStarted += OnSendingMessageStarted;
            ComponentsFactory.Server.InvalidAccess += OnInvalidAccess;

            Task.Run(() =>
            {
                SetupAttachmentRestrictionSettings();
            });
        }

        /// <summary>
        /// Decides whether cancel may close the window. UserInput closes at once. AttachingFiles
        /// asks the user and, on yes, returns to UserInput, stops attaching and logs. Sending shows
        /// a notice and returns false. Any other state throws ArgumentOutOfRangeException.
        /// </summary>
        public bool NeedToClose()
        {
            bool needToClose = false;
            switch (WindowState)
            {
                case EmailWindowState.UserInput:
                    needToClose = true;
                    break;

                case EmailWindowState.AttachingFiles:
                    {
                        MessageDialog messageDialog = new MessageDialog(CommonResource.AreYouSureYouWantCancelUpload,
                            MessageBoxButton.YesNo);

                        bool result = messageDialog.ShowDialog();
                        if (result)
                        {
                            needToClose = true;

                            // State is reset to UserInput before the server is told to stop
                            // attaching.
                            WindowState = EmailWindowState.UserInput;

                            ComponentsFactory.Server.StopAttachingFiles();

                            ComponentsFactory.Logger.WriteLine(Severity.Debug,
                                "Send File Canceled by User");
                        }
                    }
                    break;

                case EmailWindowState.Sending:
                    MessagesQueue.Instance.ShowAlways(CommonResource.SendEmailInProgressWindowCannotBeClosed);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return needToClose;
        }

        /// <summary>
        /// Starts from local defaults: expiry 30 days from now, every restriction active, ACL and
        /// expiry enabled, recipients-only access. Server values replace them only outside design
        /// mode, when connected and authorized, and when GetMailSettings returns non-null.
        /// </summary>
        public void SetupAttachmentRestrictionSettings()
        {
            DateTime expire = DateTime.Now + TimeSpan.FromDays(30);
            // The default predicate reports every restriction as active.
            Func<AttachmentRestriction, bool> IsActiveAttachmentRestriction =
                (restriction) => (true);
            bool isAclEnabled = true;
            bool isExpiryLinkEnabled = true;

            AttachmentRestriction attachmentRestriction = AttachmentRestriction.OnlyPeopleToWhomIHaveShared;
            if (!WpfUtilities.IsInDesignMode && ComponentsFactory.Server.ConnectedToServerAndAuthorized)
            {
                IMailSettings mailSettings = ComponentsFactory.Server.GetMailSettings(false);
                if (mailSettings != null)
                {
                    expire = mailSettings.DefaultLinkExpiry;
                    IsActiveAttachmentRestriction = mailSettings.IsActiveAttachmentRestriction;
                    isAclEnabled = mailSettings.IsAclEnabled;
                    isExpiryLinkEnabled = mailSettings.IsExpiryLinkEnabled;
                    attachmentRestriction = mailSettings.GetDefaultRestriction();
                }
            }
            // The setter raises AttachmentRestrictionMessage; the next line separately raises the
            // dialog flag, whose getter also depends on these settings.
            AttachmentRestrictionSettings = new AttachmentRestrictionSettings(attachmentRestriction, IsActiveAttachmentRestriction, expire, isAclEnabled, isExpiryLinkEnabled);
            RaisePropertyChanged(() => IsAttachmentRestrictionsDialogEnabled);
        }

        /// <summary>
        /// Text fields are cleared through their backing fields, so no per-property notifications
        /// fire. Clear raises CollectionChanged and revalidates, and UpdateAllField is called
        /// explicitly because the WindowState setter calls it only when the state actually changes.
        /// </summary>
        public void CleanAllFields()
        {
            _to = string.Empty;
            _body = string.Empty;
            _subject = string.Empty;
            _attachments.Clear();

            WindowState = EmailWindowState.UserInput;
            UpdateAllField();
        }

        /// <summary>
        /// Builds a WinForms multi-select file dialog but does not show it; the caller calls
        /// ShowDialog and reads FileNames.
        /// </summary>
        public static System.Windows.Forms.OpenFileDialog MakeAttachFilesDialog(string title)
        {
            System.Windows.Forms.OpenFileDialog dialogOpenfile = new System.Windows.Forms.OpenFileDialog
            {
                Multiselect = true,
                CheckPathExists = true,
                Title = title,
                ValidateNames = true,
            };

            return dialogOpenfile;
        }

        /// <summary>
        /// The array must not be null. Paths that do not exist, or that match an attached file
        /// case-insensitively, are skipped. Each Add raises CollectionChanged separately, so three
        /// new files mean three revalidations.
        /// </summary>
        internal void AddToAttachment(string[] filesToAdd)
        {
            foreach (string filePath in filesToAdd)
            {
                // Example: with C:\Docs\a.txt attached, dropping c:\docs\A.TXT is skipped as a
                // duplicate.
                if (File.Exists(filePath) && !Attachments.Any((a) => a.FullPath.Equals(filePath, StringComparison.CurrentCultureIgnoreCase)))
                {
                    Attachments.Add(new AttachmentViewModel(filePath));
                }
            }
        }

        /// <summary>
        /// Matches by full path, ignoring case, so the argument need not be the same instance that
        /// is stored in Attachments.
        /// </summary>
        internal void DeleteAttachedFile(AttachmentViewModel file)
        {
            IAttachment attachment = Attachments.FirstOrDefault((f) => f.FullPath.Equals(file.FullPath, StringComparison.CurrentCultureIgnoreCase));
            if (attachment != null)
            {
                Attachments.Remove(attachment);
                if (Attachments.Count <= 0)
                {
                    RaisePropertyChanged(() => TextBlockDropFilesHereVisibility);
                }
            }
        }

        /// <summary>
        /// The expiry cap is 300 days from now unless the server is reachable and authorized, in
        /// which case its MaxLinkExpiry is used. Settings are replaced only when ShowDialog returns
        /// true; false or null keeps the current ones.
        /// </summary>
        void AttachmentRestrictionExecute()
        {
            DateTime maxExpire = DateTime.Now + TimeSpan.FromDays(300);
            if (ComponentsFactory.Server.ConnectedToServerAndAuthorized)
            {
                IMailSettings mailSettings = ComponentsFactory.Server.GetMailSettings(true);
                maxExpire = mailSettings.MaxLinkExpiry;
            }

            AttachmentRestrictionsDialog dlg = new AttachmentRestrictionsDialog(AttachmentRestrictionSettings, maxExpire);
            bool? success = dlg.ShowDialog();
            if (success.HasValue && success.Value)
            {
                AttachmentRestrictionSettings = dlg.AttachmentRestrictionSettings;
            }
        }

        /// <summary>
        /// Any exception from the dialog or from adding files goes into the status line and the log
        /// instead of propagating. The next revalidation can overwrite that text.
        /// </summary>
        void AddFilesExecute()
        {
            try
            {
                System.Windows.Forms.OpenFileDialog dialog = MakeAttachFilesDialog(CommonResource.SelectFilesToAttach);
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && dialog.FileNames.Length > 0)
                {
                    AddToAttachment(dialog.FileNames);
                }
            }
            catch (Exception exception)
            {
                Error = exception.Message;
                ComponentsFactory.Logger.LogException(exception, "");
            }
        }

        /// <summary>
        /// Ignores the command while attaching or sending, so a second click cannot start a second
        /// send. The state is AttachingFiles before the await; server events may move it to Sending
        /// or UserInput meanwhile, and it ends in UserInput once SendFileAsync completes.
        /// </summary>
        async void SendMailExecute()
        {
            if ((WindowState == EmailWindowState.AttachingFiles) || (WindowState == EmailWindowState.Sending))
            {
                return;
            }

            WindowState = EmailWindowState.AttachingFiles;
            await ComponentsFactory.Server.SendFileAsync(this);

            WindowState = EmailWindowState.UserInput;
        }

        /// <summary>
        /// A false result leaves IsNeedToClose unchanged, so the window stays open.
        /// </summary>
        void CancelExecute()
        {
            IsNeedToClose = NeedToClose();
        }

        /// <summary>
        /// Marks the send as under way; the busy cursor set here is reset to Default by the error
        /// and success handlers.
        /// </summary>
        void OnSendingMessageStarted()
        {
            WindowState = EmailWindowState.Sending;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.AppStarting;
        }

        /// <summary>
        /// Returns to input mode and asks the view to close.
        /// </summary>
        void OnInvalidAccess()
        {
            WindowState = EmailWindowState.UserInput;
            IsNeedToClose = true;
        }

        /// <summary>
        /// The error text is queued through the application dispatcher, so MessagesQueue is reached
        /// on the UI thread. The null-conditional call skips the message if there is no dispatcher.
        /// </summary>
        void OnEmailFilesError(string message)
        {
            WindowState = EmailWindowState.UserInput;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            Application.Current.Dispatcher?.Invoke(() =>
            {
                MessagesQueue.Instance.ShowAlways(CommonResource.Error + "\r\n" + message);
            });
        }

        /// <summary>
        /// A successful send resets the state and cursor and then requests closing.
        /// </summary>
        void OnEmailFilesCompletedSuccessfully()
        {
            WindowState = EmailWindowState.UserInput;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            IsNeedToClose = true;
        }

        /// <summary>
        /// Attachment changes do not pass through the indexer, so this handler reruns the form
        /// checks and refreshes the status and the three properties that depend on the file count.
        /// </summary>
        void OnAttachmentsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CheckOtherFields();
            Error = BuildStatusMessage();

            RaisePropertyChanged(() => IsSendButtonEnabled);
            RaisePropertyChanged(() => TextBlockDropFilesHereVisibility);
            RaisePropertyChanged(() => AttachmentsVisibility);
        }

        bool CanPreviewDragOver(DragEventArgs args)
        {
            return WindowState == EmailWindowState.UserInput;
        }

        bool CanDrop(DragEventArgs args)
        {
            return WindowState == EmailWindowState.UserInput;
        }

        /// <summary>
        /// The FileDrop format carries an array of dropped paths; other drag data is ignored.
        /// </summary>
        void Drop(DragEventArgs args)
        {
            if (args.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
            {
                AddToAttachment(args.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) as string[]);
            }
        }

        /// <summary>
        /// Marks the event handled and shows the copy effect, so the view accepts the drag.
        /// </summary>
        static void PreviewDragOver(DragEventArgs args)
        {
            args.Handled = true;
            args.Effects = DragDropEffects.Copy;
        }

        /// <summary>
        /// Maps each restriction to its localized "who can" text; any value not listed gives an
        /// empty string.
        /// </summary>
        internal static string AttachmentRestrictionsToCanText(AttachmentRestriction restriction)
        {
            string result = string.Empty;
            switch (restriction)
            {
                case AttachmentRestriction.AnybodyWithTheLinkCan:
                    result = CommonResource.AnyoneCan;
                    break;

                case AttachmentRestriction.EveryBodyWhoIsLoggedInCan:
                    result = CommonResource.AuthenticatedUsersCan;
                    break;

                case AttachmentRestriction.OnlyMyOrganizationCanAccess:
                    result = CommonResource.InternalUsersCan;
                    break;

                case AttachmentRestriction.OnlyPeopleToWhomIHaveShared:
                    result = CommonResource.OnlyRecipientsCan;
                    break;
            }
            return result;
        }

        /// <summary>
        /// The colour follows the last stored severity; any unlisted value falls back to black.
        /// </summary>
        public Brush BrushForStatus
        {
            get
            {
                switch (_messageItemSeverity)
                {
                    case ItemSeverity.Message:
                        return Brushes.Black;
                    case ItemSeverity.Warning:
                        return Brushes.DarkOrange;
                    case ItemSeverity.Error:
                        return Brushes.Red;
                    default:
                        return Brushes.Black;
                }

            }
        }

        /// <summary>
        /// True when the indexer finds To empty or holding badly formatted addresses.
        /// </summary>
        public bool IsNotValidMail
        {
            get
            {
                return _isNotValidMail;
            }
            private set
            {
                if (_isNotValidMail != value)
                {
                    _isNotValidMail = value;
                    RaisePropertyChanged("IsNotValidMail");
                }
            }
        }

        /// <summary>
        /// Serves both as IDataErrorInfo.Error and as the status line. A change also raises
        /// BrushForStatus, so the severity must already be stored.
        /// </summary>
        public string Error
        {
            get
            {
                return _statusMessage;
            }
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    RaisePropertyChanged("Error");
                    RaisePropertyChanged(() => BrushForStatus);
                }
            }
        }

        /// <summary>
        /// Design mode returns an empty string. A "To" query clears its entry, then flags an empty
        /// value or checks the address format, and only this case can return a non-empty message.
        /// Every query, whatever the property, then reruns CheckOtherFields, rebuilds the status
        /// and refreshes the send button.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                if (WpfUtilities.IsInDesignMode)
                {
                    return string.Empty;
                }
               
                string result = string.Empty;
               
                if (string.Equals(FieldName.To, propertyName))
                {
                    _fieldsVerificationResult[FieldName.To] = null;
                    if (string.IsNullOrWhiteSpace(_to))
                    {
                        IsNotValidMail = true;

                        _fieldsVerificationResult[FieldName.To] = new FieldVerificationItem(CommonResource.FillToField,
                            1, ItemSeverity.Error);

                        result = CommonResource.RecipientRequired;
                    }
                    else
                    {
                        IsNotValidMail = ValidateEmailField(FieldName.To, _to, ref result, CommonResource.To);
                    }
                }

                // This runs on every property query, so edits to subject or body refresh the
                // warnings when WPF next asks the indexer about any property.
                CheckOtherFields();

                Error = BuildStatusMessage();

                RaisePropertyChanged(() => IsSendButtonEnabled);

                return result;
            }
        }

        /// <summary>
        /// Has two early exits. An empty To sets only its error and leaves the other entries as
        /// they were. With no attachments, only the attachment error is set, so the subject and
        /// body warnings keep their older values.
        /// </summary>
        void CheckOtherFields()
        {
            if (string.IsNullOrWhiteSpace(_to))
            {
                // Writes the To error again, so a query about another property cannot leave an
                // empty To unflagged.
                _fieldsVerificationResult[FieldName.To] = new FieldVerificationItem(CommonResource.FillToField, 1, ItemSeverity.Error);
                return;
            }

            if (!Attachments.Any())
            {
                _fieldsVerificationResult[FieldName.SubjectMessageAttachment] = new FieldVerificationItem(CommonResource.NoFilesAttached,
                    2, ItemSeverity.Error);

                return;
            }
            
            // Example: valid To, one file, empty subject and non-empty body leaves only the
            // Subject warning, so the status shows the subject text in dark orange.
            _fieldsVerificationResult[FieldName.SubjectMessageAttachment] = null;

            if (string.IsNullOrWhiteSpace(_body))
            {
                _fieldsVerificationResult[FieldName.Message] = new FieldVerificationItem(CommonResource.MessageBodyEmpty, 2, ItemSeverity.Warning);
            }
            else
            {
                _fieldsVerificationResult[FieldName.Message] = null;
            }

            if (string.IsNullOrWhiteSpace(_subject))
            {
                _fieldsVerificationResult[FieldName.Subject] = new FieldVerificationItem(CommonResource.SubjectEmpty, 1, ItemSeverity.Warning);
            }
            else
            {
                _fieldsVerificationResult[FieldName.Subject] = null;
            }

            if (Attachments.Any())
            {
                _fieldsVerificationResult[FieldName.Attachment] = null; 
            }
        }

        /// <summary>
        /// Picks the highest severity present (Error, then Warning, then Message) and joins, one
        /// per line, only the messages of that severity. With no entries it returns an empty string
        /// and keeps the previous severity. Example: a To error plus a Subject warning shows only
        /// the To error, in red.
        /// </summary>
        string BuildStatusMessage()
        {
            string result = string.Empty;
            if (_fieldsVerificationResult.Any(t => t.Value != null && (t.Value.ItemSeverity == ItemSeverity.Error)))
            {
                _messageItemSeverity = ItemSeverity.Error;
                IEnumerable<string> events = _fieldsVerificationResult.Where(t => t.Value != null && (t.Value.ItemSeverity == ItemSeverity.Error))
                    .Select(fieldMessage => fieldMessage.Value.Message);
                result = string.Join(Environment.NewLine, events);
            }
            else if (_fieldsVerificationResult.Any(t => t.Value != null && (t.Value.ItemSeverity == ItemSeverity.Warning)))
            {
                _messageItemSeverity = ItemSeverity.Warning;
                IEnumerable<string> events = _fieldsVerificationResult.Where(t => t.Value != null && (t.Value.ItemSeverity == ItemSeverity.Warning))
                    .Select(fieldMessage => fieldMessage.Value.Message);
                result = string.Join(Environment.NewLine, events);
            }
            else if (_fieldsVerificationResult.Any(t => t.Value != null && (t.Value.ItemSeverity == ItemSeverity.Message)))
            {
                _messageItemSeverity = ItemSeverity.Message;
                IEnumerable<string> events = _fieldsVerificationResult.Where(t => t.Value != null && (t.Value.ItemSeverity == ItemSeverity.Message))
                    .Select(fieldMessage => fieldMessage.Value.Message);
                result = string.Join(Environment.NewLine, events);
            }
            return result;
        }

        /// <summary>
        /// Clears the field's entry first, so a corrected value drops its error.
        /// Helper.ValidateEmailList returns the malformed addresses; if there are any, they are
        /// joined with commas into the caller's message, and a generic error naming the localized
        /// field is stored. Returns true only when some address is malformed, and whitespace input
        /// returns false.
        /// </summary>
        bool ValidateEmailField(string fieldName, string fieldValue, ref string fieldMessage, string localNameOfField)
        {
            bool error = false;
            _fieldsVerificationResult[fieldName] = null;
            if (!string.IsNullOrWhiteSpace(fieldValue))
            {
                string[] badEmailsFormat = Helper.ValidateEmailList(fieldValue);
                error = badEmailsFormat.Any();
                if (error)
                {
                    fieldMessage = string.Format(CommonResource.EmailValidationMessage, string.Join(", ", badEmailsFormat.ToArray()));
                    _fieldsVerificationResult[fieldName] = new FieldVerificationItem(string.Format(CommonResource.InvalidEmailFormatInField, localNameOfField), 1,
                        ItemSeverity.Error);
                }
            }

            return error;
        }

        /// <summary>
        /// Use for manual message set to custom field
        /// </summary>
        /// <param name="message"></param>
        /// <param name="itemSeverity"></param>
        public void SetStatus(string message, ItemSeverity itemSeverity)
        {
            // Severity is stored first because the Error setter raises the brush notification. If
            // the message equals the current text, nothing is raised, so a severity-only change
            // will not recolour the status.
            _messageItemSeverity = itemSeverity;
            Error = message;
        }
    }
}
