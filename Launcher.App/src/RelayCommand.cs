/*
 * Adapts an Action and an optional Func<bool> to ICommand, ignoring the command parameter. Without
 * a predicate the command is always executable.
 */
using System;
using System.Windows.Input;

namespace Launcher.App;

/// <summary>ICommand ohne MVVM-Toolkit: delegiert an Action-Delegates.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Listeners hear of state changes only through RaiseCanExecuteChanged, never automatically.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();

    /// <summary>Manuell aufrufen, wenn sich der ausfuehrbare Zustand aendert.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
