using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Microsoft.UI.Xaml.Data;

namespace ElleZo.UserInterface.Converters
{
    /// <summary>Convert an enum to a string value</summary>
    public class EnumToStringConverter : IValueConverter
    {
        /// <summary>Convert an enum to a string value</summary>
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            try
            {
                // A null value throws here and is caught below, so null binds as an empty string.
                var desc = value.ToString();
                // Looks up the enum member by its name to read a DescriptionAttribute. Combined
                // flag values such as "A, B" match no member and fall back to the plain name.
                var attr = value.GetType().GetMember(desc).FirstOrDefault()
                    ?.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();
                return attr?.Description ?? desc;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>Convert back from string value to enum (not supported)</summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }
}
