/*
 * Wraps an action and an optional condition as an ICommand, ignoring the command parameter. With
 * no condition the command is always enabled, and CanExecuteChanged is raised only through
 * RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace TelneVan.Controls
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public event EventHandler? CanExecuteChanged;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
