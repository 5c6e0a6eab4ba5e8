/*
 * Minimal MVVM helpers: a base class that raises PropertyChanged, and an ICommand built from
 * delegates. The command's enabled state is re-queried through WPF's CommandManager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace FenbeTro;

public class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    protected bool Set<T>(ref T f, T v, [CallerMemberName] string? n = null)
    {
        // Returns false and raises nothing when the value is unchanged. Setters rely on this to
        // raise dependent properties only on a real change.
        if (EqualityComparer<T>.Default.Equals(f, v)) return false;
        f = v; Raise(n); return true;
    }
}

public class RelayCommand(Action<object?> run, Func<object?, bool>? can = null) : ICommand
{
    public bool CanExecute(object? p) => can?.Invoke(p) ?? true;
    public void Execute(object? p) => run(p);
    public event EventHandler? CanExecuteChanged
    {
        // Subscriptions pass through to CommandManager, so CanExecute is re-evaluated on WPF's
        // global re-query and whenever InvalidateRequerySuggested is called.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
