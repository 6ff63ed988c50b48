using System;
using System.Linq;
using System.Threading.Tasks;
using DryIoc;
using ElleZo.Tests.Profiles;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.DeepLinks;
using ElleZo.UserInterface.FrontGuiCommunication;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.Services.Dialogs;
using ElleZo.UserInterface.TunnelCommunication;
using ElleZo.UserInterface.ViewModel;
using Xunit;

namespace ElleZo.Tests.Process;

public sealed class ProcessStartTests
{
    [Theory]
    [InlineData(true, "ElleZo.exe")]
    [InlineData(true, "ElleZo.exe", "/DoNotShow")]
    [InlineData(false, "ElleZo.exe", "/InitFrontCommunication")]
    [InlineData(false, "ElleZo.exe", "x", "/initfrontcommunication")]
    public void RoleIsTheTunnelProcessOnlyWithInitFrontCommunication(bool expectedGuiProcess, params string[] commandLineArguments)
    {
        Assert.Equal(expectedGuiProcess, ApplicationArguments.IsGuiProcess(commandLineArguments));
    }

    /// <summary>
    /// What the tunnel process resolves at start; everything registered checks out but what hangs on
    /// the window (navigation and dialogs), whose classes are left out here.
    /// </summary>
    [Fact]
    public async Task TunnelProcessStartResolvesThroughTheContainer()
    {
        var container = ProcessContainer.Create();

        Assert.IsType<TunnelContainerManager>(container.Resolve<ITunnelContainerManager>());
        var server = container.Resolve<IFrontCommunicationServer>();
        try
        {
            Assert.IsType<FrontCommunicationServer>(server);
            // The status pushes of App and the credentials requests of the services go through one server.
            Assert.Same(server, container.Resolve<IFrontCommunicationServer>());

            var errors = container.Validate().ToList();
            Assert.All(errors, error => Assert.True(
                error.Value.Message.Contains(nameof(INavigationService)) || error.Value.Message.Contains(nameof(IContentDialogService)),
                error.Key + ": " + error.Value.Message));
        }
        finally
        {
            await ((IAsyncDisposable)server).DisposeAsync();
        }
    }

    /// <summary>
    /// The window process's client and the view model that decides whether the window shows.
    /// GuiProcessLauncher starts a hidden window with /DoNotShow. Navigation (the window) and deep links
    /// (the profiles, behind VpnManagementAgent and PasswordVault) are fakes.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false, "/DoNotShow")]
    [InlineData(true, "/donotshow")]
    [InlineData(false, "elleZo://x", "/DoNotShow")]
    public async Task WindowProcessResolvesItsClientAndPreProcessesArguments(bool expectedShow, params string[] commandLineArguments)
    {
        var container = ProcessContainer.Create();
        container.Use<INavigationService>(new FakeNavigationService());
        container.Use<IDeepLinkService>(new FakeDeepLinkService());

        var client = container.Resolve<IGuiCommunicationClient>();
        try
        {
            Assert.IsType<GuiCommunicationClient>(client);
            Assert.DoesNotContain(container.Validate(), x => x.Key.ServiceType == typeof(MainViewModel) || x.Key.ServiceType == typeof(IGuiCommunicationClient));

            var result = container.Resolve<MainViewModel>().PreProcessArguments("", commandLineArguments);

            Assert.Equal(expectedShow, result.ShouldActivateWindow);
        }
        finally
        {
            await ((IAsyncDisposable)client).DisposeAsync();
        }
    }

    private sealed class FakeDeepLinkService : IDeepLinkService
    {
        public ValueTask HandleDeepLink(DeepLinkResult deepLinkResult) => ValueTask.CompletedTask;
    }
}
