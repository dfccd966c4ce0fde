/*
 * Base class for bindable objects that raises property-change notifications.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace SafeSweep.Models;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value leaves the field untouched, raises no event and returns false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Raises a change notification without storing a value, for properties computed from other
    /// state.
    /// </summary>
    protected void Notify([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
