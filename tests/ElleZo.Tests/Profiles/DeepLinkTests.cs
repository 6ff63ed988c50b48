/*
 * Tests how a configuration deep link travels from the command line to the profile editor.
 * DeepLinkParser turns link text into a DeepLinkResult. DeepLinkService then looks for an
 * app-created profile with that name, fills a new or copied profile view model and navigates to
 * the editor. The editor factory handed to the service only records the profile it receives, so
 * tests read the filled-in values from that profile and count navigations on the fake navigation
 * service.
 */
using System;
using ElleZo.UserInterface.Commands;
using ElleZo.UserInterface.DeepLinks;
using ElleZo.UserInterface.ViewModel;
using Xunit;

namespace ElleZo.Tests.Profiles;

public class DeepLinkTests
{
    /// <summary>
    /// A 64-digit hexadecimal certificate hash that must reach the editor unchanged.
    /// </summary>
    private const string Hash = "04f871bd6daf07f15f8d2f15a2893775513b26edeafcd70bb191d21354d075bb";

    /// <summary>
    /// Builds the deep-link service as the program does; the editor view model factory only
    /// records the profile it is handed (the editor's constructor needs Windows' resource loader).
    /// </summary>
    private static DeepLinkService NewService(FakeProfileService profiles, FakeNavigationService navigation, Action<ProfileViewModel> edited) =>
        new(profiles, navigation, p => { edited(p); return null; }, () => new ProfileViewModel(), p => new ProfileViewModel(p));

    [Fact]
    public void A_link_on_the_command_line_opens_a_new_filled_in_profile_editor()
    {
        var profiles = new FakeProfileService();
        var navigation = new FakeNavigationService();
        ProfileViewModel edited = null;
        var main = new MainViewModel(new DeepLinkParser(), NewService(profiles, navigation, p => edited = p), navigation,
                                     new OpenProfileListCommand(navigation, () => null), () => null);

        // The link comes in the argument array with an empty first argument; the %20 in desc is
        // decoded to the space expected in the name.
        main.ProcessArguments("", new[] { $"ellezo://configuration?desc=My%20VPN&server=vpn.example.test&port=8443&user=anna&alsoTrustCertificateSha256={Hash}" });

        Assert.Single(navigation.Navigated);
        Assert.Equal("My VPN", edited.Name);
        // A profile made from a link is marked as created by the app and has no system plug-in
        // profile attached.
        Assert.True(edited.AppCreated);
        Assert.Null(edited.VpnPlugInProfile);
        Assert.Equal("vpn.example.test", edited.Address);
        Assert.Equal((ushort)8443, edited.Port);
        Assert.Equal("anna", edited.Username);
        // SaveCredential is true here, where the link names a user, and false in the copy test
        // below, where it names none.
        Assert.True(edited.SaveCredential);
        Assert.Equal(Hash, edited.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal);
    }

    /// <summary>
    /// 70000 does not fit a ushort, so like non-digits it becomes 0, while an empty value or a
    /// missing key leaves the port null; a bad port and no port therefore stay distinguishable.
    /// </summary>
    [Theory]
    [InlineData("&port=11115", (ushort)11115)]
    [InlineData("&port=abc", (ushort)0)]
    [InlineData("&port=70000", (ushort)0)]
    [InlineData("&port=", null)]
    [InlineData("", null)]
    public void A_port_that_is_not_a_number_up_to_65535_becomes_zero_and_a_missing_one_null(string portPart, ushort? expected)
    {
        Assert.True(new DeepLinkParser().TryParseDeepLink("ellezo://configuration?desc=a&server=vpn.example.test" + portPart, out var result));
        Assert.Equal(expected, result.Port);
    }

    /// <summary>
    /// Only the ellezo scheme with the configuration host is accepted, and a failed parse leaves
    /// the out result null.
    /// </summary>
    [Theory]
    [InlineData("https://configuration?desc=a&server=vpn.example.test")]
    [InlineData("ellezo://profile?desc=a&server=vpn.example.test")]
    [InlineData("not a link")]
    [InlineData("")]
    public void Other_schemes_hosts_and_text_are_rejected(string text)
    {
        Assert.False(new DeepLinkParser().TryParseDeepLink(text, out var result));
        Assert.Null(result);
    }

    [Fact]
    public void An_existing_app_created_profile_is_edited_as_a_copy_matched_by_name_ignoring_case()
    {
        // AppCreated is what allows a link to update this profile.
        var existing = new ProfileViewModel { Name = "Office", Address = "old.example.test", Port = 443, AppCreated = true };
        var navigation = new FakeNavigationService();
        ProfileViewModel edited = null;

        // The lowercase name in the link still finds Office; the editor gets a copy carrying the
        // new server and port, and the stored profile keeps its old address.
        NewService(new FakeProfileService(existing), navigation, p => edited = p)
            .HandleDeepLink(new DeepLinkResult { ProfileName = "office", Server = "new.example.test", Port = 8443 }).AsTask().Wait();

        Assert.Single(navigation.Navigated);
        Assert.NotSame(existing, edited);
        Assert.Equal("Office", edited.Name);
        Assert.Equal("new.example.test", edited.Address);
        Assert.Equal((ushort)8443, edited.Port);
        // The link names no user, so saving a credential is not offered.
        Assert.False(edited.SaveCredential);
        Assert.Equal("old.example.test", existing.Address);
    }

    [Fact]
    public void A_profile_not_created_by_the_app_is_not_opened()
    {
        var navigation = new FakeNavigationService();
        var edits = 0;

        // This profile lacks AppCreated, so the link is dropped: nothing is navigated to and the
        // editor factory is never called.
        NewService(new FakeProfileService(new ProfileViewModel { Name = "Office" }), navigation, _ => edits++)
            .HandleDeepLink(new DeepLinkResult { ProfileName = "Office", Server = "new.example.test" }).AsTask().Wait();

        Assert.Empty(navigation.Navigated);
        Assert.Equal(0, edits);
    }
}
