/*
 * Code-behind for the main window. The constructor creates BridafenViewModel, hands it the footer,
 * sync and account view models plus a tray NotifyIcon, and queues its Start on the dispatcher. A
 * hook on the window's message procedure handles custom messages from other processes, either
 * exiting through the view model or showing and raising the window. Closing only hides the window
 * until the view model's Shutdown event detaches the handlers, sets ShutDown and really closes it.
 * ShowMainWindow restores and activates the window.
 */
using Syncit.ViewModel;

namespace Syncit.View
{
    using Gallerel.L10N.StringRepository.Resources.Common;
    using Gallerel.Sync.Common;
    using Gallerel.Sync.Common.Interfaces;
    using Gallerel.Utilities;
    using Gallerel.Utilities.PInvoke;
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using System.Windows.Interop;
    using Application = System.Windows.Application;

    /// <summary>
    ///     Interaction logic for Bridafen.xaml
    /// </summary>
    public partial class Bridafen
    {
        #region Members

        public BridafenViewModel BridafenVm;
        protected NotifyIcon NotifyIcon;
        /// <summary>
        /// Set only by BridafenVm_Shutdown and read by Bridafen_Closing; while false, a close request
        /// only hides the window.
        /// </summary>
        protected volatile bool ShutDown = false;
        /// <summary>
        /// Kept so BridafenVm_Shutdown can remove the WndProc hook added in OnSourceInitialized.
        /// </summary>
        private HwndSource _hwndSource;

        #endregion Members

        #region Constructor

        public Bridafen()
        {
            InitializeComponent();
            InitializeWindow();
        }

        #endregion Constructor

        #region UI Initialization

        /// <summary>
        /// BridafenVm must exist before InitEventHandlers, because that method subscribes to its
        /// Shutdown and ShowMainWindow events.
        /// </summary>
        private void InitializeWindow()
        {
            // Any culture other than en-US, including en-GB, widens the window by a fifth; for
            // example, a Width of 600 becomes 720.
            if (!Thread.CurrentThread.CurrentCulture.Equals(new System.Globalization.CultureInfo("en-US")))
            {
                //To fit UI comfortably to non-English locales like French
                Width *= 1.2;
                MinWidth *= 1.2;
            }
            FooterViewModel fvm = UcFooter.DataContext as FooterViewModel;
            fvm.SetStatus(CommonResource.LoadingDummyLabel, Visibility.Visible, Visibility.Collapsed);
            BridafenVm = new BridafenViewModel();
            InitEventHandlers();
            BridafenVm.FooterVm = fvm;
            BridafenVm.SyncVm = UcSync.DataContext as SyncViewModel;
            BridafenVm.AccountVm = UcAccount.DataContext as AccountViewModel;
            UcGeneral.DataContext = BridafenVm.AccountVm;
            InitNotifyIcon();
            BridafenVm.AppNotifyIcon = NotifyIcon;
            this.DataContext = BridafenVm;
            UcTab.SelectedIndex = 0;
            // Start runs later on the UI thread (it creates windows), so the constructor returns
            // without waiting.
            Dispatcher.BeginInvoke(new Action(BridafenVm.Start));
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HwndSource exists only once the native window has been created, which is why the
            // hook is attached here and not in the constructor.
            _hwndSource = PresentationSource.FromDependencyObject(this) as HwndSource;
            if (_hwndSource != null)
            {
                _hwndSource.AddHook(WndProc);
            }
        }

        protected void InitNotifyIcon()
        {
            NotifyIcon = new NotifyIcon
                {
                    Text = string.Format("{0}\n{1}", ComponentsFactory.Brandable.ProductName, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version),
                    Icon = Properties.Resources.disconnected,
                    Visible = true
                };
        }

