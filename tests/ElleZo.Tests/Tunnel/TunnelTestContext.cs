/*
 * Builds a TunnelContainerContext for tests with its seven service dependencies replaced by
 * DispatchProxy fakes, a fresh ElleZoConfig, and a TunnelConfiguration parsed from the given
 * headers placed on an otherwise empty HttpResponseMessage. With no header pairs, the
 * configuration is parsed from an empty header set.
 */
using System.Net.Http;
using System.Reflection;
using ElleZo.Common.Config;
using ElleZo.Shared.Framing.Configuration;
using ElleZo.Shared.Native.RasPhonePbk;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.Services.Badges;
using ElleZo.UserInterface.Services.Credentials;
using ElleZo.UserInterface.Services.Notification;
using ElleZo.UserInterface.TunnelCommunication;
using ElleZo.UserInterface.VpnManagementAgentWrapper;

namespace ElleZo.Tests.Tunnel;

/// <summary>
/// A TunnelContainerContext whose Windows-only services are fakes that do nothing, with the tunnel
/// configuration parsed from CONNECT response headers.
/// </summary>
internal static class TunnelTestContext
{
    public static TunnelContainerContext Create(params (string Name, string Value)[] connectResponseHeaders)
    {
        var context = new TunnelContainerContext(Fake<IVpnManagementAgentWrapper>(), Fake<ICredentialsService>(), Fake<ISavedCredentialsService>(),
            Fake<IBadgesService>(), Fake<IRasPhonePbkReader>(), Fake<IPasswordService>(), Fake<INotificationService>());
        context.elleZoConfiguration = new ElleZoConfig();
        var response = new HttpResponseMessage();
        foreach (var (name, value) in connectResponseHeaders)
        {
            // TryAddWithoutValidation stores each value as given, so raw values such as an MTU of
            // "1500" reach Parse unchanged.
            response.Headers.TryAddWithoutValidation(name, value);
        }
        context.TunnelConfiguration = new TunnelConfiguration();
        context.TunnelConfiguration.Parse(response.Headers);
        return context;
    }

    private static T Fake<T>() => DispatchProxy.Create<T, NothingProxy>();

    public class NothingProxy : DispatchProxy
    {
        /// <summary>
        /// Value-type results come back as their default, such as 0 or false, while void and
        /// reference-type results come back as null; a method returning Task therefore yields null
        /// rather than a completed task.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) =>
            targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? System.Activator.CreateInstance(targetMethod.ReturnType) : null;
    }
}
