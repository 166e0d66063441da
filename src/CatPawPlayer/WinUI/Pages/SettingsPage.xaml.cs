/*
 * Holds the per-instance state of the settings page as fields of one partial class. These fields
 * cover server editing, subscription and live-source switching, and the update check, download and
 * install steps, plus references to the page's controls. The update fields hold a found update,
 * the cancellation source of its download and the finished installer's path. Only SharedHttpClient
 * is static, so every page instance uses the same client, while every other field belongs to one
 * page object and starts at its default or the shown initializer.
 */
using App.Configuration;
using CatPawPlayer.WinUI.Controls;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml.Controls;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading;

namespace CatPawPlayer.WinUI.Pages
{
    // 设置页面
    public sealed partial class SettingsPage : Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// A plain bool, neither volatile nor set through Interlocked, so as a guard it only holds
        /// when every read and write happens on one thread, such as the UI thread; the explicit
        /// false matches the default a bool field gets anyway.
        /// </summary>
        private bool IsUpdating = false;
        /// <summary>
        /// Id of the media server whose fields are loaded in the form for editing; null while the
        /// form adds a new server.
        /// </summary>
        private string EditingServerId = null;
        /// <summary>
        /// Like IsUpdating, these flags are per page instance, so two open settings pages would
        /// each keep their own value rather than seeing each other's.
        /// </summary>
        private bool IsSwitchingSubscription = false;
        private bool IsSwitchingLiveSource = false;
        /// <summary>
        /// The newer version found by an update check, which the download button fetches; null
        /// until a check finds one, so code that reads it must handle the null case.
        /// </summary>
        private UpdateInfo2 AvailableUpdate;
        /// <summary>
        /// Set while CheckForUpdatesAsync runs, so a second check started meanwhile returns at
        /// once.
        /// </summary>
        private bool IsCheckingForUpdate = false;
        /// <summary>
        /// Created for each update download; the cancel button cancels it. Null until the first
        /// download starts. A CancellationTokenSource holds resources, so a replaced source should
        /// be cancelled and disposed before the field is reassigned.
        /// </summary>
        private CancellationTokenSource DownloadCancellation;
        /// <summary>
        /// Path of the downloaded update installer, which the install button launches; null until
        /// a download finishes.
        /// </summary>
        private string DownloadedInstallerPath = null;
        /// <summary>
        /// Static, so it is created once when the class is first used and is shared by every page
        /// instance for the life of the process. HttpClient is built to be reused across requests.
        /// Settings such as Timeout or BaseAddress cannot be changed after the first request is
        /// sent, and DefaultRequestHeaders apply to every caller.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        /// <summary>
        /// CoreWebView2 on a WebView2 stays null until EnsureCoreWebView2Async has completed, so
        /// code that navigates or scripts through it must await that call first.
        /// </summary>
        private Microsoft.UI.Xaml.Controls.WebView2 BrowserView;
        /// <summary>
        /// ObservableCollection raises CollectionChanged on Add, Remove and Clear, so a list bound
        /// to it updates itself; assigning a new collection to this field does not notify a binding
        /// that still holds the old one.
        /// </summary>
        private ObservableCollection<IconSourceConfig> IconSourceItems;

