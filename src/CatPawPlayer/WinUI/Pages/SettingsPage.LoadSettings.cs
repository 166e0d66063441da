using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using Windows.Graphics;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using App.Configuration;
using WinRT.Interop;

namespace CatPawPlayer.WinUI.Pages
{
    /// <summary>
    /// 设置页面
    /// </summary>
    public sealed partial class SettingsPage : Page
    {
        private readonly ObservableCollection<SubscriptionItem> subscriptionItems = new ObservableCollection<SubscriptionItem>();
        private readonly ObservableCollection<SiteSource> siteSources = new ObservableCollection<SiteSource>();
        private readonly ObservableCollection<LiveSourceItem> liveSourceItems = new ObservableCollection<LiveSourceItem>();
        private readonly ObservableCollection<MediaServerConfig> mediaServerConfigs = new ObservableCollection<MediaServerConfig>();
        private readonly UpdateService updateService = new UpdateService();

        /// <summary>
        /// The four collections are bound before LoadSettings so the refresh calls fill lists that
        /// are already attached; a null check covers each list element that may be absent from the
        /// markup.
        /// </summary>
        public SettingsPage()
        {
            this.InitializeComponent();
            ApplyOptionTags();
            if (ProfileList != null) ProfileList.ItemsSource = liveSourceItems;
            if (HistoryList != null) HistoryList.ItemsSource = mediaServerConfigs;
            if (ThemeList != null) ThemeList.ItemsSource = subscriptionItems;
            if (ShortcutList != null) ShortcutList.ItemsSource = siteSources;
            LoadSettings();
            RefreshSubscriptionsView();
            RefreshLiveSources();
            RefreshMediaServers();
            UpdateIconPreview();
            ApplyLocalizedText();
            
            // 监听语言变化
            Localization.LanguageChanged += QueueRefresh;
        }

        /// <summary>
        /// Settings are read again on every navigation because other pages can change them while
        /// this cached instance is not shown; the icon preview is refreshed only in the
        /// constructor.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            
            // 刷新设置页面的状态
            LoadSettings();
            RefreshSubscriptionsView();
            RefreshLiveSources();
            RefreshMediaServers();
            ApplyLocalizedText();
            if (e.Parameter as string == Resources2.LocalizedStrings.SiteSettingsSection()) ExpandAndScrollIntoView();
        }

        /// <summary>
        /// Gives the options whose values the code holds only as hidden strings their values, at the
        /// positions LoadSettings selects them by; the markup carries the options with plain values.
        /// </summary>
        private void ApplyOptionTags()
        {
            SortNameOption.Tag = Resources2.LocalizedStrings.Bb();
            SortDateOption.Tag = Resources2.LocalizedStrings.BB();
            TagModeAllOption.Tag = Resources2.LocalizedStrings.aX();
            TagModeAnyOption.Tag = Resources2.LocalizedStrings.iN();
            ThemeLightOption.Tag = Resources2.LocalizedStrings.ax();
            ThemeDarkOption.Tag = Resources2.LocalizedStrings.uV();
            ThemeSystemOption.Tag = Resources2.LocalizedStrings.Qy();
            // 外部播放器类型、缓存档位、首页横幅来源、弹幕来源
            ((ComboBoxItem)UnitCombo.Items[0]).Tag = Resources2.LocalizedStrings.OV();
            ((ComboBoxItem)UnitCombo.Items[1]).Tag = Resources2.LocalizedStrings.Pc();
            ((ComboBoxItem)UnitCombo.Items[2]).Tag = Resources2.LocalizedStrings.Qx();
            ((ComboBoxItem)UnitCombo.Items[3]).Tag = Resources2.LocalizedStrings.Pd();
            ((ComboBoxItem)PriorityCombo.Items[0]).Tag = Resources2.LocalizedStrings.OZ();
            ((ComboBoxItem)PriorityCombo.Items[1]).Tag = Resources2.LocalizedStrings.OY();
            ((ComboBoxItem)PriorityCombo.Items[2]).Tag = Resources2.LocalizedStrings.Oy();
            ((ComboBoxItem)DecoderCombo.Items[1]).Tag = Resources2.LocalizedStrings.Qg();
            ((ComboBoxItem)CacheSizeCombo.Items[0]).Tag = Resources2.LocalizedStrings.QZ();
            ((ComboBoxItem)CacheSizeCombo.Items[1]).Tag = Resources2.LocalizedStrings.UK();
        }

