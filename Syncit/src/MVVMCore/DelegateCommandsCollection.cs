/*
 * Combines several commands into one. It can run only when every inner command can, and running it
 * executes each inner command in array order. A handler added to CanExecuteChanged is attached to
 * every inner command, so a change in any of them reaches the subscriber.
 */
namespace Syncit.MVVMCore
{
    using System;
    using System.Linq;
    using System.Windows.Input;

    /// <summary>
    /// One command that runs the given commands in order.
    /// </summary>
    public class DelegateCommandsCollection : ICommand
    {
        private readonly ICommand[] _commands;

        public DelegateCommandsCollection(params ICommand[] commands)
        {
            _commands = commands;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                foreach (var command in _commands)
                {
                    command.CanExecuteChanged += value;
                }
            }
            remove
            {
                foreach (var command in _commands)
                {
                    command.CanExecuteChanged -= value;
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            // With no commands, All returns true and Execute does nothing.
            return _commands.All(command => command.CanExecute(parameter));
        }

        public void Execute(object parameter)
        {
            foreach (var command in _commands)
            {
                command.Execute(parameter);
            }
        }
    }
}
