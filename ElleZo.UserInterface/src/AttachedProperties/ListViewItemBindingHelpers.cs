using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Data;

namespace ElleZo.UserInterface.AttachedProperties
{
    /// <summary>
    /// ListView item binding helpers like the AutomationName. To be used until these properties are supported directly in the XAML binding engine.
    /// </summary>
    public sealed class ListViewItemBindingHelpers
    {
        /// <summary>
        /// The path for the Automation-Name-binding of the corresponding ListViewItem
        /// </summary>
        public static readonly DependencyProperty AutomationNameProperty =
            DependencyProperty.RegisterAttached("AutomationName", typeof(string), typeof(ListViewItemBindingHelpers), new PropertyMetadata(null, new PropertyChangedCallback(BindingPathPropertyChanged)));

        /// <summary>
        /// Get the path for the Automation-Name-binding of the corresponding ListViewItem
        /// </summary>
        /// <param name="obj">The DependencyObject the AutomationName is attached to</param>
        /// <returns>The AutomationName</returns>
        public static string GetAutomationName(DependencyObject obj)
        {
            return (string)obj.GetValue(AutomationNameProperty);
        }

        /// <summary>
        /// Set the path for the Automation-Name-binding of the corresponding ListViewItem
        /// </summary>
        /// <param name="obj">The DependencyObject the AutomationName is attached to</param>
        /// <param name="value">The AutomationName</param>
        public static void SetAutomationName(DependencyObject obj, string value)
        {
            obj.SetValue(AutomationNameProperty, value);
        }

#pragma warning disable IDE0051 // Remove unused private members
        /// <summary>
        /// Attached to the RegisterAttached call as the change callback; it is only reached through
        /// that registration.
        /// </summary>
        private static void BindingPathPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
#pragma warning restore IDE0051 // Remove unused private members
        {
            // The guard keeps the callback limited to AutomationName changes if it is ever
            // registered for another property.
            if (e.Property == AutomationNameProperty)
            {
                // Removes any earlier binding first, so changing or clearing the path never leaves
                // the old name bound.
                obj.ClearValue(AutomationProperties.NameProperty);

                // A null or non-string new value leaves AutomationProperties.Name cleared with no
                // binding.
                if (e.NewValue is string bindingPath)
                {
                    // The binding resolves against the templated parent's Content. For example, a
                    // path of "Name" binds to Content.Name, so the screen reader name follows the
                    // item's data one way.
                    var binding = new Binding
                    {
                        Path = new PropertyPath("Content." + bindingPath),
                        Mode = BindingMode.OneWay,
                        RelativeSource = new RelativeSource
                        {
                            Mode = RelativeSourceMode.TemplatedParent,
                        },
                    };
                    BindingOperations.SetBinding(obj, AutomationProperties.NameProperty, binding);
                }
            }
        }
    }
}
