using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FreeWiFiHotspot.App.ViewModels;

/// <summary>
/// A command that runs an async method. The view model's methods report their own errors, so
/// Execute only awaits them.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool> _canExecute;

    public AsyncCommand(Func<Task> execute, Func<bool> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute();

    public async void Execute(object? parameter) => await _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// The same with a parameter; a parameter of another type (WPF passes null before a binding has
/// its value) cannot execute.
/// </summary>
public sealed class AsyncCommand<T> : ICommand
{
    private readonly Func<T, Task> _execute;
    private readonly Func<T, bool> _canExecute;

    public AsyncCommand(Func<T, Task> execute, Func<T, bool> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => parameter is T value && _canExecute(value);

    public async void Execute(object? parameter)
    {
        if (parameter is T value)
        {
            await _execute(value);
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
