using System.Windows.Input;

namespace Syncit.MVVMCore
{
    /// <summary>
    /// Base of window view models: the window runs InitializeViewModelCommand once loaded
    /// (WindowBase.OnLoadedCommand).
    /// </summary>
    public abstract class ViewModelBase : BindableBase
    {
        protected ViewModelBase()
        {
            InitializeViewModelCommand = new DelegateCommand(InitializeViewModelExecute);
        }

        public ICommand InitializeViewModelCommand { get; private set; }

        internal virtual void InitializeViewModelExecute()
        {
        }
    }
}
