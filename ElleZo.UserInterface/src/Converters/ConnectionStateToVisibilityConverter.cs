using System;
using Microsoft.UI.Xaml.Data;
using Windows.Networking.Vpn;

namespace ElleZo.UserInterface.Converters
{
    /// <summary>
    /// Convert a VpnManagementConnectionStatus to a visibility
    /// </summary>
    public class ConnectionStateToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Gets or sets a value indicating whether the connection info should be visible when we are connected or connecting (true) or disconnected or disconnecting (false)
        /// </summary>
        public bool VisibleOnConnect { get; set; }

        /// <summary>
        /// Convert a VpnManagementConnectionStatus to a visibility
        /// </summary>
        /// <param name="value">The VpnManagementConnectionStatus enum value</param>
        /// <param name="targetType">Target type of the result object</param>
        /// <param name="parameter">Any conversion parameters</param>
        /// <param name="language">The language identifier</param>
        /// <returns>The converted visibility</returns>
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // A null or non-status value skips both branches below and is always Collapsed, even
            // when VisibleOnConnect is false.
            if (value is VpnManagementConnectionStatus)
            {
                var status = (VpnManagementConnectionStatus)value;
                // Connecting counts as connected so the connected view appears as soon as a
                // connection starts. Every other status, including Disconnecting, takes the else
                // branch.
                if (status == VpnManagementConnectionStatus.Connected ||
                    status == VpnManagementConnectionStatus.Connecting)
                {
                    return VisibleOnConnect ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
                }
                else
                {
                    // With VisibleOnConnect false this shows the element for Disconnected,
                    // Disconnecting and any other status that is neither Connected nor Connecting.
                    return VisibleOnConnect ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
                }
            }

            return Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// ConvertBack is not supported and will throw a NotSupportedException
        /// </summary>
        /// <param name="value">Visibility which shall be converted back to a boolean</param>
        /// <param name="targetType">Target type of the result object</param>
        /// <param name="parameter">Any conversion parameters</param>
        /// <param name="language">The language identifier</param>
        /// <returns>This method will throw a NotSupportedException</returns>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // Only usable in one-way bindings; a visibility cannot be mapped back to one status.
            throw new NotSupportedException();
        }
    }
}
