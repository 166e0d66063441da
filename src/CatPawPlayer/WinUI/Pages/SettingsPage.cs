/*
 * Handles the settings page's button and list events and rebuilds several of its lists and count
 * labels. Link buttons open addresses through the shell, and copy buttons put text on the
 * clipboard and show a tip or status. The update buttons use DownloadCancellation and
 * DownloadedInstallerPath, both held by the page. RenderNotes turns plain note text into headings,
 * bullet rows and paragraphs, and AppendFormattedRuns splits each line into plain and semibold
 * runs. The Refresh methods clear a page-held collection, refill it from App or App.Settings, mark
 * the active entry and write its count into a label.
 */
using System.Linq;

namespace CatPawPlayer.WinUI.Pages
{
    public sealed partial class SettingsPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// If the browser core already exists it is reloaded and the handler stops there; otherwise
        /// InitializeWebViewAsync is called without await, so the handler returns before
        /// initialization finishes.
        /// </summary>
        private void OnReloadClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (BrowserView != null && BrowserView.CoreWebView2 != null)
            {
                BrowserView.CoreWebView2.Reload();
                return;
            }
            InitializeWebViewAsync();
        }
        private void OnOpenSiteClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                // Picks the site whose Key equals the active site's key; with no active site the
                // lambda compares against null, so only a site with a null Key could match.
                var source = App.Sites.FirstOrDefault(s => s.Key == App.ActiveSite?.Key);
                string baseUrl = !string.IsNullOrEmpty(source?.ApiBase) ? source.ApiBase.TrimEnd('/') : Resources2.LocalizedStrings.gF();
                var url = baseUrl + Resources2.LocalizedStrings.rd();
                // UseShellExecute = true makes the operating system open the URL with its default
                // handler; any exception from building or starting it is swallowed by the empty
                // catch.
                global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
        private void OnRetryLoadClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Retrying only expands and scrolls the related section into view; nothing is reloaded
            // here.
            ExpandAndScrollIntoView();
        }
        private void OnOpenHelpClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same shell-open pattern as the other link buttons, with VK() as the target and
            // failures ignored.
            try { global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(Resources2.LocalizedStrings.VK()) { UseShellExecute = true }); } catch { }
        }
        private void OnOpenProjectLinkClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try { global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(Resources2.LocalizedStrings.Vk()) { UseShellExecute = true }); } catch { }
        }
        private void OnOpenFeedbackClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try { global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(Resources2.LocalizedStrings.VL()) { UseShellExecute = true }); } catch { }
        }
        private void OnCopyLinkClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                // A new DataPackage is built on each click and replaces the clipboard content.
                var dp = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
                dp.SetText(Resources2.LocalizedStrings.Vl());
                global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
                // The tip is anchored to the clicked element; if sender is not a FrameworkElement
                // the target becomes null.
                CopyTip.Target = sender as global::Microsoft.UI.Xaml.FrameworkElement;
                CopyTip.IsOpen = true;
            }
            catch { }
        }
        private void OnCopyDeviceIdClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                // The same key is shown in DeviceIdText, when that label exists, and placed on the
                // clipboard.
                var key = global::CatPawPlayer.WinUI.Services.RemoteGuardService.GetDeviceId();
                if (DeviceIdText != null)
                {
                    DeviceIdText.Text = key;
                }
                var dp = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
                dp.SetText(key);
                global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
                // The status text goes through Translate with no format arguments, and the icon
                // glyph is swapped to VM() until the delayed callback runs.
                ImportStatusText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LZ(), global::System.Array.Empty<object>());
                ImportIcon.Glyph = Resources2.LocalizedStrings.VM();
                // After 2 seconds OnCopyStatusDelayElapsed runs as a continuation on a thread-pool
                // thread, not on the UI thread.
                global::System.Threading.Tasks.Task.Delay(2000).ContinueWith(OnCopyStatusDelayElapsed);
            }
            catch { }
        }
        private void OnCancelDownloadClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // With no download in progress the field is null and the click does nothing;
            // cancelling only signals the token, and the download code must observe it.
            DownloadCancellation?.Cancel();
        }
        private void OnInstallUpdateClicked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Launch only when DownloadedInstallerPath names a file that exists on disk; otherwise
            // the click does nothing.
            if (!string.IsNullOrEmpty(DownloadedInstallerPath) && global::System.IO.File.Exists(DownloadedInstallerPath))
            {
                global::App.Configuration.UpdateService.LaunchInstaller(DownloadedInstallerPath);
            }
        }
        /// <summary>
        /// Rebuilds panel from scratch: an empty-note placeholder, or one child per kept line in
        /// input order, choosing heading, bullet or paragraph by the line's prefix.
        /// </summary>
        private void RenderNotes(string rawNotes, global::Microsoft.UI.Xaml.Controls.StackPanel panel)
        {
            // Clearing first means repeated calls replace the notes instead of appending to them.
            panel.Children.Clear();
            // Null, empty or whitespace-only notes give a single placeholder line with Vm() text
            // and the rF() brush.
            if (string.IsNullOrWhiteSpace(rawNotes))
            {
                panel.Children.Add(new global::Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = Resources2.LocalizedStrings.Vm(),
                    FontSize = 12.5,
                    Foreground = (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[Resources2.LocalizedStrings.rF()]
                });
                return;
            }

            // Splitting on both '\r' and '\n' with RemoveEmptyEntries turns "a\r\n\r\nb" into
            // ["a", "b"], so blank lines add no spacing.
            string[] lines = rawNotes.Split(new[] { '\r', '\n' }, global::System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                // Lines of only spaces survive the split, so the trimmed check drops them here;
                // lines starting with VN() are skipped as well.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith(Resources2.LocalizedStrings.VN()))
                {
                    continue;
                }

                if (line.StartsWith(Resources2.LocalizedStrings.hB()))
                {
                    // TrimStart('#') removes every leading '#', so "## Fixes" becomes "Fixes"
                    // after the final Trim.
                    string headingText = line.TrimStart('#').Trim();
                    // The top margin is 8 unless the heading is the panel's first child, so the
                    // notes never open with a gap.
                    var heading = new global::Microsoft.UI.Xaml.Controls.TextBlock
                    {
                        Text = headingText,
                        FontSize = 13,
                        FontWeight = global::Microsoft.UI.Text.FontWeights.Bold,
                        Foreground = (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[Resources2.LocalizedStrings.Bh()],
                        Margin = new global::Microsoft.UI.Xaml.Thickness(0, panel.Children.Count > 0 ? 8 : 0, 0, 4)
                    };
                    panel.Children.Add(heading);
                    continue;
                }

                // A line starting with any of the three prefixes becomes a bullet row; the mark
                // drawn is always VO(), whichever prefix matched.
                bool startsWithFirstBullet = line.StartsWith(Resources2.LocalizedStrings.Vn());
                bool startsWithSecondBullet = line.StartsWith(Resources2.LocalizedStrings.Ql());
                bool startsWithThirdBullet = line.StartsWith(Resources2.LocalizedStrings.VO());
                if (startsWithFirstBullet || startsWithSecondBullet || startsWithThirdBullet)
                {
                    // The text is stripped by character, not by the matched prefix: any mix of
                    // '*', '-', '•' and spaces is removed, so "- * item" becomes "item".
                    string bulletText = line.TrimStart('*', '-', '•', ' ').Trim();
                    // The Auto column holds the mark and the star column takes the remaining
                    // width, so wrapped body text stays indented past the mark.
                    var bulletGrid = new global::Microsoft.UI.Xaml.Controls.Grid
                    {
                        ColumnSpacing = 8,
                        Margin = new global::Microsoft.UI.Xaml.Thickness(0, 2.5, 0, 2.5)
                    };
                    bulletGrid.ColumnDefinitions.Add(new global::Microsoft.UI.Xaml.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.UI.Xaml.GridLength.Auto
                    });
                    bulletGrid.ColumnDefinitions.Add(new global::Microsoft.UI.Xaml.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.UI.Xaml.GridLength(1, global::Microsoft.UI.Xaml.GridUnitType.Star)
                    });
                    var bulletMark = new global::Microsoft.UI.Xaml.Controls.TextBlock
                    {
                        Text = Resources2.LocalizedStrings.VO(),
                        FontWeight = global::Microsoft.UI.Text.FontWeights.Bold,
                        Foreground = (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[Resources2.LocalizedStrings.Bh()],
                        VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Top
                    };
                    global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(bulletMark, 0);
                    var bulletBody = new global::Microsoft.UI.Xaml.Controls.TextBlock
                    {
                        TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap,
                        FontSize = 12.5,
                        LineHeight = 18,
                        VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Center
                    };
                    AppendFormattedRuns(bulletText, bulletBody);
                    global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(bulletBody, 1);
                    bulletGrid.Children.Add(bulletMark);
                    bulletGrid.Children.Add(bulletBody);
                    panel.Children.Add(bulletGrid);
                    continue;
                }

                // Any other line becomes a wrapping paragraph with the same inline formatting as
                // bullets.
                var paragraph = new global::Microsoft.UI.Xaml.Controls.TextBlock
                {
                    TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap,
                    FontSize = 12.5,
                    Margin = new global::Microsoft.UI.Xaml.Thickness(0, 2, 0, 2)
                };
                AppendFormattedRuns(line, paragraph);
                panel.Children.Add(paragraph);
            }
        }
        /// <summary>
        /// Walks text left to right, emitting plain runs between markers and a semibold run for
        /// text between a pair of Hq() markers; the +2 offsets treat the marker as two characters.
        /// </summary>
        private static void AppendFormattedRuns(string text, global::Microsoft.UI.Xaml.Controls.TextBlock target)
        {
            int position = 0;
            while (position < text.Length)
            {
                // Writing the marker as a two-character token MM, "abMMcdMMe" gives start 2, a
                // plain run "ab", end 6, a bold run "cd", position 8, then a plain run "e".
                int start = text.IndexOf(Resources2.LocalizedStrings.Hq(), position);
                if (start == -1)
                {
                    target.Inlines.Add(new global::Microsoft.UI.Xaml.Documents.Run
                    {
                        Text = text.Substring(position, text.Length - position),
                        Foreground = (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[Resources2.LocalizedStrings.rF()]
                    });
                    break;
                }
                // When a marker sits exactly at position, no empty plain run is added.
                if (start > position)
                {
                    target.Inlines.Add(new global::Microsoft.UI.Xaml.Documents.Run
                    {
                        Text = text.Substring(position, start - position),
                        Foreground = (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[Resources2.LocalizedStrings.rF()]
                    });
                }
                int end = text.IndexOf(Resources2.LocalizedStrings.Hq(), start + 2);
                // An opening marker with no closing one is emitted as plain text together with the
                // marker itself, and the loop ends.
                if (end == -1)
                {
                    target.Inlines.Add(new global::Microsoft.UI.Xaml.Documents.Run
                    {
                        Text = text.Substring(start, text.Length - start),
                        Foreground = (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[Resources2.LocalizedStrings.rF()]
                    });
                    break;
                }
                string boldText = text.Substring(start + 2, end - start - 2);
                target.Inlines.Add(new global::Microsoft.UI.Xaml.Documents.Run
                {
                    Text = boldText,
                    FontWeight = global::Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[Resources2.LocalizedStrings.Sv()]
                });
                // If the closing marker ends the text, position equals its length and the loop
                // exits without a trailing run.
                position = end + 2;
            }
        }
        private void RefreshSubscriptionsView()
        {
            // IsActive is written onto the items of App.Subscriptions themselves; every item whose
            // Url equals ActiveSubUrl is marked, so duplicate URLs are all marked active.
            subscriptionItems.Clear();
            foreach (var si in App.Subscriptions)
            {
                si.IsActive = si.Url == App.ActiveSubUrl;
                subscriptionItems.Add(si);
            }
            SubscriptionList.ItemsSource = subscriptionItems;
            // The English form adds no suffix after the count; the other form appends Vo().
            ThemeDetailLabel.Text = (global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.VP() : Resources2.LocalizedStrings.SO()) + subscriptionItems.Count + (global::App.Configuration.Localization.IsEnglish ? "" : Resources2.LocalizedStrings.Vo());
            siteSources.Clear();
            foreach (var site in App.Sites)
            {
                siteSources.Add(site);
            }
            SiteList.ItemsSource = siteSources;
            ShortcutLabel.Text = (global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.Vq() : Resources2.LocalizedStrings.Vp()) + siteSources.Count + (global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.bj() : Resources2.LocalizedStrings.VQ());
        }
        private void OnSiteItemClicked(object sender, global::Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            if (e.ClickedItem is global::CatPawPlayer.WinUI.Models.SiteSource site)
            {
                // A site whose Key or Api contains ar(), or whose Name contains aS(), is never
                // activated; clicking it opens VR() in the shell instead.
                if (site.Key.Contains(Resources2.LocalizedStrings.ar()) || site.Api.Contains(Resources2.LocalizedStrings.ar()) || site.Name.Contains(Resources2.LocalizedStrings.aS()))
                {
                    try { global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(Resources2.LocalizedStrings.VR()) { UseShellExecute = true }); } catch { }
                }
                else
                {
                    // Order: set the in-memory active site, persist its key, notify listeners,
                    // then navigate to the category view with null; if MainWindow.Instance is
                    // null, navigation is skipped.
                    App.ActiveSite = site;
                    App.Settings.SetActiveSiteKey(site.Key);
                    App.NotifySitesChanged();
                    global::CatPawPlayer.WinUI.MainWindow.Instance?.NavigateToCategory(null);
                }
            }
        }
        /// <summary>
        /// One shared bar is reused, so each call overwrites the previous title, message and
        /// severity before opening it.
        /// </summary>
        private void ShowInfoBar(string title, string message, global::Microsoft.UI.Xaml.Controls.InfoBarSeverity severity)
        {
            SubscriptionInfoBar.Title = title;
            SubscriptionInfoBar.Message = message;
            SubscriptionInfoBar.Severity = severity;
            SubscriptionInfoBar.IsOpen = true;
        }
        /// <summary>
        /// Recomputed on each access by joining the data directory with TE().
        /// </summary>
        internal static string CustomChannelsCacheFile => global::System.IO.Path.Combine(global::App.Configuration.LocalDataStore.DataDirectory, Resources2.LocalizedStrings.TE());
        private void RefreshLiveSources()
        {
            liveSourceItems.Clear();
            // The list is reloaded from settings on every refresh, so objects from earlier calls
            // are replaced.
            var list = App.Settings.LoadLiveSources();
            // 确保有激活状态可用：优先使用当前保存的激活 Id；无则回退到第一个
            string activeId = App.Settings.GetActiveLiveSourceId();
            // With no saved id and at least one source, the first source becomes active and that
            // choice is saved; an empty list leaves the id empty.
            if (string.IsNullOrEmpty(activeId) && list.Count > 0)
            {
                activeId = list[0].Id;
                App.Settings.SetActiveLiveSourceId(activeId);
            }
            foreach (var src in list)
            {
                // The non-empty guard stops sources with an empty Id from being marked active when
                // no id is saved.
                src.IsActive = !string.IsNullOrEmpty(activeId) && src.Id == activeId;
                liveSourceItems.Add(src);
            }
            // 数量摘要文本
            if (SidebarHintText != null)
            {
                // This count text uses SO() and Vr() whatever the current language, unlike the
                // other count labels.
                SidebarHintText.Text = Resources2.LocalizedStrings.SO() + liveSourceItems.Count + Resources2.LocalizedStrings.Vr();
            }
        }
        private void ShowLiveInfoBar(string title, string message, global::Microsoft.UI.Xaml.Controls.InfoBarSeverity severity)
        {
            // Without the bar there is nothing to show, so the message is dropped.
            if (LiveSourceInfoBar == null)
            {
                return;
            }
            LiveSourceInfoBar.Title = title;
            LiveSourceInfoBar.Message = message;
            LiveSourceInfoBar.Severity = severity;
            LiveSourceInfoBar.IsOpen = true;
        }
        private void RefreshMediaServers()
        {
            // Cleared and refilled from the saved list, so the bound collection mirrors settings
            // after each call.
            mediaServerConfigs.Clear();
            foreach (var cfg in App.Settings.LoadMediaServers())
            {
                mediaServerConfigs.Add(cfg);
            }
            if (ApiHintText != null)
            {
                ApiHintText.Text = global::App.Configuration.Localization.IsEnglish
                    ? Resources2.LocalizedStrings.VP() + mediaServerConfigs.Count + Resources2.LocalizedStrings.Vs()
                    : Resources2.LocalizedStrings.SO() + mediaServerConfigs.Count + Resources2.LocalizedStrings.VS();
            }
        }
        private void OnServerTypeSelectionChanged(object sender, global::Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (ServerTypeCombo?.SelectedItem is global::Microsoft.UI.Xaml.Controls.ComboBoxItem selectedItem)
            {
                // Missing Content falls back to VT(); only text equal to Vt() takes the first
                // placeholder branch.
                string text = selectedItem.Content?.ToString() ?? Resources2.LocalizedStrings.VT();
                bool isEn = global::App.Configuration.Localization.IsEnglish;
                if (text == Resources2.LocalizedStrings.Vt())
                {
                    // In this branch the URL placeholder is only changed while the box is empty;
                    // the other branch always sets it.
                    if (ServerUrlBox != null && string.IsNullOrWhiteSpace(ServerUrlBox.Text))
                        ServerUrlBox.PlaceholderText = isEn ? Resources2.LocalizedStrings.Vu() : Resources2.LocalizedStrings.VU();
                    if (ServerTokenBox != null)
                        ServerTokenBox.PlaceholderText = isEn ? Resources2.LocalizedStrings.Vv() : Resources2.LocalizedStrings.VV();
                }
                else
                {
                    if (ServerUrlBox != null)
                        ServerUrlBox.PlaceholderText = isEn ? Resources2.LocalizedStrings.Vw() : Resources2.LocalizedStrings.VW();
                    if (ServerTokenBox != null)
                        ServerTokenBox.PlaceholderText = isEn ? Resources2.LocalizedStrings.Vx() : Resources2.LocalizedStrings.VX();
                }
                // The icon preview is refreshed only when the icon URL box is missing or empty,
                // since only then does the preview show the server type's default icon.
                if (ServerIconUrlBox == null || string.IsNullOrWhiteSpace(ServerIconUrlBox.Text))
                    UpdateIconPreview();
            }
        }
    }
}
