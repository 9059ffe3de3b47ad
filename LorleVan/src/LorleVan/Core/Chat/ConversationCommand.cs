/*
 * An ICommand that runs the supplied action with the command parameter. It always reports itself
 * as executable, and its CanExecuteChanged accessors discard handlers, so bound controls are never
 * told to re-query it.
 */
using System;
using System.Windows.Input;

namespace LorleVan.Core.Chat
{
    /// <summary>Delegate command the conversation history drives.</summary>
    public sealed class ConversationCommand : ICommand
    {
        private readonly Action<object> _execute;

        public ConversationCommand(Action<object> execute)
        {
            _execute = execute ?? throw new ArgumentNullException("execute");
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
