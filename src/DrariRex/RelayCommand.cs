using System;
using System.Windows.Input;

/// <summary>
/// Command that forwards to delegates typed as T; the object parameter from WPF is cast to T, so a
/// parameter of another type throws InvalidCastException.
/// </summary>
public class RelayCommand<T> : ICommand
{
    public bool CanExecute(object parameter)
    {
        // Sprawdza, czy parametr jest null i czy T jest typem wartości
        if (parameter == null && typeof(T).IsValueType)
        {
            return false; // Nie pozwala wykonać, jeśli T jest typem wartościowym, a parametr jest null
        }
        // A null canExecute means the command is always enabled.
        return _canExecute == null || _canExecute((T)parameter);
    }

    public void Execute(object parameter)
    {
        // Sprawdza, czy parametr jest null i czy T jest typem wartości
        if (parameter == null && typeof(T).IsValueType)
        {
            return; // Ignoruje wywołanie, jeśli T jest typem wartościowym, a parametr jest null
        }
        _execute((T)parameter);
    }
    private readonly Action<T> _execute;
    private readonly Func<T, bool> _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Routed through RequerySuggested, so WPF re-queries CanExecute on its own; handlers are held
    /// by CommandManager, not by this instance.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
