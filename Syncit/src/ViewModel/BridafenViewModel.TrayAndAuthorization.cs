using Syncit.View;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Gallerel.L10N.StringRepository.Resources.Common;
using Syncit.MVVMCore;
using Gallerel.Sync.Common;
using Syncit.Authentication;
using Syncit.MessagesQueuing;
using System.IO;
using System.Net;
using Gallerel.Utilities;

namespace Syncit.ViewModel
{
	public partial class BridafenViewModel : BindableBase
	{
        private void OnSyncEngineMoveFolderCompleted(string folderName, string targetFolderName, string oldFolderId)
        {
            RevInfo folderRevInfo = ComponentsFactory.FileInfoRepository.GetRevInfo(folderName);
            if (folderRevInfo != null)
            {
                if (folderRevInfo.IsRoot)
                {
                    // A root folder is matched first by name and then by id, because after a move
                    // the stored id may no longer match while the name still does.
                    var folder = ComponentsFactory.FoldersToSync.FoldersToSync.FirstOrDefault(f => f.Name.Equals(folderRevInfo.FolderName, StringComparison.CurrentCulture))
                        ?? ComponentsFactory.FoldersToSync.FoldersToSync.FirstOrDefault(f => f.Id == folderRevInfo.FolderId);
                    if (folder == null)
                    {
                        ComponentsFactory.FoldersToSync.FoldersToSync.Add(new FolderToSync(folderRevInfo.FolderId, folderRevInfo.FolderName, true));
                    }
                    else
                    {
                        // The folder entry keeps its place in the list and only takes the id the
                        // rev info now reports.
                        if (!folder.Id.Equals(folderRevInfo.FolderId))
                        {
                            folder.Id = folderRevInfo.FolderId;
                        }
                    }
                    ComponentsFactory.FoldersToSync.Save();
                }
                else
                {
                    // A moved folder that is no longer a root is dropped from the sync list by the
                    // id it had before the move.
                    ComponentsFactory.FoldersToSync.RemoveFolderToSyncById(oldFolderId);
                }
            }

            string message = string.Format(CommonResource.MovingFolderOnServerCompleted, folderName, targetFolderName);
            ShowNotification(message);
            ComponentsFactory.SyncEngine.ResetPollInterval();

            // Config and folders are reloaded and the profile refreshed twice, one second apart,
            // so changes the engine writes shortly after the move completes are also picked up.
            Task.Run(async () => 
            {
                ComponentsFactory.Configuration.Load();
                ComponentsFactory.FoldersToSync.Load();
                OnProfileChanged();
                await Task.Delay(1000);
                ComponentsFactory.Configuration.Load();
                ComponentsFactory.FoldersToSync.Load();
                OnProfileChanged();
            });
        }

        /// <summary>
        /// Adds the file to be sent to the e-mail window.
        /// </summary>
        /// <param name="fullpath">Full path of the file to send</param>
        private void SyncEngine_FilesAdddedToSend(string fullpath)
        {
            AddFileToEmail(fullpath);

        }

        /// <summary>
        /// Re-enables syncing once a sync has completed.
        /// </summary>
        private void OnSyncEngineSyncCompleted()
        {
            // During shutdown the WPF application or its dispatcher can be gone, and the state
            // model and menu must not be touched then.
            if (System.Windows.Application.Current == null || System.Windows.Application.Current.Dispatcher == null)
            {
                return;
            }

            Model.StateModel.Instance.SyncNowEnabled = true;
            Update();
            // Pumping Windows Forms messages here lets the tray menu take the new enabled state
            // before the menu item is switched on.
            System.Windows.Forms.Application.DoEvents();
            EnabledSyncNowMenuItem(true);
            
        }

        /// <summary>
        /// Handles a stopped sync.
        /// </summary>
        /// <param name="reason"></param>
        private void OnSyncEngineSyncStopped(StopSyncReason reason)
        {
            // A sync stopped by an error leaves Sync Now disabled; every other stop reason
            // re-enables it as a completed sync does.
            if (reason != StopSyncReason.Error)
            {
                OnSyncEngineSyncCompleted();
            }
        }
		private static void SyncEngine_SyncStarted()
		{
			EnabledSyncNowMenuItem(false);
		}

		private static void EnabledSyncNowMenuItem(bool enabled)
		{
		    if (System.Windows.Application.Current != null)
		    {
                Model.StateModel.Instance.SyncNowEnabled = enabled;
		    }
		}


		public string MainWindowTittle
		{
			get
			{
				if (string.IsNullOrWhiteSpace(_bridafenWindowTittle))
				{
					_bridafenWindowTittle = CommonResource.MainWindowTittle;
				}
				return _bridafenWindowTittle;
			}
		}

