/*
 * Turns an int wavelength into a solid brush via WavelengthDialog.wavelengthToRGB, for one-way WPF
 * bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SyneFen
{
    public class WavelengthToColorValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int)
            {
                return new SolidColorBrush(WavelengthDialog.wavelengthToRGB((int)value));
            }
            // Any value that is not an int, null included, returns null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way use is supported; converting back always throws.
            throw new System.NotSupportedException();
        }
    }
}