        private void LoadSettings()
        {
            // IsUpdating stays true until the last line so that setting IsOn, SelectedIndex and
            // IsChecked below does not run the change handlers, which would write the values being
            // loaded straight back to settings. An exception before the end would leave it true
            // and mute every handler, so only the version and build steps are wrapped in try.
            IsUpdating = true;
            
            var settings = App.Settings.LoadSettings();

            // 播放器设置
            MinimizeToggle.IsOn = settings.UseExternalMpv;
            // The two panels are mutually exclusive: the internal player panel shows only when the
            // external player is off, and the external player panel only when it is on.
            RetryPanel.Visibility = settings.UseExternalMpv
                ? Visibility.Collapsed
                : Visibility.Visible;
            TimeoutPanel.Visibility = settings.UseExternalMpv
                ? Visibility.Visible
                : Visibility.Collapsed;

            // 设置播放器引擎下拉框
            var engine = settings.InternalPlayerEngine ?? Resources2.LocalizedStrings.Qx();
            // When no item Tag matches the saved engine, the first item is selected, so an unknown
            // stored value shows as item 0 without being rewritten in settings.
            int engineIndex = 0;
            for (int i = 0; i < StartupPageCombo.Items.Count; i++)
            {
                if (StartupPageCombo.Items[i] is ComboBoxItem item)
                {
                    if (string.Equals(item.Tag?.ToString(), engine, StringComparison.OrdinalIgnoreCase))
                    {
                        engineIndex = i;
                        break;
                    }
                }
            }
            StartupPageCombo.SelectedIndex = engineIndex;

            StartupToggle.IsOn = settings.EnablePlayerCache;

            // 设置播放器缓存大小下拉框
            var cacheSize = settings.PlayerCacheSize ?? Resources2.LocalizedStrings.OZ();
            int cacheIndex = 0;
            for (int i = 0; i < PriorityCombo.Items.Count; i++)
            {
                if (PriorityCombo.Items[i] is ComboBoxItem item)
                {
                    if (string.Equals(item.Tag?.ToString(), cacheSize, StringComparison.OrdinalIgnoreCase))
                    {
                        cacheIndex = i;
                        break;
                    }
                }
            }
            PriorityCombo.SelectedIndex = cacheIndex;
            // The cache size list is editable only while the cache toggle is on;
            // OnPlayerCacheToggled keeps the same rule after load.
            PriorityCombo.IsEnabled = settings.EnablePlayerCache;

            var preloadValue = settings.PreloadNextEpisodePercent;
            // Item 3 is the fallback when no Tag parses to within 0.01 of the saved percentage;
            // Tags are parsed with the invariant culture so that a "." decimal reads the same
            // under any system locale.
            int preloadIndex = 3;
            for (int i = 0; i < ThreadsCombo.Items.Count; i++)
            {
                if (ThreadsCombo.Items[i] is ComboBoxItem item)
                {
                    if (double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var value) &&
                        Math.Abs(value - preloadValue) < 0.01)
                    {
                        preloadIndex = i;
                        break;
                    }
                }
            }
            ThreadsCombo.SelectedIndex = preloadIndex;

            // 外部播放器类型
            var externalType = settings.ExternalPlayerType ?? Resources2.LocalizedStrings.OV();

