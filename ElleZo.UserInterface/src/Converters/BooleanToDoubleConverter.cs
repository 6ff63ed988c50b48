/*
 * Maps a bool binding source to one of two configurable doubles, TrueValue (default 1.0) or
 * FalseValue (default 0.0). Null or non-bool input yields FalseValue, and converting back throws
 * NotSupportedException, so it only suits one-way bindings.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System;

namespace ElleZo.UserInterface.Converters
{
    public class BooleanToDoubleConverter : IValueConverter
    {
        public double TrueValue { get; set; } = 1.0;
        public double FalseValue { get; set; } = 0.0;

        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value is Boolean)
            {
                bool b = (bool)value;
                if (b)
                    return TrueValue;
                else
                    return FalseValue;
            }
            return FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }
}
