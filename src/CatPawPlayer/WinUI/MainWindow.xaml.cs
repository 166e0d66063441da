/*
 * Builds and drives the app's main window: a custom title bar holding tab buttons, site and
 * subscription menus and a search box, above a frame that hosts every page. The constructor sizes
 * and themes the window, hooks frame navigation and app-wide change events, and lands on the home
 * page. OnFrameNavigated then reshapes the chrome after each navigation, collapsing it for the
 * player and turning the title menus into live category and channel pickers on the IPTV page.
 * Theme, accent and icon changes are pushed into resource dictionaries, native window icons and
 * DWM attributes. _currentPageTag and _isOverlayLayout carry state between the navigation, theme
 * and full-screen paths so each can repaint tabs and restore layout.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Pages;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;
using LocalizedStrings = Resources2.LocalizedStrings;

namespace CatPawPlayer.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Static handle other code uses to reach the main window; it is null until the constructor
    /// runs, and a second MainWindow would replace it.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    // Win32 constants for icon
    private const int WM_SETICON = 0x0080;
    private const int ICON_SMALL = 0;
    private const int ICON_BIG = 1;
    private const int IMAGE_ICON = 1;
    private const int LR_LOADFROMFILE = 0x00000010;
    private const int GCLP_HICON = -14;
    private const int GCLP_HICONSM = -34;

    // Win32 constants for drag region
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HTCAPTION = 2;

    // DWM 窗口属性
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
    /// <summary>
    /// UpdateCaptionColors writes both dark-mode attribute ids with the same value, so whichever
    /// one the running system recognises takes effect.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_COLOR_NONE = -2;

    /// <summary>
    /// Each native call below takes the handle obtained from WindowNative.GetWindowHandle for this
    /// window.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Wraps LoadImage; with LR_LOADFROMFILE, lpszName is a file path and hInst is zero, which is
    /// how ApplyWindowIcon calls it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "LoadImage", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr LoadImageIcon(
        IntPtr hInst,
        string lpszName,
        uint uType,
        int cxDesired,
        int cyDesired,
        uint fuLoad);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetClassLongW")]
    private static extern IntPtr SetClassLongPtr32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// SetClassLongPtrW exists only in 64-bit user32, so a 32-bit process (IntPtr.Size 4) calls
    /// SetClassLongW, which takes the same arguments.
    /// </summary>
    private static IntPtr SetClassLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
    {
        if (IntPtr.Size == 8)
        {
            return SetClassLongPtr64(hWnd, nIndex, dwNewLong);
        }
        return SetClassLongPtr32(hWnd, nIndex, dwNewLong);
    }

    public MainWindow()
    {
        _iconSmall = IntPtr.Zero;
        _iconBig = IntPtr.Zero;

        // _currentPageTag starts at home to match the first navigation below, and _isOverlayLayout
        // starts true because home uses the overlay title bar.
        _currentPageTag = LocalizedStrings.HomeTag();
        _navLayoutMode = LocalizedStrings.TopLayoutMode();
        _isOverlayLayout = true;

        // Instance is published before InitializeComponent, so anything resolving
        // MainWindow.Instance during XAML loading already sees this window.
        Instance = this;
        InitializeComponent();

        // The tab buttons navigate by the tags UpdateNavSelection compares.
        HomeTabButton.Tag = LocalizedStrings.HomeTag();
        CategoryTabButton.Tag = LocalizedStrings.CategoryTag();
        HistoryTabButton.Tag = LocalizedStrings.HistoryTag();
        FavoritesTabButton.Tag = LocalizedStrings.FavoritesTag();
        LiveTabButton.Tag = LocalizedStrings.LiveTag();
        SettingsTabButton.Tag = LocalizedStrings.SettingsTag();

        // 默认窗口大小（按 DPI 换算为物理像素）
        int width = 1300;
        int height = 850;
        Resize(width, height);

        SetupWindow();

        SetupTitleBar();

        // Settings are read once here so language and theme apply before the first page renders. A
        // missing language falls back to en-US; a missing theme falls back to Default, which
        // follows the system.
        var settings = App.Settings.LoadSettings();

        Localization.ApplyLanguage(settings.Language ?? "en-US");

        ApplyTheme(settings.Theme ?? "Default");

        // Navigated is hooked before the first Navigate, so OnFrameNavigated also configures the
        // chrome for the initial HomePage.
        RootFrame.Navigated += OnFrameNavigated;

        NavView.SelectedItem = HomeItem;
        RootFrame.Navigate(typeof(HomePage));

        // Labels are set after the first navigation and reapplied through OnLanguageChanged
        // whenever the language switches.
        ApplyNavLabels();

        Localization.LanguageChanged += OnLanguageChanged;

        // Header and menus start from whatever App state is loaded so far; the change events
        // subscribed next rebuild them later.
        QueueSiteHeaderUpdate();

        BuildSiteMenu();

        BuildSubscriptionMenu();

        // 监听活跃站点和活跃订阅变化，动态刷新菜单
        App.ActiveSiteChanged += OnActiveSiteChanged;
        App.ActiveSubscriptionChanged += OnActiveSubscriptionChanged;

        // When a flyout exists, each opening caps its height through AdjustMenuFlyoutHeights.
        if (SitesMenuFlyout != null)
        {
            SitesMenuFlyout.Opened += SitesMenuFlyout_Opened;
        }

        if (SubscriptionsMenuFlyout != null)
        {
            SubscriptionsMenuFlyout.Opened += SubscriptionsMenuFlyout_Opened;
        }

        Closed += (s, e) => App.NodeHost.Dispose();

        // 根布局加载完成后显示免责声明与启动提示
        RootGrid.Loaded += OnRootGridLoaded;
    }

    /// <summary>
    /// Native icon handles from LoadImage that this window owns. ApplyWindowIcon replaces them as a
    /// pair and destroys the previous handles; zero means none is held.
    /// </summary>
    private IntPtr _iconSmall;
    private IntPtr _iconBig;

    /// <summary>
    /// Tag of the highlighted tab, or the empty key when none is highlighted; theme, accent and
    /// layout changes replay it through UpdateNavSelection.
    /// </summary>
    private string _currentPageTag;
    /// <summary>
    /// Holds the top layout mode; SetFullScreen passes it to UpdateNavigationLayout when leaving
    /// full screen.
    /// </summary>
    private string _navLayoutMode;
    /// <summary>
    /// True when the current page draws under the title bar (home, detail, player). Other pages get
    /// a 48-pixel top margin on RootFrame, equal to the title bar row height.
    /// </summary>
    private bool _isOverlayLayout;
    /// <summary>
    /// Guards the one-time icon refresh on first activation.
    /// </summary>
    private bool _iconAppliedOnActivate;

    /// <summary>
    /// Shows the disclaimer dialog only when DisclaimerService does not accept the saved agreed
    /// version. Agreeing stores the current disclaimer version so the next start skips the dialog;
    /// declining exits the app. Any exception, including one from showing the dialog, is swallowed,
    /// and the app keeps running without a recorded agreement.
    /// </summary>
    private async Task TryShowFirstRunDisclaimerAsync()
    {
        try
        {
            var settings = App.Settings.LoadSettings();
            if (Services.DisclaimerService.IsAgreed(settings.AgreedDisclaimerVersion))
            {
                return;
            }

            // The dialog needs the window's XamlRoot, which exists once RootGrid has loaded; that
            // is why this runs from OnRootGridLoaded.
            var dialog = new Controls.DisclaimerDialog(isUpdateMode: true);
            dialog.XamlRoot = RootGrid.XamlRoot;

            await dialog.ShowAsync();

            if (dialog.HasAgreed)
            {
                settings.AgreedDisclaimerVersion = LocalizedStrings.DisclaimerVersion();
                App.Settings.SaveSettings(settings);
            }
            else
            {
                Application.Current.Exit();
            }
        }
        catch { }
    }

    /// <summary>
    /// async void because it is an event handler. The disclaimer is awaited first, so the guard
    /// check starts only after that dialog has closed.
    /// </summary>
    private async void OnRootGridLoaded(object sender, RoutedEventArgs e)
    {
        await TryShowFirstRunDisclaimerAsync();

        // 显示启动提示
        await Services.RemoteGuardService.Instance.VerifyGuardsAsync(RootGrid.XamlRoot);
    }

    /// <summary>
    /// The Mica Base backdrop shows only where the content above it is transparent, which the
    /// non-player paths keep by setting transparent backgrounds.
    /// </summary>
    private void SetupWindow()
    {
        // 设置Mica背景
        this.SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base };
    }

    /// <summary>
    /// Centres a window of the given logical size on the display holding it, falling back to the
    /// primary display. Example at 144 dpi: scale 1.5 turns 1300x850 into 1950x1275; on a 1920x1040
    /// work area both are clamped to 1920x1040, and the window sits at the work area's origin. Any
    /// failure leaves the size unchanged.
    /// </summary>
    private void Resize(int width = 1300, int height = 850)
    {
        try
        {
            var appWindow = AppWindow;
            if (appWindow == null) return;

            var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
            if (displayArea == null) return;

            // 获取 DPI 缩放因子，将逻辑像素转换为物理像素传给 Win32
            var hwnd = WindowNative.GetWindowHandle(this);
            // A missing handle or a zero DPI both fall back to 96, which means a scale of 1.0.
            uint dpi = hwnd != IntPtr.Zero ? GetDpiForWindow(hwnd) : 96;
            if (dpi == 0) dpi = 96;
            float scale = dpi / 96.0f;
            int physicalWidth = (int)(width * scale);
            int physicalHeight = (int)(height * scale);

            var workArea = displayArea.WorkArea;
            if (physicalWidth > workArea.Width) physicalWidth = workArea.Width;
            if (physicalHeight > workArea.Height) physicalHeight = workArea.Height;

            // Integer centring: with a 2560-wide work area and a width of 1950, posX = X + (2560 -
            // 1950) / 2 = X + 305.
            int posX = workArea.X + (workArea.Width - physicalWidth) / 2;
            int posY = workArea.Y + (workArea.Height - physicalHeight) / 2;

            appWindow.MoveAndResize(new Windows.Graphics.RectInt32(posX, posY, physicalWidth, physicalHeight));
        }
        catch (Exception)
        {
        }
    }

    #region 标题栏

    /// <summary>
    /// Replaces the system caption with TitleBarContainer as the drag area. The presenter keeps its
    /// border but drops its own title bar, and where customisation is supported the caption
    /// backgrounds become transparent so the app's buttons and Mica show through. Caption colours,
    /// the maximise glyph and the icon are then set, and handlers keep the icon current on theme
    /// change and first activation.
    /// </summary>
    private void SetupTitleBar()
    {
        Title = LocalizedStrings.AppTitle();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBarContainer);

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(true, false);
        }

        if (AppWindowTitleBar.IsCustomizationSupported())
        {
            var titleBar = AppWindow.TitleBar;
            titleBar.ExtendsContentIntoTitleBar = true;
            titleBar.BackgroundColor = Colors.Transparent;
            titleBar.InactiveBackgroundColor = Colors.Transparent;
            titleBar.ButtonBackgroundColor = Colors.Transparent;
            titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
            titleBar.ButtonHoverBackgroundColor = Colors.Transparent;
            titleBar.ButtonPressedBackgroundColor = Colors.Transparent;
            titleBar.IconShowOptions = IconShowOptions.HideIconAndSystemMenu;
            titleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
        }

        UpdateCaptionColors();
        AppWindow.Changed += AppWindow_Changed;
        UpdateMaximizeButton();

        try
        {
            ApplyWindowIcon(null);
            RootGrid.ActualThemeChanged += RootGrid_ActualThemeChanged;
            Activated += MainWindow_Activated;
        }
        catch { }
    }

    /// <summary>
    /// 判断双击位置是否落在标题栏内的可交互元素上
    /// </summary>
    private static bool IsInteractiveElement(DependencyObject? element)
    {
        // Walks from the tapped element up through its visual parents. The first button, text
        // input or menu item on the way, or any element bearing one of the four no-drag names,
        // marks the tap as interactive. Reaching the root without a match, or starting from null,
        // returns false.
        for (; element != null; element = VisualTreeHelper.GetParent(element))
        {
            if (element is Button || element is AutoSuggestBox || element is TextBox
                || element is MenuFlyoutItem || element is ToggleMenuFlyoutItem)
            {
                return true;
            }

            if (element is FrameworkElement fe
                && (fe.Name == LocalizedStrings.NoDragElementName1()
                    || fe.Name == LocalizedStrings.NoDragElementName2()
                    || fe.Name == LocalizedStrings.NoDragElementName3()
                    || fe.Name == LocalizedStrings.NoDragElementName4()))
            {
                return true;
            }
        }
        return false;
    }

    private void TitleBarContainer_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // A source that is not a DependencyObject casts to null and counts as empty title bar, so
        // it toggles maximise.
        if (IsInteractiveElement(e.OriginalSource as DependencyObject))
        {
            return;
        }
        ToggleMaximize();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        // Minimise works only through an OverlappedPresenter; while full screen the presenter is a
        // FullScreenPresenter and the click does nothing.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.Minimize();
        }
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Maximised goes to restored; any other state, minimised included, goes to maximised. The
    /// glyph is refreshed right away rather than waiting for AppWindow.Changed.
    /// </summary>
    private void ToggleMaximize()
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            if (presenter.State == OverlappedPresenterState.Maximized)
            {
                presenter.Restore();
            }
            else
            {
                presenter.Maximize();
            }
            UpdateMaximizeButton();
        }
    }

    private void UpdateMaximizeButton()
    {
        // MaximizeIcon may still be null, and then nothing changes; the tooltip is set only when
        // the button itself exists.
        if (AppWindow.Presenter is OverlappedPresenter presenter && MaximizeIcon != null)
        {
            bool isMaximized = presenter.State == OverlappedPresenterState.Maximized;
            MaximizeIcon.Glyph = isMaximized ? LocalizedStrings.RestoreGlyph() : LocalizedStrings.MaximizeGlyph();
            if (MaximizeButton != null)
            {
                ToolTipService.SetToolTip(MaximizeButton, isMaximized ? LocalizedStrings.RestoreToolTip() : LocalizedStrings.MaximizeToolTip());
            }
        }
    }

    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // The work is posted to the dispatcher queue instead of running inline. A presenter change
        // refreshes the glyph inside OnPresenterChanged, so the size branch is skipped then; plain
        // resizes, such as snapping to maximised, refresh the glyph here.
        if (args.DidPresenterChange)
        {
            DispatcherQueue.TryEnqueue(OnPresenterChanged);
            return;
        }
        if (args.DidSizeChange)
        {
            DispatcherQueue.TryEnqueue(UpdateMaximizeButton);
        }
    }

    /// <summary>
    /// Reacts to presenter switches from any source and raises FullScreenChanged. SetFullScreen
    /// raises the event too, so subscribers may see the same state twice for one switch made by the
    /// app.
    /// </summary>
    private void OnPresenterChanged()
    {
        UpdateMaximizeButton();
        bool isFullScreen = AppWindow.Presenter is FullScreenPresenter;
        FullScreenChanged?.Invoke(isFullScreen);
        // If the window had gone full screen and the presenter is no longer full screen without
        // SetFullScreen(false) having run, that call is made now to restore the normal chrome.
        // Entering full screen by any route sets the flag, so such a later exit is caught.
        if (_wasFullScreenFromApp && !isFullScreen)
        {
            SetFullScreen(false);
            return;
        }
        if (isFullScreen)
        {
            _wasFullScreenFromApp = true;
        }
    }

    private void RootGrid_ActualThemeChanged(FrameworkElement sender, object args)
    {
        ApplyWindowIcon(null);
    }

    private void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        // Only the first activation re-applies the icon; the flag stops later focus changes from
        // reloading icon files and native handles each time.
        if (!_iconAppliedOnActivate)
        {
            _iconAppliedOnActivate = true;
            ApplyWindowIcon(null);
        }
    }

    /// <summary>
    /// 根据当前主题设置窗口边框与标题区颜色
    /// </summary>
    private void UpdateCaptionColors()
    {
        // Dark is decided from RootGrid's ActualTheme, falling back to the application's requested
        // theme when that reports Default; a null RootGrid counts as light. Both dark-mode
        // attributes are written, then the border and caption colours, each as a 4-byte int. The
        // returned HRESULTs are not checked, so an attribute the system rejects is ignored; the
        // catch covers managed failures.
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            if (hwnd == IntPtr.Zero) return;

            bool isDark = RootGrid != null
                && (RootGrid.ActualTheme == ElementTheme.Dark
                    || (RootGrid.ActualTheme == ElementTheme.Default && Application.Current.RequestedTheme == ApplicationTheme.Dark));

            int useDark = isDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, 4);
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref useDark, 4);

            int borderColor = isDark ? 0 : 0x00E5E5E5;
            int captionColor = isDark ? 0 : 0x00F8FAFC;
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, 4);
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, 4);
        }
        catch { }
    }

    #endregion

    #region 顶栏按钮事件

    public void ApplyNavLabels()
    {
        // Sets the text of both navigation surfaces, NavigationView items and tab buttons, using
        // the same Translate keys so the two are worded alike. NavigationView items are
        // null-checked; the tab buttons are used directly, as the constructor already set their
        // tags.
        if (HomeItem != null)
            HomeItem.Content = Localization.Translate("Home");
        if (CategoryItem != null)
            CategoryItem.Content = Localization.Translate("CategoryPage");
        if (HistoryItem != null)
            HistoryItem.Content = Localization.Translate("HistoryPage");
        if (FavoritesItem != null)
            FavoritesItem.Content = Localization.Translate("FavoritesPage");
        if (IptvPageHeaderItem != null)
            IptvPageHeaderItem.Content = Localization.Translate("Iptv");

        if (NavView?.SettingsItem is NavigationViewItem settingsItem)
            settingsItem.Content = Localization.Translate("SettingsPage");

        HomeTabButton.Content = Localization.Translate("Home");
        CategoryTabButton.Content = Localization.Translate("CategoryPage");
        HistoryTabButton.Content = Localization.Translate("HistoryPage");
        FavoritesTabButton.Content = Localization.Translate("FavoritesPage");
        LiveTabButton.Content = Localization.Translate("Iptv");
        SettingsTabButton.Content = Localization.Translate("SettingsPage");
    }

    public void ApplyTheme(string theme)
    {
        // Only the exact strings "Dark" and "Light" force a theme; "Default" and any unknown value
        // follow the system.
        var requestedTheme = theme == "Dark"
            ? ElementTheme.Dark
            : theme == "Light"
                ? ElementTheme.Light
                : ElementTheme.Default;

        RootGrid.RequestedTheme = requestedTheme;
        // Tabs are repainted at once because SetTabButtonState picks its brushes from ActualTheme;
        // RefreshAppearance then reloads the icon.
        UpdateNavSelection(_currentPageTag);

        RefreshAppearance(requestedTheme);
    }

    public void ApplyAccentColor(string? accentHex)
    {
        try
        {
            // Derives three lighter shades by blending toward white at 25/50/75% and three darker
            // ones toward black at 20/40/60%. Example: a channel of 0 blended 50% toward white
            // gives 0 + 255 x 0.5 = 127.5, truncated to 127. A malformed hex string makes
            // ParseColor throw before anything is written, and the catch leaves every resource
            // unchanged.
            var hex = string.IsNullOrWhiteSpace(accentHex) ? LocalizedStrings.DefaultAccentColor() : accentHex;

            var accent = ParseColor(hex);
            var accentLight1 = BlendColor(accent, Windows.UI.Color.FromArgb(255, 255, 255, 255), 0.25f);
            var accentLight2 = BlendColor(accent, Windows.UI.Color.FromArgb(255, 255, 255, 255), 0.50f);
            var accentLight3 = BlendColor(accent, Windows.UI.Color.FromArgb(255, 255, 255, 255), 0.75f);

            var accentDark1 = BlendColor(accent, Windows.UI.Color.FromArgb(255, 0, 0, 0), 0.2f);
            var accentDark2 = BlendColor(accent, Windows.UI.Color.FromArgb(255, 0, 0, 0), 0.4f);
            var accentDark3 = BlendColor(accent, Windows.UI.Color.FromArgb(255, 0, 0, 0), 0.6f);

            // 更新全局资源（Application.Resources 外部词典，XAML 绑定会实时获取颜色）
            var resources = Microsoft.UI.Xaml.Application.Current.Resources;
            resources["SystemAccentColor"] = accent;
            resources["SystemAccentColorLight1"] = accentLight1;
            resources["SystemAccentColorLight2"] = accentLight2;
            resources["SystemAccentColorLight3"] = accentLight3;
            resources["SystemAccentColorDark1"] = accentDark1;
            resources["SystemAccentColorDark2"] = accentDark2;
            resources["SystemAccentColorDark3"] = accentDark3;

            ReplaceAccentBrush(resources, "TeldeRaTitleGradientBrush", accent);
            ReplaceAccentBrush(resources, "DashboardAccentBrush", accentLight1);
            ReplaceAccentBrush(resources, "DashboardChartBackgroundBrush", accentLight2);
            ReplaceAccentBrush(resources, "SystemAccentColorBrushForCurrentTheme", accent);
            ReplaceAccentBrush(resources, LocalizedStrings.AccentBrushKey(), accent);

            // 同时更新各主题字典中的 colour，防止覆盖
            if (resources.ThemeDictionaries != null)
            {
                // Only the Default, Light and Dark theme dictionaries are touched; a missing one,
                // or an entry that is not a ResourceDictionary, is skipped.
                foreach (var themeKey in new[] { "Default", "Light", "Dark" })
                {
                    if (resources.ThemeDictionaries.TryGetValue(themeKey, out var dictObj)
                        && dictObj is ResourceDictionary dict)
                    {
                        dict["SystemAccentColor"] = accent;
                        dict["SystemAccentColorLight1"] = accentLight1;
                        dict["SystemAccentColorLight2"] = accentLight2;
                        dict["SystemAccentColorLight3"] = accentLight3;
                        dict["SystemAccentColorDark1"] = accentDark1;
                        dict["SystemAccentColorDark2"] = accentDark2;
                        dict["SystemAccentColorDark3"] = accentDark3;

                        ReplaceAccentBrush(dict, "TeldeRaTitleGradientBrush", accent);
                        ReplaceAccentBrush(dict, "DashboardAccentBrush", accentLight1);
                        ReplaceAccentBrush(dict, "DashboardChartBackgroundBrush", accentLight2);
                        ReplaceAccentBrush(dict, "SystemAccentColorBrushForCurrentTheme", accent);
                        ReplaceAccentBrush(dict, LocalizedStrings.AccentBrushKey(), accent);
                    }
                }
            }

            // 根 Grid 的本地资源也同步更新，并做一次 ActualTheme 刷新，使绑定获取最新资源
            if (RootGrid != null)
            {
                var rootResources = RootGrid.Resources;
                rootResources["SystemAccentColor"] = accent;
                rootResources["SystemAccentColorLight1"] = accentLight1;
                rootResources["SystemAccentColorLight2"] = accentLight2;
                rootResources["SystemAccentColorLight3"] = accentLight3;
                rootResources["SystemAccentColorDark1"] = accentDark1;
                rootResources["SystemAccentColorDark2"] = accentDark2;
                rootResources["SystemAccentColorDark3"] = accentDark3;

                ReplaceAccentBrush(rootResources, "TeldeRaTitleGradientBrush", accent);
                ReplaceAccentBrush(rootResources, "DashboardAccentBrush", accentLight1);
                ReplaceAccentBrush(rootResources, "DashboardChartBackgroundBrush", accentLight2);
                ReplaceAccentBrush(rootResources, "SystemAccentColorBrushForCurrentTheme", accent);
                ReplaceAccentBrush(rootResources, LocalizedStrings.AccentBrushKey(), accent);

                // savedTheme keeps the exact requested value, Default included, so the flip to the
                // opposite theme and back leaves no lasting change. Handlers on
                // ActualThemeChanged, such as the icon refresh, can run as a side effect.
                var savedTheme = RootGrid.RequestedTheme;
                RootGrid.RequestedTheme = RootGrid.ActualTheme == ElementTheme.Dark
                    ? ElementTheme.Light : ElementTheme.Dark;
                RootGrid.RequestedTheme = savedTheme;

                // Selected tab brushes come from the saved AccentColor setting, not from these
                // resources, so this repaint shows the new accent only once settings hold it.
                UpdateNavSelection(_currentPageTag);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 更新指定键的纯色画刷，不存在时新建
    /// </summary>
    private static void ReplaceAccentBrush(ResourceDictionary resources, string key, Windows.UI.Color color)
    {
        // Setting Color on the existing brush updates every element already holding that instance,
        // while a new brush only reaches lookups made afterwards. A key that holds some other
        // brush type is overwritten with a SolidColorBrush.
        if (resources.TryGetValue(key, out var obj) && obj is SolidColorBrush brush)
        {
            brush.Color = color;
        }
        else
        {
            resources[key] = new SolidColorBrush(color);
        }
    }

    /// <summary>
    /// 解析颜色字符串 (#RRGGBB 或 #AARRGGBB) 为 Windows.UI.Color
    /// </summary>
    private static Windows.UI.Color ParseColor(string hex)
    {
        // Surrounding spaces and leading '#' characters are removed. Six digits give an opaque
        // colour and eight are read with alpha first; any other length returns a fixed opaque
        // fallback. Non-hex digits make Convert.ToByte throw a FormatException, which every caller
        // catches. Example: "#336699" gives R 0x33, G 0x66, B 0x99 and alpha 255.
        hex = hex.Trim().TrimStart('#');

        if (hex.Length == 6)
        {
            byte r = System.Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = System.Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = System.Convert.ToByte(hex.Substring(4, 2), 16);
            return Windows.UI.Color.FromArgb(255, r, g, b);
        }
        else if (hex.Length == 8)
        {
            byte a = System.Convert.ToByte(hex.Substring(0, 2), 16);
            byte r = System.Convert.ToByte(hex.Substring(2, 2), 16);
            byte g = System.Convert.ToByte(hex.Substring(4, 2), 16);
            byte b = System.Convert.ToByte(hex.Substring(6, 2), 16);
            return Windows.UI.Color.FromArgb(a, r, g, b);
        }

        return Windows.UI.Color.FromArgb(255, 0, 120, 212);
    }

    /// <summary>
    /// 在两个颜色之间按比例混合
    /// </summary>
    private static Windows.UI.Color BlendColor(Windows.UI.Color a, Windows.UI.Color b, float ratio)
    {
        // Each channel is a + (b - a) x ratio, truncated by the byte cast, so ratio 0 returns a's
        // channels and ratio 1 returns b's. Example: a.G = 200, b.G = 0, ratio 0.4 gives 200 - 80
        // = 120. Ratios from 0 to 1 keep every channel within 0-255, and alpha is always 255.
        byte r = (byte)(a.R + (b.R - a.R) * ratio);
        byte g = (byte)(a.G + (b.G - a.G) * ratio);
        byte b2 = (byte)(a.B + (b.B - a.B) * ratio);
        return Windows.UI.Color.FromArgb(255, r, g, b2);
    }

    public void RefreshAppearance(ElementTheme? forceTheme = null)
    {
        // Re-applies the window icon and title bar logo for the saved style.
        ApplyWindowIcon(null);
    }

    public void ApplyWindowIcon(string? iconStyle = null)
    {
        try
        {
            // A null or empty style means the saved one. The style picks both an icon file and a
            // logo file, and unknown styles get the defaults.
            iconStyle = string.IsNullOrEmpty(iconStyle) ? App.Settings.GetAppIconStyle() : iconStyle;

            string iconFile = iconStyle == LocalizedStrings.IconStyleOption1()
                ? LocalizedStrings.IconFileForStyle1()
                : iconStyle == LocalizedStrings.IconStyleOption2()
                    ? LocalizedStrings.IconFileForStyle2()
                    : iconStyle == LocalizedStrings.IconStyleOption3()
                        ? LocalizedStrings.IconFileForStyle3()
                        : LocalizedStrings.IconFileDefault();

            string logoFile = iconStyle == LocalizedStrings.IconStyleOption1()
                ? LocalizedStrings.LogoFileForStyle1()
                : iconStyle == LocalizedStrings.IconStyleOption2()
                    ? LocalizedStrings.LogoFileForStyle2()
                    : iconStyle == LocalizedStrings.IconStyleOption3()
                        ? LocalizedStrings.LogoFileForStyle3()
                        : LocalizedStrings.LogoFileDefault();

            // 窗口图标：所选样式 → 默认图标 → 兜底图标
            var iconPath = Path.Combine(AppContext.BaseDirectory, LocalizedStrings.AssetsFolder(), LocalizedStrings.IconsFolder(), iconFile);
            // Each candidate must exist and be non-empty; the icon falls back twice, and if the
            // last candidate is also missing or empty the window icon is left as it is.
            if (!File.Exists(iconPath) || new FileInfo(iconPath).Length == 0)
            {
                iconPath = Path.Combine(AppContext.BaseDirectory, LocalizedStrings.AssetsFolder(), LocalizedStrings.FallbackIconFile());
            }
            if (!File.Exists(iconPath) || new FileInfo(iconPath).Length == 0)
            {
                iconPath = Path.Combine(AppContext.BaseDirectory, LocalizedStrings.AssetsFolder(), LocalizedStrings.LastResortIconFile());
            }
            if (File.Exists(iconPath) && new FileInfo(iconPath).Length > 0)
            {
                // Besides AppWindow, the .ico is loaded at 16 and 32 pixels and installed with
                // WM_SETICON and on the window class, so the native window carries it as well.
                AppWindow.SetIcon(iconPath);
                var hwnd = WindowNative.GetWindowHandle(this);
                if (hwnd != IntPtr.Zero)
                {
                    var newIconSmall = LoadImageIcon(IntPtr.Zero, iconPath, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);
                    var newIconBig = LoadImageIcon(IntPtr.Zero, iconPath, IMAGE_ICON, 32, 32, LR_LOADFROMFILE);
                    if (newIconSmall != IntPtr.Zero)
                    {
                        SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_SMALL, newIconSmall);
                        SetClassLongPtr(hwnd, GCLP_HICONSM, newIconSmall);
                    }
                    if (newIconBig != IntPtr.Zero)
                    {
                        SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_BIG, newIconBig);
                        SetClassLongPtr(hwnd, GCLP_HICON, newIconBig);
                    }
                    // Ownership passes to the fields, and the previous handles are destroyed after
                    // the new ones have been sent, unless they are the same handle.
                    var oldSmall = _iconSmall;
                    var oldBig = _iconBig;
                    _iconSmall = newIconSmall;
                    _iconBig = newIconBig;
                    if (oldSmall != IntPtr.Zero && oldSmall != newIconSmall)
                        DestroyIcon(oldSmall);
                    if (oldBig != IntPtr.Zero && oldBig != newIconBig)
                        DestroyIcon(oldBig);
                }
            }

            // 标题栏 Logo
            var logoPath = Path.Combine(AppContext.BaseDirectory, LocalizedStrings.AssetsFolder(), LocalizedStrings.IconsFolder(), logoFile);
            if (!File.Exists(logoPath) || new FileInfo(logoPath).Length == 0)
            {
                logoPath = Path.Combine(AppContext.BaseDirectory, LocalizedStrings.AssetsFolder(), LocalizedStrings.FallbackLogoFile());
            }
            // The logo has one fallback and no size check; a missing file leaves the current image
            // in place.
            if (File.Exists(logoPath) && AppLogoImage != null)
            {
                AppLogoImage.Source = new BitmapImage(new Uri(logoPath));
            }
        }
        catch (Exception)
        {
        }
    }

    #endregion

    #region 窗口状态管理

    /// <summary>
    /// Read from the live presenter, so it also reflects full screen entered without going through
    /// SetFullScreen.
    /// </summary>
    public bool IsFullScreen => AppWindow?.Presenter is FullScreenPresenter;

    // ── 全屏状态变化事件（供 PlayerPage 订阅，替代轮询）──
    public event Action<bool>? FullScreenChanged;

    public void ToggleFullScreen()
    {
        SetFullScreen(!IsFullScreen);
    }

    public void SetFullScreen(bool fullScreen)
    {
        // Switches the presenter and rebuilds the chrome around it. isPlayerPage is read before
        // any change and decides what comes back on exit: the player keeps a collapsed title bar,
        // while other pages get the 48-pixel row, drag region and overlay styling back. Both
        // branches end by raising FullScreenChanged; exceptions are swallowed.
        try
        {
            if (AppWindow == null) return;

            bool isPlayerPage = RootFrame.Content is CatPawPlayer.WinUI.Pages.PlayerPage;

            if (fullScreen)
            {
                // Set before SetPresenter, so the OnPresenterChanged queued by that switch already
                // knows the app asked for full screen.
                _wasFullScreenFromApp = true;

                // === 进入全屏：隐藏自定义标题栏，整体黑底 ===
                TitleBarRow.Height = new Microsoft.UI.Xaml.GridLength(0);
                TitleBarContainer.Height = 0;
                TitleBarContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                if (TopTabBarGroup != null) {
                    TopTabBarGroup.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
                    TopTabBarGroup.BorderBrush = new SolidColorBrush(Colors.Transparent);
                    TopTabBarGroup.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                }
                // With no drag region set, no part of the content acts as a caption while in full
                // screen.
                SetTitleBar(null);

                if (AppWindowTitleBar.IsCustomizationSupported())
                {
                    AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Collapsed;
                }
                NavView.IsPaneVisible = false;
                NavView.IsPaneToggleButtonVisible = false;
                NavView.PaneDisplayMode = NavigationViewPaneDisplayMode.LeftMinimal;
                NavView.Margin = new Microsoft.UI.Xaml.Thickness(0);
                NavView.Background = new SolidColorBrush(Colors.Black);
                RootFrame.Margin = new Microsoft.UI.Xaml.Thickness(0);
                RootFrame.Background = new SolidColorBrush(Colors.Black);
                RootGrid.Background = new SolidColorBrush(Colors.Black);

                // 隐藏标题栏菜单按钮
                if (SubscriptionsMenu != null)
                    SubscriptionsMenu.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                if (SitesMenu != null)
                    SitesMenu.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                if (SearchBoxBorder != null)
                    SearchBoxBorder.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                if (SearchBox != null)
                    SearchBox.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

                AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);

                var hwndFull = WindowNative.GetWindowHandle(this);
                if (hwndFull != IntPtr.Zero)
                {
                    // Border and caption colour 0 and forced dark mode match the black background
                    // painted above.
                    int disable = 0;
                    int useDark = 1;
                    DwmSetWindowAttribute(hwndFull, DWMWA_BORDER_COLOR, ref disable, 4);
                    DwmSetWindowAttribute(hwndFull, DWMWA_CAPTION_COLOR, ref disable, 4);
                    DwmSetWindowAttribute(hwndFull, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, 4);
                }

                ResetNavViewChrome();
                FullScreenChanged?.Invoke(true);
            }
            else
            {
                // === 退出全屏 → 恢复默认窗口样式 ===
                _wasFullScreenFromApp = false;

                // The flag was cleared just above, so the OnPresenterChanged queued by this switch
                // does not call SetFullScreen(false) again.
                AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Default);
                if (AppWindow.Presenter is OverlappedPresenter overlapped)
                {
                    // Border kept and system title bar off, the same as SetupTitleBar configures
                    // it.
                    overlapped.SetBorderAndTitleBar(true, false);
                }

                // 根据当前页面恢复布局
                if (isPlayerPage)
                {
                    // PlayerPage：保持无标题栏，使用 100% 工作区
                    TitleBarRow.Height = new Microsoft.UI.Xaml.GridLength(0);
                    TitleBarContainer.Height = 0;
                    TitleBarContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    if (TopTabBarGroup != null)
                        TopTabBarGroup.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    SetTitleBar(null);
                    RootFrame.Margin = new Microsoft.UI.Xaml.Thickness(0);
                    if (AppWindowTitleBar.IsCustomizationSupported())
                    {
                        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Collapsed;
                    }
                }
                else
                {
                    // 非 PlayerPage：完全恢复正常的自定义标题栏及内边距偏移
                    TitleBarRow.Height = new Microsoft.UI.Xaml.GridLength(48);
                    TitleBarContainer.Height = 48;
                    TitleBarContainer.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    if (TopTabBarGroup != null)
                    {
                        TopTabBarGroup.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
                        TopTabBarGroup.BorderBrush = new SolidColorBrush(Colors.Transparent);
                        TopTabBarGroup.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    }
                    SetTitleBar(TitleBarContainer);
                    if (AppWindowTitleBar.IsCustomizationSupported())
                    {
                        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
                    }
                    // Overlay pages keep zero margin and draw under the title bar; the others
                    // start 48 pixels down, which is the title bar row height.
                    RootFrame.Margin = _isOverlayLayout
                        ? new Microsoft.UI.Xaml.Thickness(0)
                        : new Microsoft.UI.Xaml.Thickness(0, 48, 0, 0);
                    // emphasized false resets the tab group to its transparent overlay look.
                    SetOverlayStyle(_isOverlayLayout, false);
                }

                // NavView 背景
                RootGrid.Background = null;
                NavView.Background = new SolidColorBrush(Colors.Transparent);
                RootFrame.Background = new SolidColorBrush(Colors.Transparent);

                // Run after the chrome is back: it hides the search area again on the player,
                // keeps the pane collapsed, repaints the tabs and queues a page relayout for the
                // new size.
                UpdateNavigationLayout(_navLayoutMode);
                UpdateCaptionColors();
                ResetNavViewChrome();

                // After leaving full screen, title bar menus and search stay hidden on the player
                // page, the same as OnFrameNavigated leaves them.
                if (SubscriptionsMenu != null) SubscriptionsMenu.Visibility = isPlayerPage ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
                if (SitesMenu != null) SitesMenu.Visibility = isPlayerPage ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
                if (SearchBoxBorder != null) SearchBoxBorder.Visibility = isPlayerPage ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
                if (SearchBox != null) SearchBox.Visibility = isPlayerPage ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

                FullScreenChanged?.Invoke(false);
            }
        }
        catch (Exception)
        {
        }
    }
    #endregion

    #region 布局模式

    /// <summary>
    /// 标记是否通过本应用进入全屏（区分系统触发的全屏）
    /// </summary>
    private bool _wasFullScreenFromApp;

    public bool IsSidebarActive => false;

    public bool IsSidebarPaneOpen => false;

    /// <summary>
    /// 设置标题栏叠加层的背景与边框
    /// </summary>
    public void SetOverlayStyle(bool enabled, bool emphasized)
    {
        // The flag is stored even when TopTabBarGroup is missing, because SetFullScreen and
        // OnFrameNavigated read it to choose RootFrame's margin.
        _isOverlayLayout = enabled;
        if (TopTabBarGroup == null) return;

        // Only the emphasized overlay differs between themes: a mostly opaque dark or light panel
        // with a faint outline. Disabled and plain overlay both end fully transparent.
        bool isDark = RootGrid.ActualTheme == ElementTheme.Dark;
        if (!enabled)
        {
            TopTabBarGroup.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            TopTabBarGroup.BorderBrush = new SolidColorBrush(Colors.Transparent);
            return;
        }

        if (emphasized)
        {
            if (isDark)
            {
                TopTabBarGroup.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(220, 15, 23, 42));
                TopTabBarGroup.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(35, 255, 255, 255));
                return;
            }
            TopTabBarGroup.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(235, 255, 255, 255));
            TopTabBarGroup.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(30, 0, 0, 0));
            return;
        }

        TopTabBarGroup.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        TopTabBarGroup.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
    }

    public void UpdateOverlay(bool emphasized)
    {
        // Ignored on pages without the overlay layout, so callers can report emphasis changes
        // without checking the page.
        if (_isOverlayLayout)
        {
            SetOverlayStyle(true, emphasized);
        }
    }

    /// <summary>
    /// 设置当前展示模式
    /// </summary>
    public void UpdateNavigationLayout(string mode = "Top")
    {
        // Records the top layout mode. The pane stays hidden in LeftMinimal mode, and the tab
        // buttons in the title bar do the navigating.
        _navLayoutMode = LocalizedStrings.TopLayoutMode();
        bool isPlayer = RootFrame.Content is CatPawPlayer.WinUI.Pages.PlayerPage;

        // PlayerPage 时隐藏搜索区，其他页面时显示
        SearchBoxBorder.Visibility = isPlayer
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;

        // PlayerPage 时强制隐藏标题栏外壳并将其折叠以铺满
        if (isPlayer)
        {
            // Only the player case collapses the title bar here; restoring it for other pages is
            // left to OnFrameNavigated and SetFullScreen.
            TitleBarContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            TitleBarRow.Height = new GridLength(0);
        }

        // 始终保持 NavView 收起
        NavView.IsPaneVisible = false;
        NavView.PaneDisplayMode = NavigationViewPaneDisplayMode.LeftMinimal;
        NavView.IsPaneToggleButtonVisible = false;

        UpdateNavSelection(_currentPageTag);

        ResetNavViewChrome();

        // Queued at low priority, so the relayout runs after the layout work these changes cause.
        QueueRefreshCurrentPage();
    }

    private void NavView_Loaded(object sender, RoutedEventArgs e)
    {
        // Template parts exist only once the control has loaded, so the chrome cleanup is repeated
        // here.
        ResetNavViewChrome();
    }

    private void NavView_PaneOpened(NavigationView sender, object args)
    {
        // Opening or closing the pane changes the space pages get, so each event queues a
        // relayout.
        QueueRefreshCurrentPage();
    }

    private void NavView_PaneClosed(NavigationView sender, object args)
    {
        QueueRefreshCurrentPage();
    }

    private void NavView_DisplayModeChanged(NavigationView sender, NavigationViewDisplayModeChangedEventArgs args)
    {
        ResetNavViewChrome();
        QueueRefreshCurrentPage();
    }

    public void QueueRefreshCurrentPage()
    {
        // Each call posts its own refresh; repeated requests are not merged.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, RefreshCurrentPageLayout);
    }

    private void RefreshCurrentPageLayout()
    {
        // Only the home, category and favourites pages have grids to reflow. Other pages are left
        // alone, and errors from the page methods are swallowed.
        try
        {
            if (RootFrame.Content is HomePage homePage)
            {
                homePage.OnLayoutChanged();
            }
            else if (RootFrame.Content is CategoryPage categoryPage)
            {
                categoryPage.RefreshGridLayout();
            }
            else if (RootFrame.Content is FavoritesPage favoritesPage)
            {
                favoritesPage.ReapplyAllGridResize();
            }
        }
        catch { }
    }

    #endregion

    #region 页面导航

    private void OnFrameNavigated(object sender, NavigationEventArgs e)
    {
        // Runs after every frame navigation and rebuilds the window chrome for the page that
        // arrived. The player also hides the title bar, caption buttons, menus and search and
        // paints the window black. Every path ends by switching the title bar menus into or out of
        // IPTV mode.
        bool isPlayer = e.SourcePageType == typeof(CatPawPlayer.WinUI.Pages.PlayerPage);

        // 首页、详情页与播放页使用叠加标题栏
        _isOverlayLayout = e.SourcePageType == typeof(CatPawPlayer.WinUI.Pages.HomePage)
                         || e.SourcePageType == typeof(CatPawPlayer.WinUI.Pages.DetailPage)
                         || isPlayer;
        if (isPlayer)
        {
            // 强制隐藏 TitleBarContainer 铺满全屏
            TitleBarRow.Height = new Microsoft.UI.Xaml.GridLength(0);
            TitleBarContainer.Height = 0;
            TitleBarContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            if (TopTabBarGroup != null)
                TopTabBarGroup.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            SetTitleBar(null);
            RootFrame.Margin = new Microsoft.UI.Xaml.Thickness(0);
            RootGrid.Background = new SolidColorBrush(Colors.Black);
            NavView.Background = new SolidColorBrush(Colors.Black);
            RootFrame.Background = new SolidColorBrush(Colors.Black);

            if (AppWindowTitleBar.IsCustomizationSupported())
            {
                AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Collapsed;
            }
            // PlayerPage 纯暗底色仍直接隐藏 DWM 自身绘制的边框
            var hwndPage = WindowNative.GetWindowHandle(this);
            if (hwndPage != IntPtr.Zero)
            {
                int disable = 0;
                int useDark = 1;
                // Same DWM values as full screen, so the frame matches the player's black
                // background.
                DwmSetWindowAttribute(hwndPage, DWMWA_BORDER_COLOR, ref disable, 4);
                DwmSetWindowAttribute(hwndPage, DWMWA_CAPTION_COLOR, ref disable, 4);
                DwmSetWindowAttribute(hwndPage, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, 4);
            }
            ResetNavViewChrome();
        }
        else
        {
            // 其他页面恢复标题栏容器布局
            TitleBarRow.Height = new Microsoft.UI.Xaml.GridLength(48);
            TitleBarContainer.Height = 48;
            TitleBarContainer.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            if (TopTabBarGroup != null) {
                TopTabBarGroup.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                TopTabBarGroup.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
                TopTabBarGroup.BorderBrush = new SolidColorBrush(Colors.Transparent);
            }
            SetTitleBar(TitleBarContainer);

            if (AppWindowTitleBar.IsCustomizationSupported())
            {
                AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
            }
            RootGrid.Background = null;
            NavView.Background = new SolidColorBrush(Colors.Transparent);
            RootFrame.Background = new SolidColorBrush(Colors.Transparent);
            RootFrame.Margin = _isOverlayLayout
                ? new Microsoft.UI.Xaml.Thickness(0)
                : new Microsoft.UI.Xaml.Thickness(0, 48, 0, 0);
            SetOverlayStyle(_isOverlayLayout, false);
            // Caption colours are recomputed from the theme, replacing the dark values the player
            // or full screen set.
            UpdateCaptionColors();
            ResetNavViewChrome();
        }

        // PlayerPage 时隐藏标题栏上的菜单、搜索与窗口按钮
        var chromeVisibility = isPlayer ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        if (SubscriptionsMenu != null) SubscriptionsMenu.Visibility = chromeVisibility;
        if (SitesMenu != null) SitesMenu.Visibility = chromeVisibility;
        if (SearchBoxBorder != null) SearchBoxBorder.Visibility = chromeVisibility;
        if (SearchBox != null) SearchBox.Visibility = chromeVisibility;
        // On the player the window buttons are hidden too; leaving full screen touches only the
        // menus and search.
        if (MinimizeButton != null) MinimizeButton.Visibility = chromeVisibility;
        if (MaximizeButton != null) MaximizeButton.Visibility = chromeVisibility;
        if (CloseButton != null) CloseButton.Visibility = chromeVisibility;

        ResetNavViewChrome();

        // IPTV 控件可见性检查
        if (RootFrame.Content is IptvPage iptvPage)
        {
            // Every navigation ends in SetIptvMode, so arriving at the IPTV page turns the menus
            // into category and channel pickers, and leaving it restores the site and subscription
            // menus.
            SetIptvMode(true, iptvPage);
            return;
        }
        SetIptvMode(false, null);
    }

    private void TabButton_Click(object sender, RoutedEventArgs e)
    {
        // A button whose Tag is not a string is ignored.
        if (sender is Button button && button.Tag is string tag)
        {
            NavigateByTag(tag);
        }
    }

    public void NavigateByTag(string tag)
    {
        // Highlights the matching tab first, then routes by tag. The subscription tag opens
        // settings at that section, and the live and IPTV tags both open IptvPage. An unknown tag
        // is stored and clears every highlight but changes no page. Setting NavView.SelectedItem
        // can raise NavView_SelectionChanged, which navigates only when the frame is not already
        // on that page type.
        UpdateNavSelection(tag);
        if (tag == null) return;

        if (tag == LocalizedStrings.SubscriptionTag())
        {
            NavigateToSettings();
        }
        else if (tag == LocalizedStrings.HomeTag())
        {
            NavView.SelectedItem = HomeItem;
            NavigateToHome();
        }
        else if (tag == LocalizedStrings.CategoryTag())
        {
            NavView.SelectedItem = CategoryItem;
            // The cast selects the string overload of NavigateToCategory; an untyped null would be
            // ambiguous between the two overloads.
            NavigateToCategory((string?)null);
        }
        else if (tag == LocalizedStrings.HistoryTag())
        {
            NavView.SelectedItem = HistoryItem;
            NavigateToHistory();
        }
        else if (tag == LocalizedStrings.FavoritesTag())
        {
            NavView.SelectedItem = FavoritesItem;
            RootFrame.Navigate(typeof(FavoritesPage), null, new EntranceNavigationTransitionInfo());
        }
        else if (tag == LocalizedStrings.LiveTag() || tag == LocalizedStrings.IptvTag())
        {
            NavView.SelectedItem = IptvPageHeaderItem;
            RootFrame.Navigate(typeof(IptvPage), null, new EntranceNavigationTransitionInfo());
        }
        else if (tag == LocalizedStrings.SettingsTag())
        {
            NavView.SelectedItem = NavView.SettingsItem;
            RootFrame.Navigate(typeof(SettingsPage), null, new EntranceNavigationTransitionInfo());
        }
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // The settings item always navigates, even when SettingsPage is already shown. Other items
        // map their tag to a page type and navigate only when that type differs from the current
        // one, so reselecting the current page keeps it as it is. An unmapped tag still updates
        // the highlight but navigates nowhere.
        if (args.IsSettingsSelected)
        {
            UpdateNavSelection(LocalizedStrings.SettingsTag());
            RootFrame.Navigate(typeof(SettingsPage), null, new EntranceNavigationTransitionInfo());
            return;
        }

        if (args.SelectedItem is NavigationViewItem item)
        {
            var tag = item.Tag?.ToString();
            UpdateNavSelection(tag);

            Type? pageType =
                tag == LocalizedStrings.SubscriptionTag() ? typeof(SettingsPage)
                : tag == LocalizedStrings.HomeTag() ? typeof(HomePage)
                : tag == LocalizedStrings.CategoryTag() ? typeof(CategoryPage)
                : tag == LocalizedStrings.SearchTag() ? typeof(SearchPage)
                : tag == LocalizedStrings.HistoryTag() ? typeof(HistoryPage)
                : tag == LocalizedStrings.FavoritesTag() ? typeof(FavoritesPage)
                : tag == LocalizedStrings.LiveTag() ? typeof(IptvPage)
                : tag == LocalizedStrings.IptvTag() ? typeof(IptvPage)
                : tag == LocalizedStrings.SettingsTag() ? typeof(SettingsPage)
                : null;

            if (pageType != null && RootFrame.CurrentSourcePageType != pageType)
            {
                // The subscription tag is passed on as the parameter so settings opens that
                // section; every other page gets null.
                object? parameter = tag == LocalizedStrings.SubscriptionTag() ? LocalizedStrings.SubscriptionTag() : null;
                RootFrame.Navigate(pageType, parameter, new EntranceNavigationTransitionInfo());
            }
        }
    }

    private void SearchBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Blank or whitespace-only queries are ignored; otherwise the trimmed text becomes
        // SearchPage's parameter.
        var query = args.QueryText?.Trim();
        if (!string.IsNullOrWhiteSpace(query))
        {
            NavigateToSearch(query);
        }
    }

    #endregion

    #region 顶部标签按钮高亮

    public void UpdateNavSelection(string? tag)
    {
        // Stores the tag, or the empty key for null, and restyles all six tab buttons so only a
        // button whose tag matches is selected; the live and IPTV tags both light the live tab. A
        // tag matching no button, such as search or subscription, leaves every tab unselected.
        _currentPageTag = tag ?? LocalizedStrings.EmptyKey();
        SetTabButtonState(HomeTabButton, tag == LocalizedStrings.HomeTag());
        SetTabButtonState(CategoryTabButton, tag == LocalizedStrings.CategoryTag());
        SetTabButtonState(HistoryTabButton, tag == LocalizedStrings.HistoryTag());
        SetTabButtonState(FavoritesTabButton, tag == LocalizedStrings.FavoritesTag());
        SetTabButtonState(LiveTabButton, tag == LocalizedStrings.LiveTag() || tag == LocalizedStrings.IptvTag());
        SetTabButtonState(SettingsTabButton, tag == LocalizedStrings.SettingsTag());
    }

    private Brush GetSelectedBrush(bool isDark)
    {
        // Reads the accent from saved settings on every call, falling back to the default accent
        // string. In dark theme it is blended 40% toward white: a channel of 100 becomes 100 + 155
        // x 0.4 = 162. A string that fails to parse yields a fixed blue pair instead.
        try
        {
            var accent = ParseColor(App.Settings.LoadSettings().AccentColor ?? LocalizedStrings.DefaultAccentColor());
            if (isDark)
            {
                return new SolidColorBrush(BlendColor(accent, Windows.UI.Color.FromArgb(255, 255, 255, 255), 0.4f));
            }
            return new SolidColorBrush(accent);
        }
        catch
        {
            return new SolidColorBrush(isDark ? Colors.LightSkyBlue : Colors.DodgerBlue);
        }
    }

    private void SetTabButtonState(Button? button, bool isSelected)
    {
        // Paints one tab for RootGrid's current ActualTheme. Selected tabs get a faint translucent
        // background and the accent brush with semi-bold text; unselected tabs get a transparent
        // background, normal weight and neutral brushes chosen by theme. Content is either a lone
        // FontIcon or a StackPanel of TextBlocks and FontIcons; any other content only has its
        // background changed.
        if (button == null) return;

        bool isDark = RootGrid.ActualTheme == ElementTheme.Dark;
        if (isSelected)
        {
            button.Background = isDark
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(55, 255, 255, 255))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(28, 0, 0, 0));
            var selectedBrush = GetSelectedBrush(isDark);

            if (button.Content is FontIcon icon)
            {
                icon.Foreground = selectedBrush;
                return;
            }

            if (button.Content is StackPanel panel)
            {
                foreach (var child in panel.Children)
                {
                    if (child is TextBlock text)
                    {
                        text.FontWeight = FontWeights.SemiBold;
                        text.Foreground = selectedBrush;
                    }
                    else if (child is FontIcon childIcon)
                    {
                        childIcon.Foreground = selectedBrush;
                    }
                }
            }
        }
        else
        {
            button.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            var iconBrush = isDark
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(235, 255, 255, 255))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(190, 15, 23, 42));

            if (button.Content is FontIcon icon)
            {
                icon.Foreground = iconBrush;
                return;
            }

            if (button.Content is StackPanel panel)
            {
                var textBrush = isDark
                    ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255))
                    : new SolidColorBrush(Windows.UI.Color.FromArgb(228, 0, 0, 0));
                foreach (var child in panel.Children)
                {
                    if (child is TextBlock text)
                    {
                        text.FontWeight = FontWeights.Normal;
                        text.Foreground = textBrush;
                    }
                    else if (child is FontIcon childIcon)
                    {
                        childIcon.Foreground = iconBrush;
                    }
                }
            }
        }
    }

    private void OnRootThemeChanged(FrameworkElement sender, object args)
    {
        // Brushes in SetTabButtonState depend on ActualTheme, so a theme change replays the stored
        // tag; NavigateToHome subscribes this handler.
        UpdateNavSelection(_currentPageTag);
    }

    /// <summary>
    /// 去除 NavigationView 模板中的边框、圆角与顶部留白
    /// </summary>
    private void ResetNavViewChrome()
    {
        try
        {
            if (NavView == null) return;

            // Template parts are found by name anywhere under NavView, depth first. A part that is
            // not found, or is neither a Grid nor a Border, is left unchanged. Before the template
            // is applied nothing is found, which is why callers repeat this after load, mode
            // change and navigation.
            var contentPart = FindChild<FrameworkElement>(NavView, LocalizedStrings.NavContentPartName());
            if (contentPart is Grid contentGrid)
            {
                contentGrid.BorderThickness = new Thickness(0);
                contentGrid.BorderBrush = new SolidColorBrush(Colors.Transparent);
                contentGrid.Background = new SolidColorBrush(Colors.Transparent);
                contentGrid.CornerRadius = new CornerRadius(0);
                contentGrid.Margin = new Thickness(0);
                contentGrid.Padding = new Thickness(0);
            }
            else if (contentPart is Border contentBorder)
            {
                contentBorder.BorderThickness = new Thickness(0);
                contentBorder.BorderBrush = new SolidColorBrush(Colors.Transparent);
                contentBorder.Background = new SolidColorBrush(Colors.Transparent);
                contentBorder.CornerRadius = new CornerRadius(0);
                contentBorder.Margin = new Thickness(0);
                contentBorder.Padding = new Thickness(0);
            }

            var headerPart = FindChild<FrameworkElement>(NavView, LocalizedStrings.NavHeaderPartName());
            if (headerPart != null)
            {
                // The header and top parts are collapsed to zero height so page content starts at
                // the very top of the frame.
                headerPart.Height = 0;
                headerPart.Visibility = Visibility.Collapsed;
            }

            var topPart = FindChild<FrameworkElement>(NavView, LocalizedStrings.NavTopPartName());
            if (topPart != null)
            {
                topPart.Height = 0;
                topPart.Visibility = Visibility.Collapsed;
            }

            var borderPart = FindChild<FrameworkElement>(NavView, LocalizedStrings.NavBorderPartName());
            if (borderPart is Grid borderGrid)
            {
                borderGrid.BorderThickness = new Thickness(0);
                borderGrid.BorderBrush = new SolidColorBrush(Colors.Transparent);
            }
            else if (borderPart is Border borderElement)
            {
                borderElement.BorderThickness = new Thickness(0);
                borderElement.BorderBrush = new SolidColorBrush(Colors.Transparent);
            }

            if (RootFrame != null)
            {
                // RootFrame's background ends transparent after every call, including calls made
                // right after the player and full-screen paths paint it black.
                RootFrame.Background = new SolidColorBrush(Colors.Transparent);
            }
        }
        catch { }
    }

    #endregion

    #region 站点与订阅菜单

    private void OnLanguageChanged()
    {
        // Label updates are posted to the window's dispatcher queue, so they run on the UI thread
        // whichever thread raised the event.
        DispatcherQueue.TryEnqueue(ApplyNavLabels);
    }

    private void OnActiveSiteChanged()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            QueueSiteHeaderUpdate();
            BuildSiteMenu();
        });
    }

    private void OnActiveSubscriptionChanged()
    {
        // A subscription change also rebuilds the subscription menu, because switching
        // subscription replaces the site list behind the other two.
        DispatcherQueue.TryEnqueue(() =>
        {
            QueueSiteHeaderUpdate();
            BuildSiteMenu();
            BuildSubscriptionMenu();
        });
    }

    public void QueueSiteHeaderUpdate()
    {
        // UpdateSiteHeader runs later from the queue and sees App.ActiveSite as it is at that
        // time.
        DispatcherQueue.TryEnqueue(UpdateSiteHeader);
    }

    private void UpdateSiteHeader()
    {
        // Shows the active site's clean name, else its name, else the no-site text.
        if (CurrentSourceText != null)
        {
            CurrentSourceText.Text = App.ActiveSite?.CleanName ?? App.ActiveSite?.Name ?? LocalizedStrings.NoSiteText();
        }

        // The icon is updated only when all three image elements exist. Strings starting with one
        // of the three URI prefixes are used as given. A drive path, detected by ':' as the second
        // character, becomes a file URI with forward slashes, e.g. D:\icons\a.png becomes the
        // prefix plus D:/icons/a.png. Anything else is passed unchanged, and a string that Uri
        // rejects shows the placeholder dot.
        if (SiteIconImage != null && SiteIconBorder != null && SitePlaceholderDot != null)
        {
            var icon = App.ActiveSite?.Icon;
            if (!string.IsNullOrWhiteSpace(icon))
            {
                try
                {
                    var iconUri = icon.StartsWith(LocalizedStrings.IconUriPrefix1(), StringComparison.OrdinalIgnoreCase)
                        || icon.StartsWith(LocalizedStrings.IconUriPrefix2(), StringComparison.OrdinalIgnoreCase)
                        || icon.StartsWith(LocalizedStrings.IconUriPrefix3(), StringComparison.OrdinalIgnoreCase)
                        ? icon
                        : icon.Length >= 2 && icon[1] == ':'
                            ? LocalizedStrings.FileUriPrefix() + icon.Replace('\\', '/')
                            : icon;
                    SiteIconImage.Source = new BitmapImage(new Uri(iconUri));
                    SiteIconBorder.Visibility = Visibility.Visible;
                    SitePlaceholderDot.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    SiteIconBorder.Visibility = Visibility.Collapsed;
                    SitePlaceholderDot.Visibility = Visibility.Visible;
                }
            }
            else
            {
                SiteIconBorder.Visibility = Visibility.Collapsed;
                SitePlaceholderDot.Visibility = Visibility.Visible;
            }
        }
    }

    public static bool IsExcludedSite(SiteSource? site)
    {
        // A site is excluded when its key or API contains the excluded keyword, ignoring case, or
        // when its name contains the name keyword with ordinal, case-sensitive matching. Null
        // sites and null fields never match. Excluded sites are listed apart in the site menu and
        // are passed over when an active site is picked.
        if (site == null)
        {
            return false;
        }
        return (site.Key?.Contains(LocalizedStrings.ExcludedSiteKeyword(), StringComparison.OrdinalIgnoreCase) ?? false)
            || (site.Api?.Contains(LocalizedStrings.ExcludedSiteKeyword(), StringComparison.OrdinalIgnoreCase) ?? false)
            || (site.Name?.Contains(LocalizedStrings.ExcludedSiteNameKeyword()) ?? false);
    }

    public void BuildSiteMenu()
    {
        // Rebuilds the site flyout from App.Sites on each call, clearing the previous items.
        // Ordinary sites become toggle items, checked when their key matches the active site.
        // Excluded sites follow a separator as plain items that open the site settings section
        // instead of switching site. Styles come from app resources when present, and an empty or
        // null list gives one disabled message item.
        if (SitesMenuFlyout == null) return;

        SitesMenuFlyout.Items.Clear();
        var toggleStyle = Application.Current.Resources.TryGetValue(LocalizedStrings.ToggleMenuItemStyleKey(), out var toggleStyleObj) ? toggleStyleObj as Style : null;
        var itemStyle = Application.Current.Resources.TryGetValue(LocalizedStrings.MenuItemStyleKey(), out var itemStyleObj) ? itemStyleObj as Style : null;

        if (App.Sites == null || App.Sites.Count == 0)
        {
            var emptyItem = new MenuFlyoutItem
            {
                Text = LocalizedStrings.NoSitesText(),
                IsEnabled = false,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            if (itemStyle != null) emptyItem.Style = itemStyle;
            SitesMenuFlyout.Items.Add(emptyItem);
            return;
        }

        var visibleSites = App.Sites.Where(s => !IsExcludedSite(s)).ToList();
        var excludedSites = App.Sites.Where(s => IsExcludedSite(s)).ToList();
        var activeKey = App.ActiveSite?.Key ?? LocalizedStrings.EmptyKey();

        foreach (var site in visibleSites)
        {
            bool isActive = site.Key == activeKey;
            var item = new ToggleMenuFlyoutItem
            {
                Text = site.CleanName ?? site.Name,
                IsChecked = isActive,
                Tag = site,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // Icon strings follow the same URI rules as UpdateSiteHeader; a string that Uri
            // rejects just leaves the item without an icon.
            if (!string.IsNullOrEmpty(site.Icon))
            {
                try
                {
                    var iconUri = site.Icon.StartsWith(LocalizedStrings.IconUriPrefix1(), StringComparison.OrdinalIgnoreCase)
                        || site.Icon.StartsWith(LocalizedStrings.IconUriPrefix2(), StringComparison.OrdinalIgnoreCase)
                        || site.Icon.StartsWith(LocalizedStrings.IconUriPrefix3(), StringComparison.OrdinalIgnoreCase)
                        ? site.Icon
                        : site.Icon.Length >= 2 && site.Icon[1] == ':'
                            ? LocalizedStrings.FileUriPrefix() + site.Icon.Replace('\\', '/')
                            : site.Icon;
                    item.Icon = new ImageIcon { Source = new BitmapImage(new Uri(iconUri)) };
                }
                catch { }
            }

            // The active item uses the accent brush, if one is registered under that key, and
            // semi-bold text.
            if (isActive)
            {
                if (Application.Current.Resources.TryGetValue(LocalizedStrings.AccentBrushKey(), out var brushObj) && brushObj is Brush brush)
                {
                    item.Foreground = brush;
                }
                item.FontWeight = FontWeights.SemiBold;
            }

            if (toggleStyle != null) item.Style = toggleStyle;
            item.Click += SiteMenuItem_Click;
            SitesMenuFlyout.Items.Add(item);
        }

        if (excludedSites.Count > 0)
        {
            SitesMenuFlyout.Items.Add(new MenuFlyoutSeparator());
            foreach (var site in excludedSites)
            {
                var item = new MenuFlyoutItem
                {
                    Text = site.CleanName ?? site.Name,
                    Icon = new FontIcon { Glyph = LocalizedStrings.ManageGlyph() },
                    Tag = site,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                if (itemStyle != null) item.Style = itemStyle;
                item.Click += ExcludedSiteItem_Click;
                SitesMenuFlyout.Items.Add(item);
            }
        }
    }

    public void BuildSubscriptionMenu()
    {
        // Rebuilds the subscription flyout. With no subscriptions it offers a disabled message and
        // an add entry that leads to settings. Otherwise each subscription is a toggle item,
        // checked when its URL equals App.ActiveSubUrl and labelled by its name, or by its URL
        // when the name is blank. A positive site count is appended: name A with 12 sites gives A
        // + prefix + 12 + suffix. A manage entry after a separator ends the list.
        if (SubscriptionsMenuFlyout == null) return;

        SubscriptionsMenuFlyout.Items.Clear();
        var toggleStyle = Application.Current.Resources.TryGetValue(LocalizedStrings.ToggleMenuItemStyleKey(), out var toggleStyleObj) ? toggleStyleObj as Style : null;
        var itemStyle = Application.Current.Resources.TryGetValue(LocalizedStrings.MenuItemStyleKey(), out var itemStyleObj) ? itemStyleObj as Style : null;

        if (App.Subscriptions == null || App.Subscriptions.Count == 0)
        {
            var emptyItem = new MenuFlyoutItem
            {
                Text = LocalizedStrings.NoSubscriptionsText(),
                IsEnabled = false,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            if (itemStyle != null) emptyItem.Style = itemStyle;
            SubscriptionsMenuFlyout.Items.Add(emptyItem);

            var addItem = new MenuFlyoutItem
            {
                Text = LocalizedStrings.AddSubscriptionText(),
                Icon = new FontIcon { Glyph = LocalizedStrings.AddGlyph() },
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            if (itemStyle != null) addItem.Style = itemStyle;
            addItem.Click += AddSubscriptionItem_Click;
            SubscriptionsMenuFlyout.Items.Add(addItem);
            return;
        }

        var activeUrl = App.ActiveSubUrl ?? LocalizedStrings.EmptyKey();
        foreach (var subscription in App.Subscriptions)
        {
            bool isActive = subscription.Url == activeUrl;
            string text = string.IsNullOrWhiteSpace(subscription.Name) ? subscription.Url : subscription.Name;
            if (subscription.SiteCount > 0)
            {
                text = $"{text}{LocalizedStrings.SiteCountPrefix()}{subscription.SiteCount}{LocalizedStrings.SiteCountSuffix()}";
            }

            var item = new ToggleMenuFlyoutItem
            {
                Text = text,
                IsChecked = isActive,
                Tag = subscription,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            if (isActive)
            {
                if (Application.Current.Resources.TryGetValue(LocalizedStrings.AccentBrushKey(), out var brushObj) && brushObj is Brush brush)
                {
                    item.Foreground = brush;
                }
                item.FontWeight = FontWeights.SemiBold;
            }

            if (toggleStyle != null) item.Style = toggleStyle;
            item.Click += SubscriptionMenuItem_Click;
            SubscriptionsMenuFlyout.Items.Add(item);
        }

        SubscriptionsMenuFlyout.Items.Add(new MenuFlyoutSeparator());
        var manageItem = new MenuFlyoutItem
        {
            Text = LocalizedStrings.ManageSubscriptionsText(),
            Icon = new FontIcon { Glyph = LocalizedStrings.ManageGlyph() },
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        if (itemStyle != null) manageItem.Style = itemStyle;
        manageItem.Click += ManageSubscriptionsItem_Click;
        SubscriptionsMenuFlyout.Items.Add(manageItem);
    }

    public async Task ActivateSubscriptionAsync(SubscriptionItem subscription)
    {
        // Returns early only when the URL is already active and sites are loaded, so picking the
        // active subscription again while the site list is empty reloads it.
        if (subscription.Url == App.ActiveSubUrl && App.Sites.Count > 0)
        {
            return;
        }

        try
        {
            // The active URL and every subscription's IsActive flag are saved before loading. An
            // empty result therefore still leaves the new URL recorded, while App.Sites keeps its
            // previous list. Menus, header and listeners are refreshed after any load that
            // returns; an exception skips the refresh and is swallowed.
            App.ActiveSubUrl = subscription.Url;
            App.Settings.SetActiveSubUrl(subscription.Url);
            foreach (var item in App.Subscriptions)
            {
                item.IsActive = item.Url == subscription.Url;
            }
            App.Settings.SaveSubscriptions(App.Subscriptions);

            var config = await App.CatVod.LoadSubscriptionAsync(subscription.Url, true);
            if (config != null && config.Sites.Count > 0)
            {
                subscription.SiteCount = config.Sites.Count;
                App.Sites = config.Sites;
                App.Settings.SaveSiteSources(App.Sites);

                // The saved site key wins if it is in the new list and not excluded; otherwise the
                // first non-excluded site is chosen, then the first site of any kind. Example:
                // sites [x (excluded), y] with the saved key absent gives y.
                var activeKey = App.Settings.GetActiveSiteKey();
                var savedSite = App.Sites.FirstOrDefault(s => s.Key == activeKey);
                if (savedSite != null && !IsExcludedSite(savedSite))
                {
                    App.ActiveSite = savedSite;
                }
                else
                {
                    App.ActiveSite = App.Sites.FirstOrDefault(s => !IsExcludedSite(s)) ?? App.Sites.FirstOrDefault();
                }
                App.Settings.SetActiveSiteKey(App.ActiveSite?.Key ?? LocalizedStrings.EmptyKey());
            }

            App.NotifySitesChanged();
            QueueSiteHeaderUpdate();
            BuildSiteMenu();
            BuildSubscriptionMenu();
        }
        catch { }
    }

    private void SiteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Only state, settings and the header are updated; SitesMenu_Click rebuilds the menu
        // before each showing, so the check mark follows then.
        if (sender is ToggleMenuFlyoutItem item && item.Tag is SiteSource site)
        {
            App.ActiveSite = site;
            App.Settings.SetActiveSiteKey(site.Key);
            App.NotifySitesChanged();
            QueueSiteHeaderUpdate();
        }
    }

    private void ExcludedSiteItem_Click(object sender, RoutedEventArgs e)
    {
        NavigateToSettingsSection(LocalizedStrings.SiteSettingsSection());
    }

    private void AddSubscriptionItem_Click(object sender, RoutedEventArgs e)
    {
        NavigateToSettings();
    }

    private async void SubscriptionMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // async void event handler; ActivateSubscriptionAsync already swallows its own exceptions.
        if (sender is ToggleMenuFlyoutItem item && item.Tag is SubscriptionItem subscription)
        {
            await ActivateSubscriptionAsync(subscription);
        }
    }

    private void ManageSubscriptionsItem_Click(object sender, RoutedEventArgs e)
    {
        NavigateToSettings();
    }

    private void SubscriptionsMenu_Click(object sender, RoutedEventArgs e)
    {
        // In IPTV mode the same flyout lists live categories instead of subscriptions. Either way
        // it is rebuilt right before ShowAt, so it reflects the current state.
        if (_isInIptvMode && _iptvPage != null)
        {
            BuildCategoryMenu();
            SubscriptionsMenuFlyout.ShowAt(SubscriptionsMenu);
            return;
        }
        BuildSubscriptionMenu();
        SubscriptionsMenuFlyout.ShowAt(SubscriptionsMenu);
    }

    private void SitesMenu_Click(object sender, RoutedEventArgs e)
    {
        // In IPTV mode the sites flyout lists the live page's visible channels instead.
        if (_isInIptvMode && _iptvPage != null)
        {
            BuildChannelMenu();
            SitesMenuFlyout.ShowAt(SitesMenu);
            return;
        }
        BuildSiteMenu();
        SitesMenuFlyout.ShowAt(SitesMenu);
    }

    #endregion

    #region 顶部导航栏直播控件

    /// <summary>
    /// Set together by SetIptvMode. _iptvPage is non-null only in IPTV mode, which the category and
    /// channel click handlers rely on.
    /// </summary>
    private bool _isInIptvMode;
    private IptvPage? _iptvPage;

    /// <summary>
    /// 切换标题栏的直播模式（直播页显示分类与频道）
    /// </summary>
    public void SetIptvMode(bool isIptvPage, IptvPage? iptvPage)
    {
        // Switches the title bar between its normal and live roles. In live mode the logo and site
        // dot give way to live icons, the tooltips describe categories and channels, and the
        // titles show the page's current category and channel. Leaving restores the logo, dot, app
        // title and tooltips, then queues a site header update to bring the site name back.
        _isInIptvMode = isIptvPage;
        _iptvPage = isIptvPage ? iptvPage : null;

        if (isIptvPage)
        {
            if (AppLogoImage != null)
                AppLogoImage.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            if (SubscriptionLiveIcon != null)
                SubscriptionLiveIcon.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            if (SitePlaceholderDot != null)
                SitePlaceholderDot.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            if (SiteLiveIcon != null)
                SiteLiveIcon.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

            ToolTipService.SetToolTip(SubscriptionsMenu, LocalizedStrings.IptvCategoryToolTip());
            ToolTipService.SetToolTip(SitesMenu, LocalizedStrings.IptvChannelToolTip());

            // A null page or category falls back to the default category name.
            string category = iptvPage?.CurrentCategory ?? LocalizedStrings.DefaultLiveCategory();
            string? channelName = iptvPage?.CurrentChannel?.ChannelName;
            SetIptvTitles(category, channelName);
            return;
        }

        if (AppLogoImage != null)
            AppLogoImage.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        if (SubscriptionLiveIcon != null)
            SubscriptionLiveIcon.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        if (SitePlaceholderDot != null)
            SitePlaceholderDot.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        if (SiteLiveIcon != null)
            SiteLiveIcon.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        // 恢复正常标题文字的显示
        if (CurrentSourceDisplayTextBlock != null)
            CurrentSourceDisplayTextBlock.Text = LocalizedStrings.AppTitle();

        ToolTipService.SetToolTip(SubscriptionsMenu, LocalizedStrings.SubscriptionToolTip());
        ToolTipService.SetToolTip(SitesMenu, LocalizedStrings.SiteToolTip());
        QueueSiteHeaderUpdate();
    }

    /// <summary>
    /// 更新直播分类与频道标题（从 IptvPage 调用）
    /// </summary>
    public void SetIptvTitles(string? category, string? channelName)
    {
        // Ignored outside IPTV mode, so calls arriving after leaving the live page don't overwrite
        // the site header. Blank category or channel values show default texts.
        if (!_isInIptvMode) return;

        if (CurrentSourceDisplayTextBlock != null)
            CurrentSourceDisplayTextBlock.Text = string.IsNullOrWhiteSpace(category) ? LocalizedStrings.DefaultLiveCategory() : category;
        if (CurrentSourceText != null)
            CurrentSourceText.Text = string.IsNullOrWhiteSpace(channelName) ? LocalizedStrings.NoChannelText() : channelName;
    }

    private void BuildCategoryMenu()
    {
        // Lists every category from the live page under a disabled header and checks the one equal
        // to the current category by string comparison. Nothing is built without both a flyout and
        // a live page.
        if (SubscriptionsMenuFlyout == null || _iptvPage == null) return;

        SubscriptionsMenuFlyout.Items.Clear();
        var toggleStyle = Application.Current.Resources.TryGetValue(LocalizedStrings.ToggleMenuItemStyleKey(), out var toggleStyleObj) ? toggleStyleObj as Style : null;
        var itemStyle = Application.Current.Resources.TryGetValue(LocalizedStrings.MenuItemStyleKey(), out var itemStyleObj) ? itemStyleObj as Style : null;

        var categories = _iptvPage.GetCategories();
        var currentCategory = _iptvPage.CurrentCategory;

        var header = new MenuFlyoutItem
        {
            Text = LocalizedStrings.CategoryMenuHeader(),
            IsEnabled = false,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        if (itemStyle != null) header.Style = itemStyle;
        SubscriptionsMenuFlyout.Items.Add(header);
        SubscriptionsMenuFlyout.Items.Add(new MenuFlyoutSeparator());

        foreach (var category in categories)
        {
            bool isCurrent = category == currentCategory;
            var item = new ToggleMenuFlyoutItem
            {
                Text = category,
                IsChecked = isCurrent,
                Tag = category,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            if (isCurrent)
            {
                if (Application.Current.Resources.TryGetValue(LocalizedStrings.AccentBrushKey(), out var brushObj) && brushObj is Brush brush)
                {
                    item.Foreground = brush;
                }
                item.FontWeight = FontWeights.SemiBold;
            }

            if (toggleStyle != null) item.Style = toggleStyle;
            item.Click += CategoryMenuItem_Click;
            SubscriptionsMenuFlyout.Items.Add(item);
        }
    }

    private void BuildChannelMenu()
    {
        // Lists the live page's visible channels under a disabled header showing their count, and
        // an empty list shows a disabled message. A label is the channel name, prefixed by its
        // number and a separator when it has one. The current channel is matched by name, so every
        // channel with that name is checked.
        if (SitesMenuFlyout == null || _iptvPage == null) return;

        SitesMenuFlyout.Items.Clear();
        var toggleStyle = Application.Current.Resources.TryGetValue(LocalizedStrings.ToggleMenuItemStyleKey(), out var toggleStyleObj) ? toggleStyleObj as Style : null;
        var itemStyle = Application.Current.Resources.TryGetValue(LocalizedStrings.MenuItemStyleKey(), out var itemStyleObj) ? itemStyleObj as Style : null;

        var channels = _iptvPage.GetVisibleChannels();
        var currentChannel = _iptvPage.CurrentChannel;

        var header = new MenuFlyoutItem
        {
            Text = $"{LocalizedStrings.ChannelCountPrefix()}{channels.Count}{LocalizedStrings.ChannelCountSuffix()}",
            IsEnabled = false,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        if (itemStyle != null) header.Style = itemStyle;
        SitesMenuFlyout.Items.Add(header);
        SitesMenuFlyout.Items.Add(new MenuFlyoutSeparator());

        if (channels.Count == 0)
        {
            var emptyItem = new MenuFlyoutItem
            {
                Text = LocalizedStrings.NoChannelsText(),
                IsEnabled = false,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            if (itemStyle != null) emptyItem.Style = itemStyle;
            SitesMenuFlyout.Items.Add(emptyItem);
            return;
        }

        int index = 0;
        foreach (var channel in channels)
        {
            // index++ compares before incrementing, so the channels at index 0 through 80 (81
            // items) are added. When an 82nd channel exists, a disabled item reporting
            // channels.Count - 80 ends the list; with 100 channels, 81 are listed.
            if (index++ > 80)
            {
                var moreItem = new MenuFlyoutItem
                {
                    Text = $"{LocalizedStrings.MoreChannelsPrefix()}{channels.Count - 80}{LocalizedStrings.MoreChannelsSuffix()}",
                    IsEnabled = false,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                if (itemStyle != null) moreItem.Style = itemStyle;
                SitesMenuFlyout.Items.Add(moreItem);
                return;
            }

            bool isCurrent = currentChannel != null && channel.ChannelName == currentChannel.ChannelName;
            var item = new ToggleMenuFlyoutItem
            {
                Text = string.IsNullOrEmpty(channel.ChannelNo)
                    ? channel.ChannelName
                    : channel.ChannelNo + LocalizedStrings.ChannelNoSeparator() + channel.ChannelName,
                IsChecked = isCurrent,
                Tag = channel,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            if (isCurrent)
            {
                if (Application.Current.Resources.TryGetValue(LocalizedStrings.AccentBrushKey(), out var brushObj) && brushObj is Brush brush)
                {
                    item.Foreground = brush;
                }
                item.FontWeight = FontWeights.SemiBold;
            }

            if (toggleStyle != null) item.Style = toggleStyle;
            item.Click += ChannelMenuItem_Click;
            SitesMenuFlyout.Items.Add(item);
        }
    }

    private void CategoryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleMenuFlyoutItem item && item.Tag is string category)
        {
            // After the live page changes category, the titles reread its current channel rather
            // than keeping the previous one.
            _iptvPage!.SetCategory(category);
            SetIptvTitles(category, _iptvPage.CurrentChannel?.ChannelName);
        }
    }

    private void ChannelMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleMenuFlyoutItem item && item.Tag is LiveChannelItem channel)
        {
            _iptvPage!.SelectChannel(channel);
            SetIptvTitles(_iptvPage.CurrentCategory, channel.ChannelName);
        }
    }

    private void SitesMenuFlyout_Opened(object? sender, object e)
    {
        AdjustMenuFlyoutHeights(SitesMenuFlyout);
    }

    private void SubscriptionsMenuFlyout_Opened(object? sender, object e)
    {
        AdjustMenuFlyoutHeights(SubscriptionsMenuFlyout);
    }

    private void AdjustMenuFlyoutHeights(MenuFlyout? flyout)
    {
        try
        {
            // Caps the height of every open menu flyout presenter under the window's XamlRoot. The
            // cap is the root height minus 70, kept within 200-450: 850 gives 780 and then 450,
            // while a 240-high window gives 170 and then 200. A presenter nested inside a popup's
            // child is found by depth-first search.
            double overflow = 70.0;
            double rootHeight = (RootGrid?.ActualHeight ?? 850.0) - overflow;
            double maxMenuHeight = Math.Max(200.0, Math.Min(450.0, rootHeight));

            if (RootGrid?.XamlRoot != null)
            {
                var popups = VisualTreeHelper.GetOpenPopupsForXamlRoot(RootGrid.XamlRoot);
                foreach (var popup in popups)
                {
                    if (popup.Child is MenuFlyoutPresenter presenter)
                    {
                        presenter.MaxHeight = maxMenuHeight;
                    }
                    else if (popup.Child != null)
                    {
                        var innerPresenter = FindChild<MenuFlyoutPresenter>(popup.Child);
                        if (innerPresenter != null)
                        {
                            innerPresenter.MaxHeight = maxMenuHeight;
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }

    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first, pre-order search of the visual tree: each child is tested before its own
        // children, and the first match wins. Only elements already in the tree are found, so
        // template parts appear only after the template has been applied.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found)
                return found;

            var nested = FindChild<T>(child);
            if (nested != null)
                return nested;
        }

        return null;
    }

    private static T? FindChild<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        // Same walk, matching both type and Name; when several elements share the name, the first
        // in pre-order is returned.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found && found.Name == name)
                return found;

            var nested = FindChild<T>(child, name);
            if (nested != null)
                return nested;
        }

        return null;
    }

    #endregion
}