		public FooterViewModel FooterVm { get; set; }

		public SyncViewModel SyncVm { get; set; }

		public AccountViewModel AccountVm { get; set; }

		public NotifyIcon AppNotifyIcon { get; set; }

		public Profile Profile
		{
			get
			{
				return _profile;
			}
			set
			{
				_profile = value;
				OnProfileChanged();
			}
		}

		public static string WinHelpLink
		{
			get
			{
				if (_profile != null)
				{
					return _profile.WinHelpLink;
				}
				return string.Empty;
			}
		}
        /// <summary>
        /// brings the file into focus, for selected file
        /// </summary>
        /// <param name="sender">Menu Item content with full file path for selected notification item content</param>
        /// <param name="e"></param>
        private static void kitedrive_Click(object sender, EventArgs e)
	    {
	        // Only a Windows Forms MenuItem carries the file path in its Tag; any other sender is
	        // ignored.
	        if (typeof (MenuItem) == sender.GetType())
	        {
	            var item = (MenuItem) sender;
                // The path is quoted so that Explorer's /select switch still works when it
                // contains spaces or commas.
                System.Diagnostics.Process.Start("explorer.exe", "/select, \"" + item.Tag + "\"");
            }
		}

        /// <summary>
        /// on left click opens the ContextMenu.
        /// </summary>
        protected void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Any click on the tray icon resets the poll interval, so the next server poll is
            // rescheduled.
            ComponentsFactory.SyncEngine.ResetPollInterval();
            if (e.Button == MouseButtons.Left)
            {
                // NotifyIcon only opens its context menu on a right click. The non-public
                // ShowContextMenu method is called by reflection so a left click opens it too. If
                // the method is not found, mi is null and the Invoke throws.
                MethodInfo mi = typeof(System.Windows.Forms.NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(AppNotifyIcon, null);
            }
        }

        /// <summary>
        /// opens the Kitedrive folder. 
        /// </summary>
        protected void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("explorer.exe", ComponentsFactory.Configuration.SyncLocation);
        }

        /// <summary>
        /// on BalloonTipClicked click will bring the path mentioned in _balloonTipData variable and brings it into focus
        /// </summary>
        protected void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
	    {
	        // The balloon acts only on a left click and only while a path is pending. The path is
	        // cleared after use, so a second click on the same balloon does nothing.
	        if ((Control.MouseButtons & MouseButtons.Left) == MouseButtons.Left && _balloonTipData.Length > 0)
	        {
	            // The lock guards _balloonTipData against being replaced by a new notification
	            // while it is read and cleared.
	            lock (_syncRoot)
	            {
	                System.Diagnostics.Process.Start("explorer.exe", "/select, \"" +
	                                                                 _balloonTipData + "\"");
	                _balloonTipData = "";
	            }
	        }
	    }

        protected void itemHelp_Click(object sender, EventArgs e)
	    {
	        itemHelp_Click();
	    }
	    
        protected void itemHelp_Click()
	    {
	        // When Help window is not initiated, the first time create a new Help window
	        // When Help window is not load, ReInit a new Help window
	        if (_helpWindow == null || !_helpWindow.IsLoaded)
	        {
	            _helpWindow = new View.Help();
	            _helpWindow.Show();
	        }

	        // When the Help window is minimized, restore it to a normal state
	        if (_helpWindow.WindowState == WindowState.Minimized)
	        {
	            _helpWindow.WindowState = WindowState.Normal;
	        }

	        var helpVm = (HelpViewModel) _helpWindow.DataContext;
	        // Signed-in users get the user help page; everyone else gets the general help page.
	        var helpUrl = Model.StateModel.Instance.IsUserAuthorized ? CommonResource.HelpUserPage : CommonResource.HelpPage;
            helpVm.HelpHtml = HelpViewModel.FormatHtmlHelpParameters(helpUrl, Model.StateModel.Instance.IsUserAuthorized);
	    }


        protected async void itemExit_Click(object sender, EventArgs e)
        {
            MessageDialog caution = new MessageDialog(CommonResource.Caution, CommonResource.CautionMessageForSyncitExit);
            bool res = caution.ShowDialog();
            // Only a confirmed dialog shuts the app down; cancelling leaves everything running.
            if (res == false)
            {
                // Do nothing and let the applcation continue
            }
            else
            {
                // Gracefully close the sync agent.
                await CloseApp();
            }
        }
        protected void ShowActivityWindow(object sender, EventArgs e)
	    {
            ShowActivityWindow();
	    }

