using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MixSwitchBridge.UI;

/// <summary>Base de INotifyPropertyChanged para los objetos que enlaza la ventana.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Asigna el campo y avisa solo si el valor cambia.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
