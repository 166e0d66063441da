/*
 * Manages the saved subscriptions and the sites of the active one: adding a URL or local file
 * path, switching, renaming, deleting, refreshing them all, and picking a site. Each action
 * changes the shared state on App (Subscriptions, Sites, ActiveSubUrl, ActiveSite), persists it
 * through App.Settings, raises App's change notifications, then calls LoadData to rebuild the two
 * bound collections from that state. Switching goes through SwitchToSub, which uses the _switching
 * flag to allow one load at a time and restores the previous selection when loading fails. Results
 * are reported in the single InfoBar through ShowInfo, and language-dependent labels are reapplied
 * when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;
using CatPawPlayer.WinUI.Models;

namespace CatPawPlayer.WinUI.Pages
{
    /// <summary>订阅管理页面 — 支持添加/切换/删除多个订阅</summary>
    public sealed partial class SubscriptionPage : Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// Mirrors App.Subscriptions for SubsList; LoadData clears and refills it, so
        /// App.Subscriptions stays the list that is saved and this one is only for display.
        /// </summary>
        private readonly ObservableCollection<SubscriptionItem> _displaySubs = new();
        /// <summary>
        /// Mirrors App.Sites, the site list of the active subscription, for SitesList.
        /// </summary>
        private readonly ObservableCollection<SiteSource> _displaySites = new();
        /// <summary>
        /// True while SwitchToSub is loading; click handlers check it so a second switch cannot
        /// start, and SwitchToSub's finally block clears it even when loading throws.
        /// </summary>
        private bool _switching;

        public SubscriptionPage()
        {
            InitializeComponent();
            // LoadData runs before ApplyLanguage because ApplyLanguage writes the saved-count text
            // from _displaySubs.Count, which must already be filled.
            LoadData();
            ApplyLanguage();

            // 订阅语言切换事件
            global::App.Configuration.Localization.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>应用当前语言到页面控件</summary>
        private void ApplyLanguage()
        {
            // Some labels are inline English/Chinese pairs chosen by IsEnglish; others go through
            // Translate with a Resources2 key and no format arguments.
            AllSitesLabel.Text = global::App.Configuration.Localization.IsEnglish ? "All sites" : "所有站点";
            AddSubTitle.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.jU(), Array.Empty<object>());
            UrlBox.PlaceholderText = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.jV(), Array.Empty<object>());
            // AddBtn alone is null-checked; if it is absent only its label is skipped and the
            // other labels are still set.
            if (AddBtn is not null)
                AddBtn.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.jW(), Array.Empty<object>());
            LoadBtn.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.jX(), Array.Empty<object>());
            PresetSourcesTitle.Text = global::App.Configuration.Localization.IsEnglish ? "Preset Sources" : "预置源列表";
            PresetHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.jT(), Array.Empty<object>());
            RefreshBtn.Content = global::App.Configuration.Localization.IsEnglish ? "Refresh" : "刷新";
            // Same text as LoadData writes, so a language change rewrites the count too, e.g.
            // three saved subscriptions give "Saved: 3".
            SubsCountText.Text = global::App.Configuration.Localization.IsEnglish ? $"Saved: {_displaySubs.Count}" : $"保存的订阅：{_displaySubs.Count} 个";
        }

        private void OnLanguageChanged()
        {
            // Queuing on the page's DispatcherQueue runs ApplyLanguage on the UI thread whichever
            // thread raises LanguageChanged.
            DispatcherQueue.TryEnqueue(ApplyLanguage);
        }

        /// <summary>加载所有已保存的订阅数据</summary>
        private void LoadData()
        {
            _displaySubs.Clear();
            foreach (var sub in App.Subscriptions)
            {
                // IsActive is recomputed on every load, so each item whose Url equals
                // App.ActiveSubUrl is marked and all others are cleared; if ActiveSubUrl matches
                // nothing, none is active.
                sub.IsActive = sub.Url == App.ActiveSubUrl;
                _displaySubs.Add(sub);
            }
            // The same collection is reassigned each time; its contents have already been replaced
            // above.
            SubsList.ItemsSource = _displaySubs;
            SubsCountText.Text = global::App.Configuration.Localization.IsEnglish ? $"Saved: {_displaySubs.Count}" : $"保存的订阅：{_displaySubs.Count} 个";

            _displaySites.Clear();
            foreach (var s in App.Sites)
                _displaySites.Add(s);
            SitesList.ItemsSource = _displaySites;
            SitesCountText.Text = global::App.Configuration.Localization.IsEnglish ? $"{_displaySites.Count} sites" : $"{_displaySites.Count} 个站点";
        }

        private async void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            var text = UrlBox.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;

            // NormalizeLocalPath produces the string that is loaded and stored; an empty result
            // ends the add silently, like empty input.
            var url = global::App.Configuration.SiteService.NormalizeLocalPath(text);
            if (string.IsNullOrEmpty(url)) return;
            LoadBtn.IsEnabled = false;
            InfoBar.IsOpen = false;

            try
            {
                // Loads before anything is stored, so a null or empty result leaves App and the
                // saved list untouched and the typed text stays in UrlBox.
                var config = await App.CatVod.LoadSubscriptionAsync(url, false); // 先获取源以拿到站点数
                if (config == null || config.Sites.Count == 0)
                {
                    LoadData();
                    ShowInfo("订阅加载失败",
                      "源返回空站点列表或格式不支持",
                      InfoBarSeverity.Warning);
                    return;
                }

                // Matching by exact Url stops re-adding a saved subscription from creating a
                // duplicate; only its site count is refreshed.
                var existing = App.Subscriptions.FirstOrDefault(s => s.Url == url);
                if (existing != null)
                {
                    existing.SiteCount = config.Sites.Count;
                }
                else
                {
                    // A local file is named after its file name without extension; otherwise the
                    // name takes the last 20 characters of the URL (all of it if shorter) plus the
                    // text from LocalizedStrings.bj(), e.g. a 30-character URL contributes indexes
                    // 10 to 29.
                    var sub = new SubscriptionItem
                    {
                        Name = File.Exists(url) ? Path.GetFileNameWithoutExtension(url) : $"订阅-{url[Math.Max(0, url.Length - 20)..]}{Resources2.LocalizedStrings.bj()}",
                        Url = url,
                        SiteCount = config.Sites.Count
                    };
                    // Inserting at index 0 puts the new subscription first, which is also the one
                    // DeleteSub_Click falls back to.
                    App.Subscriptions.Insert(0, sub);
                }

                // In-memory state is updated before saving and notifying, so anything reacting to
                // NotifySubscriptionsChanged reads the new active URL and sites; the active site
                // is the first loaded site.
                App.Sites = config.Sites;
                App.ActiveSubUrl = url;
                App.ActiveSite = config.Sites.FirstOrDefault();
                App.Settings.SaveSubscriptions(App.Subscriptions);
                App.Settings.SetActiveSubUrl(url);
                App.NotifySubscriptionsChanged();
                // UrlBox is cleared only on success, so failed input remains for correction.
                UrlBox.Text = "";
                LoadData();

                ShowInfo("加载成功",
                  $"{config.Sites.Count} 个站点，已添加到列表",
                  InfoBarSeverity.Success);
            }
            catch (Exception ex)
            {
                // Exceptions from loading or saving are shown here; the typed text is kept.
                ShowInfo("错误",
                  $"加载失败：{ex.Message}",
                  InfoBarSeverity.Error);
            }
            finally
            {
                // LoadBtn is disabled at the start and re-enabled here whatever the outcome.
                LoadBtn.IsEnabled = true;
            }
        }

        private async void BrowseFileBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new FileOpenPicker();
                picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
                picker.FileTypeFilter.Add(".json");
                picker.FileTypeFilter.Add(".txt");
                picker.FileTypeFilter.Add(".m3u");
                // "*" is included alongside .json, .txt and .m3u.
                picker.FileTypeFilter.Add("*");

                if (MainWindow.Instance != null)
                {
                    // A picker in a desktop WinUI app has to be tied to a window handle before
                    // PickSingleFileAsync; MainWindow.Instance supplies it when it exists.
                    var hwnd = WindowNative.GetWindowHandle(MainWindow.Instance);
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                }

                var file = await picker.PickSingleFileAsync();
                if (file != null)
                {
                    // The path is only placed in UrlBox; it is normalized and loaded later by
                    // AddBtn_Click.
                    UrlBox.Text = file.Path;
                }
            }
            catch (Exception) { }
        }

        private async void SwitchSub_Click(object sender, RoutedEventArgs e)
        {
            // Each RadioButton carries its SubscriptionItem in Tag.
            if (sender is not RadioButton radio) return;
            if (radio.Tag is not SubscriptionItem sub) return;

            // 已选中此订阅 → 忽略
            if (sub.Url == App.ActiveSubUrl)
                { radio.IsChecked = true; return; }

            // 正在切换中 → 还原点击前的勾选状态
            if (_switching)
                { radio.IsChecked = sub.IsActive; return; }

            await SwitchToSub(sub.Url, sub.Name);
        }

        private async Task SwitchToSub(string url, string name)
        {
            // This guard also covers callers such as ActivateSub_Click that do not check
            // _switching themselves.
            if (_switching) return;
            _switching = true;

            InfoBar.IsOpen = false;

            // 保存切换前的订阅 URL，用于失败时精确还原
            var previousUrl = App.ActiveSubUrl;

            // 乐观更新 UI
            foreach (var s in _displaySubs)
                s.IsActive = s.Url == url;

            // The message is the subscription name concatenated between a prefix and suffix taken
            // from Resources2 for the current language.
            ShowInfo(global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.aEJ() : Resources2.LocalizedStrings.aEi(),
              global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.aEk() + name + Resources2.LocalizedStrings.aEL() : Resources2.LocalizedStrings.aES() + name + Resources2.LocalizedStrings.aEK(),
              InfoBarSeverity.Informational);

            try
            {
                var config = await App.CatVod.LoadSubscriptionAsync(url, true);

                // A null or empty result counts as failure: the marks return to previousUrl and
                // App keeps its previous sites and active subscription.
                if (config == null || config.Sites.Count == 0)
                {
                    foreach (var s in _displaySubs)
                        s.IsActive = s.Url == previousUrl;
                    LoadData();
                    ShowInfo(global::App.Configuration.Localization.IsEnglish ? "No adult sites" : "无成人站点",
                      global::App.Configuration.Localization.IsEnglish ? $"{name} has no adult content or is unavailable" : $"{name} 无成人内容或不可用",
                      InfoBarSeverity.Warning);
                    return;
                }

                // Only the stored item's site count is updated; if no saved subscription has this
                // Url the switch still goes ahead.
                var sub = App.Subscriptions.FirstOrDefault(s => s.Url == url);
                if (sub != null) sub.SiteCount = config.Sites.Count;

                // Same order as in AddBtn_Click: in-memory state first, then save, notify and
                // reload the lists.
                App.Sites = config.Sites;
                App.ActiveSubUrl = url;
                App.ActiveSite = config.Sites.FirstOrDefault();
                App.Settings.SaveSubscriptions(App.Subscriptions);
                App.Settings.SetActiveSubUrl(url);
                App.NotifySubscriptionsChanged();
                LoadData();

                ShowInfo(global::App.Configuration.Localization.IsEnglish ? "Switched" : "切换成功",
                  global::App.Configuration.Localization.IsEnglish ? $"Now using [{name}], {config.Sites.Count} sites" : $"当前【{name}】，{config.Sites.Count} 个站点",
                  InfoBarSeverity.Success);
            }
            catch (Exception ex)
            {
                // Any exception also restores the marks to previousUrl before reloading, leaving
                // App state unchanged.
                foreach (var s in _displaySubs)
                    s.IsActive = s.Url == previousUrl;
                LoadData();
                ShowInfo(global::App.Configuration.Localization.IsEnglish ? "Switch failed" : "切换失败",
                  global::App.Configuration.Localization.IsEnglish ? $"Failed to fetch: {ex.Message}" : $"获取异常：{ex.Message}",
                  InfoBarSeverity.Error);
            }
            finally
            {
                // Cleared in finally so a failed load cannot leave switching blocked.
                _switching = false;
            }
        }

        private async void UpdateAll_Click(object sender, RoutedEventArgs e)
        {
            RefreshBtn.IsEnabled = false;
            ShowInfo("刷新中",
              "正在清除解析缓存，重新加载源...",
              InfoBarSeverity.Informational);

            int okCount = 0;
            // ToList takes a snapshot, and each subscription is loaded and awaited in turn.
            foreach (var sub in App.Subscriptions.ToList())
            {
                try
                {
                    var config = await App.CatVod.LoadSubscriptionAsync(sub.Url, true);
                    if (config != null && config.Sites.Count > 0)
                    {
                        sub.SiteCount = config.Sites.Count;
                        // Only the active subscription pushes its new sites into App; ActiveSite
                        // is reset to the first site, so a previously chosen site is not kept.
                        if (sub.Url == App.ActiveSubUrl)
                        {
                            App.Sites = config.Sites;
                            App.ActiveSite = config.Sites.FirstOrDefault();
                        }
                        // okCount counts only subscriptions that returned at least one site; null,
                        // empty or throwing ones keep their old count, e.g. five subscriptions
                        // with one throwing and one empty report 3.
                        okCount++;
                    }
                }
                catch { /* 单条订阅刷新失败不影响整体 */ }
            }

            // Saving and notifying happen once after the loop rather than per subscription.
            App.Settings.SaveSubscriptions(App.Subscriptions);
            App.NotifySubscriptionsChanged();
            LoadData();
            RefreshBtn.IsEnabled = true;

            ShowInfo("更新完成",
              $"已刷新 {okCount} 个订阅源",
              InfoBarSeverity.Success);
        }

        private async void EditSub_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button editBtn) return;
            // Tag holds the subscription Id, so the lookup is by Id, not by Url.
            if (editBtn.Tag is not string editId) return;
            var editSub = App.Subscriptions.FirstOrDefault(s => s.Id == editId);
            if (editSub == null) return;

            var textBox = new TextBox
            {
                Text = editSub.Name,
                PlaceholderText = "订阅名称",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 12, 0, 0)
            };

            var editDialog = new ContentDialog
            {
                Title = "修改名称",
                Content = textBox,
                PrimaryButtonText = "保存",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };

            // Selecting all lets typing replace the current name straight away.
            textBox.SelectAll();

            if (await editDialog.ShowAsync() == ContentDialogResult.Primary)
            {
                var editNewName = textBox.Text.Trim();
                // Cancel, or a blank or whitespace-only name, leaves the subscription unchanged.
                if (!string.IsNullOrEmpty(editNewName))
                {
                    editSub.Name = editNewName;
                    App.Settings.SaveSubscriptions(App.Subscriptions);
                    // The rename is saved for every subscription. App.NotifySubscriptionsChanged()
                    // runs only when the renamed one is active.
                    if (editSub.Url == App.ActiveSubUrl) App.NotifySubscriptionsChanged();
                    LoadData();
                    ShowInfo("已保存", $"订阅已重命名为【{editNewName}】", InfoBarSeverity.Success);
                }
            }
        }

        private async void DeleteSub_Click(object sender, RoutedEventArgs e)
        {
            SubscriptionItem delSub = null;
            // The subscription comes from the element's DataContext first and, failing that, from
            // a lookup by the Id in Tag.
            if (sender is FrameworkElement element)
            {
                delSub = element.DataContext as SubscriptionItem;
                if (delSub == null && element.Tag is string delId)
                    delSub = App.Subscriptions.FirstOrDefault(s => s.Id == delId);
            }
            if (delSub == null) return;

            var dialog = new ContentDialog
            {
                Title = global::App.Configuration.Localization.IsEnglish ? "Confirm delete" : "确认删除",
                Content = global::App.Configuration.Localization.IsEnglish ? $"Delete subscription [{delSub.Name}]?" : $"确定删除订阅【{delSub.Name}】？",
                PrimaryButtonText = global::App.Configuration.Localization.IsEnglish ? "Delete" : "删除",
                CloseButtonText = global::App.Configuration.Localization.IsEnglish ? "Cancel" : "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // Read before removal, since removing the item changes what the branch below must
                // do.
                var wasActive = delSub.Url == App.ActiveSubUrl;
                App.Subscriptions.Remove(delSub);
                App.Settings.SaveSubscriptions(App.Subscriptions);
                // The list is saved without the item, then RemoveSubscription is given the deleted
                // Url.
                App.Settings.RemoveSubscription(delSub.Url);

                if (wasActive)
                {
                    // Deleting the active subscription switches to the new first one. If none
                    // remain, or the switch leaves the deleted URL active, the active URL, site
                    // and their saved values are all cleared so nothing refers to the deleted source.
                    if (App.Subscriptions.Count > 0)
                    {
                        var first = App.Subscriptions[0];
                        // SwitchToSub returns at once if a switch is already running, and restores
                        // the deleted Url on failure, so the check below can still find it active.
                        await SwitchToSub(first.Url, first.Name);
                    }
                    if (App.ActiveSubUrl == delSub.Url)
                    {
                        App.ActiveSubUrl = "";
                        App.Sites = new List<SiteSource>();
                        App.ActiveSite = null;
                        App.Settings.SetActiveSubUrl("");
                        App.Settings.SetActiveSiteKey("");
                        App.NotifySubscriptionsChanged();
                        App.NotifySitesChanged();
                        LoadData();
                    }
                }
                else
                {
                    // Deleting an inactive subscription leaves App's active URL and sites as they
                    // are; only the list needs refreshing.
                    App.NotifySubscriptionsChanged();
                    LoadData();
                }

                // delSub is still referenced here, so its Name is available after removal.
                ShowInfo(global::App.Configuration.Localization.IsEnglish ? "Deleted" : "已删除", global::App.Configuration.Localization.IsEnglish ? $"Subscription [{delSub.Name}] removed" : $"订阅【{delSub.Name}】已从列表中移除", InfoBarSeverity.Success);
            }
        }

        /// <summary>点击整行 → 选中并切换到该订阅</summary>
        private async void SubsList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is SubscriptionItem sub)
            {
                // A click on the active row or during a switch does nothing, unlike
                // ActivateSub_Click.
                if (sub.Url == App.ActiveSubUrl || _switching) return;
                await SwitchToSub(sub.Url, sub.Name);
            }
        }

        private async void ActivateSub_Click(object sender, RoutedEventArgs e)
        {
            // This path skips the active-URL check, so activating the active subscription reloads
            // it through SwitchToSub.
            if (sender is Button { Tag: string id })
            {
                var sub = App.Subscriptions.FirstOrDefault(s => s.Id == id);
                if (sub != null)
                    await SwitchToSub(sub.Url, sub.Name);
            }
        }

        /// <summary>点击站点 — 切换到该站点（应用列表项则在浏览器中打开）</summary>
        private void SitesList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is not SiteSource site) return;

            // Sites with "applists" in Key or Api, or 应用 in Name, are not activated; a fixed page
            // opens in the default browser instead and launch errors are ignored.
            if (site.Key.Contains("applists") || site.Api.Contains("applists") || site.Name.Contains("应用"))
            {
                try { Process.Start(new ProcessStartInfo("https://sources.example/tvbox.json") { UseShellExecute = true }); }
                catch { }
                return;
            }

            // Any other site becomes active, is persisted by Key, and NavigateToCategory is then
            // called with null.
            App.ActiveSite = site;
            App.Settings.SetActiveSiteKey(site.Key);
            App.NotifySitesChanged();

            MainWindow.Instance?.NavigateToCategory(null);
        }

        /// <summary>显示信息栏</summary>
        private void ShowInfo(string title, string message, InfoBarSeverity severity)
        {
            // There is one InfoBar, so each call replaces the previous title, message and
            // severity.
            InfoBar.Title = title;
            InfoBar.Message = message;
            InfoBar.Severity = severity;
            InfoBar.IsOpen = true;
        }
    }
}
