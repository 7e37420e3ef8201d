/*
 * Wraps a Func<Task> so bindings can run it, but CanExecute is never rechecked by itself: the
 * owner must call RaiseCanExecuteChanged whenever the predicate's inputs change.
 */
using System.Windows.Input;

namespace ELRANO.Client.Helpers;

/// <summary>ICommand sobre una tarea asíncrona, con condición opcional de habilitación.</summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>
    /// The command parameter is ignored because the delegate takes none.
    /// </summary>
    public async void Execute(object? parameter) => await _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
