/*
 * Wraps a parameterless action as an always-executable ICommand; the parameter is ignored and
 * CanExecuteChanged is never raised.
 */
using System;
using System.Windows.Input;

namespace PeltaZa.Bridgr.TrayApp
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute();
    }
}
