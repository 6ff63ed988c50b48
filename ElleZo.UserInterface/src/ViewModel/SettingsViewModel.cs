/*
 * Exposes the settings page's state: a persisted flag for whether status information is expanded,
 * the third-party license text read from the package, the app version, and a command that opens
 * the log folder. Each change to the flag raises PropertyChanged and is written back through the
 * settings service.
 */
using CommunityToolkit.Mvvm.Input;
using NLog;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.Services.Settings;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.System;

namespace ElleZo.UserInterface.ViewModel
{
	/// <summary>
	/// The view model for settings view that is bound to <see cref="View.SettingPage"/>.
	/// </summary>
	public sealed class SettingsViewModel : INotifyPropertyChanged
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly ISettingsService settingsService;

		private readonly IEnvironmentConfiguration environmentConfiguration;

		private bool statusInformationShowing;

		public bool StatusInformationShowing
		{
			get => statusInformationShowing;
			set
			{
				if (statusInformationShowing == value)
				{
					return;
				}
				statusInformationShowing = value;
				OnPropertyChanged();
			}
		}

		private string thirdPartyLicenses;

		public string ThirdPartyLicenses
		{
			get => thirdPartyLicenses;
			set
			{
				if (string.Equals(thirdPartyLicenses, value, StringComparison.Ordinal))
				{
					return;
				}

				thirdPartyLicenses = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Command to open the log folder.
		/// </summary>
		public ICommand OpenLogFolder { get; }

		public string AppVersion
		{
			get
			{
				var version = Package.Current.Id.Version;
				return $"{version.Major}.{version.Minor}.{version.Build}";
			}
		}

		public SettingsViewModel(LogPathConfig logPathConfig, IEnvironmentConfiguration environmentConfiguration, ISettingsService settingsService)
		{
			this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
			this.environmentConfiguration = environmentConfiguration ?? throw new ArgumentNullException(nameof(environmentConfiguration));

			// This async void call is not awaited, so the constructor returns before the text
			// loads; the setter later notifies the binding, and on failure a fallback message is
			// shown instead.
			PopulateThirdPartyLicenses();

			// A missing key yields false. Setting true here calls OnPropertyChanged, which writes
			// the value back, so settingsService must already be assigned.
			StatusInformationShowing = this.settingsService.TryGetValue("ConnectPageStatusInformationExpanded", out bool expanded) && expanded;

			OpenLogFolder = new AsyncRelayCommand(async () =>
			{
				try
				{
					Logger.Info("Open folder for logs");
					// Flushing first writes buffered log entries to disk before the folder opens.
					LogManager.Flush();

					await Launcher.LaunchFolderPathAsync(logPathConfig.LogPathFolder);
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Failed to open log folder", ex);
				}
			});
		}

		private async void PopulateThirdPartyLicenses()
		{
			try
			{
				string filePath = Path.Combine(environmentConfiguration.PackageRootDirectory, "Resources", "Files", "thirdparty.txt");
				ThirdPartyLicenses = await File.ReadAllTextAsync(filePath);
			}
			catch (Exception ex)
			{
				Logger.ErrorException("Failed to populate third party license", ex);
				ThirdPartyLicenses = "Failed to retrieve third party licenses";
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			if (propertyName == nameof(StatusInformationShowing))
			{
				settingsService.SetValue("ConnectPageStatusInformationExpanded", StatusInformationShowing);
			}
		}
	}
}
