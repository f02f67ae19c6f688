/*
 * Base class for bindable objects. SetProperty stores a value and raises PropertyChanged, named
 * after the calling property, only when the new value differs by default equality, and it returns
 * whether the value changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IscsiMate;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