	    protected void ShowActivityWindow()
	    {
            // The activity window is never created here; it only shows if it already exists, and
            // otherwise nothing happens.
            if (_activityWindow != null)
            {
                if (_activityWindow.WindowState==WindowState.Minimized)
                {
                    _activityWindow.WindowState = WindowState.Normal;
                }
                _activityWindow.Visibility = Visibility.Visible;
                _activityWindow.Activate();
                _activityWindow.BringIntoView();
	        }
	    }

        internal void AddFilesToEmail()
        {
            try
            {
                var dialog = EmailFilesViewModel.MakeAttachFilesDialog(CommonResource.SelectFilesToAttach);
                // A cancelled dialog or an empty selection opens no window.
                if (dialog.ShowDialog() == DialogResult.OK && dialog.FileNames.Length > 0)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Only one e-mail window exists at a time. While one is open, a new
                        // selection is refused with a message instead of being merged, unlike
                        // AddFileToEmail.
                        if (_emailWindow != null)
                        {
                            MessagesQueue.Instance.ShowAlways(CommonResource.EmailingOrAttachingFileInProgress);
                            return;
                        }
                        else
                        {
                            _emailWindow = new EmailFiles(dialog.FileNames);
                            EventHandler onClosed = null;
                            // The handler removes itself and clears the field when the window
                            // closes, so the next request creates a fresh window.
                            onClosed = (sender, e) =>
                            {
                                if(_emailWindow!=null)
                                    _emailWindow.Closed -= onClosed;
                                _emailWindow = null;
                            };
                            _emailWindow.Closed += onClosed;
                        }
                        _emailWindow.Show();
                    });
                    System.Windows.Forms.Application.DoEvents();
                }


            }
            catch (Exception ex)
            {
                ComponentsFactory.Logger.LogException(ex);
            }


        }

        internal void AddFileToEmail(string filePath)
        {
            try
            {
                if (Model.StateModel.Instance.IsUserAuthorized)
                {
                   
                    // Folders cannot be attached, and paths that no longer exist are skipped; both
                    // cases are only logged.
                    if (Directory.Exists(filePath))
                    {
                        ComponentsFactory.Logger.WriteLine(Severity.Information, $"Selected folder '{filePath}' was excluded from attachments");
                        return;
                    }
                    if (!File.Exists(filePath))
                    {
                        ComponentsFactory.Logger.WriteLine(Severity.Information, $"Selected '{filePath}' attachment doesn't exist");
                        return;
                    }

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                   {
                       // If an e-mail window is already open, the file is appended to its
                       // attachments instead of opening a second window.
                       if (_emailWindow != null)
                       {
                           var vm = _emailWindow.DataContext as EmailFilesViewModel;
                           if (vm != null)
                               vm.AddToAttachment(new string[] { filePath });

                       }
                       else
                       {
                           _emailWindow = new EmailFiles(new string[] { filePath });
                           EventHandler onClosed = null;
                           onClosed = (sender, e) =>
                           {
                               if (_emailWindow != null)
                                   _emailWindow.Closed -= onClosed;
                               _emailWindow = null;
                           };
                           _emailWindow.Closed += onClosed;
                           _emailWindow.Show();
                       }

                   });
                    System.Windows.Forms.Application.DoEvents();
                }
                else
                {
                    // When the user is not signed in, a blocking notice keyed by its resource name
                    // is shown once for five seconds instead of an e-mail window.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessagesQueue.Instance.ShowBlockingMessageOnce("MessageYou_are_not_connected",
                            CommonResource.MessageYou_are_not_connected, new TimeSpan(0,0,5));
                    });
                    System.Windows.Forms.Application.DoEvents();
                }

            }
            catch (Exception ex)
            {
                ComponentsFactory.Logger.LogException(ex);
            }
        }

        protected void itemLog_Click(object sender, EventArgs e)
	    {
	        // The log file path is built by appending "Log.log" directly to ProductFolder, with no
	        // separator between them.
	        System.Diagnostics.Process.Start(GetUserDataPath() + Path.DirectorySeparatorChar +
	                                         ComponentsFactory.Configuration.ProductFolder + "Log.log");
	    }


        #region Methods

        /// <summary>Alters the access token from saved one in registry and updates the UI.
        /// @remarks The Configuration class should be initialized before this method call.</summary>
        /// <param name="token">The access token.</param>
        /// <param name="expire">The access token expiration.</param>
        protected void InitAccessTokenFromRegistryAndUpdateUi(out string token, out DateTime expire)
        {
            ComponentsFactory.Logger.WriteLine(Severity.Verbose, "InitAccessToken");
            token = null;
            // The expiry starts a year in the past, so a caller that finds no stored token also
            // sees it as expired.
            expire = DateTime.Now.AddYears(-1);

            if (!string.IsNullOrEmpty(ComponentsFactory.Configuration.Image1))
            {
                try
                {
                    token = GetTokenFromConfig();
                    ComponentsFactory.Logger.WriteLine(Severity.Verbose, "Obtained the token from the config");
                }
                catch (Exception ex)
                {
                    // A stored token that cannot be decrypted is erased so the next start does not
                    // fail the same way again.
                    ComponentsFactory.Logger.WriteLine(Severity.Information, "Reset Image1 since decryption failed");
                    ComponentsFactory.Configuration.Image1 = string.Empty;
                    ComponentsFactory.Logger.LogException(ex);
                }

                // The expiry is read from CheckUpdate whenever Image1 was present, even if
                // decryption failed and token is null.
                expire = ComponentsFactory.Configuration.CheckUpdate;
            }
            else
            {
                ComponentsFactory.Logger.WriteLine(Severity.Information, "InitAccessToken Image1 is null");
            }

            if (token == null) return;

            string guid = null;
            if (!string.IsNullOrEmpty(ComponentsFactory.Configuration.Guid))
            {
                try
                {
                    guid = Cryptography.UnprotectString(ComponentsFactory.Configuration.Guid);
                }
                catch (Exception ex)
                {
                    ComponentsFactory.Logger.WriteLine(Severity.Information, "Reset GUID since decryption failed");
                    ComponentsFactory.Configuration.Guid = string.Empty;
                    ComponentsFactory.Logger.LogException(ex);
                }
            }

            //If Device Id's are not same, then not a legitimate user.
            if (string.IsNullOrEmpty(guid) || guid != _loginModule.ComputerUniqueId)
            {
                ComponentsFactory.Logger.WriteLine(Severity.Information, "Ids mismatched. Token set to null");
                token = null;
            }
        }

        protected void InitMenuItems()
		{
			_itemChangedFile = new MenuItem {Text = CommonResource.ItemChangedFile};
			// The placeholder is tagged "<NoneTag>" so AddSubmenuitems can find it and remove it
			// when the first real file arrives.
			var item = new MenuItem {Text = CommonResource.NoFilesInRecentlyChangedFiles, Tag = "<NoneTag>", Enabled = false};
			_itemChangedFile.MenuItems.Add(0, item);
			_itemSeperator = new MenuItem("-");
			var itemHelp = new MenuItem {Text = CommonResource.ItemHelp};
			itemHelp.Click += itemHelp_Click;
			var itemSetting = new MenuItem {Text = CommonResource.OpenSyncSettings};
			itemSetting.Click += itemSetting_Click;
            var itemActivityLog = new MenuItem {Text = CommonResource.ItemAcLog};
            itemActivityLog.Click += ShowActivityWindow;
            _itemSendFile = new MenuItem { Text = CommonResource.SendFile };
            _itemSendFile.Click += itemSendFile_Click;
            var itemExit = new MenuItem {Text = CommonResource.ItemExit};
			itemExit.Click += itemExit_Click;
			var itemLog = new MenuItem {Text = CommonResource.ItemLog};
			itemLog.Click += itemLog_Click;
            _itemSign = new MenuItem { Text = CommonResource.SignOutMenu };
            _itemSign.Click += (sender, e) => OnLogInItem();

			// Sync Now starts disabled; the sync completed and stopped handlers turn it on.
			_syncNowMenuItem = new MenuItem
            {
				Visible = true,
				Text = CommonResource.SyncNow,
				Enabled = false,
			};
			_syncNowMenuItem.Click += OnSyncNowMenuItemClick;
			var itemOpenWeb = new MenuItem {Text = string.Format(CommonResource.ItemOpenWebInterface, ComponentsFactory.Brandable.ProductName)};
			itemOpenWeb.Click += itemOpenWeb_Click;
			var itemSyncFolder = new MenuItem {DefaultItem = true, Text = string.Format(CommonResource.OpenSyncFolder, ComponentsFactory.Brandable.ProductName)};
			itemSyncFolder.Click += itemSyncFolder_Click;

			// The separator is cloned for each slot because a MenuItem can belong to only one
			// parent menu.
			var menuItems = new[]
            {
                _itemSign, 
                _itemSeperator.CloneMenu(),
				itemOpenWeb,
				itemSyncFolder,
				_itemSeperator.CloneMenu(),
				_itemChangedFile,
				_itemSeperator.CloneMenu(),
				_syncNowMenuItem,
				_itemSeperator.CloneMenu(),
				itemLog,
				_itemSeperator.CloneMenu(),
				itemSetting,
                itemActivityLog,
                _itemSendFile,
                itemHelp,
				_itemSeperator.CloneMenu(),				
				itemExit
			};
			AppNotifyIcon.ContextMenu = new ContextMenu(menuItems);
			AppNotifyIcon.MouseClick += notifyIcon_MouseClick;
			AppNotifyIcon.DoubleClick += notifyIcon_DoubleClick;
			AppNotifyIcon.BalloonTipClicked += notifyIcon_BalloonTipClicked;
		}

		private async void SettingsVM_SystemStartupCheckClicked(bool boolean)
		{
            await SetStartupSettings(boolean);
		}

		private static void OnSyncFolderChanged()
		{
			ComponentsFactory.SyncEngine.CreateAndStartSyncFolderWatcher();
		}

