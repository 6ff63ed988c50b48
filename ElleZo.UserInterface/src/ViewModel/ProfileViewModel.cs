using CommunityToolkit.Mvvm.Input;
using ElleZo.Common.Config;
using ElleZo.Common.Extensions;
using ElleZo.Shared.Native.RasPhonePbk;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Windows.Networking.Vpn;

namespace ElleZo.UserInterface.ViewModel
{
	/// <summary>
	/// Partially a transfer view model to bridge between <see cref="VpnPlugInProfile"/> and the UI.
	/// </summary>
	public class ProfileViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;

		private string? name;

		/// <summary>
		/// THe name of the entry.
		/// </summary>
		public string? Name
		{
			get => name;
			set
			{
				if (string.Equals(name, value, StringComparison.Ordinal))
				{
					return;
				}

				name = value;
				OnPropertyChanged();
			}
		}

		private string? address;

		/// <summary>
		/// The hostname is an address for entry.
		/// </summary>
		public string? Address
		{
			get => address;
			set
			{
				if (string.Equals(address, value, StringComparison.Ordinal))
				{
					return;
				}

				address = value;
				OnPropertyChanged();
			}
		}

		private ushort? port;

		/// <summary>
		/// The port for the entry.
		/// </summary>
		public ushort? Port
		{
			get => port;
			set
			{
				if (Nullable.Equals(port, value))
				{
					return;
				}

				port = value;
				OnPropertyChanged();
			}
		}

		private bool tcpOnly;

		/// <summary>
		/// Whether the UDP transport should not be used.
		/// </summary>
		public bool TcpOnly
		{
			get => tcpOnly;
			set
			{
				if (tcpOnly == value)
				{
					return;
				}

				tcpOnly = value;
				OnPropertyChanged();
			}
		}

		private bool appCreated;

		/// <summary>
		/// Whether or not the VPN entry was created by ElleZo.
		/// </summary>
		public bool AppCreated
		{
			get => appCreated;
			set
			{
				if (appCreated == value)
				{
					return;
				}

				appCreated = value;
				OnPropertyChanged();
			}
		}

		private bool alwaysOn;

		/// <summary>
		/// Whether to keep the VPN up during disconnect or graceful exit, if no other VPN is initiated.
		/// </summary>
		public bool AlwaysOn
		{
			get => alwaysOn;
			set
			{
				if (alwaysOn == value)
				{
					return;
				}

				alwaysOn = value;
				OnPropertyChanged();
			}
		}

		private bool saveCredential;

		/// <summary>
		/// Whether to store the password in the VPN entry or not.
		/// </summary>
		public bool SaveCredential
		{
			get => saveCredential;
			set
			{
				if (saveCredential == value)
				{
					return;
				}

				saveCredential = value;
				OnPropertyChanged();
			}
		}

		private string? username;

		/// <summary>
		/// The user name of the entry.
		/// </summary>
		public string? Username
		{
			get => username;
			set
			{
				if (string.Equals(username, value, StringComparison.Ordinal))
				{
					return;
				}
				username = value;
				OnPropertyChanged();
			}
		}

		private bool enableCrlChecking = true;

		/// <summary>
		/// Whether to check if the remote certificate is revoked or not.
		/// </summary>
		public bool EnableCrlChecking
		{
			get => enableCrlChecking;
			set
			{
				if (enableCrlChecking == value)
				{
					return;
				}
				enableCrlChecking = value;
				OnPropertyChanged();
			}
		}

		private bool forceRealtimeCrlChecking;

		/// <summary>
		/// This is only applicable if the remote certificate has an embedded certificate revocation list distribution point and <see cref="EnableCrlChecking"/> is enabled.
		/// </summary>
		public bool ForceRealtimeCrlChecking
		{
			get => forceRealtimeCrlChecking;
			set
			{
				if (forceRealtimeCrlChecking == value)
				{
					return;
				}

				forceRealtimeCrlChecking = value;
				OnPropertyChanged();
			}
		}

		private string? alsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal;

		public string? AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal
		{
			get => alsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal;
			set
			{
				if (string.Equals(alsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal, value, StringComparison.Ordinal))
				{
					return;
				}

				alsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal = value;
				OnPropertyChanged(nameof(HasAlsoTrustAndAllowNameMismatchForCertificateWithSha256Hash));
				OnPropertyChanged();
			}
		}

