using System;
using System.CodeDom.Compiler;
using Windows.ApplicationModel.Resources;

namespace ElleZo.UserInterface.Resources
{
    [GeneratedCode("resw to cs", "0.1")]
    public static class StringResources
    {
        public static ResourceLoader ResourceLoader
        {
            get;
        } = ResourceLoader.GetForViewIndependentUse("Resources");

        public static string ConnectionProgressSteps_Authenticating()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_Authenticating");
            return result;
        }

        public static string ConnectionProgressSteps_AuthenticatingWaitingForCredentials()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_AuthenticatingWaitingForCredentials");
            return result;
        }

        public static string ConnectionProgressSteps_AuthenticatingWaitingForOneTouch()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_AuthenticatingWaitingForOneTouch");
            return result;
        }

        public static string ConnectionProgressSteps_AuthenticatingWaitingForWebBrowser()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_AuthenticatingWaitingForWebBrowser");
            return result;
        }

        public static string ConnectionProgressSteps_Connected()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_Connected");
            return result;
        }

        public static string ConnectionProgressSteps_ConnectFailed()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_ConnectFailed");
            return result;
        }

        public static string ConnectionProgressSteps_ConnectFailedBegun()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_ConnectFailedBegun");
            return result;
        }

        public static string ConnectionProgressSteps_Disconnected()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_Disconnected");
            return result;
        }

        public static string ConnectionProgressSteps_Disconnecting()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_Disconnecting");
            return result;
        }

        public static string ConnectionProgressSteps_HandshakingTunnel()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_HandshakingTunnel");
            return result;
        }

        public static string ConnectionProgressSteps_StartingTunnel()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_StartingTunnel");
            return result;
        }

        public static string ConnectionProgressSteps_TcpConnecting()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_TcpConnecting");
            return result;
        }

        public static string ConnectionProgressSteps_TcpTlsAuthenticationStarted()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_TcpTlsAuthenticationStarted");
            return result;
        }

        public static string ConnectionProgressSteps_TunnelInitialize()
        {
            var result = ResourceLoader.GetString("ConnectionProgressSteps_TunnelInitialize");
            return result;
        }

        public static string ConnectionProgress_CancelText()
        {
            var result = ResourceLoader.GetString("ConnectionProgress_Cancel.Text");
            return result;
        }

        public static string ConnectionProgress_CloseText()
        {
            var result = ResourceLoader.GetString("ConnectionProgress_Close.Text");
            return result;
        }

        public static string ConnectionProgress_ContinueText()
        {
            var result = ResourceLoader.GetString("ConnectionProgress_Continue.Text");
            return result;
        }

        public static string ConnectionProgress_FailedDueToInvalidCredentials_ClearCredentialsAndTryAgainButtonText()
        {
            var result = ResourceLoader.GetString("ConnectionProgress_FailedDueToInvalidCredentials_ClearCredentialsAndTryAgainButton.Text");
            return result;
        }

        public static string ConnectionProgress_FailedTitleText()
        {
            var result = ResourceLoader.GetString("ConnectionProgress_FailedTitle.Text");
            return result;
        }

        public static string ConnectionProgress_FirstMessageText()
        {
            var result = ResourceLoader.GetString("ConnectionProgress_FirstMessage.Text");
            return result;
        }

        public static string ConnectionProgress_ShowPasswordContent()
        {
            var result = ResourceLoader.GetString("ConnectionProgress_ShowPassword.Content");
            return result;
        }

        public static string ConnectionProgress_TitleText()
        {
            var result = ResourceLoader.GetString("ConnectionProgress_Title.Text");
            return result;
        }

        public static FormattableString ConnectionStatus_StatusTextDtls(string tunnelStatus, string dtlsStatus)
        {
            var template = ResourceLoader.GetString("ConnectionStatus_StatusTextDtls");
            var result = template.Replace("{tunnelStatus:string}", "{0}").Replace("{dtlsStatus:string}", "{1}");
            return System.Runtime.CompilerServices.FormattableStringFactory.Create(result, tunnelStatus, dtlsStatus);
        }

        public static FormattableString ConnectionStatus_StatusTextRegular(string tunnelStatus)
        {
            var template = ResourceLoader.GetString("ConnectionStatus_StatusTextRegular");
            var result = template.Replace("{tunnelStatus:string}", "{0}");
            return System.Runtime.CompilerServices.FormattableStringFactory.Create(result, tunnelStatus);
        }

        public static string ConnectPage_AppNameText()
        {
            var result = ResourceLoader.GetString("ConnectPage_AppName.Text");
            return result;
        }

        public static string ConnectPage_AppNameShortText()
        {
            var result = ResourceLoader.GetString("ConnectPage_AppNameShort.Text");
            return result;
        }

        public static string ConnectPage_CancelConnectButtonContent()
        {
            var result = ResourceLoader.GetString("ConnectPage_CancelConnectButton.Content");
            return result;
        }

        public static string ConnectPage_ConnectButtonContent()
        {
            var result = ResourceLoader.GetString("ConnectPage_ConnectButton.Content");
            return result;
        }

        public static string ConnectPage_DisconnectButtonContent()
        {
            var result = ResourceLoader.GetString("ConnectPage_DisconnectButton.Content");
            return result;
        }

        public static string ConnectPage_ThirdPartyLicensesContent()
        {
            var result = ResourceLoader.GetString("ConnectPage_ThirdPartyLicenses.Content");
            return result;
        }

        public static string ConnectPage_ThirdPartyLicenses_CloseContent()
        {
            var result = ResourceLoader.GetString("ConnectPage_ThirdPartyLicenses_Close.Content");
            return result;
        }

        public static string ConnectPage_ThirdPartyLicenses_TitleText()
        {
            var result = ResourceLoader.GetString("ConnectPage_ThirdPartyLicenses_Title.Text");
            return result;
        }

        public static string ConnectPage_DNSServerText()
        {
            var result = ResourceLoader.GetString("ConnectPage_DNSServer.Text");
            return result;
        }

        public static string ConnectPage_EditVpnConfigurationsButtonContent()
        {
            var result = ResourceLoader.GetString("ConnectPage_EditVpnConfigurationsButton.Content");
            return result;
        }

        public static string ConnectPage_IpAddressText()
        {
            var result = ResourceLoader.GetString("ConnectPage_IpAddress.Text");
            return result;
        }

        public static string ConnectPage_OpenLogFileContent()
        {
            var result = ResourceLoader.GetString("ConnectPage_OpenLogFile.Content");
            return result;
        }

        public static string ConnectPage_OpenMyAppsButtonContent()
        {
            var result = ResourceLoader.GetString("ConnectPage_OpenMyAppsButton.Content");
            return result;
        }

        public static string ConnectPage_StatusText()
        {
            var result = ResourceLoader.GetString("ConnectPage_Status.Text");
            return result;
        }

        public static string ConnectPage_TimeConnectedText()
        {
            var result = ResourceLoader.GetString("ConnectPage_TimeConnected.Text");
            return result;
        }

        public static string ConnectPage_VersionText()
        {
            var result = ResourceLoader.GetString("ConnectPage_Version.Text");
            return result;
        }

        public static string MainWindow_WindowTitle()
        {
            var result = ResourceLoader.GetString("MainWindow_WindowTitle");
            return result;
        }

        public static string ProfileEditPage_AddressHeader()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_Address.Header");
            return result;
        }

        public static string ProfileEditPage_AdvancedSettingsExpanderHeader()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_AdvancedSettingsExpander.Header");
            return result;
        }

        public static string ProfileEditPage_AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimalHeader()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_AlsoTrustAndAllowNameMismatchForCertificateWithSha256Hash" + "Hexadecimal.Header");
            return result;
        }

        public static string ProfileEditPage_AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimalUsingMicrosoftUIXamlControlsToolTipServiceToolTip()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_AlsoTrustAndAllowNameMismatchForCertificateWithSha256Hash" +
                        "Hexadecimal.[using:Microsoft.UI.Xaml.Controls]ToolTipService.ToolTip");
            return result;
        }

        public static string ProfileEditPage_AlwaysOnContent()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_AlwaysOn.Content");
            return result;
        }

        public static string ProfileEditPage_BackButtonUsingMicrosoftUIXamlControlsToolTipServiceToolTip()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_BackButton.[using:Microsoft.UI.Xaml.Controls]ToolTipService.ToolTip");
            return result;
        }

        public static string ProfileEditPage_DeleteConfirmButtonContent()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_DeleteConfirmButton.Content");
            return result;
        }

        public static string ProfileEditPage_DeleteConfirmTextText()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_DeleteConfirmText.Text");
            return result;
        }

        public static string ProfileEditPage_DeleteTextText()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_DeleteText.Text");
            return result;
        }

        public static string ProfileEditPage_EnableCrlCheckingContent()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_EnableCrlChecking.Content");
            return result;
        }

        public static string ProfileEditPage_EnableCrlCheckingUsingMicrosoftUIXamlControlsToolTipServiceToolTip()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_EnableCrlChecking.[using:Microsoft.UI.Xaml.Controls]ToolTipS" +
                        "ervice.ToolTip");
            return result;
        }

        public static string ProfileEditPage_ForceRealtimeCrlCheckingContent()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_ForceRealtimeCrlChecking.Content");
            return result;
        }

        public static string ProfileEditPage_ForceRealtimeCrlCheckingUsingMicrosoftUIXamlControlsToolTipServiceToolTip()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_ForceRealtimeCrlChecking.[using:Microsoft.UI.Xaml.Controls]" +
                        "ToolTipService.ToolTip");
            return result;
        }

        public static string ProfileEditPage_NameHeader()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_Name.Header");
            return result;
        }

        public static string ProfileEditPage_PortOptionalHeader()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_PortOptional.Header");
            return result;
        }

        public static string ProfileEditPage_PortOptionalPlaceholderText()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_PortOptional.PlaceholderText");
            return result;
        }

        public static string ProfileEditPage_RememberSignInContent()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_RememberSignIn.Content");
            return result;
        }

        public static string ProfileEditPage_RemoveAlsoTrustAndAllowNameMismatchForCertificateWithSha256HashContent()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_RemoveAlsoTrustAndAllowNameMismatchForCertificateWithSha256Ha" + "sh.Content");
            return result;
        }

        public static string ProfileEditPage_TcpOnlyContent()
        {
            var result = ResourceLoader.GetString("ProfileEditPage_TcpOnly.Content");
            return result;
        }

        public static string ProfileEditViewModel_AddressCantBeEmpty()
        {
            var result = ResourceLoader.GetString("ProfileEditViewModel_AddressCantBeEmpty");
            return result;
        }

        public static string ProfileEditViewModel_AddressFormatIsBad()
        {
            var result = ResourceLoader.GetString("ProfileEditViewModel_AddressFormatIsBad");
            return result;
        }

        public static FormattableString ProfileEditViewModel_FailedToValidateDueToError(string error)
        {
            var template = ResourceLoader.GetString("ProfileEditViewModel_FailedToValidateDueToError");
            var result = template.Replace("{error:string}", "{0}");
            return System.Runtime.CompilerServices.FormattableStringFactory.Create(result, error);
        }

        public static string ProfileEditViewModel_InvalidPortMustNotBeZero()
        {
            var result = ResourceLoader.GetString("ProfileEditViewModel_InvalidPortMustNotBeZero");
            return result;
        }

        public static string ProfileEditViewModel_ProfileAlreadyExist()
        {
            var result = ResourceLoader.GetString("ProfileEditViewModel_ProfileAlreadyExist");
            return result;
        }

        public static string ProfileEditViewModel_ProfileNameCantBeEmpty()
        {
            var result = ResourceLoader.GetString("ProfileEditViewModel_ProfileNameCantBeEmpty");
            return result;
        }

        public static string ProfileEditViewModel_Save()
        {
            var result = ResourceLoader.GetString("ProfileEditViewModel_Save");
            return result;
        }

        public static string ProfileEditViewModel_Saving()
        {
            var result = ResourceLoader.GetString("ProfileEditViewModel_Saving");
            return result;
        }

        public static string ProfileListPage_AddVpnProfileText()
        {
            var result = ResourceLoader.GetString("ProfileListPage_AddVpnProfile.Text");
            return result;
        }

        public static string MainWindow_BackButtonUsingMicrosoftUIXamlControlsToolTipServiceToolTip()
        {
            var result = ResourceLoader.GetString("MainWindow_BackButton.[using:Microsoft.UI.Xaml.Controls]ToolTipService.Tool" +
                        "Tip");
            return result;
        }

        public static string ProfileListPage_SystemProfileText()
        {
            var result = ResourceLoader.GetString("ProfileListPage_SystemProfile.Text");
            return result;
        }

        public static string UdpConnectionProgressSteps_Connected()
        {
            var result = ResourceLoader.GetString("UdpConnectionProgressSteps_Connected");
            return result;
        }

        public static string UdpConnectionProgressSteps_Connecting()
        {
            var result = ResourceLoader.GetString("UdpConnectionProgressSteps_Connecting");
            return result;
        }

        public static string UdpConnectionProgressSteps_ConnectionFailed()
        {
            var result = ResourceLoader.GetString("UdpConnectionProgressSteps_ConnectionFailed");
            return result;
        }

        public static string UdpConnectionProgressSteps_DisabledByConfiguration()
        {
            var result = ResourceLoader.GetString("UdpConnectionProgressSteps_DisabledByConfiguration");
            return result;
        }

        public static string UdpConnectionProgressSteps_Disconnected()
        {
            var result = ResourceLoader.GetString("UdpConnectionProgressSteps_Disconnected");
            return result;
        }

        public static string UdpConnectionProgressSteps_WaitingForTunnelToStart()
        {
            var result = ResourceLoader.GetString("UdpConnectionProgressSteps_WaitingForTunnelToStart");
            return result;
        }

        public static string CredentialKey_Name_password()
        {
            var result = ResourceLoader.GetString("CredentialKey_Name_password");
            return result;
        }

        public static string CredentialKey_Name_username()
        {
            var result = ResourceLoader.GetString("CredentialKey_Name_username");
            return result;
        }

        public static string CredentialKey_Name_otp()
        {
            var result = ResourceLoader.GetString("CredentialKey_Name_otp");
            return result;
        }

        public static string DisconnectMessager_DPD()
        {
            var result = ResourceLoader.GetString("DisconnectMessager_DPD");
            return result;
        }

        public static string DisconnectMessager_Error()
        {
            var result = ResourceLoader.GetString("DisconnectMessager_Error");
            return result;
        }

        public static string DisconnectMessager_Server_ForceLogout()
        {
            var result = ResourceLoader.GetString("DisconnectMessager_Server_ForceLogout");
            return result;
        }

        public static string DisconnectMessager_Server_Idle()
        {
            var result = ResourceLoader.GetString("DisconnectMessager_Server_Idle");
            return result;
        }

        public static string DisconnectMessager_Server_MaxSessionLenght()
        {
            var result = ResourceLoader.GetString("DisconnectMessager_Server_MaxSessionLenght");
            return result;
        }

        public static string DisconnectMessager_Server_Unkown()
        {
            var result = ResourceLoader.GetString("DisconnectMessager_Server_Unkown");
            return result;
        }
    }
}
