/*
 * Settings-page handlers for deleting live sources and subscriptions, probing a media server for
 * an icon, downloading an update, and creating the embedded web view on first use. Each delete
 * asks for confirmation in a ContentDialog and then saves the shortened list. If the deleted entry
 * was the active one, the first remaining entry becomes active; when none remain, the active value
 * falls back to LocalizedStrings.Local(). After that the views are refreshed and a success info
 * bar is shown. The handlers share state held on App and App.Settings, plus page fields such as
 * AvailableUpdate, DownloadCancellation and BrowserView.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using LocalizedStrings = Resources2.LocalizedStrings;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// The async void wrapper lets the load be started from the web expander's Expanding event.
    /// Exceptions from InitializeWebViewAsync are not observed by the caller.
    /// </summary>
    private async void OnWebExpanderExpanding(Expander sender, ExpanderExpandingEventArgs args)
    {
        await InitializeWebViewAsync();
    }

    /// <summary>
    /// The delete button carries the source id in its Tag; any other sender, or a Tag that is not a
    /// string, ends the handler silently.
    /// </summary>
    private async void OnDeleteSourceClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string idStr)
            return;

        // The list is loaded fresh from settings, so the removal and save below act on the stored
        // list; an id with no match does nothing.
        var list = App.Settings.LoadLiveSources();
        var item = list.FirstOrDefault(s => s.Id == idStr);
        if (item == null) return;

        var dialog = new ContentDialog
        {
            Title = LocalizedStrings.SourceDeleteTitle(),
            Content = LocalizedStrings.SourceDeleteMessagePrefix() + item.Name + LocalizedStrings.SourceDeleteMessageSuffix(),
            PrimaryButtonText = LocalizedStrings.BtnConfirm(),
            CloseButtonText = LocalizedStrings.BtnCancel(),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };

        var res = await dialog.ShowAsync();
        if (res != ContentDialogResult.Primary) return;

        // RemoveAll drops every entry with this id, not just the first match named in the dialog.
        list.RemoveAll(s => s.Id == idStr);
        App.Settings.SaveLiveSources(list);

        // The channel cache only needs rebuilding when the deleted source was the active one.
        bool needReloadChannels = (App.Settings.GetActiveLiveSourceId() == idStr);
        if (needReloadChannels)
        {
            if (list.Count > 0)
            {
                // Example: deleting active source A from [A, B, C] leaves [B, C]; B becomes
                // active, and its playlist is fetched, parsed and written as indented JSON to
                // CustomChannelsCacheFile.
                var first = list[0];
                App.Settings.SetActiveLiveSourceId(first.Id);
                // A failure in fetching, parsing, creating the directory or writing is swallowed,
                // and the active id set just above stays in place.
                try
                {
                    var content = await GetSourceTextAsync(first.Url);
                    var channels = PlaylistParser.ParsePlaylist(content);
                    if (!Directory.Exists(LocalDataStore.DataDirectory))
                        Directory.CreateDirectory(LocalDataStore.DataDirectory);
                    var json = System.Text.Json.JsonSerializer.Serialize(channels, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    await File.WriteAllTextAsync(CustomChannelsCacheFile, json);
                }
                catch { }
            }
            else
            {
                // With no sources left, the active id becomes LocalizedStrings.Local() and the
                // cache file is deleted; delete errors are ignored.
                App.Settings.SetActiveLiveSourceId(LocalizedStrings.Local());
                try
                {
                    if (File.Exists(CustomChannelsCacheFile))
                        File.Delete(CustomChannelsCacheFile);
                }
                catch { }
            }
            // The null-conditional skips the refresh when IptvPage has no instance; this refresh
            // only runs when the active source changed.
            IptvPage.Instance?.ScheduleRefresh();
        }

        // The source list and the success bar are updated whether or not the active source
        // changed.
        RefreshLiveSources();
        ShowLiveInfoBar(LocalizedStrings.SourceDeletedTitle(), LocalizedStrings.SourceDeletedMessagePrefix() + item.Name + LocalizedStrings.SourceDeletedMessageSuffix(), InfoBarSeverity.Success);
    }

    /// <summary>
    /// Unlike source deletion, this edits the in-memory App.Subscriptions collection and then
    /// persists it.
    /// </summary>
    private async void OnDeleteSubscriptionClick(object sender, RoutedEventArgs e)
    {
        SubscriptionItem? item = null;
        if (sender is FrameworkElement fe)
        {
            // The item comes from the sender's DataContext first; only if that is not a
            // SubscriptionItem is the Tag matched as a URL against App.Subscriptions.
            item = fe.DataContext as SubscriptionItem;
            if (item == null && fe.Tag is string urlStr)
                item = App.Subscriptions.FirstOrDefault(s => s.Url == urlStr);
        }
        if (item == null)
            return;

        var dialog = new ContentDialog
        {
            Title = Localization.IsEnglish ? LocalizedStrings.SubDeleteTitleEn() : LocalizedStrings.SubDeleteTitle(),
            Content = Localization.IsEnglish
                ? LocalizedStrings.SubDeleteMessagePrefixEn() + item.Name + LocalizedStrings.SubDeleteMessageSuffixEn()
                : LocalizedStrings.SubDeleteMessagePrefix() + item.Name + LocalizedStrings.SubDeleteMessageSuffix(),
            PrimaryButtonText = Localization.IsEnglish ? LocalizedStrings.BtnConfirmEn() : LocalizedStrings.BtnConfirm(),
            CloseButtonText = Localization.IsEnglish ? LocalizedStrings.BtnCancelEn() : LocalizedStrings.BtnCancel(),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };

        var res = await dialog.ShowAsync();
        if (res != ContentDialogResult.Primary) return;

        // Whether the item was active must be read before removal, because the branches below
        // depend on it.
        bool wasCurrent = (item.Url == App.ActiveSubUrl);
        App.Subscriptions.Remove(item);
        App.Settings.SaveSubscriptions(App.Subscriptions);
        // The whole remaining list is saved, and then the removed URL is also passed to
        // RemoveSubscription.
        App.Settings.RemoveSubscription(item.Url);
        if (wasCurrent)
        {
            if (App.Subscriptions.Count > 0)
            {
                // Example: deleting active subscription B from [A, B] leaves [A], and A is
                // switched to.
                var first = App.Subscriptions[0];
                // The first remaining subscription becomes the active one through
                // SwitchSubscriptionAsync.
                await SwitchSubscriptionAsync(first.Url, first.Name);
            }
            else
            {
                // With no subscriptions left, the active URL, the site list, the active site and
                // both stored keys are reset to empty or LocalizedStrings.Local(), then persisted.
                App.ActiveSubUrl = LocalizedStrings.Local();
                App.Sites = new List<SiteSource>();
                App.ActiveSite = null;
                App.Settings.SetActiveSubUrl(LocalizedStrings.Local());
                App.Settings.SetActiveSiteKey(LocalizedStrings.Local());
                App.SaveSites();
                App.SaveSelectedHomeSiteKey();
                RefreshSubscriptionsView();
            }
        }
        else
        {
            // Deleting a non-active subscription still saves the sites and redraws the list.
            App.SaveSites();
            RefreshSubscriptionsView();
        }

        ShowInfoBar(
            Localization.IsEnglish ? LocalizedStrings.SubDeletedTitleEn() : LocalizedStrings.SourceDeletedTitle(),
            Localization.IsEnglish
                ? LocalizedStrings.SubDeletedMessagePrefixEn() + item.Name + LocalizedStrings.SubDeletedMessageSuffixEn()
                : LocalizedStrings.SubDeletedMessagePrefix() + item.Name + LocalizedStrings.SourceDeletedMessageSuffix(),
            InfoBarSeverity.Success
        );
    }

    private async void OnDetectServerIconClicked(object sender, RoutedEventArgs e)
    {
        // Null text falls back to LocalizedStrings.Local(); blank input is caught by the
        // whitespace check below.
        string url = ServerUrlBox.Text?.Trim() ?? LocalizedStrings.Local();

        if (string.IsNullOrWhiteSpace(url))
        {
            MediaServerInfoBar.Severity = InfoBarSeverity.Warning;
            MediaServerInfoBar.Title = Localization.IsEnglish ? LocalizedStrings.MediaCenterWarnTitleEn() : LocalizedStrings.MediaCenterWarnTitle();
            MediaServerInfoBar.Message = Localization.IsEnglish ? LocalizedStrings.MediaCenterWarnMessageEn() : LocalizedStrings.MediaCenterWarnMessage();
            MediaServerInfoBar.IsOpen = true;
            return;
        }

        // The button stays disabled while the probe runs and is turned back on once
        // ProbeServerIconAsync returns.
        DetectIconButton.IsEnabled = false;
        MediaServerInfoBar.Severity = InfoBarSeverity.Informational;
        MediaServerInfoBar.Title = Localization.IsEnglish ? LocalizedStrings.MediaCenterInfoTitleEn() : LocalizedStrings.MediaCenterInfoTitle();
        MediaServerInfoBar.Message = Localization.IsEnglish ? LocalizedStrings.MediaCenterInfoMessageEn() : LocalizedStrings.MediaCenterInfoMessage();
        MediaServerInfoBar.IsOpen = true;

        // The server type is the text content of the selected ComboBoxItem, or
        // MediaCenterTypeLocal() if nothing is selected.
        var msType = (ServerTypeCombo?.SelectedItem as ComboBoxItem)?.Content?.ToString()
                     ?? LocalizedStrings.MediaCenterTypeLocal();

        var config = new MediaServerConfig
        {
            ServerType = msType,
            Url = url,
            AccessToken = ServerTokenBox.Text?.Trim() ?? LocalizedStrings.Local(),
            Username = ServerUserBox.Text?.Trim() ?? LocalizedStrings.Local()
        };

        // The probe returns a success flag, the resolved icon URL and a detail message; the
        // message is shown in both outcomes.
        var (success, resolvedUrl, detail) = await IconSourceCatalog.ProbeServerIconAsync(config);

        DetectIconButton.IsEnabled = true;
        if (success)
        {
            // On success the resolved URL goes into the icon box before the preview is refreshed,
            // so the preview uses the new URL.
            if (ServerIconUrlBox != null) ServerIconUrlBox.Text = resolvedUrl;

            UpdateIconPreview();

            MediaServerInfoBar.Severity = InfoBarSeverity.Success;
            MediaServerInfoBar.Title = Localization.IsEnglish ? LocalizedStrings.MediaCenterSuccessTitleEn() : LocalizedStrings.MediaCenterSuccessTitle();
            MediaServerInfoBar.Message = detail;
        }
        else
        {
            MediaServerInfoBar.Severity = InfoBarSeverity.Warning;
            MediaServerInfoBar.Title = Localization.IsEnglish ? LocalizedStrings.MediaCenterErrorTitleEn() : LocalizedStrings.MediaCenterErrorTitle();
            MediaServerInfoBar.Message = detail;
        }

        MediaServerInfoBar.IsOpen = true;
    }

    private async void OnDownloadUpdateClicked(object sender, RoutedEventArgs e)
    {
        // Without an available update the click does nothing.
        if (AvailableUpdate == null)
            return;

        // The prompt panel is swapped for the download panel, and progress and status are reset,
        // before any work starts.
        UpdatePromptBorder.Visibility = Visibility.Collapsed;
        DownloadingBorder.Visibility = Visibility.Visible;
        UpdateStatusText2.Text = LocalizedStrings.DownloadingPrefix() + AvailableUpdate.FileName + LocalizedStrings.DownloadingSuffix();
        DownloadProgressBar.Value = 0d;
        CacheStatusText.Text = LocalizedStrings.DownloadStatusStarting();
        UpdateDetailText.Text = LocalizedStrings.DownloadDetailStarting();
        // Each download gets a new CancellationTokenSource, kept in DownloadCancellation, and its
        // token is passed to DownloadAsync.
        DownloadCancellation = new CancellationTokenSource();
        // Progress<T> captures the current synchronization context when it is constructed. Since
        // it is built here on the UI thread, OnDownloadProgress runs on the UI thread.
        var progress = new Progress<DownloadProgress>(OnDownloadProgress);

        try
        {
            // The installer path is stored before the finished view is queued on the dispatcher.
            DownloadedInstallerPath = await updateService.DownloadAsync(AvailableUpdate, progress, DownloadCancellation.Token);
            DispatcherQueue.TryEnqueue(ShowDownloadFinished);
        }
        catch (OperationCanceledException)
        {
            DispatcherQueue.TryEnqueue(RestoreUpdatePromptAfterCancel);
        }
        catch (Exception)
        {
            DispatcherQueue.TryEnqueue(RestoreUpdatePromptAfterFailure);
        }
    }

    private async Task InitializeWebViewAsync()
    {
        // A non-null BrowserView means creation has already been attempted, so later expands skip
        // it.
        if (BrowserView != null)
            return;

        try
        {
            LoadingRing.IsActive = true;
            LoadingRing.Visibility = Visibility.Visible;
            BrowserView = new WebView2
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            WebViewHost.Children.Add(BrowserView);
            // CoreWebView2 can only be used after EnsureCoreWebView2Async completes, so settings
            // and navigation follow it.
            await BrowserView.EnsureCoreWebView2Async();
            BrowserView.CoreWebView2.Settings.IsWebMessageEnabled = true;

            // The first site matching SelectorCache's search predicate supplies ApiBase with
            // trailing slashes trimmed, for example "base/" becomes "base" before WebPagePath is
            // appended; without one, DefaultApiBase is used.
            var site = App.Sites.FirstOrDefault(SelectorCache.Instance.MatchesSiteSearch);
            string url = (!string.IsNullOrEmpty(site?.ApiBase) ? site.ApiBase.TrimEnd('/') : LocalizedStrings.DefaultApiBase())
                         + LocalizedStrings.WebPagePath();
            // The completion handler is attached before Navigate so the first navigation is
            // observed.
            BrowserView.CoreWebView2.NavigationCompleted += OnWebViewNavigationCompleted;
            BrowserView.CoreWebView2.Navigate(url);
        }
        catch (Exception)
        {
            // On failure only the loading ring is hidden; BrowserView may already be assigned, in
            // which case later expands return early.
            LoadingRing.IsActive = false;
            LoadingRing.Visibility = Visibility.Collapsed;
        }
    }
}