#if OLDER_COPY
		/// <summary>Calls the method to set the auto start in registry.</summary>
		/// <param name="autoStartOn">USe to turn on or off the autostart. </param>
		protected async Task SetStartupSettings(bool autoStartOn)
		{
			await Task.Run(() => ComponentsFactory.Startup.UpdateStartupSetting(Constants.SyncitStartUpRegKeyValueName, autoStartOn));
		}
#endif

        /// <summary>Gets the saved token from the configuration settings.</summary>
        /// <returns>The token string on success, otherwise, a null string.</returns>
        public string GetTokenFromConfig()
        {
            string token = null;
            if (!string.IsNullOrEmpty(ComponentsFactory.Configuration.Image1))
            {
                try
                {
                    token = Cryptography.UnprotectString(ComponentsFactory.Configuration.Image1);
                }
                catch (Exception ex)
                {
                    // GetTokenFromConfig returns null on failure and clears Image1, so the
                    // caller's own catch only runs if something else throws.
                    ComponentsFactory.Configuration.Image1 = string.Empty;
                    ComponentsFactory.Logger.LogException(ex);
                }
            }

            return token;
        }

		private static async Task Stop()
		{
			await Task.Run(() =>
			{
				//If sync folder uploading progress bar is displayed, close it
                var subWin = System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Windows.OfType<SubWindows>().FirstOrDefault());
				if (subWin != null)
				{
					subWin.Dispatcher.Invoke(() =>
					{
						subWin.Hide();
						subWin.Close();
					});
				}

				// Stopping with the Error reason keeps Sync Now disabled, because
				// OnSyncEngineSyncStopped ignores error stops.
				ComponentsFactory.SyncEngine.Stop(StopSyncReason.Error);
			});
		}

