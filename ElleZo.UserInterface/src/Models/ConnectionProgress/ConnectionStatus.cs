using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using ElleZo.UserInterface.Resources;
using ElleZo.UserInterface.Services.Badges;

namespace ElleZo.UserInterface.Models.ConnectionProgress
{
	public sealed class ConnectionStatus
	{
		public ConnectionStatus()
		{
		}

		public ConnectionStatus(ConnectionStatus source)
		{
			Errors = new List<ConnectionStatusError>();
			ConnectionProgress = source.ConnectionProgress;
			OneTouchMessage = source.OneTouchMessage == null ? null : new string(source.OneTouchMessage.ToCharArray());
			UdpConnectionProgress = source.UdpConnectionProgress;
			FailedErrorMessage = source.FailedErrorMessage == null ? null : new string(source.FailedErrorMessage.ToCharArray());
			if (source.Errors != null)
			{
				var errors = new List<ConnectionStatusError>();
				foreach (var sourceError in source.Errors)
				{
					errors.Add(sourceError);
				}

				Errors = errors;
			}

			if (source.TunnelAddresses != null)
			{
				TunnelAddresses = new string[source.TunnelAddresses.Length];
				for (var tunnelAddressesIndex = 0;
				     tunnelAddressesIndex < source.TunnelAddresses.Length;
				     tunnelAddressesIndex++)
					TunnelAddresses[tunnelAddressesIndex] = source.TunnelAddresses[tunnelAddressesIndex] == null
						? null
						: new string(source.TunnelAddresses[tunnelAddressesIndex].ToCharArray());
			}

			if (source.TunnelDnsServers != null)
			{
				TunnelDnsServers = new string[source.TunnelDnsServers.Length];
				for (var tunnelDnsServersIndex = 0;
				     tunnelDnsServersIndex < source.TunnelDnsServers.Length;
				     tunnelDnsServersIndex++)
					TunnelDnsServers[tunnelDnsServersIndex] = source.TunnelDnsServers[tunnelDnsServersIndex] == null
						? null
						: new string(source.TunnelDnsServers[tunnelDnsServersIndex].ToCharArray());
			}

			TunnelProxy = source.TunnelProxy == null ? null : new string(source.TunnelProxy.ToCharArray());
			TunnelMtu = source.TunnelMtu;
			TransportFrameSize = source.TransportFrameSize;
			ConnectedForDurationAtLatestStatusUpdateMoment = source.ConnectedForDurationAtLatestStatusUpdateMoment;
			MyAppsAddress = source.MyAppsAddress == null ? null : new string(source.MyAppsAddress.ToCharArray());
		}

		public ConnectionProgressSteps ConnectionProgress { get; set; }
		public string OneTouchMessage { get; set; }
		public UdpConnectionProgressSteps UdpConnectionProgress { get; set; }

		public bool IsDisconnected => ConnectionProgress is ConnectionProgressSteps.Disconnected
			or ConnectionProgressSteps.ConnectFailed;

		public bool IsConnected => ConnectionProgress is ConnectionProgressSteps.Connected;

		public bool IsConnecting => ConnectionProgress is > ConnectionProgressSteps.Disconnected
			and < ConnectionProgressSteps.Connected;

		public bool IsDisconnecting => ConnectionProgress is ConnectionProgressSteps.Disconnecting
			or ConnectionProgressSteps.ConnectFailedBegun;

		public bool IsFailed => ConnectionProgress is ConnectionProgressSteps.ConnectFailed
			or ConnectionProgressSteps.ConnectFailedBegun;

		public string FailedErrorMessage { get; set; }
		public List<ConnectionStatusError> Errors { get; } = new();
		public string[] TunnelAddresses { get; set; }

		public string[] TunnelDnsServers { get; set; }

		public string TunnelProxy { get; set; }

		public int? TunnelMtu { get; set; }

		public int? TransportFrameSize { get; set; }

		public TimeSpan? ConnectedForDurationAtLatestStatusUpdateMoment { get; set; }

		public string MyAppsAddress { get; set; }

