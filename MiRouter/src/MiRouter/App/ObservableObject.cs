/*
 * Base class for bindable objects: SetProperty stores a value and raises PropertyChanged only when
 * it differs by the type's default equality, using the calling member's name.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace MiRouter.App;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning false without notifying lets callers skip dependent work when nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
