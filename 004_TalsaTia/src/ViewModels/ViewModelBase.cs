/*
 * Base view model that raises PropertyChanged for its busy flag and title, and for subclass
 * properties set through SetProperty. IsBusy and Title are marked JsonIgnore, so Json.NET
 * serialization skips them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TalsaTia.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        bool _isBusy;
        [JsonIgnore]
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value)
                    return;

                SetProperty(ref _isBusy, value);
                // IsNotBusy has no backing field, so its change must be announced here alongside
                // IsBusy.
                OnPropertyChanged(nameof(IsNotBusy));
            }
        }
        [JsonIgnore]
        public bool IsNotBusy => !IsBusy;

        string _title = string.Empty;
        public string Title
        {
            get => _title;
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _title, value);
            }
        }

        /// <summary>
        /// Returns false and raises nothing when the value is equal under the default comparer.
        /// Otherwise it stores the value, runs onChanged and then raises the event, so both see the
        /// new value. The caller's member name is used when no name is given.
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

        #region INotifyPropertyChanged
        public void RaiseAllProperties()
        {
            // A null property name is the INotifyPropertyChanged signal that every property may
            // have changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
