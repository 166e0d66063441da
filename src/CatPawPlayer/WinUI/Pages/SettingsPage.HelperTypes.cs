/*
 * Runs the settings page's background callbacks on the UI thread and keeps the state that its
 * event handlers and filters need. A static constructor builds one HttpClient with a 15-second
 * timeout. Refreshes of localized text, copy-status resets and download progress reports are
 * queued through DispatcherQueue rather than run inline. Small nested classes hold the values
 * their handlers use. These cover matching live source items by id or URL, filtering the icon
 * picker grid, browsing for files, changing a server's icon and saving it through App.Settings,
 * and showing an update check's result on the page's controls.
 */
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace CatPawPlayer.WinUI.Pages
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Runs once, before the type is first used, so every SettingsPage instance shares this one
        /// client; a request that takes longer than 15 seconds is cancelled and surfaces as a
        /// TaskCanceledException.
        /// </summary>
        static SettingsPage()
        {
            SharedHttpClient = new HttpClient(new HttpClientHandler())
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        private void QueueRefresh()
        {
            // Queues ApplyLocalizedText rather than calling it directly, so this can be called
            // from a thread that does not own the page's controls; the text changes on a later
            // dispatcher pass.
            DispatcherQueue.TryEnqueue(ApplyLocalizedText);
        }

        /// <summary>
        /// Hides the spinner and brings back the reload button once the web view finishes a
        /// navigation.
        /// </summary>
        private void OnWebViewNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            LoadingRing.IsActive = false;
            LoadingRing.Visibility = Visibility.Collapsed;
            ReloadWebButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Has the Action&lt;Task&gt; shape of a task continuation, which may run off the UI
        /// thread, so the restore is queued; the task argument is not read.
        /// </summary>
        private void OnCopyStatusDelayElapsed(Task t)
        {
            DispatcherQueue.TryEnqueue(RestoreCopyStatus);
        }

        private void RestoreCopyStatus()
        {
            // Puts the status text and glyph back to their resource values; Translate gets an
            // empty argument array, so no placeholders are filled.
            ImportStatusText.Text = Localization.Translate(Resources2.LocalizedStrings.LY(), Array.Empty<object>());
            ImportIcon.Glyph = Resources2.LocalizedStrings.wg();
        }

        private void OnDownloadProgress(DownloadProgress progress)
        {
            // A new presenter is built for each report and holds that report, so each queued
            // callback shows the value it was created with, even if newer reports arrive before it
            // runs.
            DownloadProgressPresenter presenter = new DownloadProgressPresenter();
            presenter.Owner = this;
            presenter.ProgressInfo = progress;
            DispatcherQueue.TryEnqueue(presenter.ApplyProgress);
        }

        private void ShowDownloadFinished()
        {
            // Swaps the downloading panel for the finished panel; the two are toggled together so
            // only one shows.
            DownloadingBorder.Visibility = Visibility.Collapsed;
            DownloadedBorder.Visibility = Visibility.Visible;
        }

        private void RestoreUpdatePromptAfterCancel()
        {
            // Cancel and failure end in the same view: the downloading panel goes away and the
            // update prompt returns, so the user can start the download again.
            DownloadingBorder.Visibility = Visibility.Collapsed;
            UpdatePromptBorder.Visibility = Visibility.Visible;
        }

        private void RestoreUpdatePromptAfterFailure()
        {
            DownloadingBorder.Visibility = Visibility.Collapsed;
            UpdatePromptBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Compares by id only, against the current EditingServerId value at the time of the call.
        /// </summary>
        private bool MatchesEditingServer(MediaServerConfig s) => s.Id == EditingServerId;

        /// <summary>
        /// The static Func fields are not assigned here, so they stay null until set; Instance is
        /// the one shared object whose methods serve as filters and selectors.
        /// </summary>
        private sealed class SelectorCache
        {
            public static Func<SiteSource, bool> SiteSearchFilter;
            public static Func<SiteSource, bool> SiteSearchPredicate;
            public static Func<IconSourceItem, string> IconSourceNameSelector;
            public static readonly SelectorCache Instance = new SelectorCache();

            internal bool MatchesSiteSearch(SiteSource site)
            {
                // Key and Api are tested against one resource value and Name against another;
                // string.Contains is ordinal and case-sensitive, and a null Key, Api or Name
                // throws NullReferenceException.
                return site.Key.Contains(Resources2.LocalizedStrings.ar()) || site.Api.Contains(Resources2.LocalizedStrings.ar()) || site.Name.Contains(Resources2.LocalizedStrings.aS());
            }

            internal bool MatchesSiteQuery(SiteSource site)
            {
                // Applies exactly the same test as MatchesSiteSearch.
                return site.Key.Contains(Resources2.LocalizedStrings.ar()) || site.Api.Contains(Resources2.LocalizedStrings.ar()) || site.Name.Contains(Resources2.LocalizedStrings.aS());
            }

            internal string GetIconSourceName(IconSourceItem item)
            {
                return item.SourceName;
            }
        }

        /// <summary>
        /// Reads TargetItem.Id at each call, so TargetItem must be set before the predicate runs,
        /// or the call throws.
        /// </summary>
        private sealed class ItemIdMatcher
        {
            public LiveSourceItem TargetItem;

            internal bool MatchesTargetId(LiveSourceItem item)
            {
                return item.Id == TargetItem.Id;
            }
        }

        private sealed class ItemUrlMatcher
        {
            public string TargetUrl;

            internal bool MatchesTargetUrl(LiveSourceItem item)
            {
                return string.Equals(item.Url?.Trim(), TargetUrl, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ItemIdFilter
        {
            public string TargetId;

            internal bool MatchesId(LiveSourceItem item)
            {
                // String equality is ordinal and case-sensitive, so "A1" does not match "a1"; a
                // null TargetId matches only items whose Id is null.
                return item.Id == TargetId;
            }
        }

        private sealed class ItemIdChecker
        {
            public string TargetItemId;

            /// <summary>
            /// Uses the same test as IsSameItemId, so either method can serve as the predicate.
            /// </summary>
            internal bool MatchesItemId(LiveSourceItem item)
            {
                return item.Id == TargetItemId;
            }

            internal bool IsSameItemId(LiveSourceItem item)
            {
                return item.Id == TargetItemId;
            }
        }

        /// <summary>
        /// Holds state for one run of the icon picker dialog. The handlers write SelectedIcon,
        /// IsConfirmed and IsRefreshRequested, and the caller reads them after the dialog closes.
        /// </summary>
        private sealed class IconPickerContext
        {
            public string SearchText;
            public TextBox SearchBox;
            public ComboBox SourceFilterCombo;
            public List<IconSourceItem> IconItems;
            public GridView IconGrid;
            public TextBlock CountText;
            public TextBlock EmptyText;
            public IconSourceItem SelectedIcon;
            public bool IsConfirmed;
            public ContentDialog PickerDialog;
            public bool IsRefreshRequested;

            internal bool MatchesIconUrl(IconSourceItem item)
            {
                // SearchText here is a URL, not the search box text. An item matches when either
                // its raw Url or its EffectiveUrl equals it, ignoring case. A null Url throws
                // before EffectiveUrl is tried.
                return item.Url.Equals(SearchText, StringComparison.OrdinalIgnoreCase) || item.EffectiveUrl.Equals(SearchText, StringComparison.OrdinalIgnoreCase);
            }

            internal void ApplyFilter()
            {
                string query = SearchBox.Text;
                var selectedItem = SourceFilterCombo.SelectedItem as ComboBoxItem;
                // With no source filter item selected, the source name falls back to the default
                // value that also stands for "all sources".
                string sourceName = selectedItem?.Content?.ToString() ?? Resources2.LocalizedStrings.av();
                // Either of these two selection labels is mapped to the default value as well, so
                // FilterIconItems gets one form for the unfiltered choice.
                if (sourceName == Resources2.LocalizedStrings.acC() || sourceName == Resources2.LocalizedStrings.acc())
                {
                    sourceName = Resources2.LocalizedStrings.av();
                }

                // The filtered list replaces ItemsSource outright, so the grid shows only the
                // current matches and loses any selection that no longer matches.
                List<IconSourceItem> loadedIcons = IconSourceCatalog.FilterIconItems(IconItems, sourceName, query);
                IconGrid.ItemsSource = loadedIcons;

                // The count text is chosen by Localization.IsEnglish and built inline, not looked
                // up in the resources.
                if (!Localization.IsEnglish)
                {
                    CountText.Text = $"共找到 {loadedIcons.Count} 个图标";
                }
                else
                {
                    CountText.Text = $"Found {loadedIcons.Count} icons";
                }
                // The empty notice shows only when nothing matches: a count of 0 makes it visible,
                // and 1 or more collapses it.
                EmptyText.Visibility = loadedIcons.Count != 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            /// <summary>
            /// A text change reruns the whole filter, so the source choice still applies to the new
            /// query.
            /// </summary>
            internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
            {
                ApplyFilter();
            }

            /// <summary>
            /// A source change likewise reruns the filter with the current search text.
            /// </summary>
            internal void OnSourceFilterChanged(object sender, SelectionChangedEventArgs e)
            {
                ApplyFilter();
            }

            internal void OnIconClicked(object sender, ItemClickEventArgs e)
            {
                // A single click only records the icon; IsConfirmed stays false, so the caller can
                // tell a click from a confirmed choice.
                if (e.ClickedItem is IconSourceItem iconItem)
                {
                    SelectedIcon = iconItem;
                }
            }

            internal void OnIconDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
            {
                // Reads the grid's SelectedItem, not the tapped element; if nothing is selected,
                // the double tap does nothing and the dialog stays open.
                if (IconGrid.SelectedItem is IconSourceItem iconItem)
                {
                    SelectedIcon = iconItem;
                    IsConfirmed = true;
                    PickerDialog?.Hide();
                }
            }

            internal void OnRefreshClicked(object sender, RoutedEventArgs e)
            {
                // Marks a refresh request, so the caller reloads the icon sources and reopens the
                // picker instead of returning an icon that was clicked but not confirmed.
                IsRefreshRequested = true;
                PickerDialog?.Hide();
            }
        }

        private sealed class AddIconSourceHandler
        {
            /// <summary>
            /// Dialog is the icon-source dialog to hide, and IconConfigs is handed on to the add
            /// dialog.
            /// </summary>
            public ContentDialog Dialog;
            public SettingsPage Owner;
            public ObservableCollection<IconSourceConfig> IconConfigs;

            internal async void OnAddIconSourceClicked(object sender, RoutedEventArgs e)
            {
                // The icon-source dialog is hidden first, then the add dialog imports and saves
                // the new source, and the icon sources are reloaded last, so the reload sees it.
                Dialog?.Hide();
                await Owner.ShowAddIconSourceDialogAsync(IconConfigs);
                await Owner.LoadIconSourcesAsync();
            }
        }

        private sealed class FilePathPicker
        {
            public TextBox PathBox;
            public TextBox NameBox;

            /// <summary>
            /// Any exception from the picker is caught below, and the text boxes then stay as they
            /// were.
            /// </summary>
            internal async void OnBrowseClicked(object sender, RoutedEventArgs e)
            {
                try
                {
                    var picker = new FileOpenPicker();
                    picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
                    picker.FileTypeFilter.Add(Resources2.LocalizedStrings.QG());
                    picker.FileTypeFilter.Add(Resources2.LocalizedStrings.aDe());

                    // A WinUI desktop picker needs an owner window handle; when
                    // MainWindow.Instance is null the picker is not initialized, and
                    // PickSingleFileAsync can throw into the catch.
                    if (MainWindow.Instance != null)
                    {
                        var selectorHandler = WindowNative.GetWindowHandle(MainWindow.Instance);
                        InitializeWithWindow.Initialize(picker, selectorHandler);
                    }

                    StorageFile selectedFile = await picker.PickSingleFileAsync();
                    // A cancelled picker returns null, which leaves both boxes unchanged.
                    if (selectedFile != null)
                    {
                        PathBox.Text = selectedFile.Path;
                        // A name the user already typed is kept. Only an empty or whitespace box
                        // is filled, so picking C:\data\movies.txt sets it to "movies".
                        if (string.IsNullOrWhiteSpace(NameBox.Text))
                        {
                            NameBox.Text = Path.GetFileNameWithoutExtension(selectedFile.Name);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Each handler changes Config.IconUrl, then saves the config, calls App.LoadMediaServersFromSettings(), queues a
        /// header update and refreshes the server list, in that order.
        /// </summary>
        private sealed class IconHandlers
        {
            public SettingsPage Page;
            public MediaServerConfig Config;
            public RoutedEventHandler Handler;

            /// <summary>
            /// The current IconUrl is passed to the picker; a null result, meaning nothing was
            /// chosen, leaves the config and settings untouched.
            /// </summary>
            internal async void OnRefreshIconClicked(object sender, RoutedEventArgs e)
            {
                var selectedIcon = await Page.PickIconSourceAsync(Config.IconUrl);
                if (selectedIcon != null)
                {
                    Config.IconUrl = selectedIcon.Url;
                    App.Settings.UpsertMediaServer(Config);
                    App.LoadMediaServersFromSettings();
                    MainWindow.Instance?.QueueSiteHeaderUpdate();
                    Page.RefreshMediaServers();
                }
            }

            internal void OnPresetIconClicked(object sender, RoutedEventArgs e)
            {
                // The server and the URL come from the menu item's Tag, not from Config. The Tag
                // must be exactly a (MediaServerConfig, string) tuple, or the click is ignored.
                if (sender is MenuFlyoutItem menuItem && menuItem.Tag is ValueTuple<MediaServerConfig, string> tag)
                {
                    tag.Item1.IconUrl = tag.Item2;
                    App.Settings.UpsertMediaServer(tag.Item1);
                    App.LoadMediaServersFromSettings();
                    MainWindow.Instance?.QueueSiteHeaderUpdate();
                    Page.RefreshMediaServers();
                }
            }

            internal async void OnPickIconClicked(object sender, RoutedEventArgs e)
            {
                try
                {
                    var picker = new FileOpenPicker();
                    // Only these six image extensions are offered; the picker starts in the
                    // Pictures library.
                    picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
                    picker.FileTypeFilter.Add(".png");
                    picker.FileTypeFilter.Add(".jpg");
                    picker.FileTypeFilter.Add(".jpeg");
                    picker.FileTypeFilter.Add(".ico");
                    picker.FileTypeFilter.Add(".bmp");
                    picker.FileTypeFilter.Add(".webp");

                    if (MainWindow.Instance != null)
                    {
                        var selectorHandler = WindowNative.GetWindowHandle(MainWindow.Instance);
                        InitializeWithWindow.Initialize(picker, selectorHandler);
                    }

                    var selectedFile = await picker.PickSingleFileAsync();
                    if (selectedFile != null)
                    {
                        // The value saved is what CacheIconFile returns for this file and server
                        // id, not the picked file's own path.
                        string cachedPath = IconSourceCatalog.CacheIconFile(selectedFile.Path, Config.Id);
                        Config.IconUrl = cachedPath;
                        App.Settings.UpsertMediaServer(Config);
                        App.LoadMediaServersFromSettings();
                        MainWindow.Instance?.QueueSiteHeaderUpdate();
                        Page.RefreshMediaServers();
                    }
                }
                catch { }
            }

            internal async void OnValidateIconClicked(object sender, RoutedEventArgs e)
            {
                // The probe's third value is discarded; the config changes only when an icon was
                // found, otherwise nothing is saved.
                var (isFound, iconUrl, _) = await IconSourceCatalog.ProbeServerIconAsync(Config);
                if (isFound)
                {
                    Config.IconUrl = iconUrl;
                    App.Settings.UpsertMediaServer(Config);
                    App.LoadMediaServersFromSettings();
                    MainWindow.Instance?.QueueSiteHeaderUpdate();
                    Page.RefreshMediaServers();
                }
            }

            internal void OnUseDefaultIconClicked(object sender, RoutedEventArgs e)
            {
                // Sets the icon to the default resource value and saves it like the other
                // handlers.
                Config.IconUrl = Resources2.LocalizedStrings.av();
                App.Settings.UpsertMediaServer(Config);
                App.LoadMediaServersFromSettings();
                MainWindow.Instance?.QueueSiteHeaderUpdate();
                Page.RefreshMediaServers();
            }
        }

        /// <summary>
        /// Holds one download progress report for the dispatcher; the values are shown the same way
        /// as the downloader's own progress reports.
        /// </summary>
        private sealed class DownloadProgressPresenter
        {
            public SettingsPage Owner;
            public DownloadProgress ProgressInfo;

            internal void ApplyProgress()
            {
                // Runs the downloader's progress handler on the UI thread, with the page itself as
                // the sender.
                Owner.Downloader_OnProgressChanged(Owner, ProgressInfo);
            }
        }

        /// <summary>
        /// State of one update check: the page it runs on and whether the user asked for it.
        /// </summary>
        private sealed class VersionStatusPresenter
        {
            public SettingsPage Page;
            public bool IsManualCheck;

            /// <summary>
            /// Shows that the check failed and gives the check button back, as the button's own
            /// check does when it throws.
            /// </summary>
            internal void ApplyVersionState()
            {
                Page.UpdateCheckStatusText.Text = Resources2.LocalizedStrings.ace();
                Page.CheckUpdateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Carries the result of an update check to the UI thread.
        /// </summary>
        private sealed class UpdateInfoPresenter
        {
            public VersionStatusPresenter Owner;
            public UpdateInfo2 UpdateInfo;

            /// <summary>
            /// A newer version is always shown and kept for the download; without one, only a
            /// manual check reports its answer, and only a manual check had disabled the button.
            /// </summary>
            internal void ApplyUpdateInfo()
            {
                var page = Owner.Page;
                if (UpdateInfo.HasUpdate)
                {
                    // The update info is kept on the page so that a later download can use it.
                    page.AvailableUpdate = UpdateInfo;
                    page.ProxyBorder.Visibility = Visibility.Visible;
                    page.QualityLabel.Text = Resources2.LocalizedStrings.acF() + UpdateInfo.LatestVersion;
                    page.UpdatePromptBorder.Visibility = Visibility.Visible;
                    page.ExportStatusText.Text = Resources2.LocalizedStrings.acF() + UpdateInfo.LatestVersion;
                    // The publish time is converted to local time and formatted with a resource
                    // format string; with no time, the hint falls back to the default value.
                    page.ExportHintText.Text = UpdateInfo.PublishedAt.HasValue
                        ? Resources2.LocalizedStrings.acf() + UpdateInfo.PublishedAt.Value.ToLocalTime().ToString(Resources2.LocalizedStrings.XE())
                        : Resources2.LocalizedStrings.av();
                    // The release notes are rendered into UpdatePanel, below the version and date
                    // text.
                    page.RenderNotes(UpdateInfo.ReleaseNotes, page.UpdatePanel);
                    page.UpdateCheckStatusText.Text = Resources2.LocalizedStrings.acG();
                }
                else if (Owner.IsManualCheck)
                {
                    page.ProxyBorder.Visibility = Visibility.Collapsed;
                    page.UpdatePromptBorder.Visibility = Visibility.Collapsed;
                    // Success tells a completed check that found nothing apart from a check that
                    // failed, and each gets its own status text.
                    page.UpdateCheckStatusText.Text = UpdateInfo.Success ? Resources2.LocalizedStrings.acg() : Resources2.LocalizedStrings.Ll();
                }
                if (Owner.IsManualCheck)
                {
                    page.CheckUpdateButton.IsEnabled = true;
                }
            }
        }

        private sealed partial class FileImportContext
        {
            public TextBox UrlBox;
        }
    }
}