        /// <summary>
        /// Each control reference from here on starts null, and reading a member through one before
        /// it is assigned throws NullReferenceException.
        /// </summary>
        private ScrollViewer PageScroller;
        private TextBlock HeaderText;
        private StackPanel GeneralPanel;
        private StackPanel PlaybackPanel;
        private StackPanel NetworkPanel;
        private TextBlock PlaybackHintText;
        private Border UpdatePromptBorder;
        private Border DownloadingBorder;
        private Border DownloadedBorder;
        /// <summary>
        /// An Expander starts collapsed, since IsExpanded defaults to false.
        /// </summary>
        private Expander GeneralExpander;
        /// <summary>
        /// A TeachingTip stays hidden until IsOpen is set to true.
        /// </summary>
        private TeachingTip CopyTip;
        private TextBlock ThemeLabel;
        private TextBlock ThemeHintText;
        private TextBlock LanguageLabel;
        private TextBlock LanguageHintText;
        private TextBlock CacheLabel;
        private Button InstallUpdateButton;
        /// <summary>
        /// ProgressBar keeps Value within Minimum and Maximum, which default to 0 and 100, so byte
        /// counts have to be scaled first: 30 MB of 120 MB gives 30 / 120 * 100 = 25.
        /// </summary>
        private ProgressBar DownloadProgressBar;
        private TextBlock CacheStatusText;
        private Button CancelDownloadButton;
        private TextBlock UpdateStatusText2;
        private TextBlock UpdateDetailText;
        private StackPanel UpdatePanel;
        private Button ExportButton;
        private TextBlock ExportStatusText;
        private TextBlock ExportHintText;
        private Button CopyDeviceIdButton;
        private FontIcon ImportIcon;
        private TextBlock ImportStatusText;
        private TextBlock ImportHintText;
        private TextBlock DeviceIdText;
        private TextBlock ProxyHintText;
        private Button CheckUpdateButton;
        private FontIcon ProxyTestIcon;
        private TextBlock UpdateCheckStatusText;
        private TextBlock CurrentVersionText;
        private Border ProxyBorder;
        private TextBlock QualityLabel;
        private TextBlock QualityHintText;
        /// <summary>
        /// RadioButtons allows one selected item at a time, and SelectedIndex is -1 while nothing
        /// is selected, so reads of it must handle that case.
        /// </summary>
        private RadioButtons MetadataProviderOptions;
        private StackPanel TmdbPanel;
        private ToggleSwitch UseTmdbLogoToggle;
        private TextBlock AutoPlayLabel;
        private TextBlock AutoPlayHint;
        private ToggleSwitch ShowEpisodeOverviewToggle;
        private TextBlock ResumeLabel;
        private TextBlock ResumeHintText;
        private TextBlock SubtitleLabel;
        private NoWheelComboBox TmdbApiBaseUrlCombo;
        private TextBlock SubtitleHintText;
        private TextBox TmdbApiKeyBox;
        private RadioButton MetadataDefaultOption;
        private RadioButton MetadataDoubanOption;
        private RadioButton MetadataTmdbOption;
        private TextBlock ScaleLabel;
        private TextBlock ScaleHintText;
        private TextBlock RefreshLabel;
        private Expander WebSiteExpander;
        private Button ReloadWebButton;
        private Button OpenSiteButton;
        private TextBlock RestoreStatusText;
        private TextBlock RestoreHintText;
        private Grid WebViewHost;
        /// <summary>
        /// A ProgressRing only animates while IsActive is true.
        /// </summary>
        private ProgressRing LoadingRing;
        private TextBlock LoadingText;
        private StackPanel LoadingPanel;
        private TextBlock DecoderLabel;
        private NoWheelComboBox HeroBannerSourceCombo;
        private StackPanel HeroBannerSourcePanel;
        private ToggleSwitch ShowHeroBannerToggle;
        private TextBlock HardwareDecodeLabel;
        private TextBlock HardwareDecodeHint;
        private ToggleSwitch ShowCardBadgeToggle;
        private TextBlock VsyncLabel;
        private TextBlock VsyncHintText;
        private ToggleSwitch ShowCardSubtitleToggle;
        private TextBlock LowLatencyLabel;
        private TextBlock LowLatencyHint;
        private Button IconStyleColorButton;
        private Button IconStyleBlackButton;
        private Button IconStyleLightButton;
        private Button IconStyleWhiteButton;
        private TextBlock ShareLabel;
        private TextBlock ShareHintText;
        private FontIcon IconStyleWhiteCheck;
        private TextBlock AboutLabel;
        private TextBlock AboutHintText;
        private FontIcon IconStyleLightCheck;
        private TextBlock VersionLabel;
        private TextBlock VersionText;
        private FontIcon IconStyleBlackCheck;
        private TextBlock LicenseLabel;
        private TextBlock LicenseText;
        private FontIcon IconStyleColorCheck;
        private TextBlock ContactLabel;
        private TextBlock ContactText;
        private TextBlock ContactHintText;
        private SimpleWrapPanel AccentSwatchPanel;
        private Button AccentWhiteButton;
        private Button AccentBlackButton;
        private Button AccentRedButton;
        private Button AccentBlueButton;
        private Button AccentGreenButton;
        private Button AccentYellowButton;
        private FontIcon AccentYellowCheck;
        private FontIcon AccentGreenCheck;
        private FontIcon AccentBlueCheck;
        private FontIcon AccentRedCheck;
        private FontIcon AccentBlackCheck;
        private FontIcon AccentWhiteCheck;
        private TextBlock TagLabel;
        private RadioButtons LanguageOptions;
        private RadioButton LanguagePrimaryOption;
        private RadioButton LanguageEnglishOption;
        private TextBlock TagModeLabel;
        private RadioButtons ThemeOptions;
        private RadioButton ThemeLightOption;
        private RadioButton ThemeDarkOption;
        private RadioButton ThemeSystemOption;
        private TextBlock SortLabel;
        private TextBlock SortHintText;
        private NoWheelComboBox IntroOutroDatabaseCombo;
        private ToggleSwitch AutoSkipOutroToggle;
        private TextBlock ShowHiddenLabel;
        private TextBlock ShowHiddenHint;
        private ToggleSwitch AutoSkipIntroToggle;
        private TextBlock ConfirmDeleteLabel;
        private TextBlock ConfirmDeleteHint;
        private TextBlock NotifyLabel;
        private StackPanel SubtitlePanel;
        private TextBlock NotifyHintText;
        private NoWheelComboBox SubtitleColorCombo;
        private TextBlock NotifyDurationLabel;
        private NoWheelComboBox SubtitleFontSizeCombo;
        /// <summary>
        /// ToggleSwitch raises Toggled when IsOn is set from code as well as by the user, so
        /// loading a saved value into a toggle runs its Toggled handler.
        /// </summary>
        private ToggleSwitch SubtitlesToggle;
        private TextBlock NotifySoundLabel;
        private TextBlock NotifySoundHint;
        private TextBlock NotifyTitleLabel;
        private StackPanel DanmakuPanel;
        /// <summary>
        /// IsChecked is a bool? that is null in the indeterminate state, so a test has to compare
        /// with true rather than cast it.
        /// </summary>
        private CheckBox DanmakuFilterTopCheck;
        private CheckBox DanmakuFilterBottomCheck;
        private CheckBox DanmakuFilterColorCheck;
        private NoWheelComboBox DanmakuSpeedCombo;
        private NoWheelComboBox DanmakuAreaCombo;
        private NoWheelComboBox DanmakuFontSizeCombo;
        /// <summary>
        /// With Minimum and Maximum left at 0 and 100, a fraction such as 0.8 corresponds to a
        /// Value of 80; ValueChanged fires for changes made from code too.
        /// </summary>
        private Slider DanmakuOpacitySlider;
        private TextBlock DanmakuOpacityText;
        private TextBlock DanmakuApiStatusText;
        private TextBlock VolumeHintText;
        private TextBlock DanmakuApi2StatusText;
        private TextBox DanmakuApiName2Box;
        private TextBox DanmakuApiUrl2Box;
        private Button TestDanmakuApi2Button;
        private TextBox DanmakuApiNameBox;
        private TextBox DanmakuApiUrlBox;
        private Button TestDanmakuApiButton;
        private TextBlock CacheLimitLabel;
        private Button ResetDanmakuApiButton;
        private TextBlock CacheLimitHint;
        private NoWheelComboBox DanmakuSourceCombo;
        private ToggleSwitch DanmakuToggle;
        private TextBlock PrefetchLabel;
        private TextBlock PrefetchHintText;
        private TextBlock RetryLabel;
        private StackPanel InternalPlayerPanel;
        private StackPanel ExternalPlayerPanel;
        private TextBlock PlayerPathStatusText;
        private Button TestPlayerButton;
        private TextBlock TimeoutHintText;
        private TextBox PlayerPathBox;
        private Button BrowsePlayerButton;
        private TextBlock UnitLabel;
        private NoWheelComboBox ExternalPlayerTypeCombo;
        private TextBlock ThreadsLabel;
        private NoWheelComboBox PreloadPercentCombo;
        private NoWheelComboBox PlayerCacheSizeCombo;
        private TextBlock PriorityLabel;
        private ToggleSwitch PlayerCacheToggle;
        private TextBlock StartupLabel;
        private NoWheelComboBox PlayerEngineCombo;
        private ToggleSwitch UseExternalPlayerToggle;
        private TextBlock MinimizeLabel;
        private TextBlock MinimizeHintText;
        private Expander AdvancedExpander;
        private TextBlock AdvancedLabel;
        private Button AdvancedResetButton;
        private Button AdvancedSaveButton;
        /// <summary>
        /// SelectedItem is null while nothing in the list is selected, including right after its
        /// items are replaced.
        /// </summary>
        private ListView MediaServerList;
        private TextBlock HistoryLabel;
        private TextBlock HistoryHintText;
        /// <summary>
        /// An InfoBar stays hidden until IsOpen is true, and with IsClosable at its default of true
        /// the user can close it again.
        /// </summary>
        private InfoBar MediaServerInfoBar;
        private TextBox ServerIconUrlBox;
        private Button HistoryClearButton;
        private Button HistoryExportButton;
        private Button HistoryImportButton;
        private Button DetectIconButton;
        private Button HistoryDeleteButton;
        private Image ServerIconPreview;
        private TextBox ServerUserBox;
        /// <summary>
        /// PasswordBox masks what is typed, so the password is not shown on screen.
        /// </summary>
        private PasswordBox ServerPasswordBox;
        /// <summary>
        /// Unlike the PasswordBox above, a TextBox shows what is typed as plain text.
        /// </summary>
        private TextBox ServerTokenBox;
        private Button EndpointTestButton;
        private Button EndpointSaveButton;
        /// <summary>
        /// A ComboBox has SelectedIndex -1 and SelectedItem null until a choice is made.
        /// SelectionChanged is raised when the selection is set from code too, so assigning a saved
        /// value runs its handler.
        /// </summary>
        private ComboBox ServerTypeCombo;
        private TextBox ServerNameBox;
        private TextBox ServerUrlBox;
        private TextBlock ApiLabel;
        private TextBlock ApiHintText;
        private Expander ApiExpander;
        private TextBlock ProfileLabel;
        /// <summary>
        /// This list and the subscription list further down behave like MediaServerList:
        /// SelectedItem is null with no selection.
        /// </summary>
        private ListView LiveSourceList;
        private TextBlock ProfileHintText;
        private TextBlock BackupLabel;
        /// <summary>
        /// Starts hidden like MediaServerInfoBar and only appears once IsOpen is set.
        /// </summary>
        private InfoBar LiveSourceInfoBar;
        private TextBox LiveSourceNameBox;
        private TextBox LiveSourceUrlBox;
        private Button BackupCreateButton;
        private Button AddLiveSourceButton;
        private TextBlock SidebarLabel;
        private Button ClearChannelsButton;
        private TextBlock SidebarHintText;
        private Expander SidebarExpander;
        private Expander ShortcutExpander;
        private TextBlock ShortcutLabel;
        private ListView SiteList;
        private TextBlock ShortcutHintText;
        /// <summary>
        /// ListView shows the items of its ItemsSource; if that source is an ObservableCollection,
        /// added and removed entries appear without resetting the source.
        /// </summary>
        private ListView SubscriptionList;
        private TextBlock ThemeLabelText;
        private TextBlock ThemeHintLabel;
        private InfoBar SubscriptionInfoBar;
        private TextBox SubscriptionNameBox;
        private TextBox SubscriptionUrlBox;
        /// <summary>
        /// A Button ignores clicks while IsEnabled is false, which is how a button can be blocked
        /// while its own work is still running.
        /// </summary>
        private Button ThemeApplyButton;
        private Button AddSubscriptionButton;
        private TextBlock ThemeStatusLabel;
        /// <summary>
        /// A Click handler runs on the UI thread, so work in it has to be awaited rather than
        /// waited on synchronously for the page to keep responding.
        /// </summary>
        private Button RefreshSubscriptionsButton;
        private TextBlock ThemeDetailLabel;
    }
}
