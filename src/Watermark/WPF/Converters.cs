using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Watermark.WPF
{
    /// <summary>
    /// Shows a System.Drawing colour (a ColourWrapper's Colour) as a brush.
    /// </summary>
    public class ColourToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var colour = (System.Drawing.Color) value;
            return new SolidColorBrush(Color.FromArgb(colour.A, colour.R, colour.G, colour.B));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Checks the button whose parameter names the bound enum value (or True/False for a flag), and
    /// sets that value when it is checked; an unchecked button writes nothing.
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString() == (string) parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true.Equals(value) ? TypeDescriptor.GetConverter(targetType).ConvertFromString((string) parameter) : Binding.DoNothing;
        }
    }
}
