using System.Windows.Input;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>
/// The command behind every button and menu entry: an action and an optional can-execute test,
/// both given the command parameter. <see cref="FromAsync(Func{Task}, Func{bool}?)"/> builds one
/// from an asynchronous action; a failure of that action is written to the crash log instead of
/// taking the application down.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>A command that ignores its parameter.</summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public event EventHandler? CanExecuteChanged;

    public static RelayCommand FromAsync(Func<Task> execute, Func<bool>? canExecute = null) =>
        FromAsync(_ => execute(), canExecute is null ? null : _ => canExecute());

    public static RelayCommand FromAsync(Func<object?, Task> execute, Func<object?, bool>? canExecute = null) =>
        new(parameter => Run(execute, parameter), canExecute);

    // The command's invoker can't await, so the task ends here: an exception that escaped the
    // action is logged and dropped rather than rethrown on the UI thread.
    private static async void Run(Func<object?, Task> execute, object? parameter)
    {
        try
        {
            await execute(parameter);
        }
        catch (Exception error)
        {
            CrashLog.Write("command_failed", error);
        }
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>Tells bound controls to ask <see cref="CanExecute"/> again.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
