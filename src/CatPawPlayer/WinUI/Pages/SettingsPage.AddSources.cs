/*
 * Handles the settings page's source and update actions: loading a text file into a URL box,
 * adding a live-TV playlist source, adding a site subscription, checking for an update and showing
 * download progress. A live source's text is fetched, parsed into channels, recorded in the stored
 * list (matched by URL, otherwise appended) and made active, then cached as JSON for the IPTV
 * page. A subscription is loaded through App.CatVod, and its sites replace App's shared Sites,
 * ActiveSubUrl and ActiveSite before everything is persisted. Each async handler disables its
 * button while it works and re-enables it afterwards, and reports errors through an info bar or
 * status text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using App.Configuration;
using WinRT.Interop;
using Windows.Storage.Pickers;
using CatPawPlayer.WinUI.Models;
using LocalizedStrings = Resources2.LocalizedStrings;

namespace CatPawPlayer.WinUI.Pages
{
    public sealed partial class SettingsPage : Page
    {
        private sealed partial class FileImportContext
        {
            /// <summary>
            /// Any exception from the picker or the file read is caught and dropped, so a failed or
            /// cancelled pick leaves UrlBox as it was.
            /// </summary>
            internal async void OnImportClicked(object sender, RoutedEventArgs e)
            {
                try
                {
                    var picker = new FileOpenPicker();
                    picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
                    picker.FileTypeFilter.Add(LocalizedStrings.QG());
                    picker.FileTypeFilter.Add(LocalizedStrings.aDe());

                    // In a desktop WinUI app a FileOpenPicker must be tied to a window handle
                    // before it is shown; when MainWindow.Instance is null this step is skipped.
                    if (MainWindow.Instance is not null)
                    {
                        var hwnd = WindowNative.GetWindowHandle(MainWindow.Instance);
                        InitializeWithWindow.Initialize(picker, hwnd);
                    }
                    // PickSingleFileAsync returns null when the user cancels.
                    var file = await picker.PickSingleFileAsync();
                    if (file != null)
                    {
                        // The whole file is read as text and placed in UrlBox as is.
                        string content = await File.ReadAllTextAsync(file.Path);
                        UrlBox.Text = content;
                    }
                }
                catch { }
            }
        }

        #region 直播源管理

        private async void OnAddLiveSourceClicked(object sender, RoutedEventArgs e)
        {
            // A null Text falls back to a localized string; otherwise the text is trimmed.
            var url = LiveSourceUrlBox.Text?.Trim() ?? LocalizedStrings.av();
            var sourceName = LiveSourceNameBox.Text?.Trim() ?? LocalizedStrings.av();

            // This check comes before the button is disabled, so an empty URL shows an error
            // without touching the button.
            if (string.IsNullOrEmpty(url))
            {
                ShowLiveInfoBar(
                    LocalizedStrings.aci(),
                    LocalizedStrings.acJ(),
                    InfoBarSeverity.Error);
                return;
            }

            // Blocks repeat clicks while the fetch is awaited; the finally block re-enables the
            // button on every exit, including the early return for an empty playlist.
            AddLiveSourceButton.IsEnabled = false;

            try
            {
                ShowLiveInfoBar(
                    LocalizedStrings.acj(),
                    LocalizedStrings.acK(),
                    InfoBarSeverity.Informational);

                // Any exception from fetching or parsing falls to the catch block, which shows the
                // exception message.
                var body = await GetSourceTextAsync(url);

                var channels = PlaylistParser.ParsePlaylist(body);

                // With no channels nothing is saved, so stored sources, the active id and the
                // cache file stay unchanged.
                if (channels.Count == 0)
                {
                    ShowLiveInfoBar(
                        LocalizedStrings.abw(),
                        LocalizedStrings.ack(),
                        InfoBarSeverity.Warning);
                    return;
                }

                // Default name: for an existing file such as C:\lists\tv.m3u it is "tv"; otherwise
                // a prefix plus the displayed item count plus one, so with 2 listed items the
                // number is 3.
                if (string.IsNullOrWhiteSpace(sourceName))
                {
                    if (File.Exists(url))
                    {
                        sourceName = Path.GetFileNameWithoutExtension(url);
                    }
                    else
                    {
                        sourceName = LocalizedStrings.acL()
                                   + (liveSourceItems.Count + 1);
                    }
                }

                var sources = App.Settings
                            .LoadLiveSources();

                // URLs are compared with ordinal string equality after trimming, so re-adding the
                // same URL refreshes that entry and keeps its Id instead of adding a duplicate.
                var existing = sources.FirstOrDefault(
                    x => x.Url == url);

                string activeSourceId;

                if (existing != null)
                {
                    existing.Name = sourceName;
                    existing.ChannelCount = channels.Count;
                    existing.UpdatedAt = DateTime.Now;
                    activeSourceId = existing.Id;
                }
                else
                {
                    // A fresh Guid, formatted with a localized format string, becomes the new
                    // source's Id.
                    var created = new LiveSourceItem
                    {
                        Id = Guid.NewGuid().ToString(LocalizedStrings.ty()),
                        Name = sourceName,
                        Url = url,
                        ChannelCount = channels.Count,
                        UpdatedAt = DateTime.Now
                    };

                    sources.Add(created);
                    activeSourceId = created.Id;
                }

                // The list is saved first, then the entry's Id is marked active.
                App.Settings.SaveLiveSources(sources);
                App.Settings.SetActiveLiveSourceId(
                    activeSourceId);

                if (!Directory.Exists(LocalDataStore.DataDirectory))
                {
                    Directory.CreateDirectory(LocalDataStore.DataDirectory);
                }

                // The cache file is overwritten with the channels of the source just added, so it
                // holds only that source's channels.
                string json = JsonSerializer.Serialize(
                    channels,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                await File.WriteAllTextAsync(
                    CustomChannelsCacheFile,
                    json);

                // The null-conditional skips the refresh when no IPTV page instance exists.
                IptvPage.Instance?.ScheduleRefresh();
                RefreshLiveSources();

                // The inputs are cleared only on success; after an error the user's text is kept.
                LiveSourceUrlBox.Text = LocalizedStrings.av();
                LiveSourceNameBox.Text = LocalizedStrings.av();

                ShowLiveInfoBar(
                    LocalizedStrings.acl(),
                    LocalizedStrings.acM()
                        + sourceName
                        + LocalizedStrings.acm()
                        + channels.Count
                        + LocalizedStrings.acN(),
                    InfoBarSeverity.Success);
            }
            catch (Exception ex)
            {
                // The error text ends with the exception message.
                ShowLiveInfoBar(
                    LocalizedStrings.abu(),
                    LocalizedStrings.acn()
                        + ex.Message,
                    InfoBarSeverity.Error);
            }
            finally
            {
                AddLiveSourceButton.IsEnabled = true;
            }
        }

        #endregion

        #region 站点订阅
        private async void OnAddSubscriptionClicked(
            object sender,
            RoutedEventArgs e)
        {
            // An empty URL returns silently, with no info bar.
            var url = SubscriptionUrlBox.Text.Trim();
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // SubscriptionNameBox may be null, so inputName may be null as well as empty.
            string? inputName = SubscriptionNameBox?.Text?.Trim();
            AddSubscriptionButton.IsEnabled = false;
            // Hides any earlier result before the new load.
            SubscriptionInfoBar.IsOpen = false;

            try
            {
                var config =
                    await App.CatVod.LoadSubscriptionAsync(
                        url,
                        false);

                // A null config or one without sites stores nothing; the finally block still
                // re-enables the button.
                if (config == null ||
                    config.Sites.Count == 0)
                {
                    RefreshSubscriptionsView();
                    ShowInfoBar(
                        LocalizedStrings.acO(),
                        LocalizedStrings.aco(),
                        InfoBarSeverity.Warning);
                    return;
                }

                // An existing entry keeps its name unless a new one was typed; only its site count
                // is refreshed.
                var existing =
                    App.Subscriptions.FirstOrDefault(
                        x => x.Url == url);

                if (existing != null)
                {
                    if (!string.IsNullOrEmpty(
                        inputName))
                    {
                        existing.Name = inputName;
                    }

                    existing.SiteCount =
                        config.Sites.Count;
                }
                else
                {
                    // New entries go to index 0, so the newest is listed first. Without a typed
                    // name, an existing file path gives its file name; otherwise the name is a
                    // prefix, the URL's last 20 characters and a suffix. For a 28-character URL
                    // characters 9 to 28 are kept; a 12-character URL is kept whole because ^12..
                    // starts at index 0.
                    App.Subscriptions.Insert(
                        0,
                        new SubscriptionItem
                        {
                            Name =
                                string.IsNullOrEmpty(
                                    inputName)
                                    ? File.Exists(
                                        url)
                                        ? Path.GetFileNameWithoutExtension(
                                            url)
                                        : LocalizedStrings.acP()
                                          + url[
                                              ^Math.Min(
                                                  20,
                                                  url.Length)..]
                                          + LocalizedStrings.bj()
                                    : inputName,

                            Url = url,
                            SiteCount =
                                config.Sites.Count
                        });
                }

                // The new subscription becomes active at once, and the site count check above
                // ensures ActiveSite gets a non-null first site.
                App.Sites = config.Sites;
                App.ActiveSubUrl = url;

                App.ActiveSite =
                    config.Sites
                        .FirstOrDefault();

                // The subscription list, the active URL and the site structure are each persisted
                // after the in-memory state is set.
                App.Settings
                    .SaveSubscriptions(
                        App.Subscriptions);

                App.Settings
                    .SetActiveSubUrl(url);

                App.SaveSiteStructure();

                if (SubscriptionNameBox != null)
                {
                    SubscriptionNameBox.Text = LocalizedStrings.av();
                }

                SubscriptionUrlBox.Text = LocalizedStrings.av();

                // The view is refreshed after the inputs are cleared so it shows the updated list.
                RefreshSubscriptionsView();

                ShowInfoBar(
                    LocalizedStrings.acp(),
                    LocalizedStrings.acQ()
                        + config.Sites.Count
                        + LocalizedStrings.acq(),
                    InfoBarSeverity.Success);
            }
            catch (Exception ex)
            {
                ShowInfoBar(
                    LocalizedStrings.acR(),
                    LocalizedStrings.acr()
                        + ex.Message,
                    InfoBarSeverity.Error);
            }
            finally
            {
                AddSubscriptionButton.IsEnabled = true;
            }
        }

        #endregion

        /// <summary>
        /// Shows a checking status, then applies the result on the dispatcher queue, and each
        /// branch re-enables the button.
        /// </summary>
        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            UpdateCheckStatusText.Text = LocalizedStrings.acV();
            CheckUpdateButton.IsEnabled = false;
            try
            {
                var update = await updateService.CheckForUpdateAsync();
                DispatcherQueue.TryEnqueue(() =>
                {
                    // An available update is stored in AvailableUpdate, its version is written to
                    // two text fields, both borders are shown and its notes are rendered into
                    // UpdatePanel.
                    if (update.HasUpdate)
                    {
                        AvailableUpdate = update;
                        ProxyBorder.Visibility = Visibility.Visible;
                        QualityLabel.Text = LocalizedStrings.acF() + update.LatestVersion;
                        UpdatePromptBorder.Visibility = Visibility.Visible;
                        ExportStatusText.Text = LocalizedStrings.acF() + update.LatestVersion;
                        // PublishedAt is optional; when present it is converted to local time and
                        // formatted with a localized pattern, otherwise the hint text gets the
                        // fallback string.
                        ExportHintText.Text = update.PublishedAt.HasValue
                            ? LocalizedStrings.acf() + update.PublishedAt.Value.ToLocalTime().ToString(LocalizedStrings.XE())
                            : LocalizedStrings.av();
                        RenderNotes(update.ReleaseNotes, UpdatePanel);

                        UpdateCheckStatusText.Text = LocalizedStrings.acG();
                        CheckUpdateButton.IsEnabled = true;
                    }
                    else
                    {
                        ProxyBorder.Visibility = Visibility.Collapsed;
                        UpdatePromptBorder.Visibility = Visibility.Collapsed;
                        // Success tells an up-to-date result apart from a check that failed
                        // without throwing.
                        if (update.Success)
                        {
                            UpdateCheckStatusText.Text = LocalizedStrings.acg();
                            CheckUpdateButton.IsEnabled = true;
                        }
                        else
                        {
                            UpdateCheckStatusText.Text = LocalizedStrings.Ll();
                            CheckUpdateButton.IsEnabled = true;
                        }
                    }
                });
            }
            catch
            {
                // An exception thrown by the check gets its own status message.
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateCheckStatusText.Text = LocalizedStrings.ace();
                    CheckUpdateButton.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Progress events may come off the UI thread, so the control updates are queued to the
        /// dispatcher.
        /// </summary>
        private void Downloader_OnProgressChanged(object? sender, DownloadProgress e)
        {
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                DownloadProgressBar.Value = e.ProgressPercentage;
                UpdateDetailText.Text = e.DownloadSpeedText;
                // Bytes are divided by 1048576 (1024 × 1024) to give MiB; for example 5242880
                // bytes becomes 5, then it is formatted with a localized pattern.
                CacheStatusText.Text = (e.BytesDownloaded / 1048576.0).ToString(LocalizedStrings.Ik())
                    + LocalizedStrings.acH()
                    + (e.TotalBytes / 1048576.0).ToString(LocalizedStrings.Ik())
                    + LocalizedStrings.ach()
                    + e.ProgressPercentage.ToString(LocalizedStrings.OI())
                    + LocalizedStrings.acI();
            });
        }
    }
}
