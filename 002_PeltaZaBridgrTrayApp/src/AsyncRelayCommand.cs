/*
 * Wraps an async delegate as an ICommand and ignores calls to Execute while a previous run is
 * still in progress.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PeltaZa.Bridgr.TrayApp
{
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<Task> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => !_isExecuting;

        public async void Execute(object? parameter)
        {
            if (_isExecuting)
                return;

            // The finally block clears the flag even when the delegate throws. CanExecuteChanged
            // is raised only when a run finishes, not when it starts.
            _isExecuting = true;
            try
            {
                await _execute();
            }
            finally
            {
                _isExecuting = false;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
