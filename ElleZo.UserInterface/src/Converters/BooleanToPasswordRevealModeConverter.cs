/*
 * Turns a bool into a PasswordRevealMode for one-way bindings, and Inverted flips the mapping.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using System;

namespace ElleZo.UserInterface.Converters
{
    public class BooleanToPasswordRevealModeConverter : IValueConverter
    {
        public bool Inverted { get; set; }

        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if(value is Boolean)
            {
                bool b = (bool)value;
                // The XOR applies the inversion. With Inverted false, true gives Visible. With
                // Inverted true, false gives Visible and true gives Hidden.
                if (b ^ Inverted)
                    return PasswordRevealMode.Visible;
                else
                    return PasswordRevealMode.Hidden;
            }
            // Null or non-bool input falls back to Hidden whatever Inverted is set to.
            return PasswordRevealMode.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }
}
