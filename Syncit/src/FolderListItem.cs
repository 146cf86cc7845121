using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Syncit.MVVMCore;

namespace Syncit
{
    public class FolderListItem : BindableBase, IDisposable
    {
        #region Implementation of IDisposable

        /// <summary>
        ///     Release all resources used by the object.
        /// </summary>
        public void Dispose()
        {
            if( Items == null )
            {
                return;
            }

            foreach( var item in Items )
            {
                item.Parent = null;
                item.Dispose();
            }

            Items.Clear();
            Items = null;

#if DEBUG
            Trace.WriteLine( "DISPOSED FolderDisplay" );
#endif
        }

        #endregion // Implementation of IDisposable


        public enum FolderType
        {
            Normal = 0,
            BridaFenTitleFolder,
            ContinuousSyncFolder,
            Dummy
        };

        private readonly FolderType _specialFolder;
        private bool            _enabled = true;
        private Nullable<bool>  _isSelected;
        private string          _title;
        private string          _tooltip;
        private Visibility      _checkMarkVisibility;

        public static bool CallSave { get; set; }

        static FolderListItem()
        {
            CallSave = true;
        }

        public FolderListItem( string id, string title, bool selected, bool enabled, FolderType specialFolder = FolderType.Normal, string tooltip = null, FolderListItem parent = null )
        {
            Id = id;
            Items = new ObservableCollection< FolderListItem >();
            _specialFolder = specialFolder;
            Title = title;
            Parent = parent;
            IsSelected = selected;
            Enabled = enabled;
            Tooltip = tooltip;
        }

        public void Initialize()
        {
            foreach( var item in Items )
            {
                item.Parent = this;
                item.Initialize();
            }
        }

        public bool IsBridafenTitleFolder
        {
            get
            {
                return _specialFolder == FolderType.BridaFenTitleFolder;
            }
        }

        public bool IsUnloadedBridafenFolder
        {
            get
            {
                return ( IsBridafenTitleFolder && Items != null ) && Items.Any( x => x._specialFolder == FolderType.Dummy );
            }
        }

        public void SetIsSelected( ref Nullable< bool > isSelected, bool updateChildren, bool updateParent )
        {
            // verify Bridafen mount point state
            if( IsBridafenTitleFolder )
            {
                // verify that folders items are collapsible
                if( Items == null || Items.Count == 0 || Items.Any( i => i._specialFolder == FolderType.Dummy ) )
                {
                    CheckMarkVisibility = Visibility.Collapsed;
                    return;
                }

                // gotta checkmark true
                if( updateChildren && !_isSelected.HasValue )
                {
                    isSelected = true;
                }
            }

            _isSelected = isSelected;
            CheckMarkVisibility = Visibility.Visible;

            // Update children
            if( updateChildren )
            {
                foreach(var FolderListItem in  Items.Where( wi => wi.Enabled ) )
                {
                    // See "Item Selection Summary" page in enhanced support for system folders document 
                    if( isSelected.HasValue )
                    {
                        FolderListItem.SetIsSelected( ref isSelected, true, true );
                    }
                }
            }

            // Checkmark state Changed
            if( updateParent && Parent != null )
            {
                Parent.VerifyCheckState();
            }

            RaisePropertyChanged( () => IsSelected );
        }

        public string Id { get; private set; }
        public ObservableCollection< FolderListItem > Items { get; private set; }
        public FolderListItem Parent { get; set; }

        public Nullable< bool > IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if( !value.HasValue )
                {
                    // This shouldn't happen, except ...
                    value = false;
                }

                SetIsSelected( ref value, true, true );

                if(!CallSave )
                {
                    return;
                }

                switch( _specialFolder )
                {
                    case FolderType.ContinuousSyncFolder:
                        break;

                    case FolderType.Normal:
                        ComponentsFactory.FoldersToSync.UpdateFolder(Title, value.HasValue && value.Value);
                        break;

                    case FolderType.BridaFenTitleFolder:
                        ComponentsFactory.FoldersToSync.UpdateAllFolders(value.HasValue && value.Value);
                        break;

                    case FolderType.Dummy:
                        CheckMarkVisibility = Visibility.Collapsed;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private void VerifyCheckState()
        {
            // Checkmark state Changed
            var checkState = new Nullable< bool >( false );
            for( var i = 0 ; i < Items.Count ; ++i )
            {
                var state = Items[ i ].IsSelected;
                if( i == 0 )
                {
                    checkState = state;
                }
                else if( checkState != state )
                {
                    checkState = default( Nullable< bool > );
                    break;
                }
            }
            SetIsSelected( ref checkState, false, true );
        }
        
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if( _title == value )
                {
                    return;
                }
                _title = value;
                RaisePropertyChanged( () => Title );
            }
        }


        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                if( _enabled == value )
                {
                    return;
                }

                _enabled = value;
                RaisePropertyChanged( () => Enabled );
            }
        }

        public string Tooltip {
            get { return _tooltip;}
            set
            {
                if( _tooltip == value )
                {
                    return;
                }

                _tooltip = value;
                RaisePropertyChanged( () => Tooltip );
            }
        }

        public Visibility CheckMarkVisibility
        {
            get
            {
                return _checkMarkVisibility;
            }

            set
            {
                if( _checkMarkVisibility == value )
                {
                    return;
                }

                _checkMarkVisibility = value;
                RaisePropertyChanged( () => CheckMarkVisibility );
            }
        }

        public override string ToString()
        {
            return string.Format( "Title '{0}', IsSelected '{1}', Enabled '{2}'", Title, IsSelected, Enabled );
        }


    }
}