#if OLDER_COPY
		private static async Task ResetsForPreWipe()
		{
			await Task.Run(() =>
			{
				// Clearing the device Guid makes any saved token fail the device id check on the
				// next start. The wipe flag is reset so the wipe is not repeated.
				ComponentsFactory.Configuration.Guid = string.Empty;
                ComponentsFactory.Configuration.WipeDevice = false;
				ComponentsFactory.Configuration.Save().Wait();
			});
		}
#endif

#if OLDER_COPY
        /// <summary>Resets the for logged out state.</summary>
        private async Task ResetsForLoggedOutState()
		{
			await Task.Run(async () =>
			{
				// Local tokens are cleared and sync stopped only when a refresh token exists, so
				// logging out twice does not stop the engine again. The server state is reset
				// either way.
				if (ComponentsFactory.Configuration.RefreshToken != string.Empty && ComponentsFactory.Configuration.RefreshToken != null)
				{
					ComponentsFactory.Configuration.RefreshToken = string.Empty;
					ComponentsFactory.Configuration.AccessToken = string.Empty;
					ComponentsFactory.Configuration.Image1 = string.Empty;
					ComponentsFactory.Configuration.Guid = string.Empty;
					ComponentsFactory.Configuration.Save().Wait();

					// Incoming changes are stopped before the sync itself, so no new server
					// changes are picked up while the engine shuts down.
					await ComponentsFactory.SyncEngine.StopIncomingChanges();
					ComponentsFactory.SyncEngine.StopSync(StopSyncReason.LoggedOut);
				}
				if (ComponentsFactory.Server != null)
				{
					ComponentsFactory.Server.AuthState = AuthorizationState.UnAuthorized;
					ComponentsFactory.Server.AccessToken = string.Empty;
					ComponentsFactory.Server.RefreshToken = string.Empty;
				}
				UpdateMenuItemsEnabling();
			});
		}
