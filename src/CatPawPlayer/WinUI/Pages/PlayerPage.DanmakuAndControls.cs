/*
 * Holds the player page's danmaku settings, canvas danmaku rendering and playback controls.
 * Settings handlers copy control values into page fields, then persist them through a
 * load-modify-save on App.Settings; SyncControlsFromSettings pushes those fields back into the
 * controls. RenderDanmakuAt takes a media position, picks the comments that fall in a short time
 * window, filters them and passes each to DisplayComment, which reserves a lane in LaneOffsets and
 * places a TextBlock on DanmakuCanvas. Play/pause and rate commands go to the VLC player if
 * present, else to the native MediaPlayer while its element is visible, else to the external
 * player. Episode changes all go through LoadEpisode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
// 引入自定义 NoWheelComboBox 的命名空间
using CatPawPlayer.WinUI.Controls;
using LibVLCSharp.Shared;
using LibVLCSharp.WinUI;
using Microsoft.UI.Dispatching;
using App.Configuration;

namespace CatPawPlayer.WinUI.Pages
{
    /// <summary>
    /// 播放界面 (PlayerPage)
    /// 功能：媒体播放、弹幕渲染与设置、播放速度与选集切换
    /// </summary>
    public sealed partial class PlayerPage : Page
    {
        /// <summary>
        /// Lane reservations are cleared because the lane geometry in DisplayComment depends on
        /// DanmakuAvoidTopBar, so old reservations would refer to a different layout.
        /// </summary>
        private void SaveDanmakuOptions(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            this.DanmakuAvoidTopBar = AvoidTopBarCheckBox?.IsChecked == true;
            danmakuFilterTop = FilterTopCheckBox.IsChecked == true;
            danmakuFilterBottom = FilterBottomCheckBox.IsChecked == true;
            danmakuFilterColor = FilterColorCheckBox.IsChecked == true;
            LaneOffsets.Clear();

            var settings = App.Settings.LoadSettings();
            settings.DanmakuAvoidTopBar = DanmakuAvoidTopBar;
            settings.DanmakuFilterTop = danmakuFilterTop;
            settings.DanmakuFilterBottom = danmakuFilterBottom;
            settings.DanmakuFilterColor = danmakuFilterColor;
            App.Settings.SaveSettings(settings);
            ReapplySettingsAsync();
        }

        /// <summary>
        /// Rebuilds the track list with the automatic entry first. The selection handler is
        /// detached for the whole rebuild so that Clear and the programmatic selection do not reach
        /// OnTrackSelectionChanged and resend a track to the external player.
        /// </summary>
        private void PopulateTrackComboBox(List<TrackInfo> tracks)
        {
            if (TrackComboBox == null) return;
            // Tracks whose Type equals GS() are left out of the list.
            var shownTracks = tracks.Where(r => r.Type != Resources2.LocalizedStrings.GS()).ToList();
            // The previous tag is read before Clear wipes the items; with nothing selected it
            // counts as the automatic tag.
            string previousTag = (TrackComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? Resources2.LocalizedStrings.OG();
            TrackComboBox.SelectionChanged -= OnTrackSelectionChanged;
            TrackComboBox.Items.Clear();

            var autoItem = new global::Microsoft.UI.Xaml.Controls.ComboBoxItem 
            { 
                Content = Resources2.LocalizedStrings.UI(), 
                Tag = Resources2.LocalizedStrings.OG()
            };
            TrackComboBox.Items.Add(autoItem);

            global::Microsoft.UI.Xaml.Controls.ComboBoxItem preferredItem = null;

            // With no listable tracks a single fallback entry (tag SW()) is added; it is preferred
            // only when manual selection is on and the previous choice was not automatic.
            if (shownTracks.Count == 0)
            {
                var fallbackItem = new global::Microsoft.UI.Xaml.Controls.ComboBoxItem 
                { 
                    Content = Resources2.LocalizedStrings.Ui(), 
                    Tag = Resources2.LocalizedStrings.SW()
                };
                TrackComboBox.Items.Add(fallbackItem);

                if (trackSelectionEnabled && previousTag != Resources2.LocalizedStrings.OG())
                    preferredItem = fallbackItem;
            }
            else
            {
                foreach (var track in shownTracks)
                {
                    // Label rule: the track Title if present, else UJ() plus the Id, with the
                    // language wrapped in bE() and bj() when known; e.g. Id 2, Lang "eng", no
                    // title gives UJ()+"2"+bE()+"eng"+bj().
                    var trackTitle = string.IsNullOrWhiteSpace(track.Title) 
                        ? (string.IsNullOrWhiteSpace(track.Lang) ? Resources2.LocalizedStrings.UJ()+ track.Id : Resources2.LocalizedStrings.UJ() + track.Id + Resources2.LocalizedStrings.bE() + track.Lang + Resources2.LocalizedStrings.bj()) 
                        : track.Title;

                    var item = new global::Microsoft.UI.Xaml.Controls.ComboBoxItem 
                    { 
                        Content = trackTitle, 
                        Tag = track.Id.ToString()
                    };
                    TrackComboBox.Items.Add(item);

                    // Later matches overwrite earlier ones, so the last track that is either
                    // flagged Selected or matches the previous tag becomes the preferred item.
                    if (track.Selected && trackSelectionEnabled)
                        preferredItem = item;
                    else if (track.Id.ToString() == previousTag && trackSelectionEnabled)
                        preferredItem = item;
                }
            }

            // Automatic stays selected whenever manual selection is off or the user last chose
            // automatic, even if a track reports itself as selected.
            if (!trackSelectionEnabled || previousTag == Resources2.LocalizedStrings.OG())
            {
                TrackComboBox.SelectedItem = autoItem;
            }
            else
            {
                // Without a preferred match the entry right after the automatic one is chosen,
                // i.e. the first track or the fallback entry.
                TrackComboBox.SelectedItem = preferredItem ?? (TrackComboBox.Items.Count > 1 ? TrackComboBox.Items[1] : autoItem);
            }

            TrackComboBox.SelectionChanged += OnTrackSelectionChanged;
        }
        
        private void SyncControlsFromSettings()
        {
            // The flag makes OnDanmakuToggled ignore the IsOn change made here, so syncing does
            // not save settings or reapply danmaku state.
            isSyncingControls = true;
            if (DanmakuToggleSwitch != null) DanmakuToggleSwitch.IsOn = DanmakuEnabled;
            isSyncingControls = false;
            UpdateDanmakuStatusText();
            // Opacity is stored as a 0–1 fraction and shown as a truncated percent; e.g. 0.856
            // becomes (int)85.6 = 85 on both the slider and the label.
            if (DanmakuOpacitySlider != null) DanmakuOpacitySlider.Value = (int)(DanmakuOpacity * 100);
            if (DanmakuOpacityText != null) DanmakuOpacityText.Text = $"{(int)(DanmakuOpacity * 100)}{Resources2.LocalizedStrings.Uc()}";

            if (DanmakuAreaComboBox != null)
            {
                // Area entries are matched by Tag, case-insensitively; when no tag matches, the
                // current selection is left unchanged.
                for (int i = 0; i < DanmakuAreaComboBox.Items.Count; i++)
                {
                    var item = DanmakuAreaComboBox.Items[i] as ComboBoxItem;
                    if (item == null) continue;
                    if (string.Equals(item.Tag?.ToString(), DanmakuArea, StringComparison.OrdinalIgnoreCase))
                    { DanmakuAreaComboBox.SelectedIndex = i; break; }
                }
            }

            if (DanmakuFontSizeComboBox != null)
            {
                for (int i = 0; i < DanmakuFontSizeComboBox.Items.Count; i++)
                {
                    var item = DanmakuFontSizeComboBox.Items[i] as ComboBoxItem;
                    if (item == null) continue;
                    // Font size tags must parse as integers and equal DanmakuFontSize exactly;
                    // unparsable tags are skipped.
                    if (int.TryParse(item.Tag?.ToString(), out int val) && val == DanmakuFontSize)
                    { DanmakuFontSizeComboBox.SelectedIndex = i; break; }
                }
            }

            if (DanmakuSpeedComboBox != null)
            {
                // Index 1 is the default when no tag parses. Otherwise the entry whose value is
                // nearest to DanmakuSpeed is chosen, so off-list values still map to an entry.
                int closestIndex = 1;
                double closestDiff = double.MaxValue;
                for (int i = 0; i < DanmakuSpeedComboBox.Items.Count; i++)
                {
                    var item = DanmakuSpeedComboBox.Items[i] as ComboBoxItem;
                    if (item == null) continue;
                    if (double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
                    {
                        double diff = Math.Abs(val - DanmakuSpeed);
                        // Strict less-than keeps the earlier entry on ties; e.g. tags 0.5, 1, 1.5
                        // with DanmakuSpeed 1.2 give differences 0.7, 0.2, 0.3, so index 1 is
                        // selected.
                        if (diff < closestDiff) { closestDiff = diff; closestIndex = i; }
                    }
                }
                DanmakuSpeedComboBox.SelectedIndex = closestIndex;
            }

            if (DanmakuSourceComboBox != null)
            {
                // The source preference is read from stored settings rather than a page field; a
                // null preference maps to QZ().
                string pref = App.Settings.LoadSettings().DanmakuSourcePreference ?? Resources2.LocalizedStrings.QZ();
                for (int i = 0; i < DanmakuSourceComboBox.Items.Count; i++)
                {
                    var item = DanmakuSourceComboBox.Items[i] as ComboBoxItem;
                    if (item == null) continue;
                    if (string.Equals(item.Tag?.ToString(), pref, StringComparison.OrdinalIgnoreCase))
                    { DanmakuSourceComboBox.SelectedIndex = i; break; }
                }
            }

            if (AvoidTopBarCheckBox != null) AvoidTopBarCheckBox.IsChecked = DanmakuAvoidTopBar;
            if (FilterTopCheckBox != null) FilterTopCheckBox.IsChecked = danmakuFilterTop;
            if (FilterBottomCheckBox != null) FilterBottomCheckBox.IsChecked = danmakuFilterBottom;
            if (FilterColorCheckBox != null) FilterColorCheckBox.IsChecked = danmakuFilterColor;

            // The keyword box is prefilled with the video name only when it is blank and a video
            // is loaded, so a keyword the user typed is not overwritten.
            if (DanmakuKeywordTextBox != null && string.IsNullOrWhiteSpace(DanmakuKeywordTextBox.Text) && _currentVod != null)
            {
                DanmakuKeywordTextBox.Text = _currentVod.VodName ?? "";
            }
        }

        /// <summary>弹幕开关：用户切换时保存设置并应用弹幕状态与弹幕字幕</summary>
        private void OnDanmakuToggled(object sender, RoutedEventArgs e)
        {
            // Skips the change made by SyncControlsFromSettings under isSyncingControls.
            if (isSyncingControls) return;
            DanmakuEnabled = DanmakuToggleSwitch.IsOn;
            var settings = App.Settings.LoadSettings();
            settings.EnableDanmaku = DanmakuEnabled;
            App.Settings.SaveSettings(settings);
            ApplyDanmakuState();
            UpdateDanmakuStatusText();
            ApplyDanmakuSubtitles();
        }

        private async void OnDanmakuSearchClick(object sender, RoutedEventArgs e)
        {
            await SearchDanmakuAsync();
        }

        /// <summary>选中的弹幕匹配：记下其分集 ID 并按它重新加载弹幕</summary>
        private async void OnDanmakuResultClick(object sender, ItemClickEventArgs e)
        {
            // Clicks on anything other than an EpisodeInfo are ignored. The stored match id also
            // makes UpdateDanmakuStatusText name the manual source.
            if (e.ClickedItem is not EpisodeInfo match) return;
            danmakuMatchId = match.EpisodeId.ToString();
            await LoadDanmakuAsync();
            UpdateDanmakuStatusText();
        }

        /// <summary>进度条：用户拖动时跳转，程序更新（_isUpdatingProgress）时不跳转</summary>
        private void OnProgressSliderValueChanged(object sender, global::Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // The slider runs 0–100, so NewValue/100 is the fraction of the duration; e.g. 25 on a
            // 1200 s video seeks to 0.25, i.e. 300 s. Nothing happens while the duration is
            // unknown (zero or less).
            if (_isUpdatingProgress || _durationSecs <= 0) return;
            ApplyPosition(e.NewValue / 100, e.NewValue / 100 * _durationSecs);
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            GoBack();
        }

        private void OnDanmakuSourceChanged(object sender, global::Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            // Only items with a string Tag count; the settings are saved and danmaku reloaded only
            // when the preference actually changes, so reselecting the same source does not
            // reload.
            if (DanmakuSourceComboBox?.SelectedItem is ComboBoxItem item && item.Tag is string value)
            {
                var settings = App.Settings.LoadSettings();
                if (settings.DanmakuSourcePreference != value)
                {
                    settings.DanmakuSourcePreference = value;
                    App.Settings.SaveSettings(settings);
                    LoadDanmakuAsync();
                }
            }
        }

        /// <summary>
        /// Shows one of three states: disabled, loaded (count plus source label) or the UM() text
        /// when nothing is loaded.
        /// </summary>
        private void UpdateDanmakuStatusText()
        {
            if (DanmakuStatusText == null) return;
            if (!DanmakuEnabled)
            {
                DanmakuStatusText.Text = Resources2.LocalizedStrings.Uj();
                return;
            }

            if (DanmakuItems != null && DanmakuItems.Count > 0)
            {
                var settings = App.Settings.LoadSettings();
                // The Uk() source label is used only when a manual match id is set and the
                // preference is UK() or QZ(); every other case gets av().
                string sourceName = !string.IsNullOrEmpty(danmakuMatchId)
                    && (settings.DanmakuSourcePreference == Resources2.LocalizedStrings.UK() || settings.DanmakuSourcePreference == Resources2.LocalizedStrings.QZ())
                    ? Resources2.LocalizedStrings.Uk()
                    : Resources2.LocalizedStrings.av();
                DanmakuStatusText.Text = $"{Resources2.LocalizedStrings.UL()}{DanmakuItems.Count}{Resources2.LocalizedStrings.Ul()}{sourceName}";
                return;
            }

            DanmakuStatusText.Text = Resources2.LocalizedStrings.UM();
        }

        private void RenderDanmakuAt(double position)
        {
            // Canvas rendering only runs for the native engine: it returns when a VLC player
            // exists or the external player is connected.
            if (!DanmakuEnabled || DanmakuItems == null || DanmakuItems.Count == 0 || DanmakuCanvas == null) return;
            if (_vlcPlayer != null || (_externalPlayer != null && _externalPlayer.IsConnected)) return;

            // 跳转后重置已渲染状态
            if (position < LastDanmakuPosition - 2 || position > LastDanmakuPosition + 4)
                ResetDanmakuForSeek(position);
            LastDanmakuPosition = position;

            // The loop stops at the first comment later than position + 0.5, so DanmakuItems must
            // be sorted by Time; comments from position − 0.25 to position + 0.5 are shown, e.g.
            // 9.75–10.5 at position 10.
            for (int i = 0; i < DanmakuItems.Count; i++)
            {
                var comment = DanmakuItems[i];
                if (comment.Time > position + 0.5) break;
                if (comment.Time >= position - 0.25 && !comment.IsRendered)
                {
                    // Comments are marked rendered before filtering, so filtered ones are not
                    // checked again on every later call.
                    comment.IsRendered = true;
                    if (danmakuFilterTop && comment.Mode == 5) continue;
                    if (danmakuFilterBottom && comment.Mode == 4) continue;
                    // With the color filter on, only comments whose color equals HZ()
                    // (case-insensitive) are shown.
                    if (danmakuFilterColor && !string.Equals(comment.ColorHex, Resources2.LocalizedStrings.HZ(), StringComparison.OrdinalIgnoreCase)) continue;
                    DisplayComment(comment);
                }
            }
        }

        /// <summary>
        /// Clears the canvas and all lane reservations, then unmarks comments at or after the new
        /// position so they can be shown again; earlier comments keep their flag.
        /// </summary>
        private void ResetDanmakuForSeek(double position)
        {
            DanmakuCanvas?.Children.Clear();
            LaneOffsets.Clear();
            if (DanmakuItems != null)
            {
                foreach (var comment in DanmakuItems)
                {
                    if (comment.Time >= position)
                        comment.IsRendered = false;
                }
            }
        }

        private void DisplayComment(DanmakuComment comment)
        {
            // Nothing is drawn until the canvas has a measured size, since lane and travel math
            // use its width and height.
            if (DanmakuCanvas == null || DanmakuCanvas.ActualWidth <= 0 || DanmakuCanvas.ActualHeight <= 0) return;

            double canvasWidth = DanmakuCanvas.ActualWidth;
            double canvasHeight = DanmakuCanvas.ActualHeight;

            double areaRatio;
            string area = DanmakuArea;
            // The area setting sets the share of usable height given to lanes; any value other
            // than the five listed gives 0.9.
            if (area == Resources2.LocalizedStrings.hq()) areaRatio = 0.0625;
            else if (area == Resources2.LocalizedStrings.hR()) areaRatio = 0.125;
            else if (area == Resources2.LocalizedStrings.hr()) areaRatio = 0.25;
            else if (area == Resources2.LocalizedStrings.hS()) areaRatio = 0.5;
            else if (area == Resources2.LocalizedStrings.hs()) areaRatio = 0.75;
            else areaRatio = 0.9;

            double topOffset = DanmakuAvoidTopBar ? 76 : 10;
            int lineHeight = DanmakuFontSize + 8;
            // Example: canvas height 720, avoid-top-bar off (offset 10), font 25 gives line height
            // 33 and, at ratio 0.25, area (720 − 10 − 80) × 0.25 = 157.5, so (int)(157.5 / 33) = 4
            // lanes. The floor of one line plus 8 keeps at least one lane.
            double areaHeight = Math.Max(lineHeight + 8, (canvasHeight - topOffset - 80) * areaRatio);
            int laneCount = Math.Max(1, (int)(areaHeight / lineHeight));

            var freeLanes = new List<int>();
            for (int lane = 0; lane < laneCount; lane++)
            {
                // A lane with no entry reads as 0 and is therefore free; entries are media times,
                // so a lane frees up as playback advances past them.
                LaneOffsets.TryGetValue(lane, out double busyUntil);
                if (busyUntil <= _currentMediaPosition)
                    freeLanes.Add(lane);
            }

            // Scrolling comments are dropped when every lane is busy; top and bottom comments are
            // still shown, falling back to lane 0.
            if (comment.Mode != 4 && comment.Mode != 5 && freeLanes.Count == 0) return;

            // A random free lane is picked, so consecutive comments spread over the area instead
            // of stacking from the top.
            int laneIndex = freeLanes.Count > 0 ? freeLanes[random.Next(freeLanes.Count)] : 0;
            double top = topOffset + laneIndex * lineHeight;

            // Width is estimated per character: code points above 127 count 1.08 × font size,
            // others 0.62 ×; e.g. font 25, "ab" plus one CJK character gives 31 + 27 = 58, block
            // width 82.
            double textWidth = 0;
            foreach (char ch in comment.Text)
            {
                textWidth += ch > 127 ? DanmakuFontSize * 1.08 : DanmakuFontSize * 0.62;
            }
            double blockWidth = textWidth + 24;
            // Speed is 150 px/s times DanmakuSpeed, floored at 0.5. For a 1280 px canvas, block
            // 82, speed 1: travel (1280 + 82 + 60)/150 ≈ 9.48 s and lane busy (82 + 70)/150 ≈ 1.01
            // s, leaving a gap behind each comment before the next in that lane.
            double pixelsPerSecond = 150 * Math.Max(0.5, DanmakuSpeed);
            double travelSeconds = (canvasWidth + blockWidth + 60) / pixelsPerSecond;
            double laneBusySeconds = (blockWidth + 70) / pixelsPerSecond;
            // The reservation is made for every mode, including top and bottom comments, before
            // the mode branches below.
            LaneOffsets[laneIndex] = _currentMediaPosition + laneBusySeconds;

            var textBlock = new TextBlock
            {
                Text = comment.Text,
                FontSize = DanmakuFontSize,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(ParseHexColor(comment.ColorHex)),
                IsHitTestVisible = false
            };

            // 底部弹幕
            if (comment.Mode == 4)
            {
                // Bottom comments sit 80 px above the canvas bottom and stack at most three rows
                // via laneIndex % 3; they are centered, with the left edge clamped at 0 for wide
                // text.
                Canvas.SetTop(textBlock, canvasHeight - 80 - laneIndex % 3 * lineHeight);
                Canvas.SetLeft(textBlock, Math.Max(0, (canvasWidth - blockWidth) / 2));
                DanmakuCanvas.Children.Add(textBlock);
                // Removal uses a 4 s wall-clock timer, so a static comment disappears on schedule
                // even if playback is paused.
                var hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                hideTimer.Tick += (s, e) =>
                {
                    hideTimer.Stop();
                    DanmakuCanvas?.Children.Remove(textBlock);
                };
                hideTimer.Start();
                return;
            }

            // 顶部弹幕
            if (comment.Mode == 5)
            {
                Canvas.SetTop(textBlock, top);
                Canvas.SetLeft(textBlock, Math.Max(0, (canvasWidth - blockWidth) / 2));
                DanmakuCanvas.Children.Add(textBlock);
                var hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                hideTimer.Tick += (s, e) =>
                {
                    hideTimer.Stop();
                    DanmakuCanvas?.Children.Remove(textBlock);
                };
                hideTimer.Start();
                return;
            }

            // 滚动弹幕
            Canvas.SetTop(textBlock, top);
            // The text starts at the right edge and animates until fully past the left edge.
            // EnableDependentAnimation is needed because WinUI does not run dependent animations
            // without it.
            Canvas.SetLeft(textBlock, canvasWidth);
            var animation = new DoubleAnimation
            {
                From = canvasWidth,
                To = -blockWidth - 30,
                Duration = new Duration(TimeSpan.FromSeconds(travelSeconds)),
                EnableDependentAnimation = true
            };
            var storyboard = new Storyboard();
            Storyboard.SetTarget(animation, textBlock);
            Storyboard.SetTargetProperty(animation, Resources2.LocalizedStrings.Um());
            storyboard.Children.Add(animation);
            // Each scrolling TextBlock removes itself from the canvas when its storyboard
            // finishes.
            storyboard.Completed += (s, e) => DanmakuCanvas?.Children.Remove(textBlock);
            DanmakuCanvas.Children.Add(textBlock);
            storyboard.Begin();
        }

        /// <summary>
        /// Accepts "RRGGBB" with optional '#' and surrounding whitespace, e.g. "#FF8800" gives 255,
        /// 136, 0; null, blank, wrong length or non-hex input gives opaque white. Alpha is always
        /// 255.
        /// </summary>
        private static Windows.UI.Color ParseHexColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return Windows.UI.Color.FromArgb(255, 255, 255, 255);

            hex = hex.Trim().TrimStart('#');
            if (hex.Length == 6
                && byte.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out byte r)
                && byte.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out byte g)
                && byte.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b))
            {
                return Windows.UI.Color.FromArgb(255, r, g, b);
            }

            return Windows.UI.Color.FromArgb(255, 255, 255, 255);
        }

        /// <summary>
        /// Starts playback on the native engine: every engine is stopped first, the native element
        /// is shown and the VLC host hidden, the engine badge and stream info are set, then a new
        /// MediaPlayer replaces the old one. Any exception, such as a URI that new Uri rejects,
        /// closes the loading overlay and shows an error in the InfoBar.
        /// </summary>
        private void StartPlayback()
        {
            StopAllPlayback();
            if (string.IsNullOrEmpty(PlayUrl)) return;

            try
            {
                NativePlayerElement.Visibility = Visibility.Visible;
                if (VlcHostGrid != null) VlcHostGrid.Visibility = Visibility.Collapsed;
                UpdateStreamInfo(Resources2.LocalizedStrings.UN(), Resources2.LocalizedStrings.Un(), Resources2.LocalizedStrings.UO());
                if (EngineBadgeText != null) EngineBadgeText.Text = Resources2.LocalizedStrings.Og();
                // Alpha 51 of 255 (about 20%) gives the badge a translucent background.
                if (EngineBadge != null) EngineBadge.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 16, 185, 129));
                if (EngineBadgeText != null) EngineBadgeText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 52, 211, 153));
                EnqueueLayoutUpdate(RefreshStreamInfoAsync());
                Task.Run(RefreshOverlay);

                nativePlayer?.Dispose();
                nativePlayer = new Windows.Media.Playback.MediaPlayer();
                var source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(PlayUrl));
                nativePlayer.Source = source;
                nativePlayer.MediaOpened += OnMediaOpened;
                nativePlayer.MediaFailed += OnMediaFailed;
                nativePlayer.MediaEnded += OnPlayerEnded;
                nativePlayer.PlaybackSession.PlaybackStateChanged += OnSessionStateChanged;
                NativePlayerElement.SetMediaPlayer(nativePlayer);
                nativePlayer.PlaybackSession.DownloadProgressChanged += OnSessionDownloadProgressChanged;
                nativePlayer.Play();

                // The old position timer is stopped before being replaced so only one 250 ms
                // OnSessionTick timer keeps running.
                nativePositionTimer?.Stop();
                nativePositionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                nativePositionTimer.Tick += OnSessionTick;
                nativePositionTimer.Start();
            }
            catch (Exception ex)
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                StatusInfoBar.Severity = InfoBarSeverity.Error;
                StatusInfoBar.Title = Resources2.LocalizedStrings.Uo();
                StatusInfoBar.Message = Resources2.LocalizedStrings.UP() + ex.Message;
                StatusInfoBar.IsOpen = true;
            }
        }

        private void CyclePlaybackSpeed()
        {
            // Rates are matched by exact double equality: a rate outside this list (e.g. 1.1 from
            // the menu) gives IndexOf −1, so the next rate is 0.75; 2 wraps back to 0.75.
            double[] speeds = { 0.75, 1, 1.25, 1.5, 2 };
            int index = Array.IndexOf(speeds, PlaybackRate);
            index = (index + 1) % speeds.Length;
            SetPlaybackRate(speeds[index]);
        }

        private void SetPlaybackRate(double rate)
        {
            // The rate is recorded and shown first, then sent to the active engine in the same
            // priority as TogglePlayPause; the external player gets it only when neither VLC nor a
            // visible native player is active.
            PlaybackRate = rate;
            SpeedText.Text = rate.ToString(Resources2.LocalizedStrings.Up()) + Resources2.LocalizedStrings.nZ();

            if (_vlcPlayer != null)
            {
                _vlcPlayer.SetRate((float)rate);
            }
            else if (nativePlayer != null && NativePlayerElement.Visibility == Visibility.Visible)
            {
                nativePlayer.PlaybackSession.PlaybackRate = rate;
            }
            else
            {
                _externalPlayer?.SetPropertyAsync(Resources2.LocalizedStrings.UQ(), rate);
            }

            RefreshOverlay();
        }

        private void OnSpeedMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem item
                && double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rate))
            {
                SetPlaybackRate(rate);
            }
        }

        private void TogglePlayPause()
        {
            // For VLC and the native player the new state comes from the engine's current state.
            // For the external player the local isPaused flag is flipped and PauseAsync called, so
            // the icon follows the flag rather than the player.
            if (_vlcPlayer != null)
            {
                if (_vlcPlayer.IsPlaying)
                {
                    _vlcPlayer.Pause();
                    PlayPauseIcon.Glyph = Resources2.LocalizedStrings.Uq();
                    isPaused = true;
                }
                else
                {
                    _vlcPlayer.Play();
                    PlayPauseIcon.Glyph = Resources2.LocalizedStrings.Tq();
                    isPaused = false;
                }
            }
            else if (nativePlayer != null && NativePlayerElement.Visibility == Visibility.Visible)
            {
                if (nativePlayer.PlaybackSession.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing)
                {
                    nativePlayer.Pause();
                    PlayPauseIcon.Glyph = Resources2.LocalizedStrings.Uq();
                    isPaused = true;
                }
                else
                {
                    nativePlayer.Play();
                    PlayPauseIcon.Glyph = Resources2.LocalizedStrings.Tq();
                    isPaused = false;
                }
            }
            else
            {
                isPaused = !isPaused;
                PlayPauseIcon.Glyph = isPaused ? Resources2.LocalizedStrings.Uq() : Resources2.LocalizedStrings.Tq();
                _externalPlayer?.PauseAsync();
            }

            RefreshOverlay();
        }

        private void OnPlayPauseClick(object sender, RoutedEventArgs e)
        {
            TogglePlayPause();
        }

        private void PreviousPart()
        {
            // Does nothing at the first episode or with no list, but the overlay is refreshed
            // either way.
            if (_eps != null && _epIdx > 0)
                LoadEpisode(_epIdx - 1);
            RefreshOverlay();
        }

        private void OnPreviousPartClick(object sender, RoutedEventArgs e)
        {
            PreviousPart();
        }

        private void NextPart()
        {
            // Does nothing at the last episode or with no list, but the overlay is refreshed
            // either way.
            if (_eps != null && _epIdx < _eps.Count - 1)
                LoadEpisode(_epIdx + 1);
            RefreshOverlay();
        }

        private void OnNextPartClick(object sender, RoutedEventArgs e)
        {
            NextPart();
        }

        /// <summary>选集面板：点选的一集经换集流程播放</summary>
        private void OnEpisodeItemClick(object sender, ItemClickEventArgs e)
        {
            // A null list or an item not in the list gives −1, and the click is ignored.
            int index = _eps?.IndexOf(e.ClickedItem as Models.EpisodeItem) ?? -1;
            if (index >= 0)
                LoadEpisode(index);
        }

        /// <summary>切换到第 index 集：先保存当前进度，换集请求带上新的版本号；手选的弹幕匹配只属于上一集</summary>
        private void LoadEpisode(int index)
        {
            danmakuMatchId = null;
            // Progress is saved before ResetPlayback so it is recorded for the episode being left.
            SaveHistoryProgress();
            ResetPlayback();
            _ = StartPlaybackAsync(index, ++_playVersion);
        }

        /// <summary>停止所有引擎的播放并隐藏视频窗口</summary>
        private void StopAllPlayback()
        {
            nativePositionTimer?.Stop();
            nativePlayer?.Pause();
            _vlcPlayer?.Stop();
            _ = _externalPlayer?.StopAsync();
            // Hiding the parent window is skipped when no handle was ever set.
            if (ParentWindowHandle != IntPtr.Zero)
            {
                ShowWindow(ParentWindowHandle, 0);
            }
        }

        /// <summary>流信息：分辨率标签与信息面板</summary>
        private void UpdateStreamInfo(string codecText, string resolutionText, string detailText)
        {
            if (ResolutionTextBlock != null) ResolutionTextBlock.Text = resolutionText;
            // The info panel shows codec, resolution and detail on three lines; the resolution
            // also goes to its own label.
            if (StreamInfoText != null) StreamInfoText.Text = string.Join(Environment.NewLine, codecText, resolutionText, detailText);
        }

        /// <summary>显示信息面板（数秒后自动隐藏）并重新探测流信息</summary>
        private async Task RefreshStreamInfoAsync()
        {
            // The hide timer is created once; Stop then Start restarts the 5 s countdown, so each
            // refresh keeps the panel open for another full 5 s.
            if (_infoPanelTimer == null)
            {
                _infoPanelTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _infoPanelTimer.Tick += OnInfoPanelHide;
            }
            if (InfoPanelBorder != null) InfoPanelBorder.Visibility = Visibility.Visible;
            _infoPanelTimer.Stop();
            _infoPanelTimer.Start();
            await LoadMetadataAsync();
        }

        /// <summary>选择轨道：Tag 为轨道号或自动项的值</summary>
        private void OnTrackSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TrackComboBox.SelectedItem is not ComboBoxItem item) return;
            // A missing Tag counts as the automatic choice.
            string tag = item.Tag?.ToString() ?? Resources2.LocalizedStrings.OG();
            // A chosen track is kept across track-list rebuilds; the automatic entry lets the
            // player decide again.
            trackSelectionEnabled = tag != Resources2.LocalizedStrings.OG();
            // The tag is passed to the external player as is, either a track Id or the automatic
            // value.
            _externalPlayer?.SetPropertyAsync(Resources2.LocalizedStrings.Uh(), tag);
        }
    }
}
