/*
 * Handles the settings page's source actions: choosing and locating an external player, reading
 * source text from a file or web URL, switching live sources and subscriptions, picking and
 * refreshing icon sources, and refreshing every subscription. Each handler loads settings from
 * App.Settings, changes them, saves them back, and then updates the page's controls. IsUpdating is
 * raised around code-driven writes to PlayerPathBox so they are not taken as user edits.
 * IsSwitchingLiveSource blocks a second live-source switch from starting while one is already
 * running.
 */
using App.Configuration;
using CatPawPlayer.WinUI.Helpers;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Storage.Pickers;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Saves the chosen player type at once and shows the path stored for that type. If that path
    /// is blank or no file exists there, it opens a file picker so the user can locate the player.
    /// </summary>
    private async void OnExternalPlayerTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsUpdating) return;

        var type = GetSelectedPlayerType();
        var settings = App.Settings.LoadSettings();
        settings.ExternalPlayerType = type;
        App.Settings.SaveSettings(settings);
        var path = settings.GetPlayerPath(type);
        // IsUpdating is raised around the text assignment so any change handler on PlayerPathBox
        // ignores this write instead of treating it as user input.
        IsUpdating = true;
        PlayerPathBox.Text = path;
        IsUpdating = false;
        UpdatePlayerPathStatus(path, type);

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            // Yielding lets this handler return to the UI loop before the picker dialog opens.
            await Task.Yield();
            await PickPlayerPathAsync(type);
        }
    }

    internal static async Task<string> GetSourceTextAsync(string source)
    {
        if (File.Exists(source))
            return await File.ReadAllTextAsync(source);

        if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var req = new HttpRequestMessage(HttpMethod.Get, source);
            // The site header is added to this request only, not to the shared client's defaults.
            req.Headers.Add(AppConfig.SiteRequestHeaderName, AppConfig.SiteRequestHeaderValue);
            var resp = await SharedHttpClient.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync();
        }

        throw new ArgumentException(AppConfig.InvalidSourceMessage);
    }

    /// <summary>
    /// Clicking the active source keeps its radio checked and does nothing else. During a switch,
    /// the radio is reset to the item's IsActive state so it doesn't show a selection that was
    /// never applied.
    /// </summary>
    private async void OnLiveSourceRadioClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton radio) return;
        if (radio.Tag is not LiveSourceItem item) return;

        var currentId = App.Settings.GetActiveLiveSourceId();
        if (item.Id == currentId)
        {
            radio.IsChecked = true;
            return;
        }

        if (IsSwitchingLiveSource)
        {
            radio.IsChecked = item.IsActive;
            return;
        }

        await SelectLiveSourceAsync(item);
    }

    /// <summary>
    /// List-click counterpart of the radio handler: clicks on the active source, or during a
    /// switch, are ignored and no radio state is touched.
    /// </summary>
    private async void OnLiveSourceItemClicked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not LiveSourceItem item) return;

        var currentId = App.Settings.GetActiveLiveSourceId();
        if (item.Id == currentId || IsSwitchingLiveSource) return;

        await SelectLiveSourceAsync(item);
    }

    private async void OnIconSourcesPanelLoaded(object sender, RoutedEventArgs e)
    {
        await LoadIconSourcesAsync();
    }

    private async void OnPickIconSourceClicked(object sender, RoutedEventArgs e)
    {
        // The default query applies only when the box or its Text is null. An empty box gives an
        // empty string, not the default.
        var query = ServerIconUrlBox?.Text?.Trim() ?? Resources2.LocalizedStrings.DefaultIconQuery();
        var icon = await PickIconSourceAsync(query);
        if (icon is null) return;

        if (ServerIconUrlBox is not null)
            ServerIconUrlBox.Text = icon.Url;
        UpdateIconPreview();
    }

    /// <summary>
    /// Cancelling the picker returns a null file and leaves settings unchanged. Any exception while
    /// picking or saving is swallowed.
    /// </summary>
    private async Task PickPlayerPathAsync(string type)
    {
        try
        {
            var picker = new FileOpenPicker();
            picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            picker.FileTypeFilter.Add(AppConfig.ExecutableExtension);
            picker.FileTypeFilter.Add(AppConfig.BatchExtension);

            if (MainWindow.Instance is not null)
            {
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(MainWindow.Instance);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            }

            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            var settings = App.Settings.LoadSettings();
            // The type is saved along with the path so the stored type always matches the player
            // just located.
            settings.ExternalPlayerType = type;
            settings.SetPlayerPath(type, file.Path);
            App.Settings.SaveSettings(settings);
            IsUpdating = true;
            PlayerPathBox.Text = file.Path;
            IsUpdating = false;
            UpdatePlayerPathStatus(file.Path, type);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Refreshes subscriptions one at a time. A subscription that throws or returns no sites is
    /// skipped and not counted.
    /// </summary>
    private async void OnRefreshSubscriptionsClicked(object sender, RoutedEventArgs e)
    {
        RefreshSubscriptionsButton.IsEnabled = false;
        ShowInfoBar(
            Resources2.LocalizedStrings.RefreshingSubscriptionsTitle(),
            Resources2.LocalizedStrings.RefreshingSubscriptionsMessage(),
            InfoBarSeverity.Informational);

        var successCount = 0;
        // Looping over a ToList copy keeps the loop valid even if App.Subscriptions changes during
        // the awaits.
        foreach (var subscription in App.Subscriptions.ToList())
        {
            try
            {
                var config = await App.CatVod.LoadSubscriptionAsync(subscription.Url, true);
                if (config is not null && config.Sites.Count > 0)
                {
                    subscription.SiteCount = config.Sites.Count;
                    // Only the active subscription replaces App.Sites, and it resets ActiveSite to
                    // the first site.
                    if (subscription.Url == App.ActiveSubUrl)
                    {
                        App.Sites = config.Sites;
                        App.ActiveSite = config.Sites.FirstOrDefault();
                    }
                    successCount++;
                }
            }
            catch
            {
            }
        }

        // The list is saved once, after every refresh has been tried, so only successful refreshes
        // carry new site counts.
        App.Settings.SaveSubscriptions(App.Subscriptions);
        App.NotifySubscriptionsChanged();
        RefreshSubscriptionsView();
        RefreshSubscriptionsButton.IsEnabled = true;
        // With a prefix, a count of 3 and a suffix, the message reads prefix + "3" + suffix.
        ShowInfoBar(
            Resources2.LocalizedStrings.RefreshCompletedTitle(),
            $"{Resources2.LocalizedStrings.RefreshCompletedPrefix()}{successCount}{Resources2.LocalizedStrings.RefreshCompletedSuffix()}",
            InfoBarSeverity.Success);
    }

    /// <summary>
    /// The control's Tag holds the icon source to refresh. The control stays disabled during the
    /// import to block repeated clicks.
    /// </summary>
    private async void OnRefreshIconSourceClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Control control) return;
        if (control.Tag is not IconSourceConfig iconSource) return;

        control.IsEnabled = false;
        var (success, config, message) = await IconSourceCatalog.ImportIconSourceAsync(iconSource.Name, iconSource.Url);
        control.IsEnabled = true;

        if (success && config is not null)
        {
            // The tagged config is updated in place and then upserted, but only when the import
            // succeeds with a config. The import's message is shown either way.
            iconSource.Icons = config.Icons;
            iconSource.IconCount = config.IconCount;
            iconSource.LastUpdated = DateTime.Now;
            App.Settings.UpsertIconSource(iconSource);
            MediaServerInfoBar.Severity = InfoBarSeverity.Success;
            MediaServerInfoBar.Title = Localization.IsEnglish
                ? Resources2.LocalizedStrings.IconSourceUpdatedTitleEnglish()
                : Resources2.LocalizedStrings.IconSourceUpdatedTitle();
            MediaServerInfoBar.Message = message;
            MediaServerInfoBar.IsOpen = true;
        }
        else
        {
            MediaServerInfoBar.Severity = InfoBarSeverity.Error;
            MediaServerInfoBar.Title = Localization.IsEnglish
                ? Resources2.LocalizedStrings.IconSourceUpdateFailedTitleEnglish()
                : Resources2.LocalizedStrings.IconSourceUpdateFailedTitle();
            MediaServerInfoBar.Message = message;
            MediaServerInfoBar.IsOpen = true;
        }
    }

    /// <summary>
    /// The button's Tag holds a subscription Id, and an Id that matches no subscription does
    /// nothing.
    /// </summary>
    private async void OnActivateSubscriptionClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        if (button.Tag is not string targetId) return;

        var subscription = App.Subscriptions.FirstOrDefault(x => x.Id == targetId);
        if (subscription is null) return;

        await SwitchSubscriptionAsync(subscription.Url, subscription.Name);
    }
}
