/*
 * Shows a browsable catalog for the active site source: class tabs, per-class filter chip rows, a
 * poster grid with incremental paging, and a folder breadcrumb. Some sites are shown instead as an
 * embedded WebView2 page. Control starts at OnLoaded, which calls InitAndLoadAsync and then
 * LoadSiteAsync; that method calls App.CatVod.HomeAsync, renders the tabs and fills _items. After
 * that, tab, chip, breadcrumb, back and scroll events all go through LoadMoreAsync, which either
 * replaces the list or appends the next page. The fields _currentTypeId, _currentPage,
 * _totalPages, _filterState and _hasMore describe the current query, and _loadGeneration lets a
 * reload discard an append that is still awaiting its result. App-wide subscription and site
 * change events are queued on the dispatcher and reload only once _ready is set.
 */
using App.Configuration;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using CatPawPlayer.WinUI.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class CategoryPage : Page
{
    /// <summary>
    /// Used when the site has no ApiBase. WebEntryPath is appended to this value, or to the ApiBase
    /// with its trailing slashes trimmed, to build the embedded page URL.
    /// </summary>
    private const string DefaultApiBase = "https://home.example";
    private const string WebEntryPath = "/";

    /// <summary>
    /// Bound to VodGridView in InitAndLoadAsync. A fresh load clears and refills it, and an append
    /// adds to it, so the grid updates through collection notifications.
    /// </summary>
    private readonly ObservableCollection<VodItem> _items = new();
    private readonly ObservableCollection<SiteSource> _sites = new();
    private List<CategoryItem> _classList = new();
    /// <summary>
    /// Filter groups keyed by type id. They come from HomeAsync and are merged with any Filters
    /// returned by later CategoryAsync calls. RenderFilterChips reads only the entry for the type
    /// id it is given.
    /// </summary>
    private Dictionary<string, List<FilterGroup>> _filterGroups = new();
    // 筛选框状态：key=filterKey, value=选中值（空=未选）
    private readonly Dictionary<string, string> _filterState = new();
    /// <summary>
    /// Type id sent to CategoryAsync: a class tab's TypeId, or the VodId of the open folder. While
    /// it is empty, LoadMoreAsync returns without making a request.
    /// </summary>
    private string _currentTypeId = "";
    /// <summary>
    /// Last page received, starting at 1. _totalPages is kept at 1 or more so that the comparison
    /// `_currentPage &lt; _totalPages` never allows paging past page 1 when the count is missing.
    /// </summary>
    private int _currentPage = 1;
    private int _totalPages = 1;
    /// <summary>
    /// Guards appends only. A fresh load clears it, so a fresh load is never blocked by an append
    /// in progress.
    /// </summary>
    private bool _isLoading = false;
    /// <summary>
    /// Incremented by every fresh load and site load. An append captures the value before awaiting
    /// and drops its result if the value has changed in the meantime.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Set only after the first InitAndLoadAsync finishes. Until then, navigation and App change
    /// events do not start a load.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// False when the last response was empty or the last page has been reached. Both scroll paths
    /// check it before appending.
    /// </summary>
    private bool _hasMore = true;
    private bool _filtersCollapsed = false;
    // 导航参数携带的目标站源
    private string? _pendingSiteKey;
    // 返回时保存的滚动位置
    private double _savedScrollOffset = 0;
    // 上次加载时的订阅地址
    private string? _loadedSubUrl;
    private string _loadedSiteKey = "";  // 站源 Key，检测切换用
    // 导航参数携带的待打开文件夹
    private VodItem? _pendingFolder;
    /// <summary>
    /// Created lazily on the first all-site load and reused after that. It stays in WebViewHost for
    /// later loads.
    /// </summary>
    private WebView2? _webView;
    /// <summary>
    /// Set by OnItemsWrapGridLoaded. Until then it is null, and that null is what gets passed to
    /// GridViewHelper.
    /// </summary>
    private ItemsWrapGrid? _itemsWrapGrid;

    // 子文件夹导航栈：每级存储 { CategoryId, Title }
    private readonly List<FolderNavNode> _folderStack = new();
    // 当前分类顶级 TypeId（返回时用）
    private string _rootTypeId = "";

    /// <summary>
    /// Entry 0 of the stack holds the class tab id. Later entries hold folder VodIds, which is why
    /// only entries past index 0 add the category filter when they are reloaded.
    /// </summary>
    private class FolderNavNode
    {
        public string Title { get; set; } = "";
        public string CategoryId { get; set; } = "";
    }

    // 站源分类接口读取的筛选键
    private static class FilterKeys
    {
        // 文件夹的分类 id（与分类列表的 type_id 同名）
        public const string CategoryId = "type_id";
    }

    /// <summary>
    /// NavigationCacheMode.Required keeps this same instance across navigations, so _ready, the
    /// loaded items and _savedScrollOffset survive a round trip. OnLanguageChanged is called once
    /// here to set the initial texts.
    /// </summary>
    public CategoryPage()
    {
        InitializeComponent();
        NavigationCacheMode = NavigationCacheMode.Required;
        Localization.LanguageChanged += OnLanguageChanged;
        OnLanguageChanged();
        Loaded += OnLoaded;
        SizeChanged += OnPageSizeChanged;
        App.ActiveSubscriptionChanged += OnActiveSubscriptionChanged;
        App.ActiveSiteChanged += OnActiveSiteChanged;
    }

    /// <summary>
    /// The null checks let this run before the named controls exist.
    /// </summary>
    private void OnLanguageChanged()
    {
        if (SiteSelectorText != null)
            SiteSelectorText.Text = _filtersCollapsed
                ? (Localization.IsEnglish ? "▼ 展开筛选" : "▼ 展开筛选")
                : (Localization.IsEnglish ? "▲ 收起筛选" : "▲ 收起筛选");
        if (TvSitesHint != null)
            TvSitesHint.Text = Localization.IsEnglish ? "No sources found" : "无可用站源";
    }

    // ===== 导航 =====
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // A plain string parameter selects a site. A (string, VodItem) tuple also names a folder,
        // which LoadSiteAsync opens after the site loads. Either form resets the saved scroll
        // position to the top.
        if (e.Parameter is string siteKey && !string.IsNullOrEmpty(siteKey))
        {
            _pendingSiteKey = siteKey;
            _savedScrollOffset = 0;
        }
        else if (e.Parameter is ValueTuple<string, VodItem> folderTarget)
        {
            _pendingSiteKey = folderTarget.Item1;
            _pendingFolder = folderTarget.Item2;
            _savedScrollOffset = 0;
        }

        // 返回：恢复滚动位置
        if (e.NavigationMode == NavigationMode.Back)
        {
            // Back navigation never reloads. It only restores the scroll position, and only if the
            // first load has completed.
            if (_ready)
                RestoreScrollOffset();
            return;
        }

        // 首次进入由 Loaded 加载；已加载过时检查站源/订阅是否变化
        if (_ready)
        {
            // Before the first load, the Loaded event runs InitAndLoadAsync instead, and that
            // method consumes the pending key.
            await ReloadForActiveSiteAsync();
        }
    }

    /// <summary>页面离开前保存状态</summary>
    protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
    {
        base.OnNavigatingFrom(e);
        // Saved here so that a later back navigation, or a repeat of Loaded, can return to the
        // same position.
        SaveScrollOffset();
    }

    /// <summary>保存当前滚动位置</summary>
    public void SaveScrollOffset()
    {
        if (CategoryScrollViewer != null)
            _savedScrollOffset = CategoryScrollViewer.VerticalOffset;
    }

    /// <summary>从导航栈返回时恢复滚动位置</summary>
    public void RestoreScrollOffset()
    {
        // An offset of 0 means the top of the list, so there is nothing to restore.
        if (_savedScrollOffset > 0 && CategoryScrollViewer != null)
        {
            // Queued on the dispatcher so the restore runs after the current layout work rather
            // than during it.
            DispatcherQueue.TryEnqueue(RestoreScrollAsync);
        }
    }

    private async void RestoreScrollAsync()
    {
        // 等一帧让内容先渲染
        await Task.Delay(60);
        // Passing true disables animation, so the view jumps straight to the saved offset.
        CategoryScrollViewer.ChangeView(null, _savedScrollOffset, null, true);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again whenever the cached page re-enters the visual tree. After the first
        // load it only restores scroll.
        if (_ready)
            RestoreScrollOffset();
        else
            await InitAndLoadAsync();
    }

    /// <summary>页面尺寸变化时刷新海报列数</summary>
    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyPosterColumns(VodGridView, allowStretch: false);
    }

    /// <summary>订阅切换：已加载过则重新加载当前站源</summary>
    private void OnActiveSubscriptionChanged()
    {
        // The callback runs on the page's dispatcher thread. A subscription change reloads the
        // current site whenever the page is ready, with no comparison of keys.
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (!_ready) return;
            _savedScrollOffset = 0;
            await LoadSiteAsync();
        });
    }

    /// <summary>站源切换：站源变化才重载</summary>
    private void OnActiveSiteChanged()
    {
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (!_ready || App.ActiveSite is null) return;
            if (_loadedSiteKey == App.ActiveSite.Key) return; // 同一站源，无需重载
            _savedScrollOffset = 0;
            await LoadSiteAsync();
        });
    }

    /// <summary>
    /// Matches either the exact key or a site whose Api contains the pending key. With a null key,
    /// Contains("") is true for every site, so callers check for an empty key first.
    /// </summary>
    private bool MatchNavigationSite(SiteSource site)
        => site.Key == _pendingSiteKey || site.Api.Contains(_pendingSiteKey ?? "");

    // ===== 站源或订阅变化时重新加载分类和内容 =====
    private async Task ReloadForActiveSiteAsync()
    {
        // A subscription or site change wins and returns early. In that case _pendingSiteKey is
        // left set and is only looked at on a later call.
        bool subChanged = _loadedSubUrl != App.ActiveSubUrl;
        bool siteChanged = App.ActiveSite != null && _loadedSiteKey != App.ActiveSite.Key;
        if (subChanged | siteChanged)
        {
            _savedScrollOffset = 0;
            await LoadSiteAsync();
            return;
        }

        // 导航参数指定了站源
        if (!string.IsNullOrEmpty(_pendingSiteKey))
        {
            var targetSite = App.Sites.FirstOrDefault(MatchNavigationSite);
            if (targetSite != null)
            {
                // _loadedSiteKey is set before loading so that OnActiveSiteChanged, if it runs for
                // this change, finds the key unchanged and does not load a second time.
                App.ActiveSite = targetSite;
                _loadedSiteKey = targetSite.Key;
                _pendingSiteKey = null;
                _savedScrollOffset = 0;
                await LoadSiteAsync();
                return;
            }
            // A key that matches no site is dropped, and the current content is left as it is.
            _pendingSiteKey = null;
        }
    }

    // ===== 初始化 =====
    private async Task InitAndLoadAsync()
    {
        if (_ready) return;

        // 确保站源列表已从 storage 加载
        if (App.Sites.Count == 0 || App.ActiveSite is null)
            await App.LoadFromStorageAsync();

        // Bound before the first load so that items show up as they are added.
        VodGridView.ItemsSource = _items;

        if (!string.IsNullOrEmpty(_pendingSiteKey))
        {
            var targetSite = App.Sites.FirstOrDefault(MatchNavigationSite);
            if (targetSite != null)
            {
                App.ActiveSite = targetSite;
                _loadedSiteKey = targetSite.Key;
            }
            // Cleared whether or not a site matched, so a stale key is not applied on a later
            // navigation.
            _pendingSiteKey = null;
        }

        await LoadSiteAsync();
        // Set only after LoadSiteAsync returns. Events that arrive during the first load are
        // therefore ignored instead of starting a parallel load.
        _ready = true;
        // Sizing runs again once the first items are present.
        ApplyPosterColumns(VodGridView);
    }

    private async Task LoadSiteAsync()
    {
        // No sites at all, or no active site: only the empty-sources state stays visible.
        if (App.Sites.Count == 0 || App.ActiveSite is null)
        {
            // 无站源：显示空状态，隐藏加载占位
            LoadingGrid.Visibility        = Visibility.Collapsed;
            ClassTabBar.Visibility        = Visibility.Collapsed;
            FilterStrip.Visibility        = Visibility.Collapsed;
            ContentSection.Visibility     = Visibility.Visible;
            VodGridView.Visibility        = Visibility.Collapsed;
            LoadStatusPanel.Visibility    = Visibility.Collapsed;
            EmptyState.Visibility         = Visibility.Collapsed;
            TvSitesEmptyState.Visibility  = Visibility.Visible;
            AllPageShell.Visibility       = Visibility.Collapsed;
            return;
        }

        // 有站源，正常显示
        TvSitesEmptyState.Visibility  = Visibility.Collapsed;
        VodGridView.Visibility        = Visibility.Visible;
        LoadingGrid.Visibility        = Visibility.Visible;

        // A site load also drops an append still in flight, as a reload in LoadMoreAsync does.
        _loadGeneration++;
        // Reset here, since the dropped append will return early and never clear the flag itself.
        _isLoading = false;
        LoadMoreRing.IsActive = false;
        LoadMoreRing.Visibility = Visibility.Collapsed;

        var site = App.ActiveSite;
        _loadedSiteKey = site.Key;
        _loadedSubUrl = App.ActiveSubUrl;

        // Sites whose Key, Api or Name contain these markers are shown as an embedded web page
        // instead of the tabs and poster grid.
        bool isAllPage =
            site.Key.Contains("PopBtAll") ||
            site.Api.Contains("PopBtAll") ||
            site.Name.Contains("所有站");

        if (isAllPage)
        {
            ClassTabBar.Visibility      = Visibility.Collapsed;
            ContentSection.Visibility   = Visibility.Collapsed;
            AllPageShell.Visibility     = Visibility.Visible;
            LoadingGrid.Visibility      = Visibility.Collapsed;
            await LoadWebPageAsync(site);
            return;
        }

        ClassTabBar.Visibility      = Visibility.Visible;
        AllPageShell.Visibility     = Visibility.Collapsed;
        ContentSection.Visibility   = Visibility.Visible;

        try
        {
            // One call supplies the class list, the filter map, the first items and the paging
            // data. RenderClassTabs then selects the first class.
            var result = await App.CatVod.HomeAsync(site);
            _classList = result.Class;
            _filterGroups = result.Filters;

            RenderClassTabs();

            var firstItems     = result.List;
            var firstPage      = result.Page;
            // A missing or zero PageCount becomes 1, which makes _hasMore false after the first
            // page.
            var firstPageCount = Math.Max(1, result.PageCount);

            // 首页无内容时，依次尝试前几个分类
            if (firstItems.Count == 0 && _classList.Count > 0)
            {
                // Probes at most the first three classes in order and skips any that throw. For
                // example, if class 0 returns nothing and class 1 returns 20 items, class 1 is
                // highlighted and its items and paging are used. _rootTypeId still points at class
                // 0.
                for (int i = 0; i < Math.Min(3, _classList.Count); i++)
                {
                    try
                    {
                        var typeId = _classList[i].TypeId;
                        var probe = await App.CatVod.CategoryAsync(site, typeId, 1, null);
                        if (probe.List.Count > 0)
                        {
                            _currentTypeId = typeId;
                            HighlightClassTab(_currentTypeId);
                            RenderFilterChips(_currentTypeId);
                            firstItems     = probe.List;
                            firstPage      = probe.Page;
                            firstPageCount = Math.Max(1, probe.PageCount);
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // 导航参数携带的文件夹直接打开
            if (_pendingFolder != null)
            {
                // Cleared before awaiting so that a later reload does not open the folder again.
                // The folder's contents come from LoadMoreAsync, so the home items are not shown.
                var folder = _pendingFolder;
                _pendingFolder = null;
                await OpenFolderAsync(folder);
                return;
            }

            _items.Clear();
            foreach (var item in firstItems) _items.Add(item);
            _currentPage = firstPage;
            _totalPages  = firstPageCount;
            // For example, page 1 of 5 with 30 items gives true, and page 1 of 1 gives false. An
            // empty list always gives false.
            _hasMore     = _currentPage < _totalPages && _items.Count > 0;

            if (_items.Count > 0)
            {
                LoadStatusPanel.Visibility = Visibility.Visible;
                if (!_hasMore)
                {
                    LoadMoreRing.IsActive = false;
                    LoadMoreRing.Visibility = Visibility.Collapsed;
                    LoadStatusText.Text = $"已加载全部 {_items.Count} 条";
                }
                else
                {
                    LoadStatusText.Text = $"已加载 {_items.Count} 条...";
                }
            }
            else
            {
                LoadStatusPanel.Visibility = Visibility.Collapsed;
            }

            EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyPosterColumns(VodGridView);
        }
        catch (Exception)
        {
            // On failure the previous items are kept. The tabs may already have been rebuilt, and
            // the empty state shows only if the list is empty.
            EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            // Runs on every exit from the try block, including the early return after opening a
            // folder.
            LoadingGrid.Visibility = Visibility.Collapsed;
        }
    }

    // ===== 所有站：内嵌网页 =====
    private async Task LoadWebPageAsync(SiteSource site)
    {
        try
        {
            // EnsureCoreWebView2Async must finish before CoreWebView2 can be configured or
            // navigated. Any exception is swallowed, which leaves the host empty.
            if (_webView == null)
            {
                _webView = new WebView2
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment   = VerticalAlignment.Stretch
                };
                WebViewHost.Children.Add(_webView);
                await _webView.EnsureCoreWebView2Async();
                _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            }

            // Trailing slashes on ApiBase are trimmed before WebEntryPath is appended, so the
            // joined URL contains a single slash at that point.
            var url = (!string.IsNullOrEmpty(site.ApiBase) ? site.ApiBase.TrimEnd('/') : DefaultApiBase) + WebEntryPath;
            _webView.CoreWebView2.Navigate(url);
        }
        catch (Exception)
        {
        }
    }

    private void OnWebRefreshClick(object sender, RoutedEventArgs e)
    {
        // Reloads the current page when the core exists. Otherwise it runs a full load, which also
        // creates the control.
        if (_webView != null && _webView.CoreWebView2 != null)
        {
            _webView.CoreWebView2.Reload();
            return;
        }
        if (App.ActiveSite != null)
            _ = LoadWebPageAsync(App.ActiveSite);
    }

    private void OnOpenInBrowserClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Builds the URL with the same rule as LoadWebPageAsync. Only absolute http or https
            // URIs are passed to the shell, which opens them with the default handler.
            var url = (!string.IsNullOrEmpty(App.ActiveSite?.ApiBase) ? App.ActiveSite.ApiBase.TrimEnd('/') : DefaultApiBase) + WebEntryPath;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    // ===== 类型标签渲染 =====
    private void RenderClassTabs()
    {
        // Rebuilding clears the filters, folder stack, breadcrumb and selected filter values, so
        // each site load starts at the first class with no filters.
        ClassTabPanel.Children.Clear();
        FilterPanel.Children.Clear();
        FilterStrip.Visibility    = Visibility.Collapsed;
        FilterToggleButton.Visibility = Visibility.Collapsed;
        _folderStack.Clear();
        BreadcrumbStrip.Visibility = Visibility.Collapsed;
        BreadcrumbPanel.Children.Clear();
        _filterState.Clear();

        if (_classList.Count == 0) return;

        for (int i = 0; i < _classList.Count; i++)
        {
            var cls = _classList[i];
            // Tag holds the TypeId, which OnClassTabClick and HighlightClassTab read back. The
            // first tab starts with the accent style.
            var btn = new Button
            {
                Content      = cls.TypeName,
                Tag          = cls.TypeId,
                Style        = i == 0
                    ? (Style)Application.Current.Resources["AccentButtonStyle"]
                    : (Style)Application.Current.Resources["TextButtonStyle"],
                CornerRadius = new CornerRadius(16),
                Padding      = new Thickness(14, 6, 14, 6),
                Margin       = new Thickness(0, 0, 4, 0),
            };
            btn.Click += OnClassTabClick;
            ClassTabPanel.Children.Add(btn);
        }

        // 默认选中第一个分类标签
        if (_classList.Count > 0)
        {
            // The first class becomes both the root, used by folder back navigation, and the
            // current query.
            _rootTypeId    = _classList[0].TypeId;
            _currentTypeId = _classList[0].TypeId;
            RenderFilterChips(_currentTypeId);
        }
    }

    /// <summary>高亮指定分类标签</summary>
    private void HighlightClassTab(string typeId)
    {
        // Styles each tab by comparing its Tag with the id. An id that matches no tab leaves every
        // tab in the text style.
        foreach (UIElement child in ClassTabPanel.Children)
        {
            if (child is Button btn)
            {
                var id = btn.Tag?.ToString() ?? "";
                btn.Style = id == typeId
                    ? (Style)Application.Current.Resources["AccentButtonStyle"]
                    : (Style)Application.Current.Resources["TextButtonStyle"];
            }
        }
    }

    // ===== 筛选面板折叠/展开 =====
    private void OnFilterToggle(object sender, RoutedEventArgs e)
    {
        // Hides only FilterPanel. The strip, the toggle and the selected values stay as they are.
        _filtersCollapsed = !_filtersCollapsed;
        FilterPanel.Visibility = _filtersCollapsed ? Visibility.Collapsed : Visibility.Visible;
        SiteSelectorText.Text = _filtersCollapsed ? "▼ 展开筛选" : "▲ 收起筛选";
    }

    // ===== 动态渲染筛选行 =====
    private void RenderFilterChips(string typeId)
    {
        // ① 清空旧行
        FilterPanel.Children.Clear();

        // ② 只允许当前站源结果中存在的筛选组；没有则隐藏筛选区。
        if (!_filterGroups.TryGetValue(typeId, out var groups)
            || groups.Count == 0)
        {
            // With no groups for this type, the strip and its toggle are hidden rather than left
            // showing stale rows.
            FilterStrip.Visibility = Visibility.Collapsed;
            FilterToggleButton.Visibility = Visibility.Collapsed;
            return;
        }

        FilterStrip.Visibility = Visibility.Visible;
        FilterToggleButton.Visibility = Visibility.Visible;
        // Every render expands the filters again, whatever the user collapsed before.
        _filtersCollapsed = false;
        FilterPanel.Visibility = Visibility.Visible;
        SiteSelectorText.Text = "▲ 收起筛选";

        // ③ 逐组渲染：左侧组名，右侧选项。
        foreach (var group in groups)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 组名列
            var nameText = new TextBlock
            {
                Text              = group.Name,
                FontWeight        = Microsoft.UI.Text.FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Top,
                Margin            = new Thickness(0, 5, 0, 0),
                Width             = 55,
                Foreground        = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                FontSize          = 12
            };
            Grid.SetColumn(nameText, 0);
            row.Children.Add(nameText);

            var chipsPanel = new CatPawPlayer.WinUI.Controls.SimpleWrapPanel
            {
                HorizontalSpacing = 6, VerticalSpacing = 6
            };
            Grid.SetColumn(chipsPanel, 1);

            // A chip with an empty V is the "all" chip; it is active when the group key has no
            // stored value. Other chips are active when the stored value equals V. For example, if
            // the state holds {k: v1}, the v1 chip is highlighted and the all chip is not.
            foreach (var val in group.Value)
            {
                // 全部按钮：V 为空时用 group.Key 检查，已选值为空时高亮
                bool isActive = string.IsNullOrEmpty(val.V)
                    ? !_filterState.ContainsKey(group.Key)
                    : _filterState.TryGetValue(group.Key, out var selectedValue) && selectedValue == val.V;
                var btn = new Button
                {
                    Content      = val.N,
                    Tag          = val.V,
                    CornerRadius = new CornerRadius(12),
                    Padding      = new Thickness(10, 4, 10, 4),
                    FontSize     = 12,
                    Style        = isActive
                        ? (Style)Application.Current.Resources["AccentButtonStyle"]
                        : (Style)Application.Current.Resources["TextButtonStyle"],
                };
                // An empty V removes the key, so the request leaves that filter out. Only this
                // row's chips are restyled before a fresh load, and other rows keep their
                // selections.
                btn.Click += async (_, _) =>
                {
                    if (string.IsNullOrEmpty(val.V))
                        _filterState.Remove(group.Key);
                    else
                        _filterState[group.Key] = val.V;
                    _currentPage = 1;
                    HighlightFilterChip(chipsPanel, val.V);
                    await LoadMoreAsync(false);
                };
                chipsPanel.Children.Add(btn);
            }

            row.Children.Add(chipsPanel);
            FilterPanel.Children.Add(row);
        }
    }

    /// <summary>高亮指定筛选 chip</summary>
    private static void HighlightFilterChip(Microsoft.UI.Xaml.Controls.Panel panel, string? selectedV)
    {
        // Null tags become "", so the all chip, whose V is empty, is highlighted when "" is
        // selected.
        foreach (UIElement child in panel.Children)
        {
            if (child is Button btn)
            {
                var tag = btn.Tag?.ToString() ?? "";
                btn.Style = tag == selectedV
                    ? (Style)Application.Current.Resources["AccentButtonStyle"]
                    : (Style)Application.Current.Resources["TextButtonStyle"];
            }
        }
    }

    /// <summary>加载当前筛选状态下的影视列表</summary>
    private async Task LoadMoreAsync(bool append = false)
    {
        // With no site or type id there is nothing to query.
        if (App.ActiveSite is null || string.IsNullOrEmpty(_currentTypeId))
            return;

        if (append)
        {
            // An append is skipped while another one runs, when the last response was empty, or
            // when the last known page has been reached.
            if (_isLoading || !_hasMore || _currentPage >= _totalPages)
                return;
            _isLoading = true;
            LoadMoreRing.IsActive = true;
            LoadMoreRing.Visibility = Visibility.Visible;
            LoadStatusText.Text = "正在加载更多...";
            LoadStatusPanel.Visibility = Visibility.Visible;
        }
        else
        {
            // A fresh load starts at page 1 and increments the generation, so any append still in
            // flight is discarded when it returns.
            _isLoading = false;
            _hasMore = true;
            _currentPage = 1;
            _loadGeneration++;
            LoadMoreRing.IsActive = false;
            LoadMoreRing.Visibility = Visibility.Collapsed;
            LoadingGrid.Visibility     = Visibility.Visible;
            LoadStatusPanel.Visibility = Visibility.Collapsed;
        }

        // For example, with _currentPage at 2 an append requests page 3. A fresh load always
        // requests page 1.
        var targetPage = append ? _currentPage + 1 : _currentPage;
        var generation = _loadGeneration;
        CategoryResult result;
        try
        {
            result = await App.CatVod.CategoryAsync(App.ActiveSite, _currentTypeId, targetPage, _filterState);
        }
        catch
        {
            // A failed request is treated as empty. A fresh load then shows the empty state, and
            // an append adds nothing and sets _hasMore to false.
            result = new CategoryResult();
        }

        // Only appends check the generation. A fresh load always applies its result.
        if (append && generation != _loadGeneration)
            return;

        LoadingGrid.Visibility = Visibility.Collapsed;

        // Merged groups are not rendered here. They appear the next time RenderFilterChips runs
        // for that type id.
        if (result.Filters.Count > 0)
        {
            foreach (var filter in result.Filters)
                _filterGroups[filter.Key] = filter.Value;
        }

        if (!append)
        {
            _items.Clear();
            foreach (var item in result.List) _items.Add(item);
            // A Page of 0 or less is treated as page 1.
            _currentPage = result.Page > 0 ? result.Page : 1;
            _totalPages  = Math.Max(1, result.PageCount);
            EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            // 追加模式：去重后添加
            var existingIds = new HashSet<string>(_items.Select(v => v.VodId));
            // The count drives the fallback below. When the response has no Page, the page
            // advances to targetPage only if at least one new VodId arrived, so a page made
            // entirely of duplicates leaves _currentPage unchanged.
            int addedCount = 0;
            foreach (var item in result.List)
            {
                if (existingIds.Add(item.VodId))
                {
                    _items.Add(item);
                    addedCount++;
                }
            }
            // 有结果时推进页码（后端 page 字段可能不更新，本地推进作 fallback）
            if (result.Page > 0)
                _currentPage = result.Page;
            else if (addedCount > 0)
                _currentPage = targetPage;
            // During appends the total only grows. For example, a known total of 5 and a response
            // of 3 keeps 5.
            if (result.PageCount > 0)
                _totalPages = Math.Max(_totalPages, result.PageCount);
            LoadMoreRing.IsActive = false;
            LoadMoreRing.Visibility = Visibility.Collapsed;
        }

        _isLoading = false;
        // An empty response ends paging even if _totalPages says more pages remain.
        _hasMore   = _currentPage < _totalPages && result.List.Count > 0;

        if (_items.Count > 0)
        {
            LoadStatusPanel.Visibility = Visibility.Visible;
            if (!_hasMore)
            {
                LoadMoreRing.IsActive = false;
                LoadMoreRing.Visibility = Visibility.Collapsed;
                LoadStatusText.Text = $"已加载全部 {_items.Count} 条";
            }
            else
            {
                LoadStatusText.Text = $"已加载 {_items.Count} 条...";
            }
        }
        else
        {
            LoadStatusPanel.Visibility = Visibility.Collapsed;
        }

        ApplyPosterColumns(VodGridView);

        // Queued at low priority so that layout runs first. If the first page does not fill the
        // viewport, TryAutoLoadMoreIfNeeded starts one append.
        if (!append && _hasMore && _items.Count > 0)
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, TryAutoLoadMoreIfNeeded);
    }

    // ===== 文件夹 =====
    /// <summary>进入下一级文件夹，加入面包屑</summary>
    public async Task OpenFolderAsync(VodItem vodItem)
    {
        // Items without a VodId cannot be queried, so they are ignored.
        if (vodItem == null || string.IsNullOrEmpty(vodItem.VodId))
            return;

        // The first folder also pushes a root entry. Its title is the root class name, falling
        // back to the site's CleanName and then to the default label.
        if (_folderStack.Count == 0)
        {
            var rootTitle = _classList.FirstOrDefault(c => c.TypeId == _rootTypeId)?.TypeName
                         ?? App.ActiveSite?.CleanName
                         ?? "首页";
            _folderStack.Add(new FolderNavNode(){Title=rootTitle, CategoryId=_rootTypeId});
        }
        _folderStack.Add(new FolderNavNode(){Title=vodItem.VodName, CategoryId=vodItem.VodId});

        // The folder id becomes the type id, so appends and filter changes inside the folder query
        // that folder.
        _currentTypeId = vodItem.VodId;
        _currentPage   = 1;
        _filterState.Clear();
        // Folder contents are requested with the folder id as both the type id and the
        // FilterKeys.CategoryId filter. Any chosen filters are discarded.
        _filterState[FilterKeys.CategoryId] = vodItem.VodId;
        RenderFolderBreadcrumb();
        await LoadMoreAsync(false);
    }

    // ===== 文件夹面包屑 =====
    private void RenderFolderBreadcrumb()
    {
        // The breadcrumb appears only when the stack holds the root plus at least one folder.
        if (_folderStack.Count <= 1)
        {
            BreadcrumbStrip.Visibility = Visibility.Collapsed;
            BreadcrumbPanel.Children.Clear();
            return;
        }
        BreadcrumbStrip.Visibility = Visibility.Visible;
        BreadcrumbPanel.Children.Clear();
        for (int i = 0; i < _folderStack.Count; i++)
        {
            if (i > 0)
            {
                var sep = new FontIcon { Glyph="\uE76B", FontSize=10, Foreground=(Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] , VerticalAlignment=VerticalAlignment.Center, Margin = new Thickness(2,0,2,0)};
                BreadcrumbPanel.Children.Add(sep);
            }
            // Copied so that each click handler keeps its own index instead of the loop variable's
            // final value.
            var idx = i;
            var node = _folderStack[i];
            bool isLast = i == _folderStack.Count - 1;
            // The last crumb is the current location, so it is styled as the accent and disabled.
            var btn = new Button
            {
                Content  = node.Title,
                Style    = isLast
                    ? (Style)Application.Current.Resources["AccentButtonStyle"]
                    : (Style)Application.Current.Resources["TextButtonStyle"],
                Padding  = new Thickness(8,4,8,4),
                FontSize = 12,
                CornerRadius = new CornerRadius(12),
                IsEnabled = !isLast,
            };
            btn.Click += (s, _) => OnFolderBreadcrumbClick(idx);
            BreadcrumbPanel.Children.Add(btn);
        }
    }

    /// <summary>点击面包屑某级：截断栈到该级，重新加载</summary>
    private async void OnFolderBreadcrumbClick(int index)
    {
        // For example, clicking index 1 in [root, A, B] leaves [root, A]. Index 0 returns to the
        // root class without the category filter.
        while (_folderStack.Count > index + 1)
            _folderStack.RemoveAt(_folderStack.Count - 1);

        var node = _folderStack.Last();
        _currentTypeId = node.CategoryId;
        _currentPage   = 1;
        _filterState.Clear();
        if (index > 0)
            _filterState[FilterKeys.CategoryId] = node.CategoryId;
        RenderFolderBreadcrumb();
        await LoadMoreAsync(false);
    }

    private void ApplyPosterColumns(GridView gridView, bool allowStretch = false)
    {
        CatPawPlayer.WinUI.Controls.GridViewHelper.ApplyAdaptiveItemSize(
            gridView, _itemsWrapGrid, 165, 1.5, allowStretch, 0);
    }

    /// <summary>重新计算海报布局</summary>
    public void RefreshGridLayout()
    {
        ApplyPosterColumns(VodGridView, true);
    }

    private void TryAutoLoadMoreIfNeeded()
    {
        // Starts one append when the content barely scrolls (ScrollableHeight of 100 or less),
        // because then no scroll event would ever trigger paging.
        if (CategoryScrollViewer != null && CategoryScrollViewer.ScrollableHeight <= 100
            && _hasMore && !_isLoading)
        {
            _ = LoadMoreAsync(true);
        }
    }

    #region 事件

    private async void OnClassTabClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string type id are handled.
        if (sender is not Button btn || btn.Tag is not string typeId) return;

        // 取消子目录导航
        _folderStack.Clear();
        BreadcrumbStrip.Visibility = Visibility.Collapsed;
        BreadcrumbPanel.Children.Clear();

        _rootTypeId    = typeId; // 更新根分类
        _currentTypeId = typeId;
        _currentPage   = 1;

        _filterState.Clear();

        // 重置滚动：点击顶级 Tab 说明是新的分类视图
        _savedScrollOffset = 0;
        // A new class view always starts at the top, and the saved offset is cleared to match.
        CategoryScrollViewer?.ChangeView(null, 0, null, true);

        HighlightClassTab(typeId);
        RenderFilterChips(typeId);
        await LoadMoreAsync(false);
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        _savedScrollOffset = 0;
        await LoadSiteAsync();
    }

    private async void OnBack(object sender, RoutedEventArgs e)
    {
        // For example, popping B from [root, A, B] reloads A with its filter. Popping A from
        // [root, A] leaves only the root, which falls through to the root reset below, as does an
        // empty stack.
        if (_folderStack.Count > 1)
        {
            _folderStack.RemoveAt(_folderStack.Count - 1);
            if (_folderStack.Count > 1)
            {
                var prev = _folderStack.Last();
                _currentTypeId = prev.CategoryId;
                _currentPage   = 1;
                _filterState.Clear();
                _filterState[FilterKeys.CategoryId] = prev.CategoryId;
                RenderFolderBreadcrumb();
                await LoadMoreAsync(false);
                return;
            }
        }

        // 回到根分类
        _folderStack.Clear();
        BreadcrumbStrip.Visibility = Visibility.Collapsed;
        _currentTypeId = _rootTypeId;
        _currentPage   = 1;
        _filterState.Clear();
        await LoadMoreAsync(false);
    }

    private void OnGoSettingsClick(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.NavigateToSettings();
    }

    private void OnEmptySearchClick(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.NavigateToSearch("");
    }

    private void OnGridItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not VodItem item) return;

        // ── Web任务卡片 ──
        if (item.VodId == "__topbar_web__" || (App.ActiveSite != null && App.ActiveSite.Api.Contains("PopBtAll")))
        {
            // 切换到"所有站"站点，显示 Web 浏览
            var allSite = App.Sites.FirstOrDefault(s => s.Key == "PopBtAll" || s.Name.Contains("所有站"));
            // Web cards, and any click while the active site's Api has the all-site marker, switch
            // to the first site matching the marker key or name. If there is no match, nothing
            // happens.
            if (allSite != null)
            {
                App.ActiveSite = allSite;
                _loadedSiteKey = allSite.Key;
                _ = LoadSiteAsync();
            }
            return;
        }

        // ── 文件夹：进入下一级，加入面包屑 ──
        if (item.IsFolder)
        {
            // Folders open in place and push a breadcrumb entry instead of opening the detail
            // page.
            _ = OpenFolderAsync(item);
            return;
        }

        if (App.ActiveSite != null)
        {
            // ── 只能搜索的站源：按名称跳转搜索 ──
            if (IsSearchOnlySite(App.ActiveSite))
            {
                // Items from search-only sites open the search page with the item's name instead
                // of the detail page.
                MainWindow.Instance?.NavigateToSearch(item.VodName);
                return;
            }

            // 跳转优先级：卡片自带站源 > 按 SiteKey 匹配 > 当前站源
            var targetSite = item.Site
                ?? App.Sites.FirstOrDefault(s => s.Key == item.SiteKey)
                ?? App.ActiveSite;
            MainWindow.Instance?.NavigateToDetail(item, targetSite);
        }
    }

    private static bool IsSearchOnlySite(SiteSource site)
    {
        string key  = site.Key.ToLower();
        string api  = site.Api.ToLower();
        string name = site.Name.ToLower();
        return key.Contains("birigirisw")
            || api.Contains("birigirisw")
            || name.Contains("BI");
    }

    private void OnScrollViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        // Uses the same guards as an append, so extra view-change events during a load return
        // immediately.
        if (CategoryScrollViewer == null || _isLoading || !_hasMore || _currentPage >= _totalPages)
            return;
        // Appends when the view is within 500 px of the bottom. For example, with a
        // ScrollableHeight of 3000 and an offset of 2600 the gap is 400, so the next page loads.
        if (CategoryScrollViewer.ScrollableHeight - CategoryScrollViewer.VerticalOffset <= 500)
            _ = LoadMoreAsync(true);
    }

    private void OnItemsWrapGridLoaded(object sender, RoutedEventArgs e)
    {
        // Stays null if the sender is not an ItemsWrapGrid.
        _itemsWrapGrid = sender as ItemsWrapGrid;
        ApplyPosterColumns(VodGridView, true);
    }

    /// <summary>列表宽度变化时动态调整海报列数</summary>
    private void OnGvSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Widths of 100 or less are treated as not yet laid out and go through ApplyPosterColumns,
        // which passes 0 instead of a measured width.
        if (e.NewSize.Width > 100)
            CatPawPlayer.WinUI.Controls.GridViewHelper.ApplyAdaptiveItemSize(
                VodGridView, _itemsWrapGrid, 165, 1.5, true, e.NewSize.Width);
        else
            ApplyPosterColumns(VodGridView, true);
    }

    #endregion
}
