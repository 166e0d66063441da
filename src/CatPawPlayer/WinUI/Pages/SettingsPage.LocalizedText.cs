/*
 * Sets the settings page's captions, placeholders and button contents for the current UI language.
 * It reads the language flag once. Then, for each named control that is not null, it either picks
 * one of two LocalizedStrings values by that flag or passes a single key through
 * Localization.Translate. Some labels embed live collection counts or the assembly version, four
 * buttons get a freshly built icon-and-text panel, and the player path status is refreshed through
 * UpdatePlayerPathStatus. Every value is assigned once per call, so changes in language, counts or
 * editing state appear only after the method runs again.
 */
using System;
using Microsoft.UI.Xaml.Controls;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Updates all visible texts for the current UI language.
    /// </summary>
    private void ApplyLocalizedText()
    {
        // The flag is read once, so every eng ? a : b choice below uses the same language for the
        // whole call. Lines that go through Translate do not consult this flag; their language
        // comes from Localization.Translate alone.
        bool eng = global::App.Configuration.Localization.IsEnglish;
        // Each control is checked for null before it is touched. A null control is skipped, gets
        // no new text from this call, and the method carries on with the remaining controls
        // instead of throwing.
        if (HeaderText != null)
            HeaderText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.KH());

        // In this two-value pattern the first accessor is used when IsEnglish is true and the
        // second otherwise. Swapping the two operands would show each language's string in the
        // other mode.
        if (ThemeStatusLabel != null)
            ThemeStatusLabel.Text = eng ? Resources2.LocalizedStrings.vN() : Resources2.LocalizedStrings.vm();
        if (RefreshSubscriptionsButton != null)
            RefreshSubscriptionsButton.Content = eng ? Resources2.LocalizedStrings.vO() : Resources2.LocalizedStrings.vn();
        if (ThemeHintLabel != null)
            ThemeHintLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.jU());
        if (SubscriptionNameBox != null)
            SubscriptionNameBox.PlaceholderText = eng ? Resources2.LocalizedStrings.vP() : Resources2.LocalizedStrings.vo();
        if (SubscriptionUrlBox != null)
            SubscriptionUrlBox.PlaceholderText = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.jV());
        if (ThemeApplyButton != null)
            ThemeApplyButton.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.jW());
        if (AddSubscriptionButton != null)
            AddSubscriptionButton.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.jX());
        if (DanmakuApiNameBox != null)
            DanmakuApiNameBox.PlaceholderText = eng ? Resources2.LocalizedStrings.vQ() : Resources2.LocalizedStrings.vp();
        if (DanmakuApiName2Box != null)
            DanmakuApiName2Box.PlaceholderText = eng ? Resources2.LocalizedStrings.vR() : Resources2.LocalizedStrings.vq();
        if (ThemeLabelText != null)
            ThemeLabelText.Text = eng ? Resources2.LocalizedStrings.vS() : Resources2.LocalizedStrings.vr();
        if (ShortcutHintText != null)
            ShortcutHintText.Text = eng ? Resources2.LocalizedStrings.vT() : Resources2.LocalizedStrings.vs();
        // The count is read from subscriptionItems at call time and frozen into the string. With 3
        // items, the IsEnglish branch yields VP() then "3" with nothing after it, while the other
        // branch yields SO(), "3", then Vo(). The label stays stale after subscriptions change
        // until ApplyLocalizedText runs again.
        if (ThemeDetailLabel != null)
            ThemeDetailLabel.Text = eng
                ? Resources2.LocalizedStrings.VP() + subscriptionItems.Count
                : $"{Resources2.LocalizedStrings.SO()}" + subscriptionItems.Count + Resources2.LocalizedStrings.Vo();
        // The same snapshot rule applies with siteSources.Count, but here both branches wrap the
        // count. For example, 5 sources gives Vq() + "5" + bj() when IsEnglish is true and Vp() +
        // "5" + VQ() otherwise.
        if (ShortcutLabel != null)
            ShortcutLabel.Text = eng
                ? $"{Resources2.LocalizedStrings.Vq()}{siteSources.Count}{Resources2.LocalizedStrings.bj()}"
                : $"{Resources2.LocalizedStrings.Vp()}{siteSources.Count}{Resources2.LocalizedStrings.VQ()}";
        // Sidebar and channel captions return to the two-value pattern; the one-line form behaves
        // the same as the braced-free two-line form above.
        if (SidebarLabel != null) SidebarLabel.Text = eng ? Resources2.LocalizedStrings.vU() : Resources2.LocalizedStrings.vt();
        if (ClearChannelsButton != null) ClearChannelsButton.Content = eng ? Resources2.LocalizedStrings.vV() : Resources2.LocalizedStrings.vu();
        if (BackupLabel != null)
            BackupLabel.Text = eng ? Resources2.LocalizedStrings.vW() : Resources2.LocalizedStrings.vv();
        if (LiveSourceNameBox != null)
            LiveSourceNameBox.PlaceholderText = eng ? Resources2.LocalizedStrings.vX() : Resources2.LocalizedStrings.vw();
        if (LiveSourceUrlBox != null)
            LiveSourceUrlBox.PlaceholderText = eng ? Resources2.LocalizedStrings.vY() : Resources2.LocalizedStrings.vx();
        if (BackupCreateButton != null) BackupCreateButton.Content = eng ? Resources2.LocalizedStrings.Mf() : Resources2.LocalizedStrings.jw();
        if (AddLiveSourceButton != null)
            AddLiveSourceButton.Content = eng ? Resources2.LocalizedStrings.vZ() : Resources2.LocalizedStrings.vy();

        if (ProfileHintText != null)
            ProfileHintText.Text = eng ? Resources2.LocalizedStrings.WA() : Resources2.LocalizedStrings.vz();
        if (ProfileLabel != null)
            ProfileLabel.Text = eng ? Resources2.LocalizedStrings.WB() : Resources2.LocalizedStrings.Wa();
        // The count comes from liveSourceItems; with 2 sources this gives VP() + "2" + Wb() or
        // SO() + "2" + Vr(). The VP() and SO() prefixes are shared with ThemeDetailLabel and
        // ApiHintText, so changing either accessor alters all three labels.
        if (SidebarHintText != null)
            SidebarHintText.Text = eng
                ? Resources2.LocalizedStrings.VP() + liveSourceItems.Count + Resources2.LocalizedStrings.Wb()
                : $"{Resources2.LocalizedStrings.SO()}" + liveSourceItems.Count + Resources2.LocalizedStrings.Vr();

        // The server editor captions and placeholders are guarded one by one, so any subset of
        // these boxes that exists still receives its text.
        if (ApiLabel != null) ApiLabel.Text = eng ? Resources2.LocalizedStrings.Wc() : Resources2.LocalizedStrings.WC();
        if (HistoryHintText != null) HistoryHintText.Text = eng ? Resources2.LocalizedStrings.Wd() : Resources2.LocalizedStrings.WD();
        if (ServerNameBox != null) ServerNameBox.PlaceholderText = eng ? Resources2.LocalizedStrings.We() : Resources2.LocalizedStrings.WE();
        if (ServerUrlBox != null) ServerUrlBox.PlaceholderText = eng ? Resources2.LocalizedStrings.Vw() : Resources2.LocalizedStrings.VW();
        if (ServerUserBox != null) ServerUserBox.PlaceholderText = eng ? Resources2.LocalizedStrings.Wf() : Resources2.LocalizedStrings.WF();
        if (ServerPasswordBox != null) ServerPasswordBox.PlaceholderText = eng ? Resources2.LocalizedStrings.Wg() : Resources2.LocalizedStrings.WG();
        if (ServerTokenBox != null) ServerTokenBox.PlaceholderText = eng ? Resources2.LocalizedStrings.Vx() : Resources2.LocalizedStrings.VX();
        if (ServerIconUrlBox != null) ServerIconUrlBox.PlaceholderText = eng ? Resources2.LocalizedStrings.Wh() : Resources2.LocalizedStrings.WH();

        // The content is replaced with a new horizontal StackPanel on every call, so repeated
        // calls swap the panel out rather than nesting panels. Assigning a plain string here
        // instead would drop the icon. The glyph comes from vg() at size 13 with 6 units of
        // spacing.
        if (HistoryClearButton != null)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            sp.Children.Add(new FontIcon { Glyph = Resources2.LocalizedStrings.vg(), FontSize = 13 });
            sp.Children.Add(new TextBlock { Text = eng ? Resources2.LocalizedStrings.Wi() : Resources2.LocalizedStrings.WI() });
            HistoryClearButton.Content = sp;
        }
        // This uses the same layout as the clear button, but the glyph comes from WJ(), which is
        // also used by AdvancedResetButton; only the text differs between those two.
        if (HistoryExportButton != null)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            sp.Children.Add(new FontIcon { Glyph = Resources2.LocalizedStrings.WJ(), FontSize = 13 });
            sp.Children.Add(new TextBlock { Text = eng ? Resources2.LocalizedStrings.WK() : Resources2.LocalizedStrings.Wj() });
            HistoryExportButton.Content = sp;
        }
        // This shares the WJ() glyph with HistoryExportButton; its text is chosen by the flag as
        // Wk() or WL().
        if (AdvancedResetButton != null)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            sp.Children.Add(new FontIcon { Glyph = Resources2.LocalizedStrings.WJ(), FontSize = 13 });
            sp.Children.Add(new TextBlock { Text = eng ? Resources2.LocalizedStrings.WL() : Resources2.LocalizedStrings.Wk() });
            AdvancedResetButton.Content = sp;
        }
        // The save button follows the same panel layout with its own glyph from Wl().
        if (AdvancedSaveButton != null)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            sp.Children.Add(new FontIcon { Glyph = Resources2.LocalizedStrings.Wl(), FontSize = 13 });
            sp.Children.Add(new TextBlock { Text = eng ? Resources2.LocalizedStrings.Wm() : Resources2.LocalizedStrings.WM() });
            AdvancedSaveButton.Content = sp;
        }
        // The test button keeps plain string content, unlike the icon panels above.
        if (EndpointTestButton != null)
            EndpointTestButton.Content = eng ? Resources2.LocalizedStrings.Wn() : Resources2.LocalizedStrings.WN();
        // The caption pair depends only on whether a server is being edited (EditingServerId is
        // non-null). Four strings cover both languages and both states.
        if (EndpointSaveButton != null)
            EndpointSaveButton.Content = eng
                ? (EditingServerId != null ? Resources2.LocalizedStrings.VZ() : Resources2.LocalizedStrings.vD())
                : (EditingServerId != null ? Resources2.LocalizedStrings.Vy() : Resources2.LocalizedStrings.vc());

        if (HistoryLabel != null) HistoryLabel.Text = eng ? Resources2.LocalizedStrings.Wo() : Resources2.LocalizedStrings.WO();
        if (AdvancedLabel != null) AdvancedLabel.Text = eng ? Resources2.LocalizedStrings.Wp() : Resources2.LocalizedStrings.WP();
        // The count is taken from mediaServerConfigs at call time. For example, 2 configs yields
        // VP() + "2" + Vs() or SO() + "2" + VS(). Adding or removing a server leaves this text
        // stale until the method runs again.
        if (ApiHintText != null)
            ApiHintText.Text = eng
                ? Resources2.LocalizedStrings.VP() + mediaServerConfigs.Count + Resources2.LocalizedStrings.Vs()
                : $"{Resources2.LocalizedStrings.SO()}" + mediaServerConfigs.Count + Resources2.LocalizedStrings.VS();
        // From here, playback, minimize, startup and timeout labels each get the translation of a
        // single key, independent of the eng flag.
        if (RetryLabel != null) RetryLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kg());
        if (MinimizeLabel != null) MinimizeLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kh());
        if (MinimizeHintText != null) MinimizeHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.ki());
        if (StartupLabel != null) StartupLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kj());
        if (UnitLabel != null) UnitLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kk());
        if (TimeoutHintText != null) TimeoutHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kl());
        // The placeholder is separate from Text. The status call below reads Text, so an empty box
        // passes its empty string; the ?? fallback applies only when the box itself or its Text is
        // null.
        if (PlayerPathBox != null) PlayerPathBox.PlaceholderText = eng ? Resources2.LocalizedStrings.Wq() : Resources2.LocalizedStrings.WQ();
        if (BrowsePlayerButton != null) BrowsePlayerButton.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.km());
        if (TestPlayerButton != null) TestPlayerButton.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kn());
        // This call always runs, even when PlayerPathBox is null. In that case it gets av() as the
        // fallback text. It comes after the player path captions are set, and it also depends on
        // the player type selected right now.
        UpdatePlayerPathStatus(PlayerPathBox?.Text ?? Resources2.LocalizedStrings.av(), GetSelectedPlayerType());

        // Sorting, delete confirmation and hidden-item labels use the two-value pattern.
        if (SortLabel != null) SortLabel.Text = eng ? Resources2.LocalizedStrings.Wr() : Resources2.LocalizedStrings.WR();
        if (ConfirmDeleteLabel != null) ConfirmDeleteLabel.Text = eng ? Resources2.LocalizedStrings.Ws() : Resources2.LocalizedStrings.WS();
        if (ConfirmDeleteHint != null) ConfirmDeleteHint.Text = eng ? Resources2.LocalizedStrings.Wt() : Resources2.LocalizedStrings.WT();
        if (ShowHiddenLabel != null) ShowHiddenLabel.Text = eng ? Resources2.LocalizedStrings.Wu() : Resources2.LocalizedStrings.WU();
        if (ShowHiddenHint != null) ShowHiddenHint.Text = eng ? Resources2.LocalizedStrings.Wv() : Resources2.LocalizedStrings.WV();
        if (SortHintText != null) SortHintText.Text = eng ? Resources2.LocalizedStrings.Ww() : Resources2.LocalizedStrings.WW();
        // This Translate block covers the loading text, tag mode, theme options and the about,
        // contact, license, version and share texts.
        if (LoadingText != null) LoadingText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kk());
        if (TagModeLabel != null) TagModeLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kl());
        if (ThemeLightOption != null) ThemeLightOption.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Km());
        if (ThemeDarkOption != null) ThemeDarkOption.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kn());
        if (ThemeSystemOption != null) ThemeSystemOption.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Ko());
        if (TagLabel != null) TagLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kh());
        // The language option captions go through Translate, so they follow Translate's language
        // rather than the eng flag read at the top.
        if (LanguagePrimaryOption != null) LanguagePrimaryOption.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Ki());
        if (LanguageEnglishOption != null) LanguageEnglishOption.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kj());
        if (ContactHintText != null) ContactHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kp());
        if (ContactLabel != null) ContactLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kr());
        if (ContactText != null) ContactText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Ks());
        if (LicenseLabel != null) LicenseLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kt());
        if (LicenseText != null) LicenseText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Ku());
        if (VersionLabel != null) VersionLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kv());
        if (VersionText != null) VersionText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kw());
        if (AboutLabel != null) AboutLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kx());
        if (AboutHintText != null) AboutHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Ky());
        if (ShareLabel != null) ShareLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Kz());
        if (ShareHintText != null) ShareHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.ka());
        if (LowLatencyLabel != null) LowLatencyLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kc());
        if (LowLatencyHint != null) LowLatencyHint.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kd());
        if (VsyncLabel != null) VsyncLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.ke());
        if (VsyncHintText != null) VsyncHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kf());
        // Hardware decoding, decoder, refresh and restore texts, plus the web buttons, use the
        // two-value pattern.
        if (HardwareDecodeLabel != null) HardwareDecodeLabel.Text = eng ? Resources2.LocalizedStrings.Wx() : Resources2.LocalizedStrings.WX();
        if (HardwareDecodeHint != null) HardwareDecodeHint.Text = eng ? Resources2.LocalizedStrings.Wy() : Resources2.LocalizedStrings.WY();
        if (DecoderLabel != null) DecoderLabel.Text = eng ? Resources2.LocalizedStrings.Wz() : Resources2.LocalizedStrings.WZ();
        if (RefreshLabel != null) RefreshLabel.Text = eng ? Resources2.LocalizedStrings.wa() : Resources2.LocalizedStrings.wA();
        if (RestoreStatusText != null) RestoreStatusText.Text = eng ? Resources2.LocalizedStrings.wb() : Resources2.LocalizedStrings.wB();
        if (RestoreHintText != null) RestoreHintText.Text = eng ? Resources2.LocalizedStrings.wc() : Resources2.LocalizedStrings.wC();
        if (ReloadWebButton != null) ReloadWebButton.Content = eng ? Resources2.LocalizedStrings.wd() : Resources2.LocalizedStrings.wD();
        if (OpenSiteButton != null) OpenSiteButton.Content = eng ? Resources2.LocalizedStrings.we() : Resources2.LocalizedStrings.wE();
        // Quality, scale and metadata source captions go through Translate.
        if (QualityHintText != null) QualityHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kp());
        if (ScaleLabel != null) ScaleLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kq());
        if (ScaleHintText != null) ScaleHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kr());
        if (MetadataDefaultOption != null) MetadataDefaultOption.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.ks());
        if (MetadataDoubanOption != null) MetadataDoubanOption.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kt());
        if (MetadataTmdbOption != null) MetadataTmdbOption.Content = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.ku());
        if (SubtitleHintText != null) SubtitleHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kv());
        // Only the placeholder is set; any key the user has entered in the box is left untouched.
        if (TmdbApiKeyBox != null)
            TmdbApiKeyBox.PlaceholderText = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kw());
        if (SubtitleLabel != null) SubtitleLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kx());
        // Only the combo box's placeholder is set; its items and current selection are unchanged.
        if (TmdbApiBaseUrlCombo != null) TmdbApiBaseUrlCombo.PlaceholderText = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.ky());
        if (ResumeLabel != null) ResumeLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.kz());
        if (ResumeHintText != null) ResumeHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.La());
        if (AutoPlayLabel != null) AutoPlayLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Lb());
        if (AutoPlayHint != null) AutoPlayHint.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.Lc());
        if (PlaybackHintText != null)
            PlaybackHintText.Text = eng ? Resources2.LocalizedStrings.wf() : Resources2.LocalizedStrings.wF();
        // The version text is rebuilt from the assembly on every call, not cached.
        if (CurrentVersionText != null)
        {
            // The version is taken from the assembly that declares App. It can be null, and the
            // next line handles that case.
            var v = typeof(App).Assembly.GetName().Version;
            var verStr = v != null ? $"{v.Major}{Resources2.LocalizedStrings.hz()}{v.Minor}{Resources2.LocalizedStrings.hz()}{v.Build}" : Resources2.LocalizedStrings.uv();
            // verStr is wrapped in a per-language prefix and suffix: uX() and ux() when IsEnglish
            // is true, uW() and uw() otherwise.
            CurrentVersionText.Text = eng
                ? Resources2.LocalizedStrings.uX() + verStr + Resources2.LocalizedStrings.ux()
                : Resources2.LocalizedStrings.uW() + verStr + Resources2.LocalizedStrings.uw();
        }
        // The update-check and import status texts are reset to their translated keys on each
        // call, so any status shown earlier is overwritten whenever this method runs.
        if (UpdateCheckStatusText != null) UpdateCheckStatusText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LL());
        if (ImportHintText != null) ImportHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LW());
        if (ProxyHintText != null) ProxyHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LX());
        if (ImportStatusText != null)
            ImportStatusText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LY());
        // The section headings for theme, cache and language are set through Translate.
        if (ThemeLabel != null) ThemeLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LS());
        if (CacheLabel != null) CacheLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LT());
        if (LanguageLabel != null) LanguageLabel.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LU());
        if (LanguageHintText != null) LanguageHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LV());
        if (ThemeHintText != null) ThemeHintText.Text = global::App.Configuration.Localization.Translate(Resources2.LocalizedStrings.LV());
    }
}
