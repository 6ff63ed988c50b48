/*
 * Checks that the settings page and the connect page share the status information setting through
 * one settings store. Both view models are built over the same FakeSettingsService, so a value
 * written by one is read by the other, and a new settings view model starts from what was stored.
 */
using System.IO;
using ElleZo.Tests.Profiles;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.ViewModel;
using Xunit;
using static ElleZo.Tests.Profiles.ConnectPageParts;

namespace ElleZo.Tests.Settings;

public class SettingsViewModelTests
{
    private static SettingsViewModel NewSettingsViewModel(FakeSettingsService settings) =>
        new(new LogPathConfig(Path.GetTempPath()), new EnvironmentConfiguration(), settings);

    [Fact]
    public void The_status_information_toggle_is_what_the_connect_page_reads()
    {
        var settings = new FakeSettingsService();
        var settingsPage = NewSettingsViewModel(settings);
        var connectPage = NewConnectViewModel(new FakeProfileService(), NewConnectionStatusService(), settings);
        Assert.False(settingsPage.StatusInformationShowing);
        Assert.False(connectPage.StatusInformationExpanded);

        settingsPage.StatusInformationShowing = true;
        // Nothing links the two view models except the shared store, so the connect page must read
        // the value from it.
        Assert.True(connectPage.StatusInformationExpanded);

        settingsPage.StatusInformationShowing = false;
        Assert.False(connectPage.StatusInformationExpanded);
    }

    [Fact]
    public void The_settings_page_starts_from_the_stored_value()
    {
        var settings = new FakeSettingsService();
        // The first view model writes the value; the second, built over the same store, must start
        // from it.
        NewSettingsViewModel(settings).StatusInformationShowing = true;

        Assert.True(NewSettingsViewModel(settings).StatusInformationShowing);
    }
}
