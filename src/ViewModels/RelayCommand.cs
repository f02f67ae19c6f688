using System.Windows.Input;

namespace IscsiMate.ViewModels;

/// <summary>
/// CanExecuteChanged is raised only through RaiseCanExecuteChanged, so no WPF CommandManager is
/// needed. ExecuteAsync lets a caller wait for work that Execute starts and leaves running.
/// </summary>
public sealed class RelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        : this(parameter =>
        {
            execute(parameter);
            return Task.CompletedTask;
        }, canExecute)
    {
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _ = ExecuteAsync(parameter);

    public Task ExecuteAsync(object? parameter) => execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
