/*
 * Gives view models property-change notification, with Set storing a value and raising the change
 * only when it differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Alvavan.UI.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returning false on an equal value skips the event, so callers run follow-up work only on
        // a real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
