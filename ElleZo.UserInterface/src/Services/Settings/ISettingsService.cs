namespace ElleZo.UserInterface.Services.Settings;

/// <summary>
/// Values the app keeps between runs, by key.
/// </summary>
public interface ISettingsService
{
    void SetValue<TValue>(string key, TValue value);

    bool TryGetValue<TValue>(string key, out TValue value);
}
