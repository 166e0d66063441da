/*
 * Connects the settings page's markup to its code. InitializeComponent loads SettingsPage.xaml
 * from the app package. While the markup is parsed, Connect runs for each element that has a
 * connection id. Connect switches on that id and casts the element with As to the control type it
 * expects. It then stores the element in a named field, attaches one or more page handlers, or
 * does both. Some ids get only a handler, several handlers are shared by groups of buttons or
 * check boxes, and ids with no case are ignored. Fields get their elements here, so code that
 * reads them needs InitializeComponent to have run first.
 */
using CatPawPlayer.WinUI.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json;
using Windows.System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI;
using WinRT;

#pragma warning disable CS8603

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class SettingsPage : Page, IComponentConnector
{
    /// <summary>
    /// Set before LoadComponent runs and never reset. A second InitializeComponent call therefore
    /// returns at once, and even a call made while the markup is still loading does not load it
    /// again. The markup is loaded at most once per page instance.
    /// </summary>
    private bool _contentLoaded;
    /// <summary>
    /// Set by Connect once the markup has connected at least one element.
    /// </summary>
    private bool IsInitialized;

    /// <summary>
    /// Loads SettingsPage.xaml once, as XAML-generated code does; the loader calls Connect below
    /// for every element that carries an x:ConnectionId.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Pages/SettingsPage.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    /// <summary>
    /// The id decides both the type the target is cast to and the field or handler it gets. If the
    /// markup places an element of another type at an id, the As call for that id fails. Cases that
    /// store an element and also subscribe always assign the field first, so the field is set
    /// before any event can reach the handler.
    /// </summary>
    public void Connect(int connectionId, object target)
    {
        // Ids with no case fall through the switch untouched, for example 1, 2, 6, 199, 200, 229,
        // 230, 248 and 251. Those elements get neither a field nor a handler from this method.
        switch (connectionId)
        {
            // This switch is not kept in any field. OnIconSourceToggled can reach it only through
            // the event's sender argument.
            case 3:
                target.As<ToggleSwitch>().Toggled += OnIconSourceToggled;
                break;
            // Ids 3, 4 and 5 wire only handlers. OnRefreshIconSourceClicked and
            // OnIconSourceRemoveClicked likewise get their button from the sender, not from a
            // field.
            case 4:
                target.As<Button>().Click += OnRefreshIconSourceClicked;
                break;
            case 5:
                target.As<Button>().Click += OnIconSourceRemoveClicked;
                break;
            // Many ids from here on only store the element. No handler is attached to those
            // controls in this method, so other page code reads or updates them through the
            // fields.
            case 7:
                PageScroller = target.As<ScrollViewer>();
                break;
            case 8:
                HeaderText = target.As<TextBlock>();
                break;
            case 9:
                GeneralPanel = target.As<StackPanel>();
                break;
            case 10:
                PlaybackPanel = target.As<StackPanel>();
                break;
            case 11:
                NetworkPanel = target.As<StackPanel>();
                break;
            // This button is connected only to a handler and is not stored. The page cannot reach
            // it directly the way it reaches CheckUpdateButton at id 44. That button runs the
            // separate handler BtnCheckUpdate_Click.
            case 12:
                target.As<Button>().Click += OnCheckForUpdatesClicked;
                break;
            case 13:
                PlaybackHintText = target.As<TextBlock>();
                break;
            // UpdatePromptBorder, DownloadingBorder and DownloadedBorder are only stored. Nothing
            // here shows or hides them.
            case 14:
                UpdatePromptBorder = target.As<Border>();
                break;
            case 15:
                DownloadingBorder = target.As<Border>();
                break;
            case 16:
                DownloadedBorder = target.As<Border>();
                break;
            case 17:
                GeneralExpander = target.As<Expander>();
                break;
            case 18:
                CopyTip = target.As<TeachingTip>();
                break;
            case 19:
                ThemeLabel = target.As<TextBlock>();
                break;
            case 20:
                ThemeHintText = target.As<TextBlock>();
                break;
            case 21:
                LanguageLabel = target.As<TextBlock>();
                break;
            case 22:
                LanguageHintText = target.As<TextBlock>();
                break;
            case 23:
                CacheLabel = target.As<TextBlock>();
                break;
            // Ids 24 to 27 are buttons with handlers only. Each has its own handler, so none of
            // these handlers needs to tell senders apart, unlike the accent and icon-style groups
            // further down.
            case 24:
                target.As<Button>().Click += OnOpenHelpClicked;
                break;
            case 25:
                target.As<Button>().Click += OnCopyLinkClicked;
                break;
            case 26:
                target.As<Button>().Click += OnOpenProjectLinkClicked;
                break;
            case 27:
                target.As<Button>().Click += OnOpenFeedbackClicked;
                break;
            // The field is assigned before Click is subscribed, so InstallUpdateButton is already
            // set when OnInstallUpdateClicked first runs.
            case 28:
                InstallUpdateButton = target.As<Button>();
                InstallUpdateButton.Click += OnInstallUpdateClicked;
                break;
            case 29:
                DownloadProgressBar = target.As<ProgressBar>();
                break;
            case 30:
                CacheStatusText = target.As<TextBlock>();
                break;
            // Clicks go to OnCancelDownloadClicked. How a running download reacts depends on that
            // handler, not on this wiring.
            case 31:
                CancelDownloadButton = target.As<Button>();
                CancelDownloadButton.Click += OnCancelDownloadClicked;
                break;
            case 32:
                UpdateStatusText2 = target.As<TextBlock>();
                break;
            case 33:
                UpdateDetailText = target.As<TextBlock>();
                break;
            case 34:
                UpdatePanel = target.As<StackPanel>();
                break;
            // The button stored as ExportButton runs OnDownloadUpdateClicked. Trace its behaviour
            // by the handler, not by the field's name.
            case 35:
                ExportButton = target.As<Button>();
                ExportButton.Click += OnDownloadUpdateClicked;
                break;
            case 36:
                ExportStatusText = target.As<TextBlock>();
                break;
            case 37:
                ExportHintText = target.As<TextBlock>();
                break;
            case 38:
                CopyDeviceIdButton = target.As<Button>();
                CopyDeviceIdButton.Click += OnCopyDeviceIdClicked;
                break;
            case 39:
                ImportIcon = target.As<FontIcon>();
                break;
            case 40:
                ImportStatusText = target.As<TextBlock>();
                break;
            case 41:
                ImportHintText = target.As<TextBlock>();
                break;
            case 42:
                DeviceIdText = target.As<TextBlock>();
                break;
            case 43:
                ProxyHintText = target.As<TextBlock>();
                break;
            // CheckUpdateButton is both kept and wired, so its handler and other page code can
            // reach the same button through this field.
            case 44:
                CheckUpdateButton = target.As<Button>();
                CheckUpdateButton.Click += BtnCheckUpdate_Click;
                break;
            case 45:
                ProxyTestIcon = target.As<FontIcon>();
                break;
            case 46:
                UpdateCheckStatusText = target.As<TextBlock>();
                break;
            case 47:
                CurrentVersionText = target.As<TextBlock>();
                break;
            case 48:
                ProxyBorder = target.As<Border>();
                break;
            case 49:
                QualityLabel = target.As<TextBlock>();
                break;
            case 50:
                QualityHintText = target.As<TextBlock>();
                break;
            // Provider choices arrive through the group's SelectionChanged. The three options at
            // ids 63 to 65 are stored without handlers, so in this wiring a provider change
            // reaches page code only through this event.
            case 51:
                MetadataProviderOptions = target.As<RadioButtons>();
                MetadataProviderOptions.SelectionChanged += OnMetadataProviderSelectionChanged;
                break;
            case 52:
                TmdbPanel = target.As<StackPanel>();
                break;
            // Toggled is raised when the switch's IsOn changes, so each flip of UseTmdbLogoToggle
            // runs OnUseTmdbLogoToggled once.
            case 53:
                UseTmdbLogoToggle = target.As<ToggleSwitch>();
                UseTmdbLogoToggle.Toggled += OnUseTmdbLogoToggled;
                break;
            case 54:
                AutoPlayLabel = target.As<TextBlock>();
                break;
            case 55:
                AutoPlayHint = target.As<TextBlock>();
                break;
            case 56:
                ShowEpisodeOverviewToggle = target.As<ToggleSwitch>();
                ShowEpisodeOverviewToggle.Toggled += OnShowEpisodeOverviewToggled;
                break;
            case 57:
                ResumeLabel = target.As<TextBlock>();
                break;
            case 58:
                ResumeHintText = target.As<TextBlock>();
                break;
            case 59:
                SubtitleLabel = target.As<TextBlock>();
                break;
            // One box feeds three handlers. SelectionChanged covers picking a listed address,
            // TextSubmitted covers committing typed text, and LostFocus covers focus moving away.
            // A single edit can therefore reach more than one handler. For example, typing an
            // address, pressing Enter and then tabbing away raises TextSubmitted and then
            // LostFocus, and both handlers see the same text.
            case 60:
                TmdbApiBaseUrlCombo = target.As<NoWheelComboBox>();
                TmdbApiBaseUrlCombo.SelectionChanged += OnApiBaseUrlSelectionChanged;
                TmdbApiBaseUrlCombo.LostFocus += OnApiBaseUrlLostFocus;
                TmdbApiBaseUrlCombo.TextSubmitted += OnApiBaseUrlSubmitted;
                break;
            case 61:
                SubtitleHintText = target.As<TextBlock>();
                break;
            // TextChanged is raised once per edit. Typing "abc" one character at a time runs
            // OnTmdbApiKeyTextChanged three times, once per partial key, while pasting the whole
            // key runs it once.
            case 62:
                TmdbApiKeyBox = target.As<TextBox>();
                TmdbApiKeyBox.TextChanged += OnTmdbApiKeyTextChanged;
                // Ids 219 and 220 add separate Click handlers. The server user, password, token,
                // name and URL boxes around them (ids 216 to 223) are stored without handlers, so
                // their values are only read when a handler runs.
                break;
            // MetadataDefaultOption, MetadataDoubanOption and MetadataTmdbOption are plain fields.
            // Their selection is reported only by the group at id 51.
            case 63:
                MetadataDefaultOption = target.As<RadioButton>();
                break;
            case 64:
                MetadataDoubanOption = target.As<RadioButton>();
                break;
            case 65:
                MetadataTmdbOption = target.As<RadioButton>();
                break;
            case 66:
                ScaleLabel = target.As<TextBlock>();
                break;
            case 67:
                ScaleHintText = target.As<TextBlock>();
                break;
            case 68:
                RefreshLabel = target.As<TextBlock>();
                break;
            // Expanding is raised when the expander starts to open. Collapsed is not subscribed,
            // so closing WebSiteExpander runs no page code from this wiring.
            case 69:
                WebSiteExpander = target.As<Expander>();
                WebSiteExpander.Expanding += OnWebExpanderExpanding;
                break;
            // ReloadWebButton and OpenSiteButton at id 71 each have their own handler, and both
            // are kept so other code can reach them.
            case 70:
                ReloadWebButton = target.As<Button>();
                ReloadWebButton.Click += OnReloadClicked;
                break;
            case 71:
                OpenSiteButton = target.As<Button>();
                OpenSiteButton.Click += OnOpenSiteClicked;
                break;
            case 72:
                RestoreStatusText = target.As<TextBlock>();
                break;
            case 73:
                RestoreHintText = target.As<TextBlock>();
                break;
            // WebViewHost, LoadingRing, LoadingText and LoadingPanel (ids 74 to 77) are only
            // stored. Any change to their visibility or content happens outside this method.
            case 74:
                WebViewHost = target.As<Grid>();
                break;
            case 75:
                LoadingRing = target.As<ProgressRing>();
                break;
            case 76:
                LoadingText = target.As<TextBlock>();
                break;
            case 77:
                LoadingPanel = target.As<StackPanel>();
                break;
            case 78:
                DecoderLabel = target.As<TextBlock>();
                break;
            // HeroBannerSourceCombo and ShowHeroBannerToggle at id 80 use separate handlers. The
            // panel around the source choice is stored on its own at id 266.
            case 79:
                HeroBannerSourceCombo = target.As<NoWheelComboBox>();
                HeroBannerSourceCombo.SelectionChanged += OnHeroBannerSourceChanged;
                break;
            case 80:
                ShowHeroBannerToggle = target.As<ToggleSwitch>();
                ShowHeroBannerToggle.Toggled += OnShowHeroBannerToggled;
                break;
            case 81:
                HardwareDecodeLabel = target.As<TextBlock>();
                break;
            case 82:
                HardwareDecodeHint = target.As<TextBlock>();
                break;
            // ShowCardBadgeToggle and ShowCardSubtitleToggle at id 86 each report to their own
            // Toggled handler.
            case 83:
                ShowCardBadgeToggle = target.As<ToggleSwitch>();
                ShowCardBadgeToggle.Toggled += OnShowCardBadgeToggled;
                break;
            case 84:
                VsyncLabel = target.As<TextBlock>();
                break;
            case 85:
                VsyncHintText = target.As<TextBlock>();
                break;
            case 86:
                ShowCardSubtitleToggle = target.As<ToggleSwitch>();
                ShowCardSubtitleToggle.Toggled += OnShowCardSubtitleToggled;
                break;
            case 87:
                LowLatencyLabel = target.As<TextBlock>();
                break;
            case 88:
                LowLatencyHint = target.As<TextBlock>();
                break;
            // The four icon-style buttons (ids 89 to 92) share OnAppIconStyleClicked. The handler
            // must tell them apart by its sender, for example by comparing it with these four
            // fields. Their check icons are stored at ids 104 (color), 101 (black), 98 (light) and
            // 95 (white).
            case 89:
                IconStyleColorButton = target.As<Button>();
                IconStyleColorButton.Click += OnAppIconStyleClicked;
                break;
            case 90:
                IconStyleBlackButton = target.As<Button>();
                IconStyleBlackButton.Click += OnAppIconStyleClicked;
                break;
            case 91:
                IconStyleLightButton = target.As<Button>();
                IconStyleLightButton.Click += OnAppIconStyleClicked;
                break;
            case 92:
                IconStyleWhiteButton = target.As<Button>();
                IconStyleWhiteButton.Click += OnAppIconStyleClicked;
                break;
            case 93:
                ShareLabel = target.As<TextBlock>();
                break;
            case 94:
                ShareHintText = target.As<TextBlock>();
                break;
            case 95:
                IconStyleWhiteCheck = target.As<FontIcon>();
                break;
            case 96:
                AboutLabel = target.As<TextBlock>();
                break;
            case 97:
                AboutHintText = target.As<TextBlock>();
                break;
            case 98:
                IconStyleLightCheck = target.As<FontIcon>();
                break;
            case 99:
                VersionLabel = target.As<TextBlock>();
                break;
            case 100:
                VersionText = target.As<TextBlock>();
                break;
            case 101:
                IconStyleBlackCheck = target.As<FontIcon>();
                break;
            case 102:
                LicenseLabel = target.As<TextBlock>();
                break;
            case 103:
                LicenseText = target.As<TextBlock>();
                break;
            case 104:
                IconStyleColorCheck = target.As<FontIcon>();
                break;
            case 105:
                ContactLabel = target.As<TextBlock>();
                break;
            case 106:
                ContactText = target.As<TextBlock>();
                break;
            case 107:
                ContactHintText = target.As<TextBlock>();
                break;
            // SimpleWrapPanel is a control from CatPawPlayer.WinUI.Controls. The markup element at
            // id 108 must be that type for this cast to succeed.
            case 108:
                AccentSwatchPanel = target.As<SimpleWrapPanel>();
                break;
            // The six accent buttons (ids 109 to 114) share OnAccentColorClicked, so the sender
            // identifies the colour picked. Their check icons are numbered in reverse. The white
            // button at id 109 pairs with AccentWhiteCheck at id 120, and the yellow button at id
            // 114 pairs with AccentYellowCheck at id 115.
            case 109:
                AccentWhiteButton = target.As<Button>();
                AccentWhiteButton.Click += OnAccentColorClicked;
                break;
            case 110:
                AccentBlackButton = target.As<Button>();
                AccentBlackButton.Click += OnAccentColorClicked;
                break;
            case 111:
                AccentRedButton = target.As<Button>();
                AccentRedButton.Click += OnAccentColorClicked;
                break;
            case 112:
                AccentBlueButton = target.As<Button>();
                AccentBlueButton.Click += OnAccentColorClicked;
                break;
            case 113:
                AccentGreenButton = target.As<Button>();
                AccentGreenButton.Click += OnAccentColorClicked;
                break;
            case 114:
                AccentYellowButton = target.As<Button>();
                AccentYellowButton.Click += OnAccentColorClicked;
                break;
            case 115:
                AccentYellowCheck = target.As<FontIcon>();
                break;
            case 116:
                AccentGreenCheck = target.As<FontIcon>();
                break;
            case 117:
                AccentBlueCheck = target.As<FontIcon>();
                break;
            case 118:
                AccentRedCheck = target.As<FontIcon>();
                break;
            case 119:
                AccentBlackCheck = target.As<FontIcon>();
                break;
            case 120:
                AccentWhiteCheck = target.As<FontIcon>();
                break;
            case 121:
                TagLabel = target.As<TextBlock>();
                break;
            // Language is wired twice: SelectionChanged on the group, and Checked on each option.
            // Choosing an option in the group checks that RadioButton. One click can therefore run
            // OnLanguageChanged and also OnLanguagePrimaryChecked or OnLanguageSecondaryChecked.
            case 122:
                LanguageOptions = target.As<RadioButtons>();
                LanguageOptions.SelectionChanged += OnLanguageChanged;
                break;
            case 123:
                LanguagePrimaryOption = target.As<RadioButton>();
                LanguagePrimaryOption.Checked += OnLanguagePrimaryChecked;
                break;
            // The option stored as LanguageEnglishOption runs OnLanguageSecondaryChecked.
            // Unchecked is not subscribed, so leaving this option raises nothing on it here.
            case 124:
                LanguageEnglishOption = target.As<RadioButton>();
                LanguageEnglishOption.Checked += OnLanguageSecondaryChecked;
                break;
            case 125:
                TagModeLabel = target.As<TextBlock>();
                break;
            // Theme choices come only from the group's SelectionChanged. ThemeLightOption,
            // ThemeDarkOption and ThemeSystemOption are stored without handlers.
            case 126:
                ThemeOptions = target.As<RadioButtons>();
                ThemeOptions.SelectionChanged += OnThemeChanged;
                break;
            case 127:
                ThemeLightOption = target.As<RadioButton>();
                break;
            case 128:
                ThemeDarkOption = target.As<RadioButton>();
                break;
            case 129:
                ThemeSystemOption = target.As<RadioButton>();
                break;
            case 130:
                SortLabel = target.As<TextBlock>();
                break;
            case 131:
                SortHintText = target.As<TextBlock>();
                break;
            // IntroOutroDatabaseCombo, AutoSkipOutroToggle and AutoSkipIntroToggle at id 136 each
            // report to a separate handler, so a change to one setting does not run the others'
            // code.
            case 132:
                IntroOutroDatabaseCombo = target.As<NoWheelComboBox>();
                IntroOutroDatabaseCombo.SelectionChanged += OnIntroOutroDatabaseChanged;
                break;
            case 133:
                AutoSkipOutroToggle = target.As<ToggleSwitch>();
                AutoSkipOutroToggle.Toggled += OnAutoSkipOutroToggled;
                break;
            case 134:
                ShowHiddenLabel = target.As<TextBlock>();
                break;
            case 135:
                ShowHiddenHint = target.As<TextBlock>();
                break;
            case 136:
                AutoSkipIntroToggle = target.As<ToggleSwitch>();
                AutoSkipIntroToggle.Toggled += OnAutoSkipIntroToggled;
                break;
            case 137:
                ConfirmDeleteLabel = target.As<TextBlock>();
                break;
            case 138:
                ConfirmDeleteHint = target.As<TextBlock>();
                break;
            case 139:
                NotifyLabel = target.As<TextBlock>();
                break;
            case 140:
                SubtitlePanel = target.As<StackPanel>();
                break;
            case 141:
                NotifyHintText = target.As<TextBlock>();
                break;
            case 142:
                // SubtitleColorCombo, SubtitleFontSizeCombo and SubtitlesToggle (ids 142 to 145)
                // are wired independently. Changing the font size, for example, runs only
                // OnSubtitleFontSizeChanged.
                SubtitleColorCombo = target.As<NoWheelComboBox>();
                SubtitleColorCombo.SelectionChanged += OnSubtitleColorChanged;
                break;
            case 143:
                NotifyDurationLabel = target.As<TextBlock>();
                break;
            case 144:
                SubtitleFontSizeCombo = target.As<NoWheelComboBox>();
                SubtitleFontSizeCombo.SelectionChanged += OnSubtitleFontSizeChanged;
                break;
            case 145:
                SubtitlesToggle = target.As<ToggleSwitch>();
                SubtitlesToggle.Toggled += OnSubtitlesToggled;
                break;
            case 146:
                NotifySoundLabel = target.As<TextBlock>();
                break;
            case 147:
                NotifySoundHint = target.As<TextBlock>();
                break;
            case 148:
                NotifyTitleLabel = target.As<TextBlock>();
                break;
            case 149:
                DanmakuPanel = target.As<StackPanel>();
                break;
            // Each of the three filter check boxes sends both Checked and Unchecked to
            // OnDanmakuFilterClicked, which makes six subscriptions. The handler therefore runs
            // for a change in either direction and must read IsChecked from its sender or from
            // these fields to learn the new state. Moving to the indeterminate state raises
            // Indeterminate, which is not wired.
            case 150:
                DanmakuFilterTopCheck = target.As<CheckBox>();
                DanmakuFilterTopCheck.Checked += OnDanmakuFilterClicked;
                DanmakuFilterTopCheck.Unchecked += OnDanmakuFilterClicked;
                break;
            case 151:
                DanmakuFilterBottomCheck = target.As<CheckBox>();
                DanmakuFilterBottomCheck.Checked += OnDanmakuFilterClicked;
                DanmakuFilterBottomCheck.Unchecked += OnDanmakuFilterClicked;
                break;
            case 152:
                DanmakuFilterColorCheck = target.As<CheckBox>();
                DanmakuFilterColorCheck.Checked += OnDanmakuFilterClicked;
                DanmakuFilterColorCheck.Unchecked += OnDanmakuFilterClicked;
                break;
            case 153:
                DanmakuSpeedCombo = target.As<NoWheelComboBox>();
                DanmakuSpeedCombo.SelectionChanged += OnDanmakuSpeedChanged;
                break;
            case 154:
                DanmakuAreaCombo = target.As<NoWheelComboBox>();
                DanmakuAreaCombo.SelectionChanged += OnDanmakuAreaChanged;
                break;
            case 155:
                DanmakuFontSizeCombo = target.As<NoWheelComboBox>();
                DanmakuFontSizeCombo.SelectionChanged += OnDanmakuFontSizeChanged;
                break;
            // ValueChanged is raised for each intermediate value while the thumb is dragged, not
            // only on release. The text block at id 157 is a separate field that the handler can
            // update as the value moves.
            case 156:
                DanmakuOpacitySlider = target.As<Slider>();
                DanmakuOpacitySlider.ValueChanged += OnDanmakuOpacityChanged;
                break;
            case 157:
                DanmakuOpacityText = target.As<TextBlock>();
                break;
            case 158:
                DanmakuApiStatusText = target.As<TextBlock>();
                break;
            case 159:
                VolumeHintText = target.As<TextBlock>();
                break;
            case 160:
                DanmakuApi2StatusText = target.As<TextBlock>();
                break;
            // The second danmaku API has its own set of controls: name box, URL box, test button
            // and status text (ids 160 to 163). Each has a separate handler from the first set at
            // ids 158 and 164 to 166, so edits to one set never run the other's handlers.
            case 161:
                DanmakuApiName2Box = target.As<TextBox>();
                DanmakuApiName2Box.TextChanged += OnDanmakuApiName2Changed;
                break;
            case 162:
                DanmakuApiUrl2Box = target.As<TextBox>();
                DanmakuApiUrl2Box.TextChanged += OnDanmakuApiUrl2Changed;
                break;
            case 163:
                TestDanmakuApi2Button = target.As<Button>();
                TestDanmakuApi2Button.Click += OnTestDanmakuApi2Clicked;
                break;
            case 164:
                DanmakuApiNameBox = target.As<TextBox>();
                DanmakuApiNameBox.TextChanged += OnDanmakuApiNameChanged;
                break;
            case 165:
                DanmakuApiUrlBox = target.As<TextBox>();
                DanmakuApiUrlBox.TextChanged += OnDanmakuApiUrlChanged;
                break;
            case 166:
                TestDanmakuApiButton = target.As<Button>();
                TestDanmakuApiButton.Click += OnTestDanmakuApiClicked;
                break;
            case 167:
                CacheLimitLabel = target.As<TextBlock>();
                break;
            case 168:
                // ResetDanmakuApiButton runs only OnResetDanmakuApiClicked. Any change it makes to
                // the API boxes is up to that handler.
                ResetDanmakuApiButton = target.As<Button>();
                ResetDanmakuApiButton.Click += OnResetDanmakuApiClicked;
                break;
            case 169:
                CacheLimitHint = target.As<TextBlock>();
                break;
            // DanmakuSourceCombo and DanmakuToggle at id 171 are wired separately, so switching
            // danmaku off and changing its source are independent events.
            case 170:
                DanmakuSourceCombo = target.As<NoWheelComboBox>();
                DanmakuSourceCombo.SelectionChanged += OnDanmakuSourceChanged;
                break;
            case 171:
                DanmakuToggle = target.As<ToggleSwitch>();
                DanmakuToggle.Toggled += OnDanmakuToggled;
                break;
            case 172:
                PrefetchLabel = target.As<TextBlock>();
                break;
            case 173:
                PrefetchHintText = target.As<TextBlock>();
                break;
            case 174:
                RetryLabel = target.As<TextBlock>();
                break;
            case 175:
                // InternalPlayerPanel and ExternalPlayerPanel are only stored. Which one is
                // visible is decided outside this method.
                InternalPlayerPanel = target.As<StackPanel>();
                break;
            case 176:
                ExternalPlayerPanel = target.As<StackPanel>();
                break;
            case 177:
                PlayerPathStatusText = target.As<TextBlock>();
                break;
            case 178:
                TestPlayerButton = target.As<Button>();
                TestPlayerButton.Click += OnTestExternalPlayerClicked;
                break;
            case 179:
                TimeoutHintText = target.As<TextBlock>();
                break;
            case 180:
                // Every edit to PlayerPathBox runs OnPlayerPathTextChanged. BrowsePlayerButton and
                // TestPlayerButton have their own handlers, and the path status text is stored at
                // id 177.
                PlayerPathBox = target.As<TextBox>();
                PlayerPathBox.TextChanged += OnPlayerPathTextChanged;
                break;
            case 181:
                BrowsePlayerButton = target.As<Button>();
                BrowsePlayerButton.Click += OnBrowsePlayerPathClicked;
                break;
            case 182:
                UnitLabel = target.As<TextBlock>();
                break;
            // ExternalPlayerTypeCombo reports through its own SelectionChanged, apart from
            // UseExternalPlayerToggle at id 191.
            case 183:
                ExternalPlayerTypeCombo = target.As<NoWheelComboBox>();
                ExternalPlayerTypeCombo.SelectionChanged += OnExternalPlayerTypeChanged;
                break;
            case 184:
                ThreadsLabel = target.As<TextBlock>();
                break;
            // PreloadPercentCombo, PlayerCacheSizeCombo and PlayerCacheToggle at id 188 each have
            // their own handler.
            case 185:
                PreloadPercentCombo = target.As<NoWheelComboBox>();
                PreloadPercentCombo.SelectionChanged += OnPreloadPercentSelectionChanged;
                break;
            case 186:
                PlayerCacheSizeCombo = target.As<NoWheelComboBox>();
                PlayerCacheSizeCombo.SelectionChanged += OnPlayerCacheSizeSelectionChanged;
                break;
            case 187:
                PriorityLabel = target.As<TextBlock>();
                break;
            case 188:
                PlayerCacheToggle = target.As<ToggleSwitch>();
                PlayerCacheToggle.Toggled += OnPlayerCacheToggled;
                break;
            case 189:
                StartupLabel = target.As<TextBlock>();
                break;
            case 190:
                // PlayerEngineCombo and UseExternalPlayerToggle are wired independently of each
                // other.
                PlayerEngineCombo = target.As<NoWheelComboBox>();
                PlayerEngineCombo.SelectionChanged += OnPlayerEngineSelectionChanged;
                break;
            case 191:
                UseExternalPlayerToggle = target.As<ToggleSwitch>();
                UseExternalPlayerToggle.Toggled += OnUseExternalPlayerToggled;
                break;
            case 192:
                MinimizeLabel = target.As<TextBlock>();
                break;
            case 193:
                MinimizeHintText = target.As<TextBlock>();
                break;
            case 194:
                AdvancedExpander = target.As<Expander>();
                break;
            case 195:
                AdvancedLabel = target.As<TextBlock>();
                break;
            // AdvancedResetButton and HistoryExportButton at id 211 both run
            // ShowIconSourceDialogAsync. A Click handler returns void, so the click event does not
            // wait for any asynchronous work that method starts.
            case 196:
                AdvancedResetButton = target.As<Button>();
                AdvancedResetButton.Click += ShowIconSourceDialogAsync;
                break;
            // The button stored as AdvancedSaveButton runs OnAddNetworkLinesClicked. Follow the
            // handler to see what a click does.
            case 197:
                AdvancedSaveButton = target.As<Button>();
                AdvancedSaveButton.Click += OnAddNetworkLinesClicked;
                break;
            // MediaServerList is stored without handlers. The server actions at ids 201 to 205 are
            // wired to separate elements.
            case 198:
                MediaServerList = target.As<ListView>();
                break;
            // Ids 201 to 205 attach handlers without fields. Each call for one of these ids adds
            // one subscription to the element passed in, and the handlers learn which element
            // fired only from the sender.
            case 201:
                target.As<ToggleSwitch>().Toggled += OnServerToggled;
                break;
            case 202:
                target.As<Button>().Click += OnServerMenuRequested;
                break;
            case 203:
                target.As<Button>().Click += OnTestServerClicked;
                break;
            case 204:
                target.As<Button>().Click += OnEditServerClicked;
                break;
            case 205:
                target.As<Button>().Click += OnRemoveServerClicked;
                break;
            case 206:
                HistoryLabel = target.As<TextBlock>();
                break;
            case 207:
                HistoryHintText = target.As<TextBlock>();
                break;
            // MediaServerInfoBar, like the InfoBars at ids 236 and 258, is only stored for other
            // code to use.
            case 208:
                MediaServerInfoBar = target.As<InfoBar>();
                break;
            // Each edit of ServerIconUrlBox runs OnIconUrlChanged. The preview image is stored
            // separately at id 215.
            case 209:
                ServerIconUrlBox = target.As<TextBox>();
                ServerIconUrlBox.TextChanged += OnIconUrlChanged;
                break;
            // The History* buttons at ids 210, 211, 212 and 214 run icon handlers:
            // OnPickIconSourceClicked, ShowIconSourceDialogAsync, OnLoadIconPackageClicked and
            // OnClearIconUrlClicked. Trace them by handler, not by field name.
            case 210:
                HistoryClearButton = target.As<Button>();
                HistoryClearButton.Click += OnPickIconSourceClicked;
                break;
            case 211:
                HistoryExportButton = target.As<Button>();
                HistoryExportButton.Click += ShowIconSourceDialogAsync;
                break;
            case 212:
                HistoryImportButton = target.As<Button>();
                HistoryImportButton.Click += OnLoadIconPackageClicked;
                break;
            case 213:
                DetectIconButton = target.As<Button>();
                DetectIconButton.Click += OnDetectServerIconClicked;
                break;
            case 214:
                HistoryDeleteButton = target.As<Button>();
                HistoryDeleteButton.Click += OnClearIconUrlClicked;
                break;
            case 215:
                ServerIconPreview = target.As<Image>();
                break;
            case 216:
                ServerUserBox = target.As<TextBox>();
                break;
            // A PasswordBox holds its content in Password, not Text, so reading this field's text
            // means reading Password.
            case 217:
                ServerPasswordBox = target.As<PasswordBox>();
                break;
            case 218:
                ServerTokenBox = target.As<TextBox>();
                break;
            case 219:
                EndpointTestButton = target.As<Button>();
                EndpointTestButton.Click += OnTestMediaServerConnection;
                break;
            case 220:
                EndpointSaveButton = target.As<Button>();
                EndpointSaveButton.Click += OnSaveServerClicked;
                break;
            // ServerTypeCombo is cast to a plain ComboBox, unlike the NoWheelComboBox fields.
            // Changing its element type in the markup means changing this cast as well.
            case 221:
                ServerTypeCombo = target.As<ComboBox>();
                ServerTypeCombo.SelectionChanged += OnServerTypeSelectionChanged;
                break;
            case 222:
                ServerNameBox = target.As<TextBox>();
                break;
            case 223:
                ServerUrlBox = target.As<TextBox>();
                break;
            case 224:
                ApiLabel = target.As<TextBlock>();
                break;
            case 225:
                ApiHintText = target.As<TextBlock>();
                break;
            case 226:
                ApiExpander = target.As<Expander>();
                break;
            case 227:
                ProfileLabel = target.As<TextBlock>();
                break;
            // ListView raises ItemClick only when IsItemClickEnabled is true on the list. Without
            // it, OnLiveSourceItemClicked never runs.
            case 228:
                LiveSourceList = target.As<ListView>();
                LiveSourceList.ItemClick += OnLiveSourceItemClicked;
                break;
            // Ids 231 to 233 are handler-only controls. OnLiveSourceRadioClicked,
            // OnRefreshLiveSourceClickedAsync and OnDeleteSourceClick identify their source
            // through the sender.
            case 231:
                target.As<RadioButton>().Click += OnLiveSourceRadioClicked;
                break;
            case 232:
                target.As<Button>().Click += OnRefreshLiveSourceClickedAsync;
                break;
            case 233:
                target.As<Button>().Click += OnDeleteSourceClick;
                break;
            case 234:
                ProfileHintText = target.As<TextBlock>();
                break;
            case 235:
                BackupLabel = target.As<TextBlock>();
                break;
            case 236:
                LiveSourceInfoBar = target.As<InfoBar>();
                break;
            // LiveSourceNameBox and LiveSourceUrlBox at id 238 have no handlers. Their text is
            // read only when some handler looks at these fields.
            case 237:
                LiveSourceNameBox = target.As<TextBox>();
                break;
            case 238:
                LiveSourceUrlBox = target.As<TextBox>();
                break;
            // The button stored as BackupCreateButton runs OnBrowseLiveSourceClicked.
            // AddLiveSourceButton at id 240 runs OnAddLiveSourceClicked.
            case 239:
                BackupCreateButton = target.As<Button>();
                BackupCreateButton.Click += OnBrowseLiveSourceClicked;
                break;
            case 240:
                AddLiveSourceButton = target.As<Button>();
                AddLiveSourceButton.Click += OnAddLiveSourceClicked;
                break;
            case 241:
                SidebarLabel = target.As<TextBlock>();
                break;
            case 242:
                ClearChannelsButton = target.As<Button>();
                ClearChannelsButton.Click += OnClearCustomChannelsClicked;
                break;
            case 243:
                SidebarHintText = target.As<TextBlock>();
                break;
            case 244:
                SidebarExpander = target.As<Expander>();
                break;
            case 245:
                ShortcutExpander = target.As<Expander>();
                break;
            case 246:
                ShortcutLabel = target.As<TextBlock>();
                break;
            // SiteList, like the other lists here, needs IsItemClickEnabled set in the markup for
            // OnSiteItemClicked to be raised.
            case 247:
                SiteList = target.As<ListView>();
                SiteList.ItemClick += OnSiteItemClicked;
                break;
            case 249:
                ShortcutHintText = target.As<TextBlock>();
                break;
            // OnSubscriptionItemClickedAsync is subscribed to ItemClick and so returns void. The
            // click event completes without waiting for its asynchronous work.
            case 250:
                SubscriptionList = target.As<ListView>();
                SubscriptionList.ItemClick += OnSubscriptionItemClickedAsync;
                break;
            // Ids 252 to 255 are handler-only controls, one handler each. Which subscription they
            // act on comes from the sender.
            case 252:
                target.As<RadioButton>().Click += OnSubscriptionRadioClicked;
                break;
            case 253:
                target.As<Button>().Click += OnActivateSubscriptionClicked;
                break;
            case 254:
                target.As<Button>().Click += RenameSubscription_Click;
                break;
            case 255:
                target.As<Button>().Click += OnDeleteSubscriptionClick;
                break;
            case 256:
                ThemeLabelText = target.As<TextBlock>();
                break;
            case 257:
                ThemeHintLabel = target.As<TextBlock>();
                break;
            case 258:
                SubscriptionInfoBar = target.As<InfoBar>();
                break;
            // SubscriptionNameBox and SubscriptionUrlBox at id 260 are stored without handlers.
            case 259:
                SubscriptionNameBox = target.As<TextBox>();
                break;
            case 260:
                SubscriptionUrlBox = target.As<TextBox>();
                break;
            // The button stored as ThemeApplyButton runs OnBrowseSubscriptionClicked, and
            // AddSubscriptionButton at id 262 runs OnAddSubscriptionClicked.
            case 261:
                ThemeApplyButton = target.As<Button>();
                ThemeApplyButton.Click += OnBrowseSubscriptionClicked;
                break;
            case 262:
                AddSubscriptionButton = target.As<Button>();
                AddSubscriptionButton.Click += OnAddSubscriptionClicked;
                break;
            case 263:
                ThemeStatusLabel = target.As<TextBlock>();
                break;
            case 264:
                RefreshSubscriptionsButton = target.As<Button>();
                RefreshSubscriptionsButton.Click += OnRefreshSubscriptionsClicked;
                break;
            case 265:
                ThemeDetailLabel = target.As<TextBlock>();
                break;
            case 266:
                HeroBannerSourcePanel = target.As<StackPanel>();
                break;
            // Ids 267 and 268 are unstored buttons, wired to OnShowDisclaimerDialog and
            // OnRetryLoadClicked.
            case 267:
                target.As<Button>().Click += OnShowDisclaimerDialog;
                break;
            case 268:
                target.As<Button>().Click += OnRetryLoadClicked;
                break;
            // Loaded can be raised again if the panel leaves and re-enters the visual tree, so
            // OnIconSourcesPanelLoaded may run more than once.
            case 269:
                target.As<StackPanel>().Loaded += OnIconSourcesPanelLoaded;
                break;
        }
        // This runs after every call, whether or not the id matched a case, and nothing here sets
        // it back to false.
        IsInitialized = true;
    }

    /// <summary>
    /// The markup uses no x:Bind, so no element has a binding connector.
    /// </summary>
    public IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        // CS8603 is disabled for this file, so returning null compiles without a nullable warning.
        // The null tells the caller there is no binding object for any id.
        return null;
    }
}
