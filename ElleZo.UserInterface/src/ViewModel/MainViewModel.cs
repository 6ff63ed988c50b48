using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Web;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Input;
using ElleZo.Common.Config;
using ElleZo.UserInterface.Commands;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.DeepLinks;
using ElleZo.UserInterface.Resources;
using ElleZo.UserInterface.Services;

namespace ElleZo.UserInterface.ViewModel;

public sealed class MainViewModel
{
    private static readonly NLog.Logger AnotarLogger = NLog.LogManager.GetLogger("ElleZo.UserInterface.ViewModel.MainViewModel");

    private readonly IDeepLinkParser deepLinkParser;
    private readonly IDeepLinkService deepLinkService;

    public MainViewModel(
        IDeepLinkParser deepLinkParser,
        IDeepLinkService deepLinkService,
        INavigationService navigationService,
        OpenProfileListCommand openProfileListCommand,
        Func<SettingsViewModel> funcSettingViewModel)
    {
        this.deepLinkParser = deepLinkParser ?? throw new ArgumentNullException(nameof(deepLinkParser));
        this.deepLinkService = deepLinkService ?? throw new ArgumentNullException(nameof(deepLinkService));

        if (navigationService is null)
            throw new ArgumentNullException(nameof(navigationService));

        if (funcSettingViewModel is null)
            throw new ArgumentNullException(nameof(funcSettingViewModel));

        OpenListOfProfile = openProfileListCommand ?? throw new ArgumentNullException(nameof(openProfileListCommand));
        // The factory is called inside the lambda, so each run navigates to a new
        // SettingsViewModel. The navigation service and factory are captured by the lambda, which
        // is why they are checked but not stored.
        OpenSetting = new RelayCommand(() => navigationService.Navigate(funcSettingViewModel()));
    }

    public ICommand OpenListOfProfile { get; }
    public ICommand OpenSetting { get; }

    public void ProcessArguments(string arguments, string[] commandLineArguments)
    {
        // A null array is replaced by an empty one so that Join never throws; for example,
        // ["a","b"] is logged as "a b".
        var message = $"Arguments: {arguments}; Command line arguments: {string.Join(" ", commandLineArguments ?? Array.Empty<string>())}";
        AnotarLogger.Debug($"Method: 'Void ProcessArguments(String, String[])'. Line: ~76. {message}");

        if (commandLineArguments?.FirstOrDefault()?.StartsWith("ellezo://", StringComparison.OrdinalIgnoreCase) == true)
        {
            HandleDeepLink(string.Join(" ", commandLineArguments));
        }
    }

    public PreProcessArgumentsResult PreProcessArguments(string arguments, string[] commandLineArguments)
    {
        // Comparing with "!= true" makes show true when the array is null or has no exact,
        // case-sensitive "/DoNotShow", so "/donotshow" still shows the window.
        var show = commandLineArguments?.Any(x => x.Equals("/DoNotShow", StringComparison.Ordinal)) != true;

        string message = $"Arguments: {arguments}; Command line arguments: {string.Join(" ", commandLineArguments ?? Array.Empty<string>())}";
        AnotarLogger.Debug($"Method: 'PreProcessArgumentsResult PreProcessArguments(String, String[])'. Line: ~102. {message}");

        return new PreProcessArgumentsResult(show);
    }

    /// <summary>
    /// Because this is async void, ProcessArguments returns before handling finishes. Any exception
    /// from parsing or handling can only be observed here, so it is caught and logged.
    /// </summary>
    private async void HandleDeepLink(string deepLink)
    {
        try
        {
            // A link that does not parse is dropped without any log entry.
            if (!deepLinkParser.TryParseDeepLink(deepLink, out var result))
                return;

            await deepLinkService.HandleDeepLink(result);
        }
        catch (Exception e)
        {
            AnotarLogger.ErrorException($"Method: 'Void HandleDeepLink(String)'. Line: ~120. Failed to handle deep link", e);
        }
    }
}