#endif

		/// <summary>Logs out the user.</summary>
		/// <param name="isWaitNeeded">Needs an extra wait.</param>
		private void LogOut(bool isWaitNeeded = false)
		{
			try
			{
				if (Model.StateModel.Instance.IsUserAuthorized)
				{
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // For secure-container logins the local user name is reported; otherwise
                        // the host name is used.
                        var userName = ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer() ? PathManager.UserName : AccountVm.HostName;
                        ClientInfo.ClientInfo clientInfo = new ClientInfo.ClientInfo(ComponentsFactory.Logger);
                        clientInfo.ReportLogOutErrorInfo(ComponentsFactory.Configuration.ProtocolLink, userName);
                        // Waiting synchronously on the UI thread works only because
                        // ResetsForLoggedOutState does its work on a pool thread. If that work
                        // ever needs the dispatcher, the two would deadlock.
                        ResetsForLoggedOutState().Wait();
                        AccountVm.LogOut();
                    });
				}
			}
			catch (Exception ex)
			{
				ComponentsFactory.Logger.LogException(ex);
			}
		}

#if OLDER_COPY
        /// <summary>Logs In Activity Window</summary>
        private async Task LogIn()
        {
            await Task.Run(() =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowActivityWindow();
                });
            }
            );
        }
#endif

        /// <summary>Authorizes this instance.</summary>
        protected void Authorize()
		{
			if (ComponentsFactory.Server.AuthState != AuthorizationState.Authorized)
			{
				if (ComponentsFactory.Server.AuthState != AuthorizationState.Authorizing)
				{
					ComponentsFactory.Server.AuthState = AuthorizationState.Authorizing;
				}
                // Event args from the last attempt are cleared, so the state handler acts only on
                // the result of this authorization.
                _savedLoginModuleAuthorizeEventArgs = null;
				_loginModule.Authorize();
			}
		}

#if OLDER_COPY
		/// <summary>Signs out from the current server by clearing all saved authorization data.</summary>
		public async Task SignOut()
		{
			await Task.Run(() =>
			{
                // The account view is updated on the UI thread; the configuration is cleared and
                // saved on the pool thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() => { AccountVm.SignOut(); });
				ComponentsFactory.Configuration.Image1 = string.Empty;
				ComponentsFactory.Configuration.AccessToken = string.Empty;
				ComponentsFactory.Configuration.RefreshToken = string.Empty;
				ComponentsFactory.Configuration.Save().Wait();
			});
		}
