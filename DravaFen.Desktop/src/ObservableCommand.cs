/*
 * Support for WPF data binding. Observable raises PropertyChanged for property setters. The two
 * ICommand types forward CanExecuteChanged to CommandManager.RequerySuggested, so WPF re-polls
 * CanExecute on its own schedule or after InvalidateRequerySuggested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DravaFen.Desktop;

public abstract class Observable : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// Returns false and raises nothing when the default comparer finds the value equal to the
    /// stored one, so callers can use the result to skip dependent work.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null) {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; Changed(name); return true;
    }
}

public sealed class Command(Action<object?> action, Func<bool>? can = null) : ICommand {
    public bool CanExecute(object? p) => can?.Invoke() ?? true;
    public void Execute(object? p) => action(p);
    public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
}

public sealed class AsyncCommand(Func<Task> action, Action<Exception> error, Func<bool>? can = null) : ICommand {
    /// <summary>
    /// Blocks re-entry: while the awaited action runs, CanExecute is false and a second Execute
    /// returns at once.
    /// </summary>
    private bool running;
    public bool CanExecute(object? p) => !running && (can?.Invoke() ?? true);
    public async void Execute(object? p) {
        if (!CanExecute(p)) return;
        // Invalidating here and in finally makes bound buttons disable at once and re-enable after
        // success or failure, because error receives any exception the async void method would
        // otherwise lose.
        running = true; CommandManager.InvalidateRequerySuggested();
        try { await action(); }
        catch (Exception ex) { error(ex); }
        finally { running = false; CommandManager.InvalidateRequerySuggested(); }
    }
    public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
}
