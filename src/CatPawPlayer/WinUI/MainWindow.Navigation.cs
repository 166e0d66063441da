/*
 * Public entry points that move RootFrame to each page of the app. Each method first brings the
 * NavigationView selection and the top tab highlight in line with the target through
 * UpdateNavSelection. It then calls Frame.Navigate with the page type, a parameter the page reads
 * on arrival, and a transition. Pages with no tab (detail, search, player) pass null, so no tab
 * stays highlighted. The frame's Navigated handler then reshapes the window chrome for the page
 * that arrived.
 */
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using CatPawPlayer.WinUI.Pages;
using LocalizedStrings = Resources2.LocalizedStrings;

namespace CatPawPlayer.WinUI;

/// <summary>
/// 主窗口，包含带图标的导航栏和顶部搜索框
/// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// 当前页面（用于子页面发现自身是否为当前活动界面）
        /// </summary>
        public Page? CurrentPage => RootFrame?.Content as Page;

    #region 页面导航

    /// <summary>
    /// 导航到指定视频的详情页
    /// </summary>
    public void NavigateToDetail(VodItem video, SiteSource? site)
    {
        UpdateNavSelection(null);
        // The video and its source travel together as one value tuple, because Frame.Navigate
        // accepts a single parameter object.
        RootFrame.Navigate(
            typeof(DetailPage),
            (video, site), new DrillInNavigationTransitionInfo());
    }

    /// <summary>
    /// 导航到搜索页面（带关键词）
    /// </summary>
    public void NavigateToSearch(string? keyword)
    {
        // Clearing SelectedItem leaves no navigation entry selected, since search has no entry of
        // its own.
        NavView.SelectedItem = null;
        UpdateNavSelection(null);
        RootFrame.Navigate(
            typeof(SearchPage),
            keyword, new EntranceNavigationTransitionInfo());
    }

    /// <summary>
    /// 导航到历史记录页面（通过按钮访问）
    /// </summary>
    public void NavigateToHistory()
    {
        NavView.SelectedItem = HistoryItem;
        UpdateNavSelection(LocalizedStrings.HistoryTag());
        RootFrame.Navigate(
            typeof(HistoryPage),
            null, new EntranceNavigationTransitionInfo());
    }

    /// <summary>
    /// 导航到首页（通过按钮访问）
    /// </summary>
    public void NavigateToHome()
    {
        NavView.SelectedItem = HomeItem;

        // 订阅主题变化事件，使标签按钮颜色随窗口主题即时更新
        RootGrid.ActualThemeChanged -= OnRootThemeChanged;
        // Removing the handler before adding it keeps at most one subscription however often home
        // is opened, so OnRootThemeChanged repaints the tabs once per theme change.
        RootGrid.ActualThemeChanged += OnRootThemeChanged;

        UpdateNavSelection(LocalizedStrings.HomeTag());
        RootFrame.Navigate(
            typeof(HomePage),
            null, new EntranceNavigationTransitionInfo());
    }

    /// <summary>
    /// 导航到设置页面的订阅管理部分
    /// </summary>
    public void NavigateToSettings()
    {
        NavView.SelectedItem = NavView.SettingsItem;
        UpdateNavSelection(LocalizedStrings.SettingsTag());
        // The subscription tag goes in as the parameter so the settings page opens at that
        // section; NavigateToSettingsSection is the general form.
        RootFrame.Navigate(
            typeof(SettingsPage), LocalizedStrings.SubscriptionTag(), new EntranceNavigationTransitionInfo());
    }

    /// <summary>
    /// 导航到设置页面的指定部分
    /// </summary>
    public void NavigateToSettingsSection(string? section = null)
    {
        NavView.SelectedItem = NavView.SettingsItem;
        UpdateNavSelection(LocalizedStrings.SettingsTag());
        RootFrame.Navigate(
            typeof(SettingsPage), section, new EntranceNavigationTransitionInfo());
    }

    /// <summary>
    /// 打开设置页的导航请求（TargetTag 为设置部分）
    /// </summary>
    public sealed class NavigateToSettingsEventArgs : System.EventArgs
    {
        public string? TargetTag { get; set; }
    }

    /// <summary>
    /// 按导航请求打开设置页的指定部分
    /// </summary>
    public void Navigate(NavigateToSettingsEventArgs args)
    {
        // Forwards TargetTag as is; a null tag opens settings with no section chosen.
        NavigateToSettingsSection(args.TargetTag);
    }
    #endregion

    #region 分类页导航

    /// <summary>
    /// 跳转到分类页面（可带参数）
    /// </summary>
    public void NavigateToCategory(string? param = null)
    {
        NavView.SelectedItem = CategoryItem;

        UpdateNavSelection(LocalizedStrings.CategoryTag());

            // CategoryPage receives a plain string from this overload and a tuple from the one
            // below.
            RootFrame.Navigate(
                typeof(CategoryPage),
                param, new EntranceNavigationTransitionInfo());
    }

    /// <summary>
    /// 按视频（及其源）跳转到分类页面
    /// </summary>
    public void NavigateToCategory(SiteSource? siteSource = null, VodItem? video = null)
    {
        NavView.SelectedItem = CategoryItem;
        UpdateNavSelection(LocalizedStrings.CategoryTag());
        // Only the source's key is sent, not the SiteSource object, so the page gets a (string?,
        // VodItem?) tuple; a null siteSource gives a null key.
        RootFrame.Navigate(
            typeof(CategoryPage),
            (siteSource?.Key, video), new EntranceNavigationTransitionInfo());
    }
    #endregion

    #region 播放器导航

    /// <summary>
    /// 导航到播放器（含视频、源、可选线路与剧集）
    /// </summary>
    public void NavigateToPlayer(VodItem video, SiteSource? siteSource, string? routeName, EpisodeItem? episode)
    {
        UpdateNavSelection(null);
        // routeName and episode may be null and are passed through unchanged inside the tuple.
        RootFrame.Navigate(
            typeof(PlayerPage),
            (video, siteSource, routeName, episode), new EntranceNavigationTransitionInfo());
    }
    #endregion
}
