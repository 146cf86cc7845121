/*
 * Exposes one attachment file to WPF binding: the name, associated icon and path are fixed at
 * construction, while upload progress raises change notifications for itself and for its derived
 * text.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Windows.Media;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Syncit.MVVMCore;

namespace Syncit.ViewModel
{
	public class AttachmentViewModel : BindableBase, IAttachment
	{
		private readonly ImageSource _iconImageSource;
		private readonly string _name;
		private readonly string _fullPath;
		private int _progress;
		private int _maxProgress;

		public AttachmentViewModel(string fullPath)
		{
			// Null, empty and whitespace-only paths are all rejected with ArgumentNullException.
			if (string.IsNullOrWhiteSpace(fullPath))
			{
				throw new ArgumentNullException("fullPath");
			}
			
			_fullPath = fullPath;
			_name = Path.GetFileName(fullPath);
			_iconImageSource = WpfUtilities.FilePathToAssociatedIconImageSource(fullPath);

			if (WpfUtilities.IsInDesignMode)
			{
				// Gives the designer a visible mid-upload state.
				_progress = 66; //for design debugging
			}
		}

		public ImageSource IconImageSource
		{
			get { return _iconImageSource; }
		}

		public string Name
		{
			get { return _name; }
		}

		public string FullPath
		{
			get { return _fullPath; }
		}

		public int Progress
		{
			get
			{
				return _progress;
			}
			set
			{
				if (_progress != value)
				{
					_progress = value;
					RaisePropertyChanged("Progress");
					// ProgressStr is derived from _progress, so its change has to be announced
					// together with Progress.
					RaisePropertyChanged(() => ProgressStr);
				}
			}
		}

		public string ProgressStr
		{
			get 
			{ 
				// A value of 0 gives no text and 100 gives the Sending text. Any other value gives
				// the Uploading text plus the percentage, for example " 42%" for 42.
				if (_progress == 0)
				{
					return "";
				}
				return _progress == 100 ? CommonResource.Sending : CommonResource.Uploading + string.Format(" {0}"+@"%", _progress);
			}
		}

		public int MaxProgress
		{
			get
			{
				return _maxProgress;
			}
			set
			{
				if (_maxProgress != value)
				{
					_maxProgress = value;
					RaisePropertyChanged("MaxProgress");
				}
			}
		}

		public int FolderId { get; set; }		
	}
}
