/*
 * Two ICommand implementations that pass Execute and CanExecute on to delegates given at
 * construction. One takes no parameter; the other casts the command parameter to T. CanExecute
 * both answers the query and detects changes: it compares the fresh result with the last one and
 * raises CanExecuteChanged only when they differ, so the event fires from inside a CanExecute
 * call.
 */
namespace Syncit.MVVMCore
{
    using System;
    using System.Windows.Input;

    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        /// <summary>
        /// Starts false, so the first CanExecute that evaluates to true raises CanExecuteChanged
        /// once. For example, with no predicate the first call raises the event and returns true,
        /// and later calls just return true.
        /// </summary>
        private bool _canExecuteCache;


        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public void Execute(object parameter)
        {
            _execute();
        }

        public bool CanExecute(object parameter)
        {
            bool temp = _canExecute == null || _canExecute();

            if (_canExecuteCache != temp)
            {
                _canExecuteCache = temp;
                if (CanExecuteChanged != null)
                {
                    CanExecuteChanged(this, new EventArgs());
                }
            }

            return _canExecuteCache;
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;
        private bool _canExecuteCache;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public DelegateCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }

        public bool CanExecute(object parameter)
        {
            // A parameter that is not a T makes this cast throw InvalidCastException before the
            // predicate runs.
            bool temp = _canExecute == null || _canExecute((T)parameter);

            if (_canExecuteCache != temp)
            {
                _canExecuteCache = temp;
                if (CanExecuteChanged != null)
                {
                    CanExecuteChanged(this, new EventArgs());
                }
            }

            return _canExecuteCache;
        }
    }
}
