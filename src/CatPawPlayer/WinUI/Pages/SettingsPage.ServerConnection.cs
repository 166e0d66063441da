/*
 * Runs three settings-page actions: a media server connection test, the external player switch and
 * the disclaimer dialog. The test builds a MediaServerConfig from the form fields and awaits
 * MediaServerClient. It reports the result in MediaServerInfoBar and may fill the name and token
 * boxes from the reply. The player switch loads the stored settings, changes one flag and saves
 * them. If no usable path is stored for the selected backend, it then opens a path picker.
 * IsUpdating blocks the switch handler from acting.
 */
using App.Configuration;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CatPawPlayer.WinUI.Controls;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Checks the server address and login on the form and shows the result in
    /// MediaServerInfoBar. The test button is disabled while the check runs and is enabled again
    /// once it returns.
    /// </summary>
    private async void OnTestMediaServerConnection(object sender, RoutedEventArgs e)
    {
        // The address is read from ServerUrlBox. A blank or whitespace-only value stops here with
        // a warning, and no request is made.
        string url = ServerUrlBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(url))
        {
            MediaServerInfoBar.Severity = InfoBarSeverity.Warning;
            MediaServerInfoBar.Title = (Localization.IsEnglish ? "Incomplete information!" : "信息不完整!");
            MediaServerInfoBar.Message = (Localization.IsEnglish ? "Please fill in at least the address." : "请至少填写地址。");
            MediaServerInfoBar.IsOpen = true;
            return;
        }
        // The button is disabled before the await, so further clicks cannot start another test
        // while this one runs.
        EndpointTestButton.IsEnabled = false;
        MediaServerInfoBar.Severity = InfoBarSeverity.Informational;
        MediaServerInfoBar.Title = (Localization.IsEnglish ? "Connecting..." : "正在连接");
        MediaServerInfoBar.Message = (Localization.IsEnglish ? "Please wait..." : "请稍候……");
        MediaServerInfoBar.IsOpen = true;
        // The server type is taken from the selected item's text. If no item is selected or its
        // content is null, the value from VT() is used.
        string serverType = (ServerTypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? Resources2.LocalizedStrings.VT();
        // Text fields are trimmed, but the password is passed as typed, so leading or trailing
        // spaces stay in it.
        MediaServerConfig config = new MediaServerConfig
        {
            ServerType = serverType,
            Url = url,
            Name = (ServerNameBox.Text?.Trim() ?? string.Empty),
            Username = (ServerUserBox.Text?.Trim() ?? string.Empty),
            Password = (ServerPasswordBox.Password ?? string.Empty),
            AccessToken = (ServerTokenBox.Text?.Trim() ?? string.Empty)
        };
        // These locals start unassigned; each branch assigns all six, which satisfies definite
        // assignment for the code after the if.
        bool success;
        string message;
        int latencyMs;
        string version;
        string serverName;
        string accessToken;
        // Both server-type branches run MediaServerClient's test, whose tuple gives the server name
        // before the version; the fields are copied into shared locals.
        if (serverType == Resources2.LocalizedStrings.Vt())
        {
            var (successService, messageService, latencyMsService, serverNameService, versionService, _, accessTokenService) = await MediaServerClient.Instance.TestConnectionAsync(config);
            success = successService;
            message = messageService;
            latencyMs = latencyMsService;
            version = versionService;
            serverName = serverNameService;
            accessToken = accessTokenService;
        }
        else
        {
            var (successClient, messageClient, latencyMsClient, serverNameClient, versionClient, _, accessTokenClient) = await MediaServerClient.Instance.TestConnectionAsync(config);
            success = successClient;
            message = messageClient;
            latencyMs = latencyMsClient;
            version = versionClient;
            serverName = serverNameClient;
            accessToken = accessTokenClient;
        }
        EndpointTestButton.IsEnabled = true;
        if (success)
        {
            MediaServerInfoBar.Severity = InfoBarSeverity.Success;
            MediaServerInfoBar.Title = (Localization.IsEnglish ? "Connection successful!" : "连接成功!");
            // The message puts the latency, version and server name in that order, with localized
            // separators between them; a latency of 120 shows as the number 120 after the first
            // separator.
            MediaServerInfoBar.Message = (Localization.IsEnglish
                ? $"{Resources2.LocalizedStrings.aeP()}{latencyMs}{Resources2.LocalizedStrings.aei()}{version}{Resources2.LocalizedStrings.aep()}{serverName}"
                : $"{Resources2.LocalizedStrings.aeO()}{latencyMs}{Resources2.LocalizedStrings.aeh()}{version}{Resources2.LocalizedStrings.aeo()}{serverName}");
            // The name box is filled only while it is blank, so a name the user typed is never
            // replaced by the server's name.
            if (string.IsNullOrWhiteSpace(ServerNameBox.Text) && !string.IsNullOrWhiteSpace(serverName))
            {
                ServerNameBox.Text = serverName;
            }
            // This check uses IsNullOrEmpty rather than the whitespace check, so a token box
            // holding only spaces is left unchanged.
            if (!string.IsNullOrEmpty(accessToken) && string.IsNullOrEmpty(ServerTokenBox.Text))
            {
                ServerTokenBox.Text = accessToken;
            }
        }
        else
        {
            MediaServerInfoBar.Severity = InfoBarSeverity.Error;
            MediaServerInfoBar.Title = (Localization.IsEnglish ? "Connection failed!" : "连接失败!");
            // On failure the test's own message is shown without a localized wrapper.
            MediaServerInfoBar.Message = message;
        }
        // The bar is opened again in case the user closed it during the wait.
        MediaServerInfoBar.IsOpen = true;
    }

    private async void OnUseExternalPlayerToggled(object sender, RoutedEventArgs e)
    {
        // While IsUpdating is true, the switch change is not saved and the panels are not changed.
        if (IsUpdating)
        {
            return;
        }
        // Settings are reloaded from storage and only UseExternalMpv is changed, so the other
        // stored values are saved back unchanged.
        AppSettings settings = App.Settings.LoadSettings();
        settings.UseExternalMpv = UseExternalPlayerToggle.IsOn;
        App.Settings.SaveSettings(settings);
        InternalPlayerPanel.Visibility = UseExternalPlayerToggle.IsOn ? Visibility.Collapsed : Visibility.Visible;
        ExternalPlayerPanel.Visibility = UseExternalPlayerToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
        if (UseExternalPlayerToggle.IsOn)
        {
            // The path is looked up per backend key. An empty path, or one whose file no longer
            // exists, opens the picker.
            string externalPlayerBackendKey = GetSelectedPlayerType();
            string externalPreferredPath = settings.GetPlayerPath(externalPlayerBackendKey);
            if (string.IsNullOrWhiteSpace(externalPreferredPath) || !File.Exists(externalPreferredPath))
            {
                // Yielding posts the rest of the handler back to the UI queue, so the current
                // event finishes before the picker starts.
                await Task.Yield();
                await PickPlayerPathAsync(externalPlayerBackendKey);
            }
        }
    }

    private async void OnShowDisclaimerDialog(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dialog gets the page's XamlRoot so it appears in this page's window.
            DisclaimerDialog dialog = new DisclaimerDialog(false)
            {
                XamlRoot = XamlRoot
            };
            // Any exception from creating or showing the dialog is caught and nothing is shown.
            await dialog.ShowAsync();
        }
        catch (Exception)
        {
        }
    }
}