		[GeneratedCode("Fody.ToString", "1.11.1.0")]
		[DebuggerNonUserCode]
		public override string ToString()
		{
			string errorsText;
			if (Errors != null)
			{
				var builder = new StringBuilder();
				builder.Append("[");
				var first = true;
				foreach (object error in Errors)
				{
					if (first)
						first = false;
					else
						builder.Append(", ");

					builder.Append(error != null
						? string.Format(CultureInfo.InvariantCulture, "\"{0}\"", error)
						: "null");
				}

				builder.Append("]");
				errorsText = builder.ToString();
			}
			else
			{
				errorsText = "null";
			}

			return string.Format(CultureInfo.InvariantCulture,
				"{{T: \"ConnectionStatus\", ConnectionProgress: \"{0}\", OneTouchMessage: \"{1}\", UdpConnectionProgress: \"{2}\", IsDisconnected: {3}, IsConnected: {4}, IsConnecting: {5}, IsDisconnecting: {6}, IsFailed: {7}, FailedErrorMessage: \"{8}\", Errors: {9}, TunnelAddresses: {10}, TunnelDnsServers: {11}, TunnelProxy: \"{12}\", TunnelMtu: {13}, TransportFrameSize: {14}, ConnectedForDurationAtLatestStatusUpdateMoment: {15}, MyAppsAddress: \"{16}\"}}",
				ConnectionProgress,
				OneTouchMessage ?? "null",
				UdpConnectionProgress,
				IsDisconnected,
				IsConnected,
				IsConnecting,
				IsDisconnecting,
				IsFailed,
				FailedErrorMessage ?? "null",
				errorsText,
				(object)TunnelAddresses ?? "null",
				(object)TunnelDnsServers ?? "null",
				TunnelProxy ?? "null",
				TunnelMtu,
				TransportFrameSize,
				ConnectedForDurationAtLatestStatusUpdateMoment,
				MyAppsAddress ?? "null");
		}
	}

	public static class ConnectionStatusExtensions
	{
		public static void ClearStatistics(this ConnectionStatus connectionStatus)
		{
			if (connectionStatus == null)
				throw new ArgumentNullException(nameof(connectionStatus));

			connectionStatus.TunnelMtu = null;
			connectionStatus.TunnelProxy = null;
			connectionStatus.MyAppsAddress = null;
			connectionStatus.TunnelDnsServers = null;
			connectionStatus.TunnelAddresses = null;
			connectionStatus.TransportFrameSize = null;
		}

		public static string GetStatusText(this ConnectionStatus connectionStatus)
		{
			string regularStatus() => StringResources.ResourceLoader.GetString(
				$"{nameof(ConnectionProgressSteps)}_{connectionStatus.ConnectionProgress}");

			string dtlsStatus() => StringResources.ResourceLoader.GetString(
				$"{nameof(UdpConnectionProgressSteps)}_{connectionStatus.UdpConnectionProgress}");

			if (connectionStatus == null)
				throw new ArgumentNullException(nameof(connectionStatus));

			if (connectionStatus.IsConnected && connectionStatus.UdpConnectionProgress != UdpConnectionProgressSteps.Connected)
				return StringResources.ConnectionStatus_StatusTextDtls(regularStatus(), dtlsStatus()).ToString();

			return StringResources.ConnectionStatus_StatusTextRegular(regularStatus()).ToString();
		}

		public static BadgeValue GetBadgeValueForConnectionStatus(this ConnectionStatus connectionStatus)
		{
			if (connectionStatus.IsConnecting)
			{
				if (connectionStatus.ConnectionProgress is ConnectionProgressSteps.AuthenticatingWaitingForCredentials
				    or ConnectionProgressSteps.AuthenticatingWaitingForOneTouch)
					return BadgeValues.ConnectingAttentionNeeded;

				return BadgeValues.Connecting;
			}

			if (connectionStatus.IsConnected)
			{
				if (connectionStatus.UdpConnectionProgress == UdpConnectionProgressSteps.Connected)
					return BadgeValues.Connected;

				return BadgeValues.ConnectedWithWarnings;
			}

			return BadgeValues.None;
		}
	}
}
