/*
 * Handles settings-page actions that switch the active subscription, refresh a live channel
 * source, and test danmaku and media server endpoints. Each handler blocks repeat use with a guard
 * flag or a disabled button, reports progress in an info bar or status text, and awaits the
 * network call. Results are then saved through App.Settings and the matching list view is redrawn.
 * Switching marks the chosen subscription active before loading, and puts the previous one back if
 * the load fails or returns no sites. Text is picked per call by Localization.IsEnglish, except
 * the live-source messages, which use one set of strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using App.Configuration;
using CatPawPlayer.WinUI.Models;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class SettingsPage : Page
{
    // ===== 订阅管理 =====

    private async Task SwitchSubscriptionAsync(string url, string name)
    {
        // The guard flag makes repeated clicks do nothing while a switch is awaiting. It is
        // cleared in finally, so an exception still releases it.
        if (IsSwitchingSubscription) return;
        IsSwitchingSubscription = true;
        SubscriptionInfoBar.IsOpen = false;

        // Saved before the selection changes, so the failure paths can set the selection back to
        // this URL.
        var previousActiveUrl = App.ActiveSubUrl;
        // The target is marked active before the load so the list shows the new choice while it
        // runs. Only items whose Url equals url become active.
        foreach (var s in subscriptionItems)
            s.IsActive = s.Url == url;

        ShowInfoBar(
            Localization.IsEnglish ? Resources2.LocalizedStrings.aEJ() : Resources2.LocalizedStrings.aEi(),
            Localization.IsEnglish
                ? Resources2.LocalizedStrings.aEk() + name + Resources2.LocalizedStrings.aEL()
                : Resources2.LocalizedStrings.aES() + name + Resources2.LocalizedStrings.aEK(),
            InfoBarSeverity.Informational);

        try
        {
            var config = await App.CatVod.LoadSubscriptionAsync(url, forceRefresh: true);

            // A null config and a config with zero sites both count as failure. The selection is
            // reverted, a warning is shown, and no App state or settings change.
            if (config == null || config.Sites.Count == 0)
            {
                foreach (var s in subscriptionItems)
                    s.IsActive = s.Url == previousActiveUrl;
                RefreshSubscriptionsView();

                ShowInfoBar(
                    Localization.IsEnglish ? Resources2.LocalizedStrings.Ed() : Resources2.LocalizedStrings.acO(),
                    Localization.IsEnglish
                        ? Resources2.LocalizedStrings.aEt() + name + Resources2.LocalizedStrings.aEN()
                        : Resources2.LocalizedStrings.aEs() + name + Resources2.LocalizedStrings.aET(),
                    InfoBarSeverity.Warning);
                return;
            }

            // The stored site count is updated only when the URL is already in App.Subscriptions.
            // An unknown URL is still made active but gets no count.
            var existing = App.Subscriptions.FirstOrDefault(s => s.Url == url);
            if (existing != null) existing.SiteCount = config.Sites.Count;

            // App state is set before anything is saved. ActiveSite becomes the first site, so a
            // config with 12 sites gives Sites[0], and an empty list would give null.
            App.Sites = config.Sites;
            App.ActiveSubUrl = url;
            App.ActiveSite = config.Sites.FirstOrDefault();

            // Saving comes after the in-memory update, so the saved subscriptions include the new
            // SiteCount.
            App.Settings.SaveSubscriptions(App.Subscriptions);
            App.Settings.SetActiveSubUrl(url);
            App.SaveSiteStructure();

            RefreshSubscriptionsView();

            ShowInfoBar(
                Localization.IsEnglish ? Resources2.LocalizedStrings.ED() : Resources2.LocalizedStrings.acp(),
                Localization.IsEnglish
                    ? $"{Resources2.LocalizedStrings.aEP()}{name}{Resources2.LocalizedStrings.aEp()}{config.Sites.Count}{Resources2.LocalizedStrings.aEV()}"
                    : $"{Resources2.LocalizedStrings.aEU()}{name}{Resources2.LocalizedStrings.aEu()}{config.Sites.Count}{Resources2.LocalizedStrings.acq()}",
                InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            // Only the visible selection is reverted here. App fields already assigned inside the
            // try keep the values they were given.
            foreach (var s in subscriptionItems)
                s.IsActive = s.Url == previousActiveUrl;
            RefreshSubscriptionsView();
            ShowInfoBar(
                Localization.IsEnglish ? Resources2.LocalizedStrings.EE() : Resources2.LocalizedStrings.acR(),
                Localization.IsEnglish
                    ? Resources2.LocalizedStrings.aEr() + ex.Message
                    : Resources2.LocalizedStrings.aEq() + ex.Message + Resources2.LocalizedStrings.aER(),
                InfoBarSeverity.Error);
        }
        finally
        {
            IsSwitchingSubscription = false;
        }
    }

    // ===== 直链订阅管理 =====

    private async void OnRefreshLiveSourceClickedAsync(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the live source Id. Clicks from any other sender, or with any
        // other tag, are ignored.
        if (sender is not Button button || button.Tag is not string id) return;

        // The full list is loaded so the edited entry can be saved back together with all the
        // others.
        var sources = App.Settings.LoadLiveSources();
        var source = sources.FirstOrDefault(s => s.Id == id);
        if (source == null) return;

        // Disabling the button stops overlapping refreshes started from it. It is enabled again in
        // finally.
        button.IsEnabled = false;
        try
        {
            ShowLiveInfoBar(
                Resources2.LocalizedStrings.aEv(),
                Resources2.LocalizedStrings.aEW() + source.Name + Resources2.LocalizedStrings.aEL(),
                InfoBarSeverity.Informational);

            var content = await GetSourceTextAsync(source.Url);
            var channels = PlaylistParser.ParsePlaylist(content);
            // ChannelCount is the number of parsed entries, so a playlist that yields 250 channels
            // stores 250.
            source.ChannelCount = channels.Count;
            source.UpdatedAt = DateTime.Now;
            App.Settings.SaveLiveSources(sources);

            var activeId = App.Settings.GetActiveLiveSourceId();
            // The parsed channels become the cached channel list only when this source is the
            // active one or no source is active yet. In the second case this source is made
            // active.
            if (source.Id == activeId || string.IsNullOrEmpty(activeId))
            {
                App.Settings.SetActiveLiveSourceId(source.Id);
                // The data directory is created on first use so the file write below does not fail
                // on a missing folder.
                if (!Directory.Exists(LocalDataStore.DataDirectory))
                    Directory.CreateDirectory(LocalDataStore.DataDirectory);

                var json = JsonSerializer.Serialize(channels, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(CustomChannelsCacheFile, json);

                // If no IptvPage instance exists, only the cache file changes.
                IptvPage.Instance?.ScheduleRefresh();
            }

            RefreshLiveSources();

            ShowLiveInfoBar(
                Resources2.LocalizedStrings.aEw(),
                $"{Resources2.LocalizedStrings.aDP()}{source.Name}{Resources2.LocalizedStrings.aEX()}{channels.Count}{Resources2.LocalizedStrings.aEo()}",
                InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            // Failures while fetching, parsing or saving all land here. Whether the new count was
            // already saved depends on whether SaveLiveSources ran before the error.
            ShowLiveInfoBar(
                Resources2.LocalizedStrings.aEx(),
                Resources2.LocalizedStrings.aEY() + source.Name + Resources2.LocalizedStrings.aEy() + ex.Message,
                InfoBarSeverity.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    // ==========================================
    // ===== 媒体服务器 =====
    // ==========================================

    private async void OnTestDanmakuApi2Clicked(object sender, RoutedEventArgs e)
    {
        // Null text falls back to a localized default. Whitespace-only input stops with a status
        // message before any request is sent.
        var url = DanmakuApiUrl2Box.Text?.Trim() ?? Resources2.LocalizedStrings.av();
        if (string.IsNullOrWhiteSpace(url))
        {
            DanmakuApi2StatusText.Text = Resources2.LocalizedStrings.aEZ();
            return;
        }

        TestDanmakuApi2Button.IsEnabled = false;
        DanmakuApi2StatusText.Text = Resources2.LocalizedStrings.aEz();

        // A new DanmakuClient is made for each test. On success the status shows the message and
        // the latency in milliseconds; on failure it shows the message alone.
        var (success, message, latencyMs) = await new DanmakuClient().PingServerAsync(url);

        TestDanmakuApi2Button.IsEnabled = true;
        DanmakuApi2StatusText.Text = success
            ? $"{Resources2.LocalizedStrings.aea()}{message}{Resources2.LocalizedStrings.aeB()}{latencyMs}{Resources2.LocalizedStrings.aeb()}"
            : Resources2.LocalizedStrings.aeA() + message;
    }

    /// <summary>
    /// Same flow as the handler above, but it uses the primary URL box, button and status text.
    /// </summary>
    private async void OnTestDanmakuApiClicked(object sender, RoutedEventArgs e)
    {
        var url = DanmakuApiUrlBox.Text?.Trim() ?? Resources2.LocalizedStrings.av();
        if (string.IsNullOrWhiteSpace(url))
        {
            DanmakuApiStatusText.Text = Resources2.LocalizedStrings.aeC();
            return;
        }

        TestDanmakuApiButton.IsEnabled = false;
        DanmakuApiStatusText.Text = Resources2.LocalizedStrings.aec();

        var (success, message, latencyMs) = await new DanmakuClient().PingServerAsync(url);

        TestDanmakuApiButton.IsEnabled = true;
        DanmakuApiStatusText.Text = success
            ? $"{Resources2.LocalizedStrings.VC()}{message}{Resources2.LocalizedStrings.aeB()}{latencyMs}{Resources2.LocalizedStrings.aeb()}"
            : Resources2.LocalizedStrings.Ve() + message;
    }

    // 媒体服务器卡片 Grid 模板点击处理
    private async void OnTestServerClicked(object sender, RoutedEventArgs e)
    {
        // The Tag must hold the card's MediaServerConfig. On success that same object is changed
        // and saved.
        if (sender is not Button button || button.Tag is not MediaServerConfig serverConfig) return;

        MediaServerInfoBar.Severity = InfoBarSeverity.Informational;
        MediaServerInfoBar.Title = Localization.IsEnglish ? Resources2.LocalizedStrings.aed() : Resources2.LocalizedStrings.aeD();
        MediaServerInfoBar.Message = Localization.IsEnglish
            ? Resources2.LocalizedStrings.aeF() + serverConfig.DisplayName + Resources2.LocalizedStrings.aEL()
            : Resources2.LocalizedStrings.aeE() + serverConfig.DisplayName + Resources2.LocalizedStrings.aee();
        MediaServerInfoBar.IsOpen = true;

        // Every server type, including the one matched by name, is tested through
        // MediaServerClient.
        var result = serverConfig.ServerType == Resources2.LocalizedStrings.Vt()
            ? await MediaServerClient.Instance.TestConnectionAsync(serverConfig)
            : await MediaServerClient.Instance.TestConnectionAsync(serverConfig);

        // Items 1, 2, 3 and 5 of the result tuple are read as success, message, latency and
        // version. Item 4 is not used here.
        var success = result.Item1;
        var message = result.Item2;
        var latencyMs = result.Item3;
        var version = result.Item5;

        if (success)
        {
            serverConfig.LatencyMs = latencyMs;
            // An empty version keeps the ServerVersion that was stored before.
            if (!string.IsNullOrEmpty(version))
                serverConfig.ServerVersion = version;
            serverConfig.LastTestedAt = DateTime.Now;
            // The upsert saves the edited config, then the list is redrawn to show the new latency
            // and test time.
            App.Settings.UpsertMediaServer(serverConfig);
            RefreshMediaServers();

            MediaServerInfoBar.Severity = InfoBarSeverity.Success;
            MediaServerInfoBar.Title = Localization.IsEnglish ? Resources2.LocalizedStrings.aeG() : Resources2.LocalizedStrings.aef();
            MediaServerInfoBar.Message = Localization.IsEnglish
                ? $"{Resources2.LocalizedStrings.HY()}{serverConfig.DisplayName}{Resources2.LocalizedStrings.aeI()}{latencyMs}{Resources2.LocalizedStrings.aei()}{version}"
                : $"{Resources2.LocalizedStrings.aeg()}{serverConfig.DisplayName}{Resources2.LocalizedStrings.aeH()}{latencyMs}{Resources2.LocalizedStrings.aeh()}{version}";
        }
        else
        {
            MediaServerInfoBar.Severity = InfoBarSeverity.Error;
            MediaServerInfoBar.Title = Localization.IsEnglish ? Resources2.LocalizedStrings.aej() : Resources2.LocalizedStrings.aeJ();
            // On failure the config is neither changed nor saved, and the message from the test is
            // shown as it is.
            MediaServerInfoBar.Message = message;
        }
        // The bar is opened again so the result is visible even if the user closed it during the
        // test.
        MediaServerInfoBar.IsOpen = true;
    }
}