            // 设置下拉框选中项
            int selectedIndex = 0;
            for (int i = 0; i < UnitCombo.Items.Count; i++)
            {
                if (UnitCombo.Items[i] is ComboBoxItem item)
                {
                    if (string.Equals(item.Tag?.ToString(), externalType, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }
            UnitCombo.SelectedIndex = selectedIndex;

            // 加载路径
            var path = settings.GetPlayerPath(externalType);
            TimeoutBox.Text = path;
            UpdatePlayerPathStatus(path, externalType);

            // 外观设置 - 主题
            var theme = settings.Theme;
            // The theme is compared with ordinal, case-sensitive equality, unlike the combo
            // lookups; any value not matching the first two, including null, selects the third
            // option.
            if (theme == Resources2.LocalizedStrings.Bb())
            {
            SortOptions.SelectedIndex = 0;
                if (SortNameOption != null) SortNameOption.IsChecked = true;
            }
            else if (theme == Resources2.LocalizedStrings.BB())
            {
                SortOptions.SelectedIndex = 1;
                if (SortDateOption != null) SortDateOption.IsChecked = true;
            }
            else // System
            {
                SortOptions.SelectedIndex = 2;
                if (SortSizeOption != null) SortSizeOption.IsChecked = true;
            }

            // 外观设置 - 语言
            var language = settings.Language;
            // Only an exact match with the secondary language, ignoring case, selects option 1;
            // null or any other value selects option 0.
            var isEnglish = string.Equals(language, Resources2.LocalizedStrings.iN(), StringComparison.OrdinalIgnoreCase);
            TagModeOptions.SelectedIndex = isEnglish ? 1 : 0;
            if (TagModeAllOption != null) TagModeAllOption.IsChecked = !isEnglish;
            if (TagModeAnyOption != null) TagModeAnyOption.IsChecked = isEnglish;
            
            // 外观设置 - 主题色
            ApplyAccentColor(settings.AccentColor);
            UpdateAppIconStyleSelection(settings.AppIconStyle);
            LowLatencyToggle.IsOn = settings.ShowCardSubtitle;
            VsyncToggle.IsOn = settings.ShowCardBadge;
            HardwareDecodeToggle.IsOn = settings.ShowHeroBanner;
            HeroBannerSourcePanel.Visibility = settings.ShowHeroBanner ? Visibility.Visible : Visibility.Collapsed;
            var heroSource = settings.HeroBannerSource ?? Resources2.LocalizedStrings.aR();
            for (int i = 0; i < DecoderCombo.Items.Count; i++)
            {
                if (DecoderCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), heroSource, StringComparison.OrdinalIgnoreCase))
                {
                    DecoderCombo.SelectedIndex = i;
                    break;
                }
            }
            // SelectedIndex is -1 when nothing matched; the first item is then chosen, and a combo
            // with no items keeps -1.
            if (DecoderCombo.SelectedIndex < 0 && DecoderCombo.Items.Count > 0)
            {
                DecoderCombo.SelectedIndex = 0;
            }

            // 元数据刮削设置
            var metadataProvider = settings.MetadataProvider?.ToUpperInvariant();
            if (metadataProvider == Resources2.LocalizedStrings.uV())
            {
                QualityOptions.SelectedIndex = 1;
                if (ThemeDarkOption != null) ThemeDarkOption.IsChecked = true;
            }
            else if (metadataProvider == Resources2.LocalizedStrings.Qy())
            {
                QualityOptions.SelectedIndex = 2;
                if (ThemeSystemOption != null) ThemeSystemOption.IsChecked = true;
            }
            else
            {
                QualityOptions.SelectedIndex = 0;
                if (ThemeLightOption != null) ThemeLightOption.IsChecked = true;
            }
            // Visibility uses a case-insensitive comparison of the raw setting, so it agrees with
            // the selection above only for values whose upper-case form equals the constant.
            var isTmdb = string.Equals(settings.MetadataProvider, Resources2.LocalizedStrings.Qy(), StringComparison.OrdinalIgnoreCase);
            QualityPanel.Visibility = isTmdb ? Visibility.Visible : Visibility.Collapsed;
            
            UserAgentBox.Text = settings.TmdbApiKey ?? string.Empty;
            
            var baseUrl = settings.TmdbApiBaseUrl ?? Resources2.LocalizedStrings.QX();
            int apiIndex = -1;
            
            for (int i = 0; i < SubtitleCombo.Items.Count; i++)
            {
                if (SubtitleCombo.Items[i] is ComboBoxItem item)
                {
                    // 将 object 转换为 string 再比较
                    if (string.Equals(item.Content?.ToString(), baseUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        apiIndex = i;
                        break;
                    }
                }
            }

            if (apiIndex >= 0)
            {
                SubtitleCombo.SelectedIndex = apiIndex;
            }
            else
            {
                // 如果是自定义的，清空选中状态，并填入输入框
                SubtitleCombo.SelectedIndex = -1;
                SubtitleCombo.Text = baseUrl;
            }

            ResumeToggle.IsOn = settings.ShowEpisodeOverview;
            AutoPlayToggle.IsOn = settings.UseTmdbLogo;

            // 弹幕设置
            PrefetchToggle.IsOn = settings.EnableDanmaku;
            NotifyTitlePanel.Visibility = settings.EnableDanmaku ? Visibility.Visible : Visibility.Collapsed;

            // API 主配置
            CacheDirBox.Text = settings.DanmakuApiName ?? Resources2.LocalizedStrings.av();
            CacheLimitBox.Text = settings.DanmakuApiUrl ?? Resources2.LocalizedStrings.av();

            // API 辅配置
            BitrateBox.Text = settings.DanmakuApiName2 ?? Resources2.LocalizedStrings.av();
            BufferBox.Text = settings.DanmakuApiUrl2 ?? Resources2.LocalizedStrings.av();

            // 來源優先級
            var srcPref = settings.DanmakuSourcePreference ?? Resources2.LocalizedStrings.QZ();
            for (int i = 0; i < CacheSizeCombo.Items.Count; i++)
            {
                if (CacheSizeCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), srcPref, StringComparison.OrdinalIgnoreCase))
                {
                    CacheSizeCombo.SelectedIndex = i;
                    break;
                }
            }
            if (CacheSizeCombo.SelectedIndex < 0)
                CacheSizeCombo.SelectedIndex = 0;

