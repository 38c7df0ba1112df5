/*
 * The two pieces every view model here rests on: ObservableObject raises PropertyChanged for the
 * bindings, and RelayCommand turns a pair of delegates into a command whose enabled state WPF asks
 * again whenever CommandManager.InvalidateRequerySuggested is called.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace FenroNor.Client;

internal abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises the property; returns false, raising nothing, when the
    /// value was already equal.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }

    protected void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

internal sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    /// <summary>A null <paramref name="canExecute"/> means the command can always run.</summary>
    public RelayCommand(Action execute, Func<bool>? canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}
