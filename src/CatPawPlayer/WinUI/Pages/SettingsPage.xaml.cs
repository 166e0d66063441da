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
        /// The four flags below are plain bools with no locking, so they are meant to be read and
        /// written on the UI thread only. Each one marks an operation as in progress and should be
        /// cleared on every exit path, including failure and cancellation, or the matching action
        /// stays blocked.
        /// </summary>
        private bool IsUpdating = false;
        /// <summary>
        /// Id of the media server whose fields are loaded in the form for editing; null while the
        /// form adds a new server.
        /// </summary>
        private string EditingServerId = null;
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
        /// One HttpClient is shared by every instance of this page, because it is static; creating
        /// a client per request would open new sockets each time. Settings such as default headers
        /// or timeout changed on it affect all pages, so set them per request instead.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        /// <summary>
        /// The embedded browser control is held in a field rather than created per use; WebView2
        /// has to finish initialising its core before it can navigate.
        /// </summary>
        private Microsoft.UI.Xaml.Controls.WebView2 BrowserView;
        /// <summary>
        /// An ObservableCollection raises change notifications that bound controls act on, so it
        /// should only be modified on the UI thread.
        /// </summary>
        private ObservableCollection<IconSourceConfig> IconSourceItems;

        private ScrollViewer PageScroller;
        private TextBlock HeaderText;
        private StackPanel GeneralPanel;
        private StackPanel PlaybackPanel;
        private StackPanel NetworkPanel;
        private TextBlock PlaybackHintText;
        private Border GeneralBorder;
        private Border PlaybackBorder;
        private Border ContentPanel;
        private Expander GeneralExpander;
        private TeachingTip CopyTip;
        private TextBlock ThemeLabel;
        private TextBlock ThemeHintText;
        private TextBlock LanguageLabel;
        private TextBlock LanguageHintText;
        private TextBlock CacheLabel;
        private Button ClearCacheButton;
        private ProgressBar CacheProgressBar;
        private TextBlock CacheStatusText;
        private Button CheckUpdateButton;
        private TextBlock UpdateStatusText2;
        private TextBlock UpdateDetailText;
        private StackPanel UpdatePanel;
        private Button ExportButton;
        private TextBlock ExportStatusText;
        private TextBlock ExportHintText;
        private Button ImportButton;
        private FontIcon ImportIcon;
        private TextBlock ImportStatusText;
        private TextBlock ImportHintText;
        private TextBlock ProxyLabel;
        private TextBlock ProxyHintText;
        private Button ProxyTestButton;
        private FontIcon ProxyTestIcon;
        private TextBlock ProxyStatusText;
        private TextBlock ProxyDetailText;
        private Border ProxyBorder;
        private TextBlock QualityLabel;
        private TextBlock QualityHintText;
        private RadioButtons QualityOptions;
        private StackPanel QualityPanel;
        private ToggleSwitch AutoPlayToggle;
        private TextBlock AutoPlayLabel;
        private TextBlock AutoPlayHint;
        private ToggleSwitch ResumeToggle;
        private TextBlock ResumeLabel;
        private TextBlock ResumeHintText;
        private TextBlock SubtitleLabel;
        /// <summary>
        /// NoWheelComboBox is used for the combo boxes on this scrolling page in place of the
        /// standard ComboBox.
        /// </summary>
        private NoWheelComboBox SubtitleCombo;
        private TextBlock SubtitleHintText;
        private TextBox UserAgentBox;
        private RadioButton ThemeLightOption;
        private RadioButton ThemeDarkOption;
        private RadioButton ThemeSystemOption;
        private TextBlock ScaleLabel;
        private TextBlock ScaleHintText;
        private TextBlock RefreshLabel;
        private Expander RefreshExpander;
        private Button RefreshButton;
        private Button RestoreButton;
        private TextBlock RestoreStatusText;
        private TextBlock RestoreHintText;
        private Grid RootGrid;
        private ProgressRing LoadingRing;
        private TextBlock LoadingText;
        private StackPanel LoadingPanel;
        private TextBlock DecoderLabel;
        private NoWheelComboBox DecoderCombo;
        private StackPanel HeroBannerSourcePanel;
        private ToggleSwitch HardwareDecodeToggle;
        private TextBlock HardwareDecodeLabel;
        private TextBlock HardwareDecodeHint;
        private ToggleSwitch VsyncToggle;
        private TextBlock VsyncLabel;
        private TextBlock VsyncHintText;
        private ToggleSwitch LowLatencyToggle;
        private TextBlock LowLatencyLabel;
        private TextBlock LowLatencyHint;
        private Button OpenLogButton;
        private Button OpenFolderButton;
        private Button ResetButton;
        private Button ShareButton;
        private TextBlock ShareLabel;
        private TextBlock ShareHintText;
        private FontIcon ShareIcon;
        private TextBlock AboutLabel;
        private TextBlock AboutHintText;
        private FontIcon AboutIcon;
        private TextBlock VersionLabel;
        private TextBlock VersionText;
        private FontIcon VersionIcon;
        private TextBlock LicenseLabel;
        private TextBlock LicenseText;
        private FontIcon LicenseIcon;
        private TextBlock ContactLabel;
        private TextBlock ContactText;
        private TextBlock ContactHintText;
        private SimpleWrapPanel TagsPanel;
        private Button TagAddButton;
        private Button TagRemoveButton;
        private Button TagClearButton;
        private Button TagSaveButton;
        private Button TagCancelButton;
        private Button TagEditButton;
        private FontIcon TagEditIcon;
        private FontIcon TagRemoveIcon;
        private FontIcon TagClearIcon;
        private FontIcon TagSaveIcon;
        private FontIcon TagCancelIcon;
        private FontIcon TagAddIcon;
        private TextBlock TagLabel;
        private RadioButtons TagModeOptions;
        private RadioButton TagModeAllOption;
        private RadioButton TagModeAnyOption;
        private TextBlock TagModeLabel;
        private RadioButtons SortOptions;
        private RadioButton SortNameOption;
        private RadioButton SortDateOption;
        private RadioButton SortSizeOption;
        private TextBlock SortLabel;
        private TextBlock SortHintText;
        private NoWheelComboBox SortCombo;
        private ToggleSwitch ShowHiddenToggle;
        private TextBlock ShowHiddenLabel;
        private TextBlock ShowHiddenHint;
        private ToggleSwitch ConfirmDeleteToggle;
        private TextBlock ConfirmDeleteLabel;
        private TextBlock ConfirmDeleteHint;
        private TextBlock NotifyLabel;
        private StackPanel NotifyPanel;
        private TextBlock NotifyHintText;
        private NoWheelComboBox NotifyCombo;
        private TextBlock NotifyDurationLabel;
        private NoWheelComboBox NotifyDurationCombo;
        private ToggleSwitch NotifySoundToggle;
        private TextBlock NotifySoundLabel;
        private TextBlock NotifySoundHint;
        private TextBlock NotifyTitleLabel;
        private StackPanel NotifyTitlePanel;
        private CheckBox ExportTagsCheck;
        private CheckBox ExportHistoryCheck;
        private CheckBox ExportSettingsCheck;
        private NoWheelComboBox LanguageCombo;
        private NoWheelComboBox RegionCombo;
        private NoWheelComboBox FontCombo;
        private Slider VolumeSlider;
        private TextBlock VolumeLabel;
        private TextBlock VolumeValueText;
        private TextBlock VolumeHintText;
        private TextBlock BitrateLabel;
        private TextBox BitrateBox;
        private TextBox BufferBox;
        private Button BufferApplyButton;
        private TextBox CacheDirBox;
        private TextBox CacheLimitBox;
        private Button CacheBrowseButton;
        private TextBlock CacheLimitLabel;
        private Button CacheClearButton;
        private TextBlock CacheLimitHint;
        private NoWheelComboBox CacheSizeCombo;
        private ToggleSwitch PrefetchToggle;
        private TextBlock PrefetchLabel;
        private TextBlock PrefetchHintText;
        private TextBlock RetryLabel;
        private StackPanel RetryPanel;
        private StackPanel TimeoutPanel;
        private TextBlock TimeoutLabel;
        private Button TimeoutApplyButton;
        private TextBlock TimeoutHintText;
        private TextBox TimeoutBox;
        private Button TimeoutResetButton;
        private TextBlock UnitLabel;
        private NoWheelComboBox UnitCombo;
        private TextBlock ThreadsLabel;
        private NoWheelComboBox ThreadsCombo;
        private NoWheelComboBox PriorityCombo;
        private TextBlock PriorityLabel;
        private ToggleSwitch StartupToggle;
        private TextBlock StartupLabel;
        private NoWheelComboBox StartupPageCombo;
        private ToggleSwitch MinimizeToggle;
        private TextBlock MinimizeLabel;
        private TextBlock MinimizeHintText;
        private Expander AdvancedExpander;
        private TextBlock AdvancedLabel;
        private Button AdvancedResetButton;
        private Button AdvancedSaveButton;
        private ListView HistoryList;
        private TextBlock HistoryLabel;
        private TextBlock HistoryHintText;
        private InfoBar HistoryInfoBar;
        private TextBox HistorySearchBox;
        private Button HistoryClearButton;
        private Button HistoryExportButton;
        private Button HistoryImportButton;
        private Button HistoryRefreshButton;
        private Button HistoryDeleteButton;
        private Image AvatarImage;
        private TextBox NicknameBox;
        /// <summary>
        /// PasswordBox masks what is typed, so the token is not shown on screen.
        /// </summary>
        private PasswordBox TokenBox;
        private TextBox EndpointBox;
        private Button EndpointTestButton;
        private Button EndpointSaveButton;
        /// <summary>
        /// This one is a standard ComboBox, unlike the NoWheelComboBox fields elsewhere on the
        /// page.
        /// </summary>
        private ComboBox EndpointCombo;
        private TextBox ApiKeyBox;
        private TextBox ApiSecretBox;
        private TextBlock ApiLabel;
        private TextBlock ApiHintText;
        private Expander ApiExpander;
        private TextBlock ProfileLabel;
        private ListView ProfileList;
        private TextBlock ProfileHintText;
        private TextBlock BackupLabel;
        private InfoBar BackupInfoBar;
        private TextBox BackupPathBox;
        private TextBox BackupNameBox;
        private Button BackupCreateButton;
        private Button BackupRestoreButton;
        private TextBlock SidebarLabel;
        private Button SidebarToggleButton;
        private TextBlock SidebarHintText;
        private Expander SidebarExpander;
        private Expander ShortcutExpander;
        private TextBlock ShortcutLabel;
        private ListView ShortcutList;
        private TextBlock ShortcutHintText;
        private ListView ThemeList;
        private TextBlock ThemeLabelText;
        private TextBlock ThemeHintLabel;
        private InfoBar ThemeInfoBar;
        private TextBox ThemePathBox;
        private TextBox ThemeNameBox;
        private Button ThemeApplyButton;
        private Button ThemeResetButton;
        private TextBlock ThemeStatusLabel;
        private Button ThemeExportButton;
        private TextBlock ThemeDetailLabel;
    }
}
