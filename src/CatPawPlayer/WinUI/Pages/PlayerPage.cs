using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;
using Windows.Graphics;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Path = System.IO.Path;
using Slider = Microsoft.UI.Xaml.Controls.Slider;
using Canvas = Microsoft.UI.Xaml.Controls.Canvas;
using CatPawPlayer.WinUI;
using CatPawPlayer.WinUI.Models;
using Windows.Media.Playback;
using global::LibVLCSharp.Shared;
using App.Configuration;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class PlayerPage : Microsoft.UI.Xaml.Controls.Page
{
    private static bool WindowClassRegistered = false;

    private readonly static Random random = new();

    // ==================== 事件处理 ====================

    /// <summary>控制栏隐藏计时器 — 触摸面板可见时不隐藏</summary>
    private void OnHideControlsTimeout(object? sender, object e)
    {
        ControlsHideTimer.Stop();

        // While the controls are locked, they stay in their current state and the timer simply
        // stops.
        if (!_isLocked)
        {
            // 任一触摸面板可见时不隐藏
            if (VolumeControlPanel?.Visibility == Visibility.Visible ||
                BrightnessControlPanel?.Visibility == Visibility.Visible ||
                ProgressTimePanel?.Visibility == Visibility.Visible ||
                LockMenuBorder?.Visibility == Visibility.Visible)
            {
                return;
            }
            ControlsOverlay.Visibility = Visibility.Collapsed;
            UpdateHitTestRegions();
            if (ParentWindowHandle != IntPtr.Zero)
                SetCursor(IntPtr.Zero);  // 隐藏光标
        }
    }

    /// <summary>横幅隐藏计时器 — 隐藏横幅，锁定时刷新命中区域</summary>
    private void OnSecondaryHideTimeout(object? sender, object e)
    {
        BannerTimer.Stop();
        if (BannerBorder != null) BannerBorder.Visibility = Visibility.Collapsed;
        // Hit-test regions are refreshed only in locked mode, where the banner is among the few
        // visible elements that take input.
        if (_isLocked)
        {
            UpdateHitTestRegions();
        }
    }

    /// <summary>覆盖面板隐藏计时器</summary>
    private void OnPanelHideTimeout(object? sender, object e)
    {
        OverlayHideTimer.Stop();
        if (OverlayPanelBorder != null) OverlayPanelBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>时间更新计时器 — 刷新系统时间显示</summary>
    private void OnClockTick(object? sender, object e)
    {
        if (TimeTextBlock != null)
        {
            TimeTextBlock.Text = DateTime.Now.ToString(Resources2.LocalizedStrings.GetSystemTimeFormat());
        }
        RefreshNetworkSpeed();
        RefreshBatteryStatus();
    }

    private void ScheduleRefresh()
    {
        DispatcherQueue.TryEnqueue(RefreshView);
    }

    /// <summary>音量按钮 — 调出音量 Flyout</summary>
    private void ShowVolumeFlyout()
    {
        VolumeButton.Flyout?.ShowAt(VolumeButton);
    }

    /// <summary>返回主窗口</summary>
    private void ReturnToMainWindow()
    {
        // Full screen is toggled before the player is released, so the window returns to normal
        // before playback resources go away.
        MainWindow.Instance?.ToggleFullScreen();
        ReleasePlayer();
    }

    /// <summary>显示控制栏并重启隐藏计时器</summary>
    private void ShowControls()
    {
        if (ControlsOverlay != null && ControlsOverlay.Visibility != Visibility.Visible)
            ControlsOverlay.Visibility = Visibility.Visible;
        UpdateHitTestRegions();
        if (ParentWindowHandle != IntPtr.Zero)
            SetCursor(LoadCursor(IntPtr.Zero, 32512));  // 恢复箭头光标

        // Stopping before starting restarts the countdown from full length on every call, rather
        // than continuing an already running interval.
        ControlsHideTimer.Stop();
        ControlsHideTimer.Start();
    }

    private bool MatchesHistoryItem(HistoryItem item)
    {
        return item.VodId == _currentVod.VodId && DetailPage.MatchesEpisode(item.EpName, _currentEpisode);
    }

    /// <summary>探测流信息并在 UI 线程填充</summary>
    private async Task LoadMetadataAsync()
    {
        try
        {
            var state = new MetadataState();
            state.player = this;
            state.metadata = await StreamProber.ProbeAsync(PlayUrl, _playHeaders,
                string.Concat(_currentVod?.VodName, Resources2.LocalizedStrings.TitleSeparator(), _currentEpisode?.DisplayTitle));
            // A null probe result leaves the stream info unchanged. Any exception from probing is
            // swallowed, so a failed probe never interrupts playback.
            if (state.metadata != null)
            {
                DispatcherQueue.TryEnqueue(state.FillStreamInfo);
            }
        }
        catch
        {
        }
    }

    private void OnSourceChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(RefreshPlaybackInfo);
    }

    private void RefreshPlaybackInfo()
    {
        if (_isClosing)
        {
            return;
        }
        if (!string.IsNullOrEmpty(PlayUrl))
        {
            // Reloading only happens while the length is still unknown or playback is within the
            // first 2 seconds; later, the page keeps the current session and falls through to the
            // warning below.
            if (_durationSecs == 0 || _currentMediaPosition < 2)
            {
                ResetPlayback();
                StartPlayback();
                return;
            }
        }
        // This is reached only when the source is non-empty and the early reload above did not
        // run, so the warning marks a source change that arrived mid-playback.
        if (!string.IsNullOrEmpty(PlayUrl))
        {
            StatusInfoBar.Severity = InfoBarSeverity.Warning;
            StatusInfoBar.Title = Resources2.LocalizedStrings.RefreshUnavailableTitle();
            StatusInfoBar.Message = Resources2.LocalizedStrings.RefreshUnavailableMessage();
            StatusInfoBar.IsOpen = true;
        }
    }

    /// <summary>等待播放引擎就绪后订阅其事件</summary>
    private async Task SubscribePlayerEventsAsync()
    {
        // Events are subscribed only if the engine becomes ready within 8000 ms; on timeout, none
        // of the handlers below are attached and no progress, state or end-of-media updates reach
        // the page.
        if (await _externalPlayer.ConnectAsync(8000))
        {
            // Settings are reapplied on the UI thread, because this continuation may not run
            // there.
            DispatcherQueue.TryEnqueue(ReapplySettingsAsync);
            _externalPlayer.PositionChanged += OnPositionChanged;
            _externalPlayer.CachePositionChanged += OnCachePositionChanged;
            _externalPlayer.CacheSpeedChanged += OnCacheSpeedChanged;
            _externalPlayer.PlaybackStateChanged += OnPlaybackStateChanged;
            _externalPlayer.VideoParamsChanged += OnVideoParamsChanged;
            _externalPlayer.TrackListChanged += OnTrackListChanged;
            _externalPlayer.StreamDetailsUpdated += OnStreamDetailsUpdated;
            _externalPlayer.MediaEnded += OnMediaEnded;
        }
    }

    // ==================== 播放引擎回调处理 ====================

    private void OnPositionChanged(double position, double duration)
    {
        var update = new PositionUpdate();
        update.player = this;
        update.position = position;
        update.duration = duration;
        DispatcherQueue.TryEnqueue(update.UpdateProgress);
    }

    private void OnCachePositionChanged(double cacheSec)
    {
        var updater = new CacheBarUpdater();
        updater.player = this;
        updater.position = cacheSec;
        DispatcherQueue.TryEnqueue(updater.UpdateCacheBar);
    }

    private void OnCacheSpeedChanged(double speed)
    {
        var update = new CacheSpeedUpdate();
        update.player = this;
        update.position = speed;
        DispatcherQueue.TryEnqueue(update.SyncPosition);
    }

    private void OnPlaybackStateChanged(bool isPlaying)
    {
        var updater = new PlayGlyphUpdater();
        updater.player = this;
        updater.playing = isPlaying;
        DispatcherQueue.TryEnqueue(updater.UpdatePlayGlyph);
    }

    private void OnVideoParamsChanged(VideoInfo videoParams)
    {
        var updater = new ResolutionLabelUpdater();
        updater.player = this;
        updater.videoInfo = videoParams;
        // 记录原始视频分辨率
        if (updater.videoInfo.Width > 0 && updater.videoInfo.Height > 0)
        {
            ReferenceWidth = updater.videoInfo.Width;
            ReferenceHeight = updater.videoInfo.Height;
        }
        DispatcherQueue.TryEnqueue(updater.UpdateResolutionLabels);
    }

    private void OnTrackListChanged(List<TrackInfo> trackList)
    {
        var applier = new PlaylistApplier();
        applier.player = this;
        applier.items = trackList;
        DispatcherQueue.TryEnqueue(applier.ApplyPlaylist);
    }

    private void OnStreamDetailsUpdated(string codecText, string resolutionText, string frameRateText, string bitrateText, string dynamicRange, string dynamicRangeText)
    {
        var updater = new InfoLabelUpdater();
        updater.player = this;
        updater.codecText = codecText;
        updater.resolutionText = resolutionText;
        updater.frameRateText = frameRateText;
        updater.bitrateText = bitrateText;
        updater.dynamicRangeText = dynamicRangeText;
        updater.dynamicRange = dynamicRange;
        DispatcherQueue.TryEnqueue(updater.ApplyInfoLabels);
    }

    private void OnMediaEnded()
    {
        DispatcherQueue.TryEnqueue(HandleMediaEnded);
    }

    private void HandleMediaEnded()
    {
        // Live streams have no next part, so reaching the end does not advance.
        if (_isLive)
        {
            return;
        }
        NextPart();
    }

    /// <summary>重新探测流信息并在 UI 线程填充详情</summary>
    private async Task ApplyStreamMetadataAsync()
    {
        try
        {
            var filler = new StreamDetailsFiller();
            filler.player = this;
            filler.metadata = await StreamProber.ProbeAsync(PlayUrl, _playHeaders,
                string.Concat(_currentVod?.VodName, Resources2.LocalizedStrings.TitleSeparator(), _currentEpisode?.DisplayTitle));
            if (filler.metadata != null)
            {
                DispatcherQueue.TryEnqueue(filler.FillStreamDetails);
            }
        }
        catch
        {
        }
    }

    // ==================== VLC 回调处理 ====================

    private void OnVlcPlaying(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(ShowPlayingState);
    }

    private void ShowPlayingState()
    {
        isPaused = false;
        PlayPauseIcon.Glyph = Resources2.LocalizedStrings.PauseGlyph();
        LoadingOverlay.Visibility = Visibility.Collapsed;

        // 恢复播放进度
        if (_resumePosition > 5)
        {
            // The resume point is held in seconds, but the player's Time is in milliseconds; for
            // example, 93.5 s becomes 93500 ms. The fraction is truncated by the cast.
            long resumeMs = (long)(_resumePosition * 1000);
            // Clearing this before seeking means a later buffering-start event will not seek back
            // to the same point again. Positions of 5 seconds or less are never restored.
            _resumePosition = 0;
            _vlcPlayer.Time = resumeMs;
        }
        UpdateHitTestRegions();
        ClearChildWindowsTopmost();
        ReapplySettingsAsync();
    }

    private void OnPlaybackPaused(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(ShowPausedState);
    }

    private void ShowPausedState()
    {
        isPaused = true;
        PlayPauseIcon.Glyph = Resources2.LocalizedStrings.PlayGlyph();
    }

    private void OnVlcStopped(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(ShowStoppedState);
    }

    private void ShowStoppedState()
    {
        isPaused = true;
        PlayPauseIcon.Glyph = Resources2.LocalizedStrings.PlayGlyph();
    }

    private void OnVlcEndReached(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(HandleEndReached);
    }

    private void HandleEndReached()
    {
        // A stop request is treated like the end of the media and moves on to the next part.
        NextPart();
    }

    private void OnErrorRaised(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(ShowErrorInfo);
    }

    private void ShowErrorInfo()
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
        StatusInfoBar.Severity = InfoBarSeverity.Error;
        StatusInfoBar.Title = Resources2.LocalizedStrings.PlaybackErrorTitle();
        StatusInfoBar.Message = Resources2.LocalizedStrings.PlaybackErrorMessage();
        StatusInfoBar.IsOpen = true;
    }

    private void OnBuffering(object? sender, MediaPlayerBufferingEventArgs e)
    {
        var update = new BufferingUpdate();
        update.player = this;
        update.bufferingArgs = e;
        DispatcherQueue.TryEnqueue(update.UpdateBuffering);
    }

    private void OnTimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
    {
        var handler = new TimeChangedHandler();
        handler.Owner = this;
        handler.TimeArgs = e;
        DispatcherQueue.TryEnqueue(handler.UpdateTimeline);
    }

    private void OnLengthChanged(object? sender, MediaPlayerLengthChangedEventArgs e)
    {
        var handler = new LengthChangedHandler();
        handler.Owner = this;
        handler.LengthArgs = e;
        DispatcherQueue.TryEnqueue(handler.ApplyLength);
    }

    private bool EnqueueRefreshTask(Task task)
    {
        return DispatcherQueue.TryEnqueue(RefreshControls);
    }

    private void RefreshControls()
    {
        UpdateHitTestRegions();
        ClearChildWindowsTopmost();
    }

    private bool EnqueueLayoutUpdate(Task task)
    {
        return DispatcherQueue.TryEnqueue(ClearChildWindowsTopmost);
    }

    private bool EnqueueSeekRefresh(Task task)
    {
        return DispatcherQueue.TryEnqueue(ClearChildWindowsTopmost);
    }

    private bool EnqueueVolumeRefresh(Task task)
    {
        return DispatcherQueue.TryEnqueue(ClearChildWindowsTopmost);
    }

    private bool EnqueueHideCheck(Task task)
    {
        return DispatcherQueue.TryEnqueue(CheckAutoHide);
    }

    private bool EnqueueProgressRefresh(Task task)
    {
        return DispatcherQueue.TryEnqueue(CheckAutoHide);
    }

    private void StopPendingTimer(object? sender, object e)
    {
        // This is a one-shot timer: it is stopped and dropped on its first tick, so settings are
        // reapplied exactly once.
        _pendingTimer?.Stop();
        _pendingTimer = null;
        ReapplySettingsAsync();
    }

    /// <summary>应用弹幕透明度并刷新弹幕状态</summary>
    private void ApplyOpacityAndRefresh()
    {
        if (DanmakuCanvas != null)
        {
            // Opacity is set on the canvas only when it exists, but the danmaku state and status
            // text are refreshed either way.
            DanmakuCanvas.Opacity = DanmakuOpacity;
        }
        ApplyDanmakuState();
        UpdateDanmakuStatusText();
    }

    private void RunLayoutPass()
    {
        UpdateDanmakuStatusText();
        ReapplySettingsAsync();
    }

    // ==========================================
    //  系统媒体播放器回调处理
    // ==========================================

    private void OnMediaOpened(Windows.Media.Playback.MediaPlayer sender, object args)
    {
        DispatcherQueue.TryEnqueue(UpdateMediaInfo);
    }

    private void UpdateMediaInfo()
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
        _durationSecs = nativePlayer.PlaybackSession.NaturalDuration.TotalSeconds;
        TotalTimeTextBlock.Text = FormatTime(_durationSecs);

        // 立即更新分辨率显示
        if (nativePlayer?.PlaybackSession != null)
        {
            var w = nativePlayer.PlaybackSession.NaturalVideoWidth;
            var h = nativePlayer.PlaybackSession.NaturalVideoHeight;
            // A height of 0 means the video size is not known yet, so the previous label is kept.
            // The switch value w is used only in the fallback text; each tier is chosen by height
            // alone, so 1920×1080 and 1440×1080 both get the 1080P label.
            if (h > 0)
                ResolutionTextBlock.Text = w switch
                {
                    _ when h >= 2160 => Resources2.LocalizedStrings.Resolution4K(),
                    _ when h >= 1440 => Resources2.LocalizedStrings.Resolution2K(),
                    _ when h >= 1080 => Resources2.LocalizedStrings.Resolution1080P(),
                    _ when h >= 720 => Resources2.LocalizedStrings.Resolution720P(),
                    _ => $"{w}{Resources2.LocalizedStrings.ResolutionSeparator()}{h}",
                };

            // 恢复播放进度
            if (_currentMediaPosition > 5 && _currentMediaPosition < _durationSecs)
            {
                nativePlayer.PlaybackSession.Position = TimeSpan.FromSeconds(_currentMediaPosition);
            }
        }
    }

    private void OnMediaFailed(Windows.Media.Playback.MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        var update = new MediaFailedUpdate();
        update.Owner = this;
        update.ErrorArgs = args;
        DispatcherQueue.TryEnqueue(update.ShowPlaybackError);
    }

    private void OnPlayerEnded(Windows.Media.Playback.MediaPlayer sender, object args)
    {
        DispatcherQueue.TryEnqueue(HandlePlayerEnded);
    }

    private void HandlePlayerEnded()
    {
        if (_isLive)
        {
            return;
        }
        NextPart();
    }

    private void OnSessionStateChanged(MediaPlaybackSession sender, object args)
    {
        DispatcherQueue.TryEnqueue(UpdatePlaybackState);
    }

    private void UpdatePlaybackState()
    {
        MediaPlaybackState state = nativePlayer.PlaybackSession.PlaybackState;
        if (state == MediaPlaybackState.Playing)
        {
            isPaused = false;
            PlayPauseIcon.Glyph = Resources2.LocalizedStrings.PauseGlyph();
            LoadingOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        if (state == MediaPlaybackState.Paused)
        {
            isPaused = true;
            PlayPauseIcon.Glyph = Resources2.LocalizedStrings.PlayGlyph();
        }
    }

    private void OnSessionDownloadProgressChanged(MediaPlaybackSession sender, object args)
    {
        var applier = new DownloadProgressApplier();
        applier.Owner = this;
        applier.Session = sender;
        DispatcherQueue.TryEnqueue(applier.ApplyDownloadProgress);
    }

    /// <summary>播放会话计时器 — 刷新时间、进度、缓存与弹幕</summary>
    private void OnSessionTick(object? sender, object e)
    {
        if (nativePlayer == null || nativePlayer.PlaybackSession == null)
        {
            return;
        }
        MediaPlaybackSession session = nativePlayer.PlaybackSession;
        // Time, progress, danmaku and history updates only happen while playing, so a paused or
        // buffering session leaves the last shown values in place.
        if (session.PlaybackState != MediaPlaybackState.Playing)
        {
            return;
        }
        double position = session.Position.TotalSeconds;
        double duration = session.NaturalDuration.TotalSeconds;
        _currentMediaPosition = position;
        // A zero duration, seen while the stream length is still unknown or for live sources, must
        // not overwrite a known duration; otherwise the total time and the slider percentage would
        // be lost.
        if (duration > 0)
        {
            _durationSecs = duration;
        }
        CurrentTimeTextBlock.Text = FormatTime(position);
        TotalTimeTextBlock.Text = FormatTime(_durationSecs);
        if (!_isUpdatingProgress && _durationSecs > 0)
        {
            _isUpdatingProgress = true;
            // The slider runs from 0 to 100 as a percentage; for example, 300 s into a 1200 s
            // video sets it to 25. The flag is raised around the assignment so the slider's own
            // change handler can tell this update apart from a user drag, and it skips the update
            // while a drag is in progress.
            ProgressSlider.Value = position / _durationSecs * 100;
            _isUpdatingProgress = false;
        }
        if (_durationSecs > 0)
        {
            // DownloadProgress is a fraction from 0 to 1; it is scaled to the bar's 0–100 range
            // and clamped so that out-of-range values cannot overflow the bar.
            CacheProgressBar.Value = Math.Clamp(session.DownloadProgress * 100, 0, 100);
        }
        RenderDanmakuAt(position);
        TryPreloadNext(position, _durationSecs);
        CheckSkipMarkers(position);

        // 每 5 秒保存一次进度
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // With the tick running more often than this, history is written at most once per 5000 ms
        // wall-clock interval. The first tick after start saves at once when the last save time is
        // still 0.
        if (now - _lastProgressSaveTime > 5000)
        {
            _lastProgressSaveTime = now;
            SaveHistoryProgress();
        }
    }

    private void RefreshProgressBar()
    {
        ApplySkipSettings();
        CheckSkipMarkers(_currentMediaPosition);
    }

    /// <summary>信息面板隐藏计时器</summary>
    private void OnInfoPanelHide(object? sender, object e)
    {
        _infoPanelTimer?.Stop();
        if (InfoPanelBorder != null)
        {
            InfoPanelBorder.Visibility = Visibility.Collapsed;
        }
        UpdateHitTestRegions();
    }

    private static string FormatTime(double seconds)
    {
        // mm:ss, or h:mm:ss from one hour on.
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
    }

    /// <summary>语言切换后重建本地化文字</summary>
    private void RefreshView()
    {
        ApplyDanmakuState();
        UpdateDanmakuStatusText();
    }

    /// <summary>控制栏可见而隐藏计时器未在运行时重新开始倒计时</summary>
    private void CheckAutoHide()
    {
        if (ControlsOverlay.Visibility == Visibility.Visible && !ControlsHideTimer.IsEnabled)
        {
            ControlsHideTimer.Start();
        }
    }

    /// <summary>加载中显示 mpv 报告的缓冲速度</summary>
    private void RefreshNetworkSpeed()
    {
        if (LoadingOverlay?.Visibility != Visibility.Visible || _externalPlayer == null || _externalPlayer.CacheSpeed <= 0)
        {
            return;
        }
        LoadingText.Text = $"{_externalPlayer.CacheSpeed / 1024:0} KB/s";
    }

    /// <summary>把播放速度与弹幕字幕重新应用到当前引擎</summary>
    private async void ReapplySettingsAsync()
    {
        if (_vlcPlayer != null)
        {
            _vlcPlayer.SetRate((float)PlaybackRate);
        }
        else if (nativePlayer != null && NativePlayerElement.Visibility == Visibility.Visible)
        {
            nativePlayer.PlaybackSession.PlaybackRate = PlaybackRate;
        }
        else if (_externalPlayer != null && _externalPlayer.IsConnected)
        {
            await _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.UQ(), PlaybackRate);
        }
        ApplyDanmakuSubtitles();
    }

    /// <summary>清空进度与时长，准备重新开始播放</summary>
    private void ResetPlayback()
    {
        _currentMediaPosition = 0;
        _durationSecs = 0;
        _isUpdatingProgress = true;
        ProgressSlider.Value = 0;
        _isUpdatingProgress = false;
        BufferSlider.Value = 0;
        CacheProgressBar.Value = 0;
        CurrentTimeTextBlock.Text = FormatTime(0);
        TotalTimeTextBlock.Text = FormatTime(0);
    }

    /// <summary>把当前集的进度写入历史（与详情页写入的是同一条目）</summary>
    private void SaveHistoryProgress()
    {
        // Nothing is written before a position is known, so leaving early never wipes a stored
        // resume point. Live streams have no progress to keep.
        if (_currentVod == null || _currentEpisode == null || _isLive || _currentMediaPosition <= 0)
        {
            return;
        }
        var item = new HistoryItem
        {
            Id = _source?.Key + Resources2.LocalizedStrings.iE() + _currentVod.VodId + Resources2.LocalizedStrings.iE() + _currentEpisode.Name,
            SiteKey = _source?.Key,
            SiteName = _source?.CleanName,
            SourceName = RouteName,
            VodId = _currentVod.VodId,
            VodName = _currentVod.VodName,
            VodPic = _currentVod.VodPic,
            EpName = _currentEpisode.Name,
            Url = PlayUrl,
            Progress = _currentMediaPosition,
            Duration = _durationSecs,
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            SubUrl = App.ActiveSubUrl
        };
        App.Settings.AddHistoryItem(item, App.History, App.ActiveSubUrl);
    }

    /// <summary>播放进度过了设置的比例后预先解析下一集</summary>
    private async void TryPreloadNext(double position, double duration)
    {
        int next = _epIdx + 1;
        if (_isLive || _source == null || _eps == null || next >= _eps.Count || duration <= 0 || PreloadingIndex == next)
        {
            return;
        }
        if (position / duration < App.Settings.LoadSettings().PreloadNextEpisodePercent)
        {
            return;
        }

        // The index is claimed before the lookup, so later ticks do not start a second one. A
        // failed lookup leaves no result, and the switch then resolves the episode itself.
        PreloadingIndex = next;
        _preloadedResult = null;
        try
        {
            var result = await App.CatVod.GetPlayUrlAsync(_source, RouteName, _eps[next].Url);
            if (PreloadingIndex == next)
            {
                _preloadedResult = result;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>读取自动跳过片头、片尾的设置</summary>
    private void ApplySkipSettings()
    {
        var settings = App.Settings.LoadSettings();
        _autoSkipIntro = settings.AutoSkipIntro;
        _autoSkipOutro = settings.AutoSkipOutro;
    }

    /// <summary>播放到片头时跳到片头结束，到片尾时转到下一集（每集各一次）</summary>
    private void CheckSkipMarkers(double position)
    {
        var pair = _currentSkipPair;
        if (pair == null || _durationSecs <= 0)
        {
            return;
        }
        if (_autoSkipIntro && !_introSkipped && pair.HasIntro && position >= pair.IntroStart && position < pair.IntroEnd)
        {
            _introSkipped = true;
            ApplyPosition(pair.IntroEnd / _durationSecs, pair.IntroEnd);
        }
        if (_autoSkipOutro && !_outroSkipped && pair.HasOutro && position >= pair.OutroStart)
        {
            _outroSkipped = true;
            NextPart();
        }
    }

    /// <summary>迷你（画中画）模式切换</summary>
    private void ToggleCompactMode()
    {
        var appWindow = MainWindow.Instance?.AppWindow;
        if (appWindow == null)
        {
            return;
        }
        _inMiniPlayerMode = !_inMiniPlayerMode;
        appWindow.SetPresenter(_inMiniPlayerMode ? AppWindowPresenterKind.CompactOverlay : AppWindowPresenterKind.Default);
        ControlsOverlay.Visibility = _inMiniPlayerMode ? Visibility.Collapsed : Visibility.Visible;
        UpdateHitTestRegions();
    }

    /// <summary>保存进度，释放所有播放引擎与视频窗口</summary>
    private void ReleasePlayer()
    {
        if (_isClosing)
        {
            return;
        }
        SaveHistoryProgress();
        _isClosing = true;
        StopAllPlayback();
        _pendingTimer?.Stop();
        _pendingTimer = null;
        nativePositionTimer = null;
        if (nativePlayer != null)
        {
            NativePlayerElement.SetMediaPlayer(null);
            nativePlayer.Dispose();
            nativePlayer = null;
        }
        _vlcPlayer?.Dispose();
        _vlcPlayer = null;
        _externalPlayer?.Dispose();
        _externalPlayer = null;
        if (ParentWindowHandle != IntPtr.Zero)
        {
            // mpv, embedded in this window, ends with it.
            DestroyWindow(ParentWindowHandle);
            ParentWindowHandle = IntPtr.Zero;
        }
    }

    // ==================== 回调状态 ====================
    // Each carries what one engine callback hands over to the UI thread.

    private sealed class MetadataState
    {
        public PlayerPage player;
        public StreamMetadata metadata;

        public void FillStreamInfo()
        {
            player.UpdateStreamInfo(metadata.VideoCodec, metadata.PrimaryResolution, metadata.BitrateText);
        }
    }

    private sealed class StreamDetailsFiller
    {
        public PlayerPage player;
        public StreamMetadata metadata;

        public void FillStreamDetails()
        {
            player.UpdateStreamInfo(metadata.VideoCodec, metadata.PrimaryResolution,
                string.Join(" ", metadata.StreamFormat, metadata.BitrateText, metadata.FrameRateText, metadata.DynamicRange).Trim());
        }
    }

    private sealed class PositionUpdate
    {
        public PlayerPage player;
        public double position;
        public double duration;

        public void UpdateProgress()
        {
            player._currentMediaPosition = position;
            // A zero duration, while the length is unknown or for live streams, keeps the last
            // known one.
            if (duration > 0)
            {
                player._durationSecs = duration;
            }
            player.LoadingOverlay.Visibility = Visibility.Collapsed;
            // mpv starts before the saved position can be set, so its first report seeks there.
            if (player._resumePosition > 5 && player._externalPlayer != null)
            {
                double resume = player._resumePosition;
                player._resumePosition = 0;
                _ = player._externalPlayer.SeekAsync(resume);
            }
            player.CurrentTimeTextBlock.Text = FormatTime(position);
            player.TotalTimeTextBlock.Text = FormatTime(player._durationSecs);
            if (!player._isUpdatingProgress && player._durationSecs > 0)
            {
                player._isUpdatingProgress = true;
                player.ProgressSlider.Value = position / player._durationSecs * 100;
                player._isUpdatingProgress = false;
            }
            player.TryPreloadNext(position, player._durationSecs);
            player.CheckSkipMarkers(position);
        }
    }

    private sealed class CacheBarUpdater
    {
        public PlayerPage player;
        public double position;

        public void UpdateCacheBar()
        {
            if (player._durationSecs > 0)
            {
                player.BufferSlider.Value = Math.Clamp(position / player._durationSecs * 100, 0, 100);
            }
        }
    }

    private sealed class CacheSpeedUpdate
    {
        public PlayerPage player;
        public double position;

        public void SyncPosition()
        {
            if (position > 0)
            {
                player.RefreshNetworkSpeed();
            }
        }
    }

    private sealed class PlayGlyphUpdater
    {
        public PlayerPage player;
        public bool playing;

        public void UpdatePlayGlyph()
        {
            player.isPaused = !playing;
            player.PlayPauseIcon.Glyph = playing ? Resources2.LocalizedStrings.PauseGlyph() : Resources2.LocalizedStrings.PlayGlyph();
        }
    }

    private sealed class ResolutionLabelUpdater
    {
        public PlayerPage player;
        public VideoInfo videoInfo;

        public void UpdateResolutionLabels()
        {
            if (videoInfo.Height > 0)
            {
                player.ResolutionTextBlock.Text = $"{videoInfo.Width}{Resources2.LocalizedStrings.ResolutionSeparator()}{videoInfo.Height}";
            }
        }
    }

    private sealed class PlaylistApplier
    {
        public PlayerPage player;
        public List<TrackInfo> items;

        public void ApplyPlaylist()
        {
            player.PopulateTrackComboBox(items);
        }
    }

    private sealed class InfoLabelUpdater
    {
        public PlayerPage player;
        public string codecText;
        public string resolutionText;
        public string frameRateText;
        public string bitrateText;
        public string dynamicRangeText;
        public string dynamicRange;

        public void ApplyInfoLabels()
        {
            player.UpdateStreamInfo(codecText, resolutionText,
                string.Join(" ", frameRateText, bitrateText, dynamicRange, dynamicRangeText).Trim());
        }
    }

    private sealed class BufferingUpdate
    {
        public PlayerPage player;
        public MediaPlayerBufferingEventArgs bufferingArgs;

        public void UpdateBuffering()
        {
            player.CacheProgressBar.Value = Math.Clamp(bufferingArgs.Cache, 0, 100);
        }
    }

    private sealed class TimeChangedHandler
    {
        public PlayerPage Owner;
        public MediaPlayerTimeChangedEventArgs TimeArgs;

        public void UpdateTimeline()
        {
            // LibVLC reports milliseconds; the rest is the same update mpv's position reports get.
            var update = new PositionUpdate();
            update.player = Owner;
            update.position = TimeArgs.Time / 1000.0;
            update.duration = Owner._durationSecs;
            update.UpdateProgress();
        }
    }

    private sealed class LengthChangedHandler
    {
        public PlayerPage Owner;
        public MediaPlayerLengthChangedEventArgs LengthArgs;

        public void ApplyLength()
        {
            if (LengthArgs.Length > 0)
            {
                Owner._durationSecs = LengthArgs.Length / 1000.0;
                Owner.TotalTimeTextBlock.Text = FormatTime(Owner._durationSecs);
            }
        }
    }

    private sealed class MediaFailedUpdate
    {
        public PlayerPage Owner;
        public MediaPlayerFailedEventArgs ErrorArgs;

        public void ShowPlaybackError()
        {
            Owner.ShowErrorInfo();
            if (!string.IsNullOrEmpty(ErrorArgs.ErrorMessage))
            {
                Owner.StatusInfoBar.Message = ErrorArgs.ErrorMessage;
            }
        }
    }

    private sealed class DownloadProgressApplier
    {
        public PlayerPage Owner;
        public MediaPlaybackSession Session;

        public void ApplyDownloadProgress()
        {
            Owner.CacheProgressBar.Value = Math.Clamp(Session.DownloadProgress * 100, 0, 100);
        }
    }
}
