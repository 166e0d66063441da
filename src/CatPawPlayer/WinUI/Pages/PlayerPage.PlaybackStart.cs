/*
 * Starts playback of the current episode in four steps: it resolves a play URL (through App.CatVod
 * for site items, or as given for a live channel), rejects failed results with a warning bar whose
 * button opens the sources settings, loads comment overlays, and then starts one of three engines
 * chosen in settings. Intro/outro skip points and danmaku are loaded without being awaited, so
 * they finish on their own and reach the UI through DispatcherQueue. Further handlers import an
 * external audio file, mark the intro or outro at the current position, and show a banner that
 * hides itself. These parts share page state such as _currentSkipPair, DanmakuItems,
 * _externalPlayer and PlayUrl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class PlayerPage : Page
{
    private async Task PlayCurrentEpisodeAsync()
    {
        // A site is required except for a live channel, whose stream plays as it is, so the `!` on
        // _source below is safe only because of this early return.
        if ((_source == null && !_isLive) || _currentEpisode == null) return;

        // 重置跳过/切换状态
        _introSkipped = false;
        _outroSkipped = false;
        _currentSkipPair = null;
        ApplySkipSettings();
        LoadIntroOutroAsync();

        // 显示加载状态
        LoadingOverlay.Visibility = Visibility.Visible;
        LoadingText.Text = LocalizationService.T("Player_Parsing");

        PlayResult result;
        try
        {
            result = _isLive
                ? new PlayResult { Url = _currentEpisode.Url }
                : await App.CatVod.GetPlayUrlAsync(_source!, RouteName, _currentEpisode.Url);
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a PlayResult with ErrorMessage set, and the check below
            // rejects any result with an ErrorMessage. A parse error therefore ends in the warning
            // bar rather than escaping this method.
            result = new PlayResult { Parse = 0, Url = LocalizationService.T("Player_ParseFailed"), ErrorMessage = ex.Message };
        }

        // Headers and the danmaku URL are stored before validation, so a failed result still
        // replaces the previous episode's values.
        PlayUrl = result.Url;
        _playHeaders = result.Header;
        _currentDanmakuUrl = result.DanmakuUrl;
        _episodeHasFailed = false;  // 重置失败标记

        // URL 有效性校验
        if (string.IsNullOrEmpty(PlayUrl) ||
            PlayUrl.StartsWith(LocalizationService.T("Url_ParseResult")) ||
            PlayUrl.Contains(LocalizationService.T("Url_Parse_Failed") ) ||
            PlayUrl.Contains(LocalizationService.T("Url_Parse_Timeout")) ||
            PlayUrl.Contains(LocalizationService.T("Url_Parse_Retry")) ||
            PlayUrl.Contains(LocalizationService.T("Url_Parse_Invalid")) ||
            PlayUrl.Contains(LocalizationService.T("Url_Parse_Lock") ) ||
            !string.IsNullOrEmpty(result.ErrorMessage))
        {
            // The loading overlay is hidden here because this branch returns before any engine
            // starts.
            LoadingOverlay.Visibility = Visibility.Collapsed;

            ErrorBar.Severity = InfoBarSeverity.Warning;
            ErrorBar.Title = LocalizationService.T("Player_PlayFailed");
            ErrorBar.Message = !string.IsNullOrEmpty(result.ErrorMessage)
                ? $"{LocalizationService.T("Player_ErrorDetailsFormat")}{result.ErrorMessage}"
                : LocalizationService.T("Player_PlayFailedMsg");

            // A new button is built on each failure and replaces the bar's previous ActionButton,
            // so only one click handler is ever reachable.
            var actionBtn = new Button { Content = LocalizationService.T("Player_GoToConfigCenter"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            ErrorBar.ActionButton = actionBtn;
            actionBtn.Click += (s, _) =>
            {
                var nav = new MainWindow.NavigateToSettingsEventArgs { TargetTag = "SourcesTab" };
                MainWindow.Instance.Navigate(nav);
            };
            ErrorBar.IsOpen = true;
            return;
        }

        // Called without await: danmaku loading runs alongside engine startup, and its failures
        // are swallowed inside.
        LoadDanmakuAsync();

        // A missing setting means LibVLC. The names are compared case-insensitively, and any other
        // value also ends in the LibVLC branch below.
        var engine = App.Settings.LoadSettings().InternalPlayerEngine ?? "LibVLC";

        if (engine.Equals("Windows MediaPlayer", StringComparison.OrdinalIgnoreCase))
        {
            // Only this branch hides the loading overlay itself; the MPV and LibVLC branches
            // return without touching it here.
            StartPlayback();
            LoadingOverlay.Visibility = Visibility.Collapsed;
            RefreshOverlay();
            return;
        }
        else if (engine.Equals("MPV", StringComparison.OrdinalIgnoreCase))
        {
            InitMpvEngineAsync();
            return;
        }

        // 默认使用 LibVLC 播放器
        InitVlcEngineAsync();
    }

    /// <summary>加载弹幕（所有模式统一）</summary>
    private async Task LoadDanmakuAsync()
    {
        var settings = App.Settings.LoadSettings();
        // The display settings are copied on every call, even when danmaku is disabled, so opacity
        // and layout changes apply on the next episode.
        DanmakuEnabled = settings.EnableDanmaku;
        DanmakuOpacity = settings.DanmakuOpacity;
        DanmakuFontSize = settings.DanmakuFontSize;
        DanmakuArea = settings.DanmakuArea ?? "1.00";
        DanmakuSpeed = settings.DanmakuSpeed;
        DanmakuAvoidTopBar = settings.DanmakuAvoidTopBar;
        danmakuFilterTop = settings.DanmakuFilterTop;
        danmakuFilterBottom = settings.DanmakuFilterBottom;
        danmakuFilterColor = settings.DanmakuFilterColor;

        _ = DispatcherQueue.TryEnqueue(ApplyOpacityAndRefresh);

        // When disabled or with no item, the method returns before DanmakuItems is assigned, so
        // the previous list stays as it was.
        if (!DanmakuEnabled || _currentVod == null || _currentEpisode == null)
        {
            _ = DispatcherQueue.TryEnqueue(ReapplySettingsAsync);
            return;
        }

        try
        {
            // The preference controls which sources are used. For example, with
            // "LocalApiFirstThenDandan" and a danmaku URL that returns 0 comments, the code falls
            // back to the API. Any unrecognised value takes the final else branch and behaves like
            // "LocalApiOnly".
            var sourcePreference = settings.DanmakuSourcePreference ?? "LocalApiFirstThenDandan";

            var danmakuList = new List<DanmakuComment>();
            var fetchedDanmaku = new List<DanmakuComment>();

            // 优先尝试：直接通过视频播放链接（danmakuUrl）获取弹幕
            if (!string.IsNullOrWhiteSpace(_currentDanmakuUrl) && sourcePreference != "LocalApiOnly")
            {
                // Under "LocalApiOnly" this fetch is skipped, so fetchedDanmaku stays empty.
                fetchedDanmaku = await DanmakuEngine.GetCommentListAsync(_currentDanmakuUrl);
            }

            if (sourcePreference == "DandanOnly")
            {
                danmakuList = fetchedDanmaku;
            }
            else if (sourcePreference == "LocalApiFirstThenDandan")
            {
                if (fetchedDanmaku.Count > 0)
                {
                    danmakuList = fetchedDanmaku;
                }
                else
                {
                    var result = await FetchApiCommentsAsync(
                        _currentVod.VodName, _currentEpisode.Name,
                        settings.DanmakuApiUrl, settings.DanmakuApiUrl2);
                    danmakuList = result.Items;
                }
            }
            else if (sourcePreference == "BothCombined")
            {
                var result = await FetchApiCommentsAsync(
                    _currentVod.VodName, _currentEpisode.Name,
                    settings.DanmakuApiUrl, settings.DanmakuApiUrl2);
                // "BothCombined" concatenates both lists without removing duplicates; sorting
                // happens afterwards.
                danmakuList.AddRange(fetchedDanmaku);
                danmakuList.AddRange(result.Items);
            }
            else // LocalApiOnly
            {
                var result = await FetchApiCommentsAsync(
                    _currentVod.VodName, _currentEpisode.Name,
                    settings.DanmakuApiUrl, settings.DanmakuApiUrl2);
                danmakuList = result.Items;
            }

            // 对弹幕按时间排序
            if (danmakuList.Count > 0)
            {
                // Comments are sorted by Time so that merged sources interleave. Every IsRendered
                // flag is then cleared, so no comment counts as already shown for the new episode.
                DanmakuItems = danmakuList.OrderBy(d => d.Time).ToList();
                foreach (var dm in DanmakuItems) dm.IsRendered = false;
            }
            else
            {
                DanmakuItems = new List<DanmakuComment>();
            }

            _ = DispatcherQueue.TryEnqueue(RunLayoutPass);
        }
        catch (Exception)
        {
            // 静默失败，不影响播放
        }
    }

    /// <summary>弹幕 API：选过弹幕匹配时按其分集 ID 获取，否则按标题与集名搜索</summary>
    private Task<CommentResponse> FetchApiCommentsAsync(string title, string episode, string apiUrl, string apiUrl2) =>
        long.TryParse(danmakuMatchId, out long episodeId)
            ? DanmakuEngine.GetCommentsByEpisodeIdAsync(episodeId, apiUrl, apiUrl2)
            : DanmakuEngine.GetCommentsAsync(title, episode, apiUrl, apiUrl2);

    /// <summary>加载片头片尾</summary>
    private async Task LoadIntroOutroAsync()
    {
        if (_currentVod == null || _currentEpisode == null) return;
        try
        {
            var settings = App.Settings.LoadSettings();
            // _durationSecs is read at call time, which at the start of an episode may still be
            // the old or unset duration.
            var pair = await App.IntroOutro.ResolveIntroOutroAsync(_currentVod, _currentEpisode, _durationSecs, settings);
            _currentSkipPair = pair;

            // The progress bar is redrawn on the UI thread so that the skip markers show. Any
            // exception leaves _currentSkipPair null.
            DispatcherQueue.TryEnqueue(RefreshProgressBar);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 导入外部文件，通过 LibVLCSharp 的 AddSlave 接口动态挂载
    /// </summary>
    private async void OnImportAudioClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary;
            picker.FileTypeFilter.Add(".mp3");
            picker.FileTypeFilter.Add(".aac");
            picker.FileTypeFilter.Add(".m4a");
            picker.FileTypeFilter.Add(".ac3");

            // Without a main window the picker is not tied to a window handle before it opens.
            var hwnd = MainWindow.Instance != null
                ? WinRT.Interop.WindowNative.GetWindowHandle(MainWindow.Instance)
                : IntPtr.Zero;
            if (hwnd != IntPtr.Zero)
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            if (file != null)
            {
                string path = file.Path;
                // Both the mpv client and the VLC player receive the file if both exist; each call
                // is guarded only by its own null check.
                _externalPlayer?.SendCommandAsync(LocalizationService.T("Mpv_AddTrackCommand"), new object[] { path, LocalizationService.T("Player_ImportAudioSummary") });
                if (_vlcPlayer != null)
                {
                    _vlcPlayer.AddSlave(LibVLCSharp.Shared.MediaSlaveType.Subtitle, path, true);
                }

                // 展示自定义轨道源
                if (AudioTrackCombo != null)
                {
                    // The imported file is added as a selected combo item whose Tag holds the full
                    // path.
                    var comboItem = new ComboBoxItem
                    {
                        Content = $"🎵 {file.Name}",
                        Tag = path,
                        IsSelected = true
                    };
                    AudioTrackCombo!.Items.Add(comboItem);
                    AudioTrackCombo.SelectedItem = comboItem;
                }
            }
        }
        catch (Exception) { }
        // RefreshOverlay runs even after a cancelled pick or an exception.
        RefreshOverlay();
    }

    /// <summary>以当前播放位置标记片头</summary>
    private async void OnMarkIntroClick(object sender, RoutedEventArgs e)
    {
        if (_currentVod == null || _currentEpisode == null) return;
        // Negative positions are clamped to 0, so a position of -0.3 is saved as 0 seconds.
        double delaySeconds = Math.Max(0d, _currentMediaPosition);
        // The saved pair replaces the current one and the skip settings are reapplied at once, so
        // the new mark takes effect in this episode.
        var pair = await App.IntroOutro.SaveManualIntroAsync(_currentVod, _currentEpisode, delaySeconds);
        _currentSkipPair = pair;
        ApplySkipSettings();
        ShowToast(LocalizationService.T("Player_Toast_MarkPrefix") + FormatTime(delaySeconds) + LocalizationService.T("Player_Toast_MarkIntroSuffix"));
        RefreshOverlay();
    }

    /// <summary>以当前播放位置标记片尾</summary>
    private async void OnMarkOutroClick(object sender, RoutedEventArgs e)
    {
        if (_currentVod == null || _currentEpisode == null) return;
        double delaySeconds = Math.Max(0d, _currentMediaPosition);
        // The outro save also receives the episode duration, unlike the intro save.
        var pair = await App.IntroOutro.SaveManualOutroAsync(_currentVod, _currentEpisode, delaySeconds, _durationSecs);
        _currentSkipPair = pair;
        ApplySkipSettings();
        ShowToast(LocalizationService.T("Player_Toast_MarkPrefix") + FormatTime(delaySeconds) + LocalizationService.T("Player_Toast_MarkOutroSuffix"));
        RefreshOverlay();
    }

    /// <summary>
    /// MPV 引擎：mpv 嵌入视频窗口播放，页面经它的 IPC 管道控制并接收进度与轨道事件。
    /// </summary>
    private async Task InitMpvEngineAsync()
    {
        // The native element is hidden and the VLC host grid shown, because mpv draws into the
        // parent window rather than into NativePlayerElement.
        NativePlayerElement.Visibility = Visibility.Collapsed;
        if (VlcHostGrid != null) VlcHostGrid.Visibility = Visibility.Visible;
        if (EngineBadgeText != null) EngineBadgeText.Text = "MPV";
        ShowWindow(ParentWindowHandle, 4);
        UpdateHitTestRegions();

        string mediaTitle = _currentVod?.VodName + Resources2.LocalizedStrings.hA() + _currentEpisode?.DisplayTitle;
        // The player starts at _savedPosition and receives the resolved play headers.
        var process = MpvLauncher.LaunchMpv(ParentWindowHandle, PlayUrl, _currentVod?.VodName, mediaTitle, _savedPosition, _playHeaders);
        if (process == null)
        {
            // Without a usable mpv the default engine plays instead.
            await InitVlcEngineAsync();
            return;
        }

        // Any earlier client is disposed before it is replaced, so only one client remains
        // subscribed to player events.
        _externalPlayer?.Dispose();
        // The pipe name is assumed to match LaunchMpv's IPC option; those options are hidden strings, so it can't be checked here.
        _externalPlayer = new MpvClient("mpvsocket");
        // The resume position is copied before events are subscribed, so early progress events see
        // it.
        _resumePosition = _savedPosition;
        await SubscribePlayerEventsAsync();
        // Comment subtitles can only be added once mpv has loaded the file, so the settings are
        // applied once more a little later.
        _pendingTimer?.Stop();
        _pendingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _pendingTimer.Tick += StopPendingTimer;
        _pendingTimer.Start();
        // The progress loop runs on the thread pool and is not awaited.
        _ = Task.Run(UpdateProgressAsync);
    }

    /// <summary>默认的 LibVLC 引擎</summary>
    private async Task InitVlcEngineAsync()
    {
        // LibVLC's native libraries load off the UI thread; the first start can take a moment.
        await Task.Run(VlcLoader.InitializeCore);
        // PlayWithVlc runs after the await, on the context this method was called from.
        PlayWithVlc();
        _ = Task.Run(UpdateProgressAsync);
    }

    /// <summary>横幅提示，数秒后自动隐藏</summary>
    private void ShowToast(string message)
    {
        BannerText.Text = message;
        BannerBorder.Visibility = Visibility.Visible;
        // Stopping and restarting the timer gives each new message the full display time, even
        // when a banner is already showing.
        BannerTimer.Stop();
        BannerTimer.Start();
        UpdateHitTestRegions();
    }
}