#endif

		/// <summary>Event call to handle the current authorization state.</summary>
		/// <param name="authState">Current authorization state.</param>
		private async void OnServerAuthorizationState(AuthorizationState authState)
		{
			ComponentsFactory.Logger.WriteLine(Severity.Information, $"Authorization State :{authState}");
            // The authorized flag is set before the switch runs, so the handlers below already see
            // the new state.
            if(authState == AuthorizationState.Authorized) 
            {
                Model.StateModel.Instance.IsUserAuthorized = true;
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => { AccountVm.SignOut(false);});
                Model.StateModel.Instance.IsUserAuthorized = false;
            }

			switch (authState)
			{
				case AuthorizationState.Authorized:
					SaveConfigSettings();
                    // Sign-in handling runs only when the saved login event agrees with the server
                    // state and the license check passes.
                    if (_savedLoginModuleAuthorizeEventArgs != null &&
                        _savedLoginModuleAuthorizeEventArgs.State == AuthorizationState.Authorized &&
                        // After Login, check if the device is Old for sync while the user in different workspace.
                        ComponentsFactory.UtilityMethods.IsCheckLicense())
                    {
                        ComponentsFactory.SyncEngine.LoadRevInfoStore(false);
                        ComponentsFactory.UsersSignIns.LoginInfo = GetLoginInfo(_savedLoginModuleAuthorizeEventArgs);
                        ComponentsFactory.UsersSignIns.HandleSigning(SigningUi.SignIn);
                    }
					break;
			    case AuthorizationState.UnAuthorized:
					await SettingsVM_OnLoggedOut(false);

					if (_savedLoginModuleAuthorizeEventArgs!=null && _savedLoginModuleAuthorizeEventArgs.State == AuthorizationState.UnAuthorized)
					{
						var loginModuleAuthorizeEventArgs = _savedLoginModuleAuthorizeEventArgs;
					    if (ComponentsFactory.UtilityMethods.IsCheckLicense())
					    {
					        ComponentsFactory.UsersSignIns.LoginInfo = GetLoginInfo(loginModuleAuthorizeEventArgs);
					        // Files are moved only when the sign-out handling reports success.
					        if (ComponentsFactory.UsersSignIns.HandleSigning(SigningUi.LogOut))
					        {
					            ExecuteMoveFilesHandleApp();
					        }
					    }
					}
					break;

			    case AuthorizationState.NeedReAuthorization:
					await SettingsVM_OnLoggedOut();

					if (_savedLoginModuleAuthorizeEventArgs != null && _savedLoginModuleAuthorizeEventArgs.State == AuthorizationState.NeedReAuthorization)
					{
						var loginModuleAuthorizeEventArgs = _savedLoginModuleAuthorizeEventArgs;

						ComponentsFactory.Logger.WriteLine(Severity.Information, "onServer_AuthorizationState: NeedReAuthorization case");
					    if (ComponentsFactory.UtilityMethods.IsCheckLicense())
					    {
					        ComponentsFactory.UsersSignIns.LoginInfo = GetLoginInfo(loginModuleAuthorizeEventArgs);
					        ComponentsFactory.UsersSignIns.HandleSigning(SigningUi.LogOut);
					        // The migration is marked complete only if syncing has already ended;
					        // otherwise the user is told that migration is still in progress.
					        if (ComponentsFactory.UsersSignIns.UserInfo.IsSyncingEnded)
					        {
					            ComponentsFactory.UsersSignIns.IsMigrationComplete = true;
					        }
					        else
					        {
					            string message =
					                CommonResource.MessageUserValidationFailed_AutoRememberPassword_MigrationStatus_Inprogress;
					            MessagesQueue.Instance.ShowAlways(message);
					            ComponentsFactory.Logger.WriteLine(Severity.Error, message);
					        }
					    }
                    }
					break;

			    case AuthorizationState.ServerWiped:
					// The wipe and expiry work is not awaited, so the handler returns before the
					// user is removed.
					Task.Run(async () =>
					{
						await ResetsForPreWipe();
					    await AccountVm.RemoveAndLogOffUser();
					});
					break;

                // If expired - Change the UseName to the predefined Expired UserName to Avoid deleting the Migrator folder
                case AuthorizationState.Blocked:
                    Task.Run(async () =>
                    {
                        await ResetsForPreWipe();
						await AccountVm.ExpireUser();
                    });
                    break;


			    case AuthorizationState.Error:
					if (_savedLoginModuleAuthorizeEventArgs != null)
					{
						// Error codes are handled only when the saved token carries a non-empty
						// error string.
						if (_savedLoginModuleAuthorizeEventArgs.Token != null)
							if (!string.IsNullOrEmpty(_savedLoginModuleAuthorizeEventArgs.Token.error))
							{
								Model.StateModel.Instance.IsUserAuthorized = false;
								await ComponentsFactory.Server.HandleErrorCodes(_savedLoginModuleAuthorizeEventArgs.Token.error);
							}
					}
					break;
			}
		}

		private void OnLoginModuleAuthorizeEvent(LoginModuleAuthorizeEventArgs e)
		{
			// The event is saved before AuthState is set, because setting AuthState raises the
			// state handler, which reads these saved args.
			_savedLoginModuleAuthorizeEventArgs = e;

		    switch (e.State)
		    {
		        case AuthorizationState.Authorized:
		            // e.Token is read without a null check, so Authorized and Error events must
		            // carry a token.
		            ComponentsFactory.Server.AccessToken = e.Token.access_token;
		            break;
		        case AuthorizationState.Error:
                    ComponentsFactory.Server.CheckAndHandleErrorInResponse(e.Token.error, false, true);
		            break;
		        case AuthorizationState.SslCertificateProblem:
                    string message = CommonResource.SslCertificateProblem;
                    MessagesQueue.Instance.ShowAlways(message);
                    ComponentsFactory.Logger.WriteLine(Severity.Error, message);
		            break;
		    }

		    ComponentsFactory.Server.AuthState = e.State;
		}

		/// <summary>Adds the submenuitems to _itemChangedFile menu item</summary>
		/// <param name="fullPath">full path as item's tag and display name as filename.</param>
		protected void AddSubmenuitems(string fullPath)
		{
			var item = new MenuItem {Text = Path.GetFileName(fullPath), Tag = fullPath};
			item.Click += kitedrive_Click;

			// A file that is already listed, or the placeholder, is removed before the new item is
			// inserted, so a file never appears twice. The loop breaks right after Remove, so it
			// does not keep going over the changed collection.
			foreach (MenuItem menuItem in _itemChangedFile.MenuItems)
			{			    
			    if (menuItem.Tag.ToString().Equals(fullPath, StringComparison.CurrentCultureIgnoreCase)
			        || menuItem.Tag.ToString().Equals("<NoneTag>", StringComparison.CurrentCultureIgnoreCase))
			    {
			        _itemChangedFile.MenuItems.Remove(menuItem);
			        break;
			    }
			}
			
			_itemChangedFile.MenuItems.Add(0, item);

			// The list keeps the five newest entries. The oldest item drops off the end and its
			// click handler is detached.
			if (_itemChangedFile.MenuItems.Count > 5)
			{
				_itemChangedFile.MenuItems[_itemChangedFile.MenuItems.Count - 1].Click -= kitedrive_Click;
				_itemChangedFile.MenuItems.RemoveAt(_itemChangedFile.MenuItems.Count - 1);
			}
		}

        /// <summary>Syncs the up soon.</summary>
        private static async Task SyncNowHelper()
		{
			await Task.Run(() => ComponentsFactory.SyncEngine.ExecuteRevInfoPolling(true, false));
		}

		/// <summary>Saves the configuration settings.</summary>
		protected void SaveConfigSettings()
		{
            // The host name is saved in lower case with spaces removed. For secure-container
            // logins it is not written to disk here.
            ComponentsFactory.Configuration.Auth = AccountVm.HostName.ToLowerRemoveSpaces();
            if (!ComponentsFactory.UsersSignIns.IsCurrentLoginUsesSecureContainer())
            {
                ComponentsFactory.Configuration.Save().Wait();
            }
		}

		private static bool IsUserReadyToMigrate(bool toSecureContainer)
		{
            bool isDialogAccepted = false;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                string mainMessage;
                if (toSecureContainer)
                {
                    mainMessage = CommonResource.SecureContainerSettingsChangedToUseSecureContainer;
                }
                else
                {
                    mainMessage = CommonResource.SecureContainerSettingsChangedToUseSyncFolder;
                }
                mainMessage += CommonResource.SecureContainerSettingsChangedMainMessage;
                MessageDialog messageDialog = new MessageDialog(mainMessage, System.Windows.MessageBoxButton.YesNo)
                {
                    YesButtonCaption = CommonResource.MoveFilesButtonCaption,
                    NoButtonCaption = CommonResource.QuitButtonCaption
                };
                // The dialog runs on the UI thread, and the result is read after Invoke returns,
                // which waits for the user to answer.
                isDialogAccepted = messageDialog.ShowDialog();

            });
            return isDialogAccepted;
		}