		public bool HasAlsoTrustAndAllowNameMismatchForCertificateWithSha256Hash => !string.IsNullOrWhiteSpace(AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal);

		public ICommand RemoveAlsoTrustAndAllowNameMismatchForCertificateWithSha256Hash { get; }

		/// <summary>
		/// The <see cref="VpnPlugInProfile"/> entry of the profile.
		/// </summary>
		public VpnPlugInProfile? VpnPlugInProfile { get; private set; }

		private VpnManagementConnectionStatus profileConnectionStatus;

		/// <summary>
		/// The connection status of the <see cref="VpnPlugInProfile"/>.
		/// </summary>
		public VpnManagementConnectionStatus ProfileConnectionStatus
		{
			get => profileConnectionStatus;
			set
			{
				if (profileConnectionStatus == value)
				{
					return;
				}
				profileConnectionStatus = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Sets the default values.
		/// </summary>
		public ProfileViewModel()
		{
			RemoveAlsoTrustAndAllowNameMismatchForCertificateWithSha256Hash = new RelayCommand(() =>
			{
				AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal = null;
			});
		}

		/// <summary>
		/// Creates a copy of another <see cref="ProfileViewModel"/>.
		/// </summary>
		/// <param name="source">The source to clone from.</param>
		public ProfileViewModel(ProfileViewModel source) : this()
		{
			Name = source.Name is not null ? new string(source.Name.ToCharArray()) : null;
			Address = source.Address is not null ? new string(source.Address.ToCharArray()) : null;
			Port = source.Port;
			TcpOnly = source.TcpOnly;
			AppCreated = source.AppCreated;
			AlwaysOn = source.AlwaysOn;
			SaveCredential = source.SaveCredential;
			Username = source.Username is not null ? new string(source.Username.ToCharArray()) : null;
			EnableCrlChecking = source.EnableCrlChecking;
			ForceRealtimeCrlChecking = source.ForceRealtimeCrlChecking;
			AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal = source.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal is not null ? new string(source.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal.ToCharArray()) : null;
			VpnPlugInProfile = source.VpnPlugInProfile;
			ProfileConnectionStatus = source.ProfileConnectionStatus;
		}

		public void UpdateWithVpnPlugInProfile(VpnPlugInProfile vpnPlugInProfile, IRasPhonePbkReader rasPhonePbkReader)
		{
			VpnPlugInProfile = vpnPlugInProfile;
			if (VpnPlugInProfile != null)
			{
				Name = vpnPlugInProfile.ProfileName;
				var uri = vpnPlugInProfile.ServerUris.FirstOrDefault();
				if (rasPhonePbkReader.TryReadPhoneNumber(vpnPlugInProfile.ProfileName, out var phoneNumber))
				{
					// The phone number stored in the phone book overrides the server uri.
					uri = Uri.TryCreate(phoneNumber, UriKind.Absolute, out var rasPhonePbkUri) ? rasPhonePbkUri : null;
				}
				Address = uri?.Host ?? "";
				int? uriPort = uri?.Port;
				Port = uriPort.HasValue ? (ushort?)uriPort.GetValueOrDefault() : null;
				AlwaysOn = vpnPlugInProfile.AlwaysOn;

				var configData = vpnPlugInProfile.CustomConfiguration.XmlToObject<ElleZoConfig>() ?? new ElleZoConfig();
				TcpOnly = configData.TransportType == ElleZo.Common.Enums.TransportTypes.TcpOnly;
				
				SaveCredential = vpnPlugInProfile.RememberCredentials;
				EnableCrlChecking = (configData.CrlCheckingMode & (ElleZo.Common.Enums.CrlCheckingMode.CacheOnly | ElleZo.Common.Enums.CrlCheckingMode.ForceDownload)) != 0;
				ForceRealtimeCrlChecking = configData.CrlCheckingMode.HasFlag(ElleZo.Common.Enums.CrlCheckingMode.ForceDownload);
				AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal = configData.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal;
				AppCreated = configData.AppCreated;
			}
		}

		/// <summary>
		/// Returns the <see cref="Name"/>.
		/// </summary>
		/// <returns>The <see cref="Name"/>.</returns>
		public override string ToString()
		{
			return Name;
		}

		protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
