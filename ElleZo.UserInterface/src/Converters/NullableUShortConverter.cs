/*
 * Converts between a number and its text for a two-way binding; null passes through as null and
 * blank text converts back to null, so a cleared field stays distinct from zero.
 */
using System;
using Microsoft.UI.Xaml.Data;

namespace ElleZo.UserInterface.Converters
{
    /// <summary>Convert integer values to a string.</summary>
    public class NullableUShortConverter : IValueConverter
    {
        /// <summary>Return a string from number.</summary>
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value == null)
            {
                return null;
            }

            return value.ToString();
        }

        /// <summary>Return an integer from string.</summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            var valStr = value?.ToString();

            if (!string.IsNullOrWhiteSpace(valStr))
            {
                if (ushort.TryParse(valStr, out var intResult))
                {
                    return intResult;
                }

                // Text that is not a valid ushort, such as "abc" or "70000" (above 65535), becomes
                // 0 rather than null.
                return (ushort)0;
            }

            return null;
        }
    }
}