        protected void InitEventHandlers()
        {
            Closing += Bridafen_Closing;
            UcTab.SelectionChanged += OnTabSelectionChanged;
            BridafenVm.Shutdown += BridafenVm_Shutdown;
            BridafenVm.ShowMainWindow += BridafenVm_ShowMainWindow;
        }

        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so selections inside the tab content reach this handler
            // too. The TabItem cast below ignores those, and Handled stops the event from going
            // further up.
            e.Handled = true;
            // When the user leaves a tab holding a Sync view, its first tree node is collapsed and
            // SyncVm.AddDummyFolderToTree is called. This is skipped if that node reports
            // IsUnloadedBridafenFolder.
            if (e.RemovedItems != null && e.RemovedItems.Count > 0)
            {
                TabItem tab = e.RemovedItems[0] as TabItem;
                if (tab != null)
                {
                    Sync syncTab = tab.Content as Sync;
                    if (syncTab != null && syncTab.FolderTreeView.Items.Count > 0)
                    {
                        FolderListItem macFolderItemTreeView = (FolderListItem)syncTab.FolderTreeView.Items[0];
                        if (macFolderItemTreeView.IsUnloadedBridafenFolder)
                        {
                            return;
                        }
                        // ContainerFromItem returns null when no container has been generated for
                        // the node, and then nothing is collapsed.
                        TreeViewItem treeViewItem = syncTab.FolderTreeView.ItemContainerGenerator.ContainerFromItem(macFolderItemTreeView) as TreeViewItem;
                        if (treeViewItem != null)
                        {
                            treeViewItem.IsExpanded = false;
                            BridafenVm.SyncVm.AddDummyFolderToTree();
                        }
                    }
                }
            }
        }

        private void Bridafen_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // With no application or dispatcher left, e.Cancel stays false and the close goes
            // ahead.
            if (Application.Current == null || Application.Current.Dispatcher == null)
            {
                return;
            }
            // Closing is raised on the UI thread, so Invoke runs this at once and e.Cancel is set
            // before the handler returns.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (ShutDown)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                    Visibility = Visibility.Hidden;
                }
            }));
        }

        /// <summary>
        /// Always returns zero and leaves handled false, so every message, including the custom
        /// ones, still gets default processing. Exceptions are logged rather than allowed into the
        /// message loop.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == StartSyncit.WM_SYNCNOWKITEDRIVE)
                {
                }
                else if (msg == StartSyncit.WM_EXITBRIDAFEN)
                {
                    // Close() would only hide the window (Bridafen_Closing); "-exit" ends the program.
                    BridafenVm.Exit();
                }
                else if (msg == StartSyncit.WM_SHOWSINGLEKITEDRIVE)
                {
                    ComponentsFactory.Logger.WriteLine(Severity.Error, "Show Window message received");
                    ComponentsFactory.Logger.WriteLine(Severity.Error, string.Format("Window visibility: {0}", Visibility));
                    // Show undoes the Hidden state that Bridafen_Closing sets.
                    Show();
                    User32.ShowToFront(hwnd);
                }
            }
            catch (Exception ex)
            {
                ComponentsFactory.Logger.LogException(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// ShutDown must be true before Close; otherwise Bridafen_Closing cancels the close and
        /// only hides the window. The hook and the view-model handlers are removed first, so no
        /// further messages or events reach this window.
        /// </summary>
        private void BridafenVm_Shutdown()
        {
            if (_hwndSource != null)
            {
                _hwndSource.RemoveHook(WndProc);
            }
            UcTab.SelectionChanged -= OnTabSelectionChanged;
            BridafenVm.Shutdown -= BridafenVm_Shutdown;
            BridafenVm.ShowMainWindow -= BridafenVm_ShowMainWindow;
            ShutDown = true;
            Close();
        }

        /// <summary>
        /// Invoke moves the work onto the UI thread when the event is raised from another thread. A
        /// hidden window is shown, a minimized one is restored, and in every case the window is
        /// activated.
        /// </summary>
        protected void BridafenVm_ShowMainWindow()
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (!IsVisible)
                {
                    Show();
                }
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
            }));
        }
        #endregion UI Initialization
    }
}