#if OLDER_COPY
		/// <summary>Closes all windows, the thread, tray icon and the app.</summary>
		private async Task CloseApp()
		{
			ComponentsFactory.Logger.WriteLine(Severity.Information, "Waiting for sync agent..." + " Line #: " + new StackTrace(new StackFrame(0, true)).GetFrame(0).GetFileLineNumber());

			// Logging out first stops and clears the session before the sync is stopped and the
			// windows are disposed.
			await SettingsVM_OnLoggedOut(false);

            if (Model.StateModel.Instance.IsUserAuthorized)
			{
				await Stop();
			}

			ComponentsFactory.SharedWindows.Dispose();

			ComponentsFactory.Logger.WriteLine(Severity.Information, "Good-bye mom" + " Line #: " + new StackTrace(new StackFrame(0, true)).GetFrame(0).GetFileLineNumber());

			// ShutdownApplication is not awaited because Shutdown closes all open windows itself.
			ShutdownApplication(0); //no need ot wait since Shutdown closes all open windows.
		}
#endif

		private static void ShutdownApplication(int code)
		{
			if (System.Windows.Application.Current != null)
			{
				// Shutdown is queued on the dispatcher from a separate thread, so CloseApp returns
				// before the application starts shutting down.
				ThreadStart ts = delegate
				{
					System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						System.Windows.Application.Current.Shutdown(code);
					}));
				};

				var t = new Thread(ts);
				t.Start();
			}
		}

		private void OnSyncEngine_Uploading(string fullpath)
		{
		    // Upload and download notices appear only when desktop notifications are turned on.
		    if (ComponentsFactory.Configuration.DesktopNotifyCheck)
		        ShowNotification(CommonResource.Uploading + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
		}
		private void SyncEngine_DownloadingUpdate(string fullpath)
		{
		    if (ComponentsFactory.Configuration.DesktopNotifyCheck)
		        ShowNotification(CommonResource.Downloading + " " + ComponentsFactory.Configuration.GetRevInfoStylePath(fullpath));
		}
		#endregion
    }
}
