using System;
using Microsoft.UI.Xaml.Data;

namespace ElleZo.UserInterface.Converters
{
    /// <summary>Converts bool values to visibility</summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>Gets or sets a value indicating whether to invert the resulting visibility state.</summary>
        public bool Inverted { get; set; }

        /// <summary>Convert bool or negated bool to visibility</summary>
        /// <param name="value">Bool or negated bool to convert to visibility</param>
        /// <param name="targetType">Type to convert to</param>
        /// <param name="parameter">Converter parameter</param>
        /// <param name="language">Language</param>
        /// <returns>Resulting visibility state</returns>
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Any value that is not a bool, including null or a nullable bool with no value, falls
            // through to Collapsed regardless of Inverted.
            if (value is bool)
            {
                var visible = (bool)value;
                if (visible)
                {
                    return Inverted ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
                }

                // False maps to Collapsed unless Inverted is set; with Inverted, false shows the
                // element and true hides it.
                return Inverted ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            }

            // Non-bool input is always hidden, so an inverted converter does not show an element
            // just because its binding has not produced a bool yet.
            return Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>ConvertBack is not supported and will throw a NotSupportedException</summary>
        /// <param name="value">Visibility to convert back to bool</param>
        /// <param name="targetType">Type to convert to</param>
        /// <param name="parameter">Converter parameter</param>
        /// <param name="language">Language</param>
        /// <returns>This method always throws a NotSupportedException</returns>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // Bindings using this converter must be one-way; a two-way binding would throw here.
            throw new NotSupportedException();
        }
    }
}
