/*
 * Wraps a parameterless Action as an ICommand. CanExecute always returns true, so bound controls
 * stay enabled, and Execute ignores its parameter.
 */
using System;
using System.Windows.Input;

namespace Updater.Wpf
{
    public class VoidCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;
        private readonly Action _command;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _command();
        }

        public VoidCommand(Action _command)
        {
            this._command = _command;
        }
    }
}
