/*
 * Fills the settings page's controls from the stored settings and writes single changes back when
 * the user edits the player engine, the cache or the language. The constructor tags option items
 * via ApplyOptionTags, binds the four observable collections to their lists, then runs
 * LoadSettings and the refresh helpers. OnNavigatedTo repeats the load each time the page is
 * shown. LoadSettings raises IsUpdating while it fills controls, and every change handler shown
 * returns early while it is set, so populating a control does not save its value back. Each
 * handler reloads the settings object, changes one field and saves it at once.
 */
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
        /// <summary>
        /// These four collections become the ItemsSource of SubscriptionList, SiteList,
        /// LiveSourceList and MediaServerList in the constructor. Because the fields are readonly,
        /// later refreshes can only change their contents, never swap in a new instance the lists
        /// would not see.
        /// </summary>
        private readonly ObservableCollection<SubscriptionItem> subscriptionItems = new ObservableCollection<SubscriptionItem>();
        private readonly ObservableCollection<SiteSource> siteSources = new ObservableCollection<SiteSource>();
        private readonly ObservableCollection<LiveSourceItem> liveSourceItems = new ObservableCollection<LiveSourceItem>();
        private readonly ObservableCollection<MediaServerConfig> mediaServerConfigs = new ObservableCollection<MediaServerConfig>();
        private readonly UpdateService updateService = new UpdateService();

        public SettingsPage()
        {
            this.InitializeComponent();
            // This must run before LoadSettings, which chooses combo and radio selections by
            // comparing stored values with these Tags; without it, those lookups would fall
            // through to their default indices.
            ApplyOptionTags();
            // Each list is bound only if the named element exists, so a missing element skips its
            // binding instead of throwing.
            if (LiveSourceList != null) LiveSourceList.ItemsSource = liveSourceItems;
            if (MediaServerList != null) MediaServerList.ItemsSource = mediaServerConfigs;
            if (SubscriptionList != null) SubscriptionList.ItemsSource = subscriptionItems;
            if (SiteList != null) SiteList.ItemsSource = siteSources;
            // Controls are filled first, then the bound collections are refreshed, then text is
            // localised, so the localised text is applied over the values just loaded.
            LoadSettings();
            RefreshSubscriptionsView();
            RefreshLiveSources();
            RefreshMediaServers();
            UpdateIconPreview();
            ApplyLocalizedText();
            
            // 监听语言变化
            Localization.LanguageChanged += QueueRefresh;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            
            // 刷新设置页面的状态
            LoadSettings();
            // Settings can change on other pages, so every navigation reloads from storage rather
            // than trusting what the constructor loaded.
            RefreshSubscriptionsView();
            RefreshLiveSources();
            RefreshMediaServers();
            ApplyLocalizedText();
            // The navigation parameter is compared exactly with the string from
            // SiteSettingsSection(); only on a match does the page expand that section and scroll
            // it into view. Any other parameter, or a non-string one, is ignored.
            if (e.Parameter as string == Resources2.LocalizedStrings.SiteSettingsSection()) ExpandAndScrollIntoView();
        }

        /// <summary>
        /// Gives the options whose values the code holds only as hidden strings their values, at the
        /// positions LoadSettings selects them by; the markup carries the options with plain values.
        /// </summary>
        private void ApplyOptionTags()
        {
            // Only item 1 of HeroBannerSourceCombo gets a Tag here, so the other items keep
            // whatever Tag the markup gives them.
            ThemeLightOption.Tag = Resources2.LocalizedStrings.Bb();
            ThemeDarkOption.Tag = Resources2.LocalizedStrings.BB();
            LanguagePrimaryOption.Tag = Resources2.LocalizedStrings.aX();
            LanguageEnglishOption.Tag = Resources2.LocalizedStrings.iN();
            MetadataDefaultOption.Tag = Resources2.LocalizedStrings.ax();
            MetadataDoubanOption.Tag = Resources2.LocalizedStrings.uV();
            MetadataTmdbOption.Tag = Resources2.LocalizedStrings.Qy();
            // 外部播放器类型、缓存档位、首页横幅来源、弹幕来源
            ((ComboBoxItem)ExternalPlayerTypeCombo.Items[0]).Tag = Resources2.LocalizedStrings.OV();
            ((ComboBoxItem)ExternalPlayerTypeCombo.Items[1]).Tag = Resources2.LocalizedStrings.Pc();
            ((ComboBoxItem)ExternalPlayerTypeCombo.Items[2]).Tag = Resources2.LocalizedStrings.Qx();
            ((ComboBoxItem)ExternalPlayerTypeCombo.Items[3]).Tag = Resources2.LocalizedStrings.Pd();
            ((ComboBoxItem)PlayerCacheSizeCombo.Items[0]).Tag = Resources2.LocalizedStrings.OZ();
            ((ComboBoxItem)PlayerCacheSizeCombo.Items[1]).Tag = Resources2.LocalizedStrings.OY();
            ((ComboBoxItem)PlayerCacheSizeCombo.Items[2]).Tag = Resources2.LocalizedStrings.Oy();
            ((ComboBoxItem)HeroBannerSourceCombo.Items[1]).Tag = Resources2.LocalizedStrings.Qg();
            ((ComboBoxItem)DanmakuSourceCombo.Items[0]).Tag = Resources2.LocalizedStrings.QZ();
            ((ComboBoxItem)DanmakuSourceCombo.Items[1]).Tag = Resources2.LocalizedStrings.UK();
        }

        private void LoadSettings()
        {
            // While this flag is set the change handlers return at once; without it, each
            // SelectedIndex or IsOn assignment below would fire a handler that saves the value
            // straight back.
            IsUpdating = true;
            
            var settings = App.Settings.LoadSettings();

            // 播放器设置
            UseExternalPlayerToggle.IsOn = settings.UseExternalMpv;
            // The internal and external panels are always set to opposite visibilities, so exactly
            // one of them shows.
            InternalPlayerPanel.Visibility = settings.UseExternalMpv
                ? Visibility.Collapsed
                : Visibility.Visible;
            ExternalPlayerPanel.Visibility = settings.UseExternalMpv
                ? Visibility.Visible
                : Visibility.Collapsed;

            // 设置播放器引擎下拉框
            var engine = settings.InternalPlayerEngine ?? Resources2.LocalizedStrings.Qx();
            // Each combo loop below follows the same pattern: compare item Tags with the stored
            // value, ignoring case, and keep the first match. If the engine setting is null, the
            // value returned by Qx() is used; if no Tag matches, index 0 stays selected.
            int engineIndex = 0;
            for (int i = 0; i < PlayerEngineCombo.Items.Count; i++)
            {
                if (PlayerEngineCombo.Items[i] is ComboBoxItem item)
                {
                    if (string.Equals(item.Tag?.ToString(), engine, StringComparison.OrdinalIgnoreCase))
                    {
                        engineIndex = i;
                        break;
                    }
                }
            }
            PlayerEngineCombo.SelectedIndex = engineIndex;

            PlayerCacheToggle.IsOn = settings.EnablePlayerCache;

            // 设置播放器缓存大小下拉框
            var cacheSize = settings.PlayerCacheSize ?? Resources2.LocalizedStrings.OZ();
            int cacheIndex = 0;
            for (int i = 0; i < PlayerCacheSizeCombo.Items.Count; i++)
            {
                if (PlayerCacheSizeCombo.Items[i] is ComboBoxItem item)
                {
                    if (string.Equals(item.Tag?.ToString(), cacheSize, StringComparison.OrdinalIgnoreCase))
                    {
                        cacheIndex = i;
                        break;
                    }
                }
            }
            PlayerCacheSizeCombo.SelectedIndex = cacheIndex;
            // The size combo is enabled only while caching is on; OnPlayerCacheToggled keeps this
            // in step after load.
            PlayerCacheSizeCombo.IsEnabled = settings.EnablePlayerCache;

            var preloadValue = settings.PreloadNextEpisodePercent;
            // Unlike the other combos, this one falls back to index 3. Tags are parsed as
            // invariant-culture numbers and match within 0.01: a stored 0.905 matches a Tag of
            // "0.9" (difference 0.005), but 0.92 does not. A Tag that fails to parse is skipped.
            int preloadIndex = 3;
            for (int i = 0; i < PreloadPercentCombo.Items.Count; i++)
            {
                if (PreloadPercentCombo.Items[i] is ComboBoxItem item)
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
            PreloadPercentCombo.SelectedIndex = preloadIndex;

            // 外部播放器类型
            var externalType = settings.ExternalPlayerType ?? Resources2.LocalizedStrings.OV();

            // 设置下拉框选中项
            int selectedIndex = 0;
            for (int i = 0; i < ExternalPlayerTypeCombo.Items.Count; i++)
            {
                if (ExternalPlayerTypeCombo.Items[i] is ComboBoxItem item)
                {
                    if (string.Equals(item.Tag?.ToString(), externalType, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }
            // The resolved externalType, or its OV() default, is also used next to pick the saved
            // path and to label its status, even when no item matched.
            ExternalPlayerTypeCombo.SelectedIndex = selectedIndex;

            // 加载路径
            var path = settings.GetPlayerPath(externalType);
            PlayerPathBox.Text = path;
            UpdatePlayerPathStatus(path, externalType);

            // 外观设置 - 主题
            var theme = settings.Theme;
            // The theme is compared exactly, with case, against the Tags given to the light and
            // dark options. Any other value, null included, selects index 2 and checks the system
            // option.
            if (theme == Resources2.LocalizedStrings.Bb())
            {
            ThemeOptions.SelectedIndex = 0;
                if (ThemeLightOption != null) ThemeLightOption.IsChecked = true;
            }
            else if (theme == Resources2.LocalizedStrings.BB())
            {
                ThemeOptions.SelectedIndex = 1;
                if (ThemeDarkOption != null) ThemeDarkOption.IsChecked = true;
            }
            else // System
            {
                ThemeOptions.SelectedIndex = 2;
                if (ThemeSystemOption != null) ThemeSystemOption.IsChecked = true;
            }

            // 外观设置 - 语言
            var language = settings.Language;
            // The language compare ignores case, and every value except iN() selects the primary
            // option at index 0.
            var isEnglish = string.Equals(language, Resources2.LocalizedStrings.iN(), StringComparison.OrdinalIgnoreCase);
            LanguageOptions.SelectedIndex = isEnglish ? 1 : 0;
            if (LanguagePrimaryOption != null) LanguagePrimaryOption.IsChecked = !isEnglish;
            if (LanguageEnglishOption != null) LanguageEnglishOption.IsChecked = isEnglish;
            
            // 外观设置 - 主题色
            ApplyAccentColor(settings.AccentColor);
            UpdateAppIconStyleSelection(settings.AppIconStyle);
            ShowCardSubtitleToggle.IsOn = settings.ShowCardSubtitle;
            ShowCardBadgeToggle.IsOn = settings.ShowCardBadge;
            ShowHeroBannerToggle.IsOn = settings.ShowHeroBanner;
            HeroBannerSourcePanel.Visibility = settings.ShowHeroBanner ? Visibility.Visible : Visibility.Collapsed;
            // This loop does not reset the selection first, so if nothing matches, the index
            // already selected stays. Only an empty selection (-1) falls back to item 0, and only
            // if the combo has items.
            var heroSource = settings.HeroBannerSource ?? Resources2.LocalizedStrings.aR();
            for (int i = 0; i < HeroBannerSourceCombo.Items.Count; i++)
            {
                if (HeroBannerSourceCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), heroSource, StringComparison.OrdinalIgnoreCase))
                {
                    HeroBannerSourceCombo.SelectedIndex = i;
                    break;
                }
            }
            if (HeroBannerSourceCombo.SelectedIndex < 0 && HeroBannerSourceCombo.Items.Count > 0)
            {
                HeroBannerSourceCombo.SelectedIndex = 0;
            }

            // 元数据刮削设置
            var metadataProvider = settings.MetadataProvider?.ToUpperInvariant();
            if (metadataProvider == Resources2.LocalizedStrings.uV())
            {
                MetadataProviderOptions.SelectedIndex = 1;
                if (MetadataDoubanOption != null) MetadataDoubanOption.IsChecked = true;
            }
            else if (metadataProvider == Resources2.LocalizedStrings.Qy())
            {
                MetadataProviderOptions.SelectedIndex = 2;
                if (MetadataTmdbOption != null) MetadataTmdbOption.IsChecked = true;
            }
            else
            {
                MetadataProviderOptions.SelectedIndex = 0;
                if (MetadataDefaultOption != null) MetadataDefaultOption.IsChecked = true;
            }
            // Panel visibility uses a separate case-insensitive test on the raw value. That test
            // gives the same answer as the Tmdb branch above whenever Qy() is all upper case.
            var isTmdb = string.Equals(settings.MetadataProvider, Resources2.LocalizedStrings.Qy(), StringComparison.OrdinalIgnoreCase);
            TmdbPanel.Visibility = isTmdb ? Visibility.Visible : Visibility.Collapsed;
            
            TmdbApiKeyBox.Text = settings.TmdbApiKey ?? string.Empty;
            
            var baseUrl = settings.TmdbApiBaseUrl ?? Resources2.LocalizedStrings.QX();
            // -1 means no listed URL matched. Unlike the other combos, this one matches item
            // Content rather than Tag.
            int apiIndex = -1;
            
            for (int i = 0; i < TmdbApiBaseUrlCombo.Items.Count; i++)
            {
                if (TmdbApiBaseUrlCombo.Items[i] is ComboBoxItem item)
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
                TmdbApiBaseUrlCombo.SelectedIndex = apiIndex;
            }
            else
            {
                // 如果是自定义的，清空选中状态，并填入输入框
                TmdbApiBaseUrlCombo.SelectedIndex = -1;
                // An unlisted base URL is shown as free text with no item selected, so a custom
                // URL survives reload instead of being replaced by the first item.
                TmdbApiBaseUrlCombo.Text = baseUrl;
            }

            ShowEpisodeOverviewToggle.IsOn = settings.ShowEpisodeOverview;
            UseTmdbLogoToggle.IsOn = settings.UseTmdbLogo;

            // 弹幕设置
            DanmakuToggle.IsOn = settings.EnableDanmaku;
            DanmakuPanel.Visibility = settings.EnableDanmaku ? Visibility.Visible : Visibility.Collapsed;

            // API 主配置
            DanmakuApiNameBox.Text = settings.DanmakuApiName ?? Resources2.LocalizedStrings.av();
            DanmakuApiUrlBox.Text = settings.DanmakuApiUrl ?? Resources2.LocalizedStrings.av();

            // API 辅配置
            DanmakuApiName2Box.Text = settings.DanmakuApiName2 ?? Resources2.LocalizedStrings.av();
            DanmakuApiUrl2Box.Text = settings.DanmakuApiUrl2 ?? Resources2.LocalizedStrings.av();

            // 來源優先級
            var srcPref = settings.DanmakuSourcePreference ?? Resources2.LocalizedStrings.QZ();
            for (int i = 0; i < DanmakuSourceCombo.Items.Count; i++)
            {
                if (DanmakuSourceCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), srcPref, StringComparison.OrdinalIgnoreCase))
                {
                    DanmakuSourceCombo.SelectedIndex = i;
                    break;
                }
            }
            if (DanmakuSourceCombo.SelectedIndex < 0)
                DanmakuSourceCombo.SelectedIndex = 0;

            // Opacity is stored as a fraction and shown as a whole percent, truncated and clamped
            // to 10–100. For example, 0.5 shows 50, 0.04 becomes 4 and shows 10, and 2.0 becomes
            // 200 and shows 100.
            DanmakuOpacitySlider.Value = Math.Clamp((int)(settings.DanmakuOpacity * 100), 10, 100);
            DanmakuOpacityText.Text = $"{(int)DanmakuOpacitySlider.Value}{Resources2.LocalizedStrings.Uc()}";

            // The font size is matched by its plain ToString() text; with no match the combo falls
            // back to index 1.
            var fontSize = settings.DanmakuFontSize.ToString();
            for (int i = 0; i < DanmakuFontSizeCombo.Items.Count; i++)
            {
                if (DanmakuFontSizeCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), fontSize, StringComparison.OrdinalIgnoreCase))
                {
                    DanmakuFontSizeCombo.SelectedIndex = i;
                    break;
                }
            }
            if (DanmakuFontSizeCombo.SelectedIndex < 0)
                DanmakuFontSizeCombo.SelectedIndex = 1;

            // An unmatched area falls back to index 3, a different default from the neighbouring
            // combos.
            var danmakuArea = settings.DanmakuArea ?? Resources2.LocalizedStrings.hS(); ;
            for (int i = 0; i < DanmakuAreaCombo.Items.Count; i++)
            {
                if (DanmakuAreaCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), danmakuArea, StringComparison.OrdinalIgnoreCase))
                {
                    DanmakuAreaCombo.SelectedIndex = i;
                    break;
                }
            }
            if (DanmakuAreaCombo.SelectedIndex < 0)
                DanmakuAreaCombo.SelectedIndex = 3;

            var danmakuSpeed = settings.DanmakuSpeed.ToString(Resources2.LocalizedStrings.TA(), System.Globalization.CultureInfo.InvariantCulture);
            for (int i = 0; i < DanmakuSpeedCombo.Items.Count; i++)
            {
                if (DanmakuSpeedCombo.Items[i] is ComboBoxItem item &&
                    (string.Equals(item.Tag?.ToString(), danmakuSpeed, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(item.Tag?.ToString(), settings.DanmakuSpeed.ToString(), StringComparison.OrdinalIgnoreCase)))
                {
                    DanmakuSpeedCombo.SelectedIndex = i;
                    break;
                }
            }
            if (DanmakuSpeedCombo.SelectedIndex < 0)
                DanmakuSpeedCombo.SelectedIndex = 1;

            DanmakuFilterTopCheck.IsChecked = settings.DanmakuFilterTop;
            DanmakuFilterBottomCheck.IsChecked = settings.DanmakuFilterBottom;
            DanmakuFilterColorCheck.IsChecked = settings.DanmakuFilterColor;

            // 字幕设置
            SubtitlesToggle.IsOn = settings.EnableSubtitles;
            SubtitlePanel.Visibility = settings.EnableSubtitles ? Visibility.Visible : Visibility.Collapsed;

            var subFontSize = settings.SubtitleFontSize.ToString();
            for (int i = 0; i < SubtitleFontSizeCombo.Items.Count; i++)
            {
                if (SubtitleFontSizeCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), subFontSize, StringComparison.OrdinalIgnoreCase))
                {
                    SubtitleFontSizeCombo.SelectedIndex = i;
                    break;
                }
            }
            if (SubtitleFontSizeCombo.SelectedIndex < 0)
                SubtitleFontSizeCombo.SelectedIndex = 1;

            var subColor = settings.SubtitleColor ?? Resources2.LocalizedStrings.HZ();
            for (int i = 0; i < SubtitleColorCombo.Items.Count; i++)
            {
                if (SubtitleColorCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), subColor, StringComparison.OrdinalIgnoreCase))
                {
                    SubtitleColorCombo.SelectedIndex = i;
                    break;
                }
            }
            if (SubtitleColorCombo.SelectedIndex < 0)
                SubtitleColorCombo.SelectedIndex = 0;

            // 片头片尾
            AutoSkipIntroToggle.IsOn = settings.AutoSkipIntro;
            AutoSkipOutroToggle.IsOn = settings.AutoSkipOutro;

            // 片头片尾数据库
            var introOutroDb = settings.IntroOutroDatabase ?? Resources2.LocalizedStrings.dh();
            for (int i = 0; i < IntroOutroDatabaseCombo.Items.Count; i++)
            {
                if (IntroOutroDatabaseCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), introOutroDb, StringComparison.OrdinalIgnoreCase))
                {
                    IntroOutroDatabaseCombo.SelectedIndex = i;
                    break;
                }
            }
            if (IntroOutroDatabaseCombo.SelectedIndex < 0)
                IntroOutroDatabaseCombo.SelectedIndex = 0;
            
            // 更新版本显示
            try
            {
                // Only Major, Minor and Build are shown, joined by the hz() separator; Revision is
                // dropped. A null version shows uv() instead.
                var ver = typeof(CatPawPlayer.WinUI.App).Assembly.GetName().Version;
                var verString = ver is null ? Resources2.LocalizedStrings.uv() : $"{ver.Major}{Resources2.LocalizedStrings.hz()}{ver.Minor}{Resources2.LocalizedStrings.hz()}{ver.Build}";
                // The version text takes a different prefix and suffix per language; if any step
                // throws, the empty catch leaves the previous text in place.
                CurrentVersionText.Text = Localization.IsEnglish
                    ? Resources2.LocalizedStrings.uX() + verString + Resources2.LocalizedStrings.ux()
                    : Resources2.LocalizedStrings.uW() + verString + Resources2.LocalizedStrings.uw();
            }
            catch
            {
            }

            // 构建信息
            try
            {
                if (DeviceIdText != null)
                {
                    // Reading the device id may throw. It is caught, so the id box keeps its old
                    // text and the rest of the load still completes.
                    DeviceIdText.Text = global::CatPawPlayer.WinUI.Services.RemoteGuardService.GetDeviceId();
                }
            }
            catch { }
            
            // Cleared last so that user changes made after loading are saved again.
            IsUpdating = false;
        }

        /// <summary>
        /// 获取当前选中的播放器类型
        /// </summary>
        private string GetSelectedPlayerType()
        {
            // If nothing is selected or the item has no Tag, this falls back to OV(), the same
            // default LoadSettings uses for the external type.
            if (ExternalPlayerTypeCombo?.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                return item.Tag.ToString() ?? Resources2.LocalizedStrings.OV();
            }
            return Resources2.LocalizedStrings.OV();
        }

        /// <summary>
        /// 根据播放器类型获取显示名称
        /// </summary>
        private string GetPlayerDisplayName(string playerType)
        {
            // These are exact, case-sensitive compares. Three types return their own string as the
            // name, Pd() maps to uY(), and anything else, including a case variant, maps to uy().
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
            // An empty playerType, the default, means the combo's current selection is used;
            // LoadSettings passes its resolved type explicitly.
            if (string.IsNullOrEmpty(playerType))
            {
                playerType = GetSelectedPlayerType();
            }
            
            var playerName = GetPlayerDisplayName(playerType);
            var isEnglish = Localization.IsEnglish;
            
            // The test button is enabled only when the path names an existing file; an empty path
            // and a missing file both disable it and differ only in message and colour.
            if (string.IsNullOrWhiteSpace(path))
            {
                PlayerPathStatusText.Text = isEnglish
                ? Resources2.LocalizedStrings.VA() + playerName + Resources2.LocalizedStrings.Va()
                : Resources2.LocalizedStrings.uZ() + playerName + Resources2.LocalizedStrings.uz();
                // The brush is looked up by key in the application resources and cast to Brush, so
                // the key must name a Brush resource.
                PlayerPathStatusText.Foreground = (Brush)Application.Current.Resources[Resources2.LocalizedStrings.rF()];
                TestPlayerButton.IsEnabled = false;
            }
            else if (File.Exists(path))
            {
                PlayerPathStatusText.Text = isEnglish
                    ? Resources2.LocalizedStrings.VC() + playerName + Resources2.LocalizedStrings.Vc()
                    : Resources2.LocalizedStrings.VB() + playerName + Resources2.LocalizedStrings.Vb();
                PlayerPathStatusText.Foreground = (Brush)Application.Current.Resources[Resources2.LocalizedStrings.VD()];
                TestPlayerButton.IsEnabled = true;
            }
            else
            {
                PlayerPathStatusText.Text = isEnglish
                    ? Resources2.LocalizedStrings.Ve() + playerName + Resources2.LocalizedStrings.VF()
                    : Resources2.LocalizedStrings.Vd() + playerName + Resources2.LocalizedStrings.VE();
                PlayerPathStatusText.Foreground = (Brush)Application.Current.Resources[Resources2.LocalizedStrings.Vf()];
                TestPlayerButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Besides saving, this keeps LanguageOptions.SelectedIndex in step with the checked
        /// option. It writes and applies only when the stored language actually differs, so
        /// re-checking the current language does nothing.
        /// </summary>
        private void OnLanguagePrimaryChecked(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            if (LanguageOptions != null && LanguageOptions.SelectedIndex != 0)
            {
                LanguageOptions.SelectedIndex = 0;
            }
            // The settings are reloaded instead of reusing what LoadSettings read, so only
            // Language changes and other fields saved meanwhile are kept.
            var settings = App.Settings.LoadSettings();
            if (settings.Language != Resources2.LocalizedStrings.aX())
            {
                settings.Language = Resources2.LocalizedStrings.aX();
                App.Settings.SaveSettings(settings);
                // The language is applied only after saving, so anything that reacts to the change
                // and reloads settings sees the new value.
                Localization.ApplyLanguage(Resources2.LocalizedStrings.aX());
            }
        }

        /// <summary>
        /// Mirrors OnLanguagePrimaryChecked for index 1 and the iN() value.
        /// </summary>
        private void OnLanguageSecondaryChecked(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            if (LanguageOptions != null && LanguageOptions.SelectedIndex != 1)
            {
                LanguageOptions.SelectedIndex = 1;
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
            // If the combo or its selection or Tag is missing, Qx() is saved, the same default
            // LoadSettings uses for a null engine.
            var engine = (PlayerEngineCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? Resources2.LocalizedStrings.Qx();
            var settings = App.Settings.LoadSettings();
            settings.InternalPlayerEngine = engine;
            App.Settings.SaveSettings(settings);
        }

        private void OnPlayerCacheToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            
            var settings = App.Settings.LoadSettings();
            // The toggle is saved before the size combo is enabled or disabled, matching the rule
            // in LoadSettings that the size can only be chosen while caching is on.
            settings.EnablePlayerCache = PlayerCacheToggle.IsOn;
            App.Settings.SaveSettings(settings);

            // 启用/禁用缓存大小下拉框
            if (PlayerCacheSizeCombo != null)
            {
                PlayerCacheSizeCombo.IsEnabled = PlayerCacheToggle.IsOn;
            }
        }

        private void OnPlayerCacheSizeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            // With no selection or Tag, OZ() is saved, the Tag of item 0 and the same default
            // LoadSettings applies.
            var cacheSize = (PlayerCacheSizeCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? Resources2.LocalizedStrings.OZ();
            var settings = App.Settings.LoadSettings();
            settings.PlayerCacheSize = cacheSize;
            App.Settings.SaveSettings(settings);
        }
    }
}
