using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZenriTra.Shell
{
    /// <summary>Base of every view model: property-change notification for the bindings.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Stores the value and raises only when it really changed; true when it did.</summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(propertyName!);
            return true;
        }

        /// <summary>Always raises, so a binding re-reads the property even when nothing changed.</summary>
        protected void Raise(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
