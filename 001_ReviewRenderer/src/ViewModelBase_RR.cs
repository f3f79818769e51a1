using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ReviewRenderer
{
    /// <summary>
    /// Base of the renderer's view models: raises PropertyChanged so that template bindings follow
    /// changed values (as TalsaTia's ViewModelBase does for the app's view models).
    /// </summary>
    public class ViewModelBase_RR : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns false and raises nothing when the value is equal. Otherwise it stores the value
        /// and runs onChanged before the property notification.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName]string propertyName = "",
            Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
