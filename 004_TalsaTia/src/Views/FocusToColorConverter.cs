using System;
using System.Globalization;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    /// <summary>
    /// Colours a tab title: the main colour while its tab is shown, grey otherwise.
    /// </summary>
    public class FocusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool isFocused && isFocused ? Color.FromHex("#5694AE") : Color.FromHex("#98A0AE");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
