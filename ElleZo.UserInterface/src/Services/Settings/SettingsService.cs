/*
 * Stores and reads typed values in the app's local settings, fetching the property set from
 * ApplicationData.Current on each access. SetValue overwrites any existing entry for the key.
 */
using System;
using Windows.Storage;

namespace ElleZo.UserInterface.Services.Settings;

public sealed class SettingsService : ISettingsService
{
    public const string StatusInformationExpandedSettingsKey = "ConnectPageStatusInformationExpanded";
    private Windows.Foundation.Collections.IPropertySet Values => ApplicationData.Current.LocalSettings.Values;

    public void SetValue<TValue>(string key, TValue value)
    {
        Values[key] = value;
    }

    public bool TryGetValue<TValue>(string key, out TValue value)
    {
        // A missing key returns false with the default value.
        if (!Values.TryGetValue(key, out var objectValue))
        {
            value = default;
            return false;
        }

        if (objectValue is TValue typedValue)
        {
            value = typedValue;
            return true;
        }
        // A key stored with a null value counts as found: it returns true with the default value.
        if (objectValue == null)
        {
            value = default;
            return true;
        }

        // A stored value of another type throws instead of returning false. For example, a stored
        // int read as bool reaches this line.
        throw new InvalidOperationException($"Actual value is of type '{objectValue.GetType().FullName}', but expected value type is '{typeof(TValue).FullName}'");
    }
}
