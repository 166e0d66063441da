/*
 * Turns each settings-page control event into a saved preference, and for some of them also
 * updates the page or the running app. Most handlers follow the same path: return early while
 * IsUpdating is set, load the whole settings object from App.Settings, change one field, and save
 * it back. No settings copy is held on the page between events, so each save starts from what is
 * currently stored. Some handlers then update the page directly, such as panel visibility,
 * selection borders and status text. Others push the value into App or MainWindow.Instance so that
 * the change takes effect without a restart.
 */
using System;
using System.Globalization;
using App.Configuration;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace CatPawPlayer.WinUI.Pages
{
    public sealed partial class SettingsPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {

        private void OnPreloadPercentSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While IsUpdating is set, control changes are not written to settings; the same guard
            // opens most handlers below.
            if (IsUpdating) return;
            // The combo item's Tag holds the percent as text. It is parsed with the invariant
            // culture, so a tag such as "0.9" reads the same whatever the machine's locale is. If
            // the item or its tag is missing or does not parse, nothing is saved.
            if (PreloadPercentCombo?.SelectedItem is ComboBoxItem item
                && double.TryParse(item.Tag?.ToString(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            {
                var s = App.Settings.LoadSettings();
                s.PreloadNextEpisodePercent = val;
                App.Settings.SaveSettings(s);
            }
        }

        private void OnPlayerPathTextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsUpdating) return;
            // The text is saved on every keystroke. Surrounding spaces are trimmed so they are
            // never stored as part of the path.
            var path = PlayerPathBox.Text.Trim();
            var playerType = GetSelectedPlayerType();
            var s = App.Settings.LoadSettings();
            // The path is stored against the player type currently selected, so each player type
            // keeps its own path.
            s.SetPlayerPath(playerType, path);
            App.Settings.SaveSettings(s);

            // Runs after the save so the status shown matches the path just stored.
            UpdatePlayerPathStatus(path, playerType);
        }

        private void OnTestExternalPlayerClicked(object sender, RoutedEventArgs e)
        {
            // There is no IsUpdating guard here, because a button click is never a programmatic
            // change. The engine's display name is joined to a localized string to form the second
            // argument, and the third argument is null.
            var playerType = GetSelectedPlayerType();
            var engine = GetPlayerDisplayName(playerType);
            MpvLauncher.OpenInExternalPlayer(Resources2.LocalizedStrings.VG(), engine + Resources2.LocalizedStrings.Vg(), null);
        }

        private void OnMetadataProviderSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            var selected = MetadataProviderOptions.SelectedItem as RadioButton;
            if (selected == null) return;
            // A selected option without a Tag falls back to "light".
            var provider = selected.Tag?.ToString() ?? "light";
            var s = App.Settings.LoadSettings();
            s.MetadataProvider = provider;
            App.Settings.SaveSettings(s);
            // The TmdbPanel is shown only when the provider matches the Qy() string, ignoring
            // case. Every other provider collapses it.
            TmdbPanel.Visibility = string.Equals(provider, Resources2.LocalizedStrings.Qy(), StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void OnTmdbApiKeyTextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            // Saved trimmed on every keystroke; the null-forgiving access assumes the box exists
            // whenever this event fires.
            s.TmdbApiKey = TmdbApiKeyBox!.Text?.Trim();
            App.Settings.SaveSettings(s);
        }

        private void OnApiBaseUrlSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            // When the selection is not a ComboBoxItem, or its Content is null, the combo's typed
            // Text is used instead.
            var item = TmdbApiBaseUrlCombo!.SelectedItem as ComboBoxItem;
            ApplyTmdbApiBaseUrl(item?.Content?.ToString() ?? TmdbApiBaseUrlCombo!.Text);
        }

        /// <summary>
        /// Lost focus is one of three entry points to ApplyTmdbApiBaseUrl, alongside selection and
        /// submission. Text typed into the editable combo is therefore saved even when the user
        /// never presses Enter.
        /// </summary>
        private void OnApiBaseUrlLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            ApplyTmdbApiBaseUrl(TmdbApiBaseUrlCombo!.Text);
        }

        private void OnApiBaseUrlSubmitted(ComboBox sender, ComboBoxTextSubmittedEventArgs args)
        {
            if (IsUpdating) return;
            ApplyTmdbApiBaseUrl(args.Text);
        }

        /// <summary>
        /// Has no IsUpdating check of its own; each of its three callers applies the guard before
        /// calling.
        /// </summary>
        private void ApplyTmdbApiBaseUrl(string? url)
        {
            var s = App.Settings.LoadSettings();
            var trimmed = url?.Trim() ?? "";
            // Null, empty or all-space input is replaced with a fixed default URL, so the stored
            // base URL is never blank.
            if (string.IsNullOrEmpty(trimmed))
                trimmed = "https://movie.douban.com";
            s.TmdbApiBaseUrl = trimmed;
            App.Settings.SaveSettings(s);
        }

        // ============ 弹幕设置事件处理 ============

        private void OnDanmakuToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;

            var s = App.Settings.LoadSettings();
            s.EnableDanmaku = DanmakuToggle.IsOn;
            App.Settings.SaveSettings(s);

            // The danmaku settings panel is shown only while danmaku is enabled.
            DanmakuPanel!.Visibility = DanmakuToggle.IsOn
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Clears both the boxes and the stored name and URL, then sets a fixed status text. There
        /// is no IsUpdating guard, since this runs from a click.
        /// </summary>
        private void OnResetDanmakuApiClicked(object sender, RoutedEventArgs e)
        {
            DanmakuApiNameBox!.Text = string.Empty;
            DanmakuApiUrlBox!.Text = string.Empty;
            var s = App.Settings.LoadSettings();
            s.DanmakuApiName = string.Empty;
            s.DanmakuApiUrl = string.Empty;
            App.Settings.SaveSettings(s);
            DanmakuApiStatusText!.Text = "未配置";
        }

        private void OnDanmakuApiNameChanged(object sender, TextChangedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            s.DanmakuApiName = DanmakuApiNameBox.Text?.Trim() ?? string.Empty;
            App.Settings.SaveSettings(s);
        }

        private void OnDanmakuApiUrlChanged(object sender, TextChangedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            s.DanmakuApiUrl = DanmakuApiUrlBox.Text?.Trim() ?? string.Empty;
            App.Settings.SaveSettings(s);
            // 更新当前显示
            DanmakuApiStatusText!.Text = string.Empty;
        }

        /// <summary>
        /// Stores the second danmaku API name, separately from the first.
        /// </summary>
        private void OnDanmakuApiName2Changed(object sender, TextChangedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            s.DanmakuApiName2 = DanmakuApiName2Box.Text?.Trim() ?? string.Empty;
            App.Settings.SaveSettings(s);
        }

        private void OnDanmakuApiUrl2Changed(object sender, TextChangedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            s.DanmakuApiUrl2 = DanmakuApiUrl2Box.Text?.Trim() ?? string.Empty;
            App.Settings.SaveSettings(s);
            // Blanks the second API's status text for the same reason as the first API's.
            DanmakuApi2StatusText!.Text = string.Empty;
        }

        private void OnDanmakuOpacityChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // 始终更新标签显示
            if (DanmakuOpacityText != null)
                DanmakuOpacityText.Text = $"{(int)e.NewValue}%";
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            // 转换为0.1-1.0
            s.DanmakuOpacity = Math.Clamp(e.NewValue / 100.0, 0.1, 1.0);
            App.Settings.SaveSettings(s);
        }

        private void OnDanmakuFontSizeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            
            //解析字体大小
            if (DanmakuFontSizeCombo!.SelectedItem is ComboBoxItem item && 
                int.TryParse(item.Tag?.ToString(), out var size))
            {
                var s = App.Settings.LoadSettings();
                s.DanmakuFontSize = size;
                App.Settings.SaveSettings(s);
            }
        }

        private void OnDanmakuAreaChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            
            //解析弹幕区域
            if (DanmakuAreaCombo!.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                var s = App.Settings.LoadSettings();
                // A tag whose ToString returns null falls back to "full".
                s.DanmakuArea = item.Tag.ToString() ?? "full";
                App.Settings.SaveSettings(s);
            }
        }

        private void OnDanmakuSpeedChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            
            //解析弹幕速度
            if (DanmakuSpeedCombo!.SelectedItem is ComboBoxItem item && 
                double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var speed))
            {
                var s = App.Settings.LoadSettings();
                s.DanmakuSpeed = speed;
                App.Settings.SaveSettings(s);
            }
        }

        /// <summary>
        /// A single handler serves all three filter checkboxes. Each click rewrites all three flags
        /// from their current state, and an indeterminate (null) box counts as false.
        /// </summary>
        private void OnDanmakuFilterClicked(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            
            var s = App.Settings.LoadSettings();
            s.DanmakuFilterTop = DanmakuFilterTopCheck.IsChecked == true;
            s.DanmakuFilterBottom = DanmakuFilterBottomCheck.IsChecked == true;
            s.DanmakuFilterColor = DanmakuFilterColorCheck.IsChecked == true;
            App.Settings.SaveSettings(s);
        }

        private void OnDanmakuSourceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            
            // 解析弹幕源偏好
            if (DanmakuSourceCombo!.SelectedItem is ComboBoxItem item && item.Tag is string pref)
            {
                var s = App.Settings.LoadSettings();
                s.DanmakuSourcePreference = pref;
                App.Settings.SaveSettings(s);
            }
        }

        private void OnSubtitlesToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            
            // Saves the flag before changing the panel's visibility. The subtitle options panel is
            // shown only while subtitles are enabled.
            var s = App.Settings.LoadSettings();
            s.EnableSubtitles = SubtitlesToggle.IsOn;
            App.Settings.SaveSettings(s);

            // 根据开关状态显示/隐藏字幕设置面板
            SubtitlePanel!.Visibility = SubtitlesToggle.IsOn 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        private void OnSubtitleFontSizeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            
            //解析字体大小
            if (SubtitleFontSizeCombo!.SelectedItem is ComboBoxItem item && 
                int.TryParse(item.Tag?.ToString(), out var size))
            {
                var s = App.Settings.LoadSettings();
                s.SubtitleFontSize = size;
                App.Settings.SaveSettings(s);
            }
        }

        private void OnSubtitleColorChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            
            //解析文本色彩
            if (SubtitleColorCombo!.SelectedItem is ComboBoxItem item && item.Tag is string color)
            {
                var s = App.Settings.LoadSettings();
                s.SubtitleColor = color;
                App.Settings.SaveSettings(s);
            }
        }

        // ============ 跳过片头片尾设置事件 ===========

        private void OnAutoSkipIntroToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            
            var s = App.Settings.LoadSettings();
            // Only persisted. Nothing else is updated here.
            s.AutoSkipIntro = AutoSkipIntroToggle!.IsOn;
            App.Settings.SaveSettings(s);
        }

        private void OnAutoSkipOutroToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            
            var s = App.Settings.LoadSettings();
            s.AutoSkipOutro = AutoSkipOutroToggle!.IsOn;
            App.Settings.SaveSettings(s);
        }

        private void OnIntroOutroDatabaseChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            
            //解析片头片尾数据库
            if (IntroOutroDatabaseCombo!.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                var s = App.Settings.LoadSettings();
                // A tag whose ToString returns null falls back to "local".
                s.IntroOutroDatabase = item.Tag.ToString() ?? "local";
                App.Settings.SaveSettings(s);
            }
        }

        private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            var selected = ThemeOptions!.SelectedItem as RadioButton;
            if (selected == null) return;
            // An option without a Tag falls back to "light". The key is saved first and then
            // applied to the main window, if one exists.
            var key = selected.Tag?.ToString() ?? "light";
            var s = App.Settings.LoadSettings();
            s.Theme = key;
            App.Settings.SaveSettings(s);
            MainWindow.Instance?.ApplyTheme(key);
        }


        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;

            // Starts from "ZH". A string Tag on the selected option overrides it. Without one,
            // index 1 is taken to mean "EN".
            string lang = "ZH";
            var selectedRadio = LanguageOptions!.SelectedItem as RadioButton;
            if (selectedRadio is not null && selectedRadio.Tag is string tagStr)
            {
                lang = tagStr;
            }
            else if (LanguageOptions!.SelectedIndex == 1)
            {
                lang = "EN";
            }
            
            // 直接更新RadioButton的IsChecked状态，确保UI同步
            if (LanguagePrimaryOption is not null)
            {
                // Both options are set explicitly so that exactly one shows as checked. A tag
                // other than "ZH" or "EN" leaves both unchecked.
                LanguagePrimaryOption.IsChecked = (lang == "ZH");
            }
            if (LanguageEnglishOption is not null)
            {
                LanguageEnglishOption.IsChecked = (lang == "EN");
            }
            
            // 保存设置
            var s = App.Settings.LoadSettings();
            // Saves and calls Localization.ApplyLanguage only when the language actually changes.
            // Reselecting the current language therefore causes no write and no re-localization.
            if (s.Language != lang)
            {
                s.Language = lang;
                App.Settings.SaveSettings(s);
                Localization.ApplyLanguage(lang);
            }
        }

        private void OnAccentColorClicked(object sender, RoutedEventArgs e)
        {
            // The color name comes from the clicked button's string Tag. Clicks from anything
            // else, or from a button without such a tag, do nothing.
            Button? button = sender as Button;
            if (button != null)
            {
                string? color = button!.Tag as string;
                if (color != null)
                {
                    var settings = App.Settings.LoadSettings();
                    settings.AccentColor = color;
                    App.Settings.SaveSettings(settings);
                    // The choice is saved first. It is then shown on this page and on the main
                    // window, and the icon-style highlighting is redrawn using the stored icon
                    // style.
                    ApplyAccentColor(color);
                    MainWindow.Instance?.ApplyAccentColor(color);
                    UpdateAppIconStyleSelection(settings.AppIconStyle);
                }
            }
        }

        /// <summary>
        /// Marks one accent swatch as selected by showing its check mark and giving it a stronger
        /// border. Each control is null-checked, so a swatch that is not present is skipped.
        /// </summary>
        private void ApplyAccentColor(string color)
        {
            color = (color ?? "").Trim();
            // The color is trimmed and compared ignoring case, so " RED " selects red. Empty input
            // becomes white.
            if (string.IsNullOrEmpty(color)) color = "white";
            bool isWhite = string.Equals(color, "white", StringComparison.OrdinalIgnoreCase);
            bool isBlack = string.Equals(color, "black", StringComparison.OrdinalIgnoreCase);
            bool isRed = string.Equals(color, "red", StringComparison.OrdinalIgnoreCase);
            bool isBlue = string.Equals(color, "blue", StringComparison.OrdinalIgnoreCase);
            bool isGreen = string.Equals(color, "green", StringComparison.OrdinalIgnoreCase);
            bool isYellow = string.Equals(color, "yellow", StringComparison.OrdinalIgnoreCase);
            // Any name outside the six known colors, such as "purple", is shown as white. This way
            // one swatch is always marked.
            if (!isWhite && !isBlack && !isRed && !isBlue && !isGreen && !isYellow) isWhite = true;

            if (AccentWhiteCheck is not null) AccentWhiteCheck.Visibility = isWhite ? Visibility.Visible : Visibility.Collapsed;
            if (AccentBlackCheck is not null) AccentBlackCheck.Visibility = isBlack ? Visibility.Visible : Visibility.Collapsed;
            if (AccentRedCheck is not null) AccentRedCheck.Visibility = isRed ? Visibility.Visible : Visibility.Collapsed;
            if (AccentBlueCheck is not null) AccentBlueCheck.Visibility = isBlue ? Visibility.Visible : Visibility.Collapsed;
            if (AccentGreenCheck is not null) AccentGreenCheck.Visibility = isGreen ? Visibility.Visible : Visibility.Collapsed;
            if (AccentYellowCheck is not null) AccentYellowCheck.Visibility = isYellow ? Visibility.Visible : Visibility.Collapsed;

            var selectedBrush = new SolidColorBrush(Colors.White);
            // The selected swatch gets an opaque white border 2.5 thick. Every other swatch gets a
            // white border at alpha 128 (about half transparent) that is 2.0 thick.
            var unselectedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 255, 255, 255));

            if (AccentWhiteButton is not null)
            {
                AccentWhiteButton.BorderBrush = isWhite ? selectedBrush : unselectedBrush;
                AccentWhiteButton.BorderThickness = isWhite ? new Thickness(2.5) : new Thickness(2.0);
            }
            if (AccentBlackButton is not null)
            {
                AccentBlackButton.BorderBrush = isBlack ? selectedBrush : unselectedBrush;
                AccentBlackButton.BorderThickness = isBlack ? new Thickness(2.5) : new Thickness(2.0);
            }
            if (AccentRedButton is not null)
            {
                AccentRedButton.BorderBrush = isRed ? selectedBrush : unselectedBrush;
                AccentRedButton.BorderThickness = isRed ? new Thickness(2.5) : new Thickness(2.0);
            }
            if (AccentBlueButton is not null)
            {
                AccentBlueButton.BorderBrush = isBlue ? selectedBrush : unselectedBrush;
                AccentBlueButton.BorderThickness = isBlue ? new Thickness(2.5) : new Thickness(2.0);
            }
            if (AccentGreenButton is not null)
            {
                AccentGreenButton.BorderBrush = isGreen ? selectedBrush : unselectedBrush;
                AccentGreenButton.BorderThickness = isGreen ? new Thickness(2.5) : new Thickness(2.0);
            }
            if (AccentYellowButton is not null)
            {
                AccentYellowButton.BorderBrush = isYellow ? selectedBrush : unselectedBrush;
                AccentYellowButton.BorderThickness = isYellow ? new Thickness(2.5) : new Thickness(2.0);
            }
        }

        private void OnAppIconStyleClicked(object sender, RoutedEventArgs e)
        {
            Button? button = sender as Button;
            if (button != null)
            {
                string? style = button!.Tag as string;
                if (style != null)
                {
                    // Saved through App.Settings.SetAppIconStyle instead of the load-change-save
                    // path the other handlers use. The page and the window icon are updated
                    // afterwards.
                    App.Settings.SetAppIconStyle(style);
                    UpdateAppIconStyleSelection(style);
                    MainWindow.Instance?.ApplyWindowIcon(style);
                }
            }
        }

        private void UpdateAppIconStyleSelection(string style)
        {
            // Null or empty means "color". Other values are lower-cased, so "Black" matches
            // "black". A style outside the four known ones shows no check mark and leaves every
            // border at the default.
            style = string.IsNullOrEmpty(style) ? "color" : style.ToLowerInvariant();
            IconStyleColorCheck.Visibility = (style == "color") ? Visibility.Visible : Visibility.Collapsed;
            IconStyleBlackCheck.Visibility = (style == "black") ? Visibility.Visible : Visibility.Collapsed;
            IconStyleLightCheck.Visibility = (style == "light") ? Visibility.Visible : Visibility.Collapsed;
            IconStyleWhiteCheck.Visibility = (style == "white") ? Visibility.Visible : Visibility.Collapsed;

            // 更新Border高亮
            var accentBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources!["SystemControlHighlightAccentBrush"];
            // Both brushes are read from the application resources each time this runs. The
            // selected style gets the accent brush at thickness 2; the others get the default
            // brush at thickness 1.
            var defaultBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources!["SystemControlForegroundBaseMediumBrush"];

            IconStyleColorButton.BorderBrush = style == "color" ? accentBrush : defaultBrush;
            IconStyleColorButton.BorderThickness = style == "color" ? new Thickness(2) : new Thickness(1);

            IconStyleBlackButton.BorderBrush = style == "black" ? accentBrush : defaultBrush;
            IconStyleBlackButton.BorderThickness = style == "black" ? new Thickness(2) : new Thickness(1);

            IconStyleLightButton.BorderBrush = style == "light" ? accentBrush : defaultBrush;
            IconStyleLightButton.BorderThickness = style == "light" ? new Thickness(2) : new Thickness(1);

            IconStyleWhiteButton.BorderBrush = style == "white" ? accentBrush : defaultBrush;
            IconStyleWhiteButton.BorderThickness = style == "white" ? new Thickness(2) : new Thickness(1);
        }

        private void OnShowCardSubtitleToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            s.ShowCardSubtitle = ShowCardSubtitleToggle!.IsOn;
            App.Settings.SaveSettings(s);
            // App.ShowCardSubtitle is set before OnShowCardSubtitleChanged is called, so the
            // notification runs when App already holds the new value.
            App.ShowCardSubtitle = ShowCardSubtitleToggle.IsOn;
            App.OnShowCardSubtitleChanged();
        }

        private void OnShowCardBadgeToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            s.ShowCardBadge = ShowCardBadgeToggle!.IsOn;
            App.Settings.SaveSettings(s);
            // Follows the same order as the subtitle toggle: store the value, set
            // App.ShowCardBadge, then notify.
            App.ShowCardBadge = ShowCardBadgeToggle.IsOn;
            App.OnShowCardBadgeChanged();
        }

        private void OnShowHeroBannerToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            s.ShowHeroBanner = ShowHeroBannerToggle!.IsOn;
            App.Settings.SaveSettings(s);
            App.ShowHeroBanner = ShowHeroBannerToggle.IsOn;
            // The source picker is shown only while the hero banner is on. App.OnHeroBannerChanged
            // is called after both the App value and the panel visibility are set.
            HeroBannerSourcePanel!.Visibility = ShowHeroBannerToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
            App.OnHeroBannerChanged();
        }

        private void OnHeroBannerSourceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdating) return;
            var item = HeroBannerSourceCombo!.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                // Only a string Tag is saved and sent to App; any other selection leaves the
                // source unchanged.
                string? source = item!.Tag as string;
                if (source != null)
                {
                    var s = App.Settings.LoadSettings();
                    s.HeroBannerSource = source;
                    App.Settings.SaveSettings(s);
                    App.HeroBannerSource = source;
                    App.OnHeroBannerChanged();
                }
            }
        }

        private void OnShowEpisodeOverviewToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            // Only persisted; unlike the card toggles, App is neither updated nor notified here.
            s.ShowEpisodeOverview = ShowEpisodeOverviewToggle!.IsOn;
            App.Settings.SaveSettings(s);
        }

        private void OnUseTmdbLogoToggled(object sender, RoutedEventArgs e)
        {
            if (IsUpdating) return;
            var s = App.Settings.LoadSettings();
            s.UseTmdbLogo = UseTmdbLogoToggle!.IsOn;
            App.Settings.SaveSettings(s);
            // Notifies App after saving but sets no App field, so whatever responds to this call
            // has to read the saved setting.
            App.OnTmdbLogoChanged();
        }

        /// <summary>
        /// Public entry point that opens the website section, brings it into view and starts its
        /// web view. If WebSiteExpander is null, nothing happens, including the web view setup.
        /// </summary>
        public void ExpandAndScrollIntoView()
        {
            if (WebSiteExpander != null)
            {
                WebSiteExpander.IsExpanded = true;
                try
                {
                    var refPos = WebSiteExpander.TransformToVisual(PageScroller).TransformPoint(new Windows.Foundation.Point(0, 0));
                    // Finds the expander's position inside the scroller and adds it to the current
                    // offset, keeping a 20-pixel gap above it. For example, an offset of 300 and a
                    // relative Y of 450 give a target of 730.
                    double target = PageScroller.VerticalOffset + refPos.Y - 20;
                    // The last argument disables the scroll animation, so the view jumps straight
                    // to the target.
                    PageScroller.ChangeView(null, target, null, false);
                }
                catch { }
                // Any exception from the position calculation or the scroll is swallowed, so this
                // call still runs once the expander has been opened.
                InitializeWebViewAsync();
            }
        }
    }

}