            // The stored opacity is a fraction; for example 0.55 becomes 55 after truncation, and
            // the result is held within 10 to 100, so 0.05 shows as 10.
            VolumeSlider.Value = Math.Clamp((int)(settings.DanmakuOpacity * 100), 10, 100);
            VolumeLabel.Text = $"{(int)VolumeSlider.Value}{Resources2.LocalizedStrings.Uc()}";

            // The Tag is compared with the number's current-culture text, so Tags must match
            // ToString output exactly; item 1 is the fallback.
            var fontSize = settings.DanmakuFontSize.ToString();
            for (int i = 0; i < FontCombo.Items.Count; i++)
            {
                if (FontCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), fontSize, StringComparison.OrdinalIgnoreCase))
                {
                    FontCombo.SelectedIndex = i;
                    break;
                }
            }
            if (FontCombo.SelectedIndex < 0)
                FontCombo.SelectedIndex = 1;

            var danmakuArea = settings.DanmakuArea ?? Resources2.LocalizedStrings.hS(); ;
            for (int i = 0; i < RegionCombo.Items.Count; i++)
            {
                if (RegionCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), danmakuArea, StringComparison.OrdinalIgnoreCase))
                {
                    RegionCombo.SelectedIndex = i;
                    break;
                }
            }
            if (RegionCombo.SelectedIndex < 0)
                RegionCombo.SelectedIndex = 3;

            // Two forms are tried: one formatted with the given pattern in the invariant culture,
            // and the plain ToString form, so a Tag written either way matches.
            var danmakuSpeed = settings.DanmakuSpeed.ToString(Resources2.LocalizedStrings.TA(), System.Globalization.CultureInfo.InvariantCulture);
            for (int i = 0; i < LanguageCombo.Items.Count; i++)
            {
                if (LanguageCombo.Items[i] is ComboBoxItem item &&
                    (string.Equals(item.Tag?.ToString(), danmakuSpeed, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(item.Tag?.ToString(), settings.DanmakuSpeed.ToString(), StringComparison.OrdinalIgnoreCase)))
                {
                    LanguageCombo.SelectedIndex = i;
                    break;
                }
            }
            if (LanguageCombo.SelectedIndex < 0)
                LanguageCombo.SelectedIndex = 1;

            ExportTagsCheck.IsChecked = settings.DanmakuFilterTop;
            ExportHistoryCheck.IsChecked = settings.DanmakuFilterBottom;
            ExportSettingsCheck.IsChecked = settings.DanmakuFilterColor;

            // 字幕设置
            NotifySoundToggle.IsOn = settings.EnableSubtitles;
            NotifyPanel.Visibility = settings.EnableSubtitles ? Visibility.Visible : Visibility.Collapsed;

            var subFontSize = settings.SubtitleFontSize.ToString();
            for (int i = 0; i < NotifyDurationCombo.Items.Count; i++)
            {
                if (NotifyDurationCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), subFontSize, StringComparison.OrdinalIgnoreCase))
                {
                    NotifyDurationCombo.SelectedIndex = i;
                    break;
                }
            }
            if (NotifyDurationCombo.SelectedIndex < 0)
                NotifyDurationCombo.SelectedIndex = 1;

            var subColor = settings.SubtitleColor ?? Resources2.LocalizedStrings.HZ();
            for (int i = 0; i < NotifyCombo.Items.Count; i++)
            {
                if (NotifyCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), subColor, StringComparison.OrdinalIgnoreCase))
                {
                    NotifyCombo.SelectedIndex = i;
                    break;
                }
            }
            if (NotifyCombo.SelectedIndex < 0)
                NotifyCombo.SelectedIndex = 0;

            // 片头片尾
            ConfirmDeleteToggle.IsOn = settings.AutoSkipIntro;
            ShowHiddenToggle.IsOn = settings.AutoSkipOutro;

            // 片头片尾数据库
            var introOutroDb = settings.IntroOutroDatabase ?? Resources2.LocalizedStrings.dh();
            for (int i = 0; i < SortCombo.Items.Count; i++)
            {
                if (SortCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), introOutroDb, StringComparison.OrdinalIgnoreCase))
                {
                    SortCombo.SelectedIndex = i;
                    break;
                }
            }
            if (SortCombo.SelectedIndex < 0)
                SortCombo.SelectedIndex = 0;
            
            // 更新版本显示
            try
            {
                var ver = typeof(CatPawPlayer.WinUI.App).Assembly.GetName().Version;
                // The version string uses only Major, Minor and Build, dropping Revision; a null
                // version shows a fixed text instead.
                var verString = ver is null ? Resources2.LocalizedStrings.uv() : $"{ver.Major}{Resources2.LocalizedStrings.hz()}{ver.Minor}{Resources2.LocalizedStrings.hz()}{ver.Build}";
                ProxyDetailText.Text = Localization.IsEnglish
                    ? Resources2.LocalizedStrings.uX() + verString + Resources2.LocalizedStrings.ux()
                    : Resources2.LocalizedStrings.uW() + verString + Resources2.LocalizedStrings.uw();
            }
            catch
            {
            }

            // 构建信息
            try
            {
                if (ProxyLabel != null)
                {
                    ProxyLabel.Text = global::CatPawPlayer.WinUI.Services.RemoteGuardService.GetDeviceId();
                }
            }
            catch { }
            
            IsUpdating = false;
        }

        /// <summary>
        /// 获取当前选中的播放器类型
        /// </summary>
        private string GetSelectedPlayerType()
        {
            if (UnitCombo?.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                // An item Tag whose ToString returns null falls back to the same default as having
                // no selection.
                return item.Tag.ToString() ?? Resources2.LocalizedStrings.OV();
            }
            return Resources2.LocalizedStrings.OV();
        }

        /// <summary>
        /// 根据播放器类型获取显示名称
        /// </summary>
        private string GetPlayerDisplayName(string playerType)
        {
            // Known types map to their display names; every unrecognised type, including an empty
            // one, maps to a single generic name.
            if (playerType == Resources2.LocalizedStrings.OV()) return Resources2.LocalizedStrings.OV();
            if (playerType == Resources2.LocalizedStrings.Pc()) return Resources2.LocalizedStrings.Pc();
            if (playerType == Resources2.LocalizedStrings.Qx()) return Resources2.LocalizedStrings.Qx();
            if (playerType == Resources2.LocalizedStrings.Pd()) return Resources2.LocalizedStrings.uY();
            return Resources2.LocalizedStrings.uy();
        }

        /// <summary>
        /// 更新播放器路径状态显示
        /// </summary>
        private void UpdatePlayerPathStatus(string? path, string playerType = "")
        {
            // An empty type means the caller did not pass one, so the current combo selection is
            // used instead.
            if (string.IsNullOrEmpty(playerType))
            {
                playerType = GetSelectedPlayerType();
            }
            
            var playerName = GetPlayerDisplayName(playerType);
            var isEnglish = Localization.IsEnglish;
            
            // The apply button is enabled only when the path names an existing file; an empty path
            // and a missing file both disable it and differ only in message and colour.
            if (string.IsNullOrWhiteSpace(path))
            {
                TimeoutLabel.Text = isEnglish
                ? Resources2.LocalizedStrings.VA() + playerName + Resources2.LocalizedStrings.Va()
                : Resources2.LocalizedStrings.uZ() + playerName + Resources2.LocalizedStrings.uz();
                // The brushes are looked up by key in application resources; a missing key throws
                // here.
                TimeoutLabel.Foreground = (Brush)Application.Current.Resources[Resources2.LocalizedStrings.rF()];
                TimeoutApplyButton.IsEnabled = false;
            }
            else if (File.Exists(path))
            {
                TimeoutLabel.Text = isEnglish
                    ? Resources2.LocalizedStrings.VC() + playerName + Resources2.LocalizedStrings.Vc()
                    : Resources2.LocalizedStrings.VB() + playerName + Resources2.LocalizedStrings.Vb();
                TimeoutLabel.Foreground = (Brush)Application.Current.Resources[Resources2.LocalizedStrings.VD()];
                TimeoutApplyButton.IsEnabled = true;
            }
            else
            {
                TimeoutLabel.Text = isEnglish
                    ? Resources2.LocalizedStrings.Ve() + playerName + Resources2.LocalizedStrings.VF()
                    : Resources2.LocalizedStrings.Vd() + playerName + Resources2.LocalizedStrings.VE();
                TimeoutLabel.Foreground = (Brush)Application.Current.Resources[Resources2.LocalizedStrings.Vf()];
                TimeoutApplyButton.IsEnabled = false;
            }
        }

        private void OnLanguagePrimaryChecked(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            // The radio group index is synced to the choice before saving so the two stay
            // consistent when the handler is raised without the group having changed.
            if (TagModeOptions != null && TagModeOptions.SelectedIndex != 0)
            {
                TagModeOptions.SelectedIndex = 0;
            }
            var settings = App.Settings.LoadSettings();
            // Saving and ApplyLanguage run only when the language actually changes, so rechecking
            // the current option does not re-raise the language change.
            if (settings.Language != Resources2.LocalizedStrings.aX())
            {
                settings.Language = Resources2.LocalizedStrings.aX();
                App.Settings.SaveSettings(settings);
                Localization.ApplyLanguage(Resources2.LocalizedStrings.aX());
            }
        }

        private void OnLanguageSecondaryChecked(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            if (TagModeOptions != null && TagModeOptions.SelectedIndex != 1)
            {
                TagModeOptions.SelectedIndex = 1;
            }
            var settings = App.Settings.LoadSettings();
            if (settings.Language != Resources2.LocalizedStrings.iN())
            {
                settings.Language = Resources2.LocalizedStrings.iN();
                App.Settings.SaveSettings(settings);
                Localization.ApplyLanguage(Resources2.LocalizedStrings.iN());
            }
        }

        // 播放器引擎选择
        private void OnPlayerEngineSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            // An item without a Tag, or no selection, saves the default engine rather than null.
            var engine = (StartupPageCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? Resources2.LocalizedStrings.Qx();
            var settings = App.Settings.LoadSettings();
            settings.InternalPlayerEngine = engine;
            App.Settings.SaveSettings(settings);
        }

        private void OnPlayerCacheToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            
            var settings = App.Settings.LoadSettings();
            settings.EnablePlayerCache = StartupToggle.IsOn;
            App.Settings.SaveSettings(settings);

            // 启用/禁用缓存大小下拉框
            if (PriorityCombo != null)
            {
                // The list is enabled from the toggle value just saved, matching the rule applied
                // in LoadSettings.
                PriorityCombo.IsEnabled = StartupToggle.IsOn;
            }
        }

        private void OnPlayerCacheSizeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            // No selection saves the default size, so settings never receive a null cache size
            // from this handler.
            var cacheSize = (PriorityCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? Resources2.LocalizedStrings.OZ();
            var settings = App.Settings.LoadSettings();
            settings.PlayerCacheSize = cacheSize;
            App.Settings.SaveSettings(settings);
        }
    }
}
