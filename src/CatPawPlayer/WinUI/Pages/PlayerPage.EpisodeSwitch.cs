/*
 * Prepares the player page when it is navigated to, reading the show, episode list and resume
 * point from the navigation parameter, and releases the player when the page is left.
 * StartPlaybackAsync resolves a play address for a chosen episode, reusing a preloaded result when
 * it matches. It then hands the address either to a connected external player, along with the
 * request headers, or to LibVLC through PlayWithVlc, and starts a loop that saves progress every
 * five seconds. The danmaku part searches for matching episodes, reloads comments and exports them
 * as an ASS subtitle file for whichever player is active. The fields _playVersion, _navigatedAway
 * and _isClosing let late loads and old progress loops see that a newer episode or leaving the
 * page has replaced them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using LibVLCSharp.Shared;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace CatPawPlayer.WinUI.Pages
{
    public sealed partial class PlayerPage : Page
    {
        #region 导航
        /// <summary>
        /// Preloading, live and started state are cleared first, so a page shown again carries
        /// nothing over from its last visit before the new parameter is read.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            Current = this;
            _navigatedAway = false;
            _episodeStarted = false;
            PreloadingIndex = -1;
            _preloadedResult = null;
            _isLive = false;
            double incomingResume = 0;
            // The parameter is matched by tuple length. Seven elements add an explicit resume
            // position, six carry the full episode list and index, and four carry a single
            // episode. If no shape matches, the fields keep their earlier values and the check
            // further down decides whether anything plays.
            if (e.Parameter is ITuple { Length: 7 } parameters7
                && parameters7[0] is VodItem incomingVod7
                && parameters7[1] is SiteSource incomingSource7
                && parameters7[2] is string incomingKey7
                && parameters7[3] is EpisodeItem incomingEpisode7
                && parameters7[4] is List<EpisodeItem> incomingEpisodes7
                && parameters7[5] is int incomingIndex7
                && parameters7[6] is double incomingResume7)
            {
                _currentVod = incomingVod7;
                _source = incomingSource7;
                RouteName = incomingKey7;
                _currentEpisode = incomingEpisode7;
                _eps = incomingEpisodes7;
                _epIdx = incomingIndex7;
                incomingResume = incomingResume7;
            }
            else if (e.Parameter is ITuple { Length: 6 } parameters
                && parameters[0] is VodItem incomingVod
                && parameters[1] is SiteSource incomingSource
                && parameters[2] is string incomingKey
                && parameters[3] is EpisodeItem incomingEpisode
                && parameters[4] is List<EpisodeItem> incomingEpisodes
                && parameters[5] is int incomingIndex)
            {
                _currentVod = incomingVod;
                _source = incomingSource;
                RouteName = incomingKey;
                _currentEpisode = incomingEpisode;
                _eps = incomingEpisodes;
                _epIdx = incomingIndex;
            }
            else if (e.Parameter is ITuple { Length: 4 } parameters4
                && parameters4[0] is VodItem incomingVod4
                && parameters4[1] is SiteSource or null
                && parameters4[2] is string incomingKey4
                && parameters4[3] is EpisodeItem incomingEpisode4)
            {
                _currentVod = incomingVod4;
                // The `SiteSource or null` pattern lets a null site match this branch, and the
                // `as` cast then stores that null.
                _source = parameters4[1] as SiteSource;
                // A channel from the live page comes without a site; its stream URL plays as it is.
                _isLive = _source == null;
                RouteName = incomingKey4;
                _currentEpisode = incomingEpisode4;
                // A one-item list with index 0 keeps the code that indexes _eps valid for a single
                // channel.
                _eps = new List<EpisodeItem> { incomingEpisode4 };
                _epIdx = 0;
            }

            if (_currentVod != null && _currentEpisode != null)
            {
                TitleText.Text = _currentVod.VodName;
                EpisodeText.Text = RouteName + Resources2.LocalizedStrings.IQ() + _currentEpisode.DisplayTitle;

                LoadVodLogo();
                ResetManualSubtitleTrack(GetEpisodeKey());
                // An incoming resume point above 5 seconds wins over history. Otherwise a history
                // entry resumes only outside the first and last 5 seconds. For example, progress
                // 300 of 2400 resumes at 300, while 2398 of 2400 counts as finished and starts at
                // 0. A duration of 0 or less skips the end check.
                if (incomingResume > 5)
                {
                    _savedPosition = incomingResume;
                }
                else
                {
                    // Only the first history entry accepted by MatchesHistoryItem is used.
                    HistoryItem savedHistoryResume = App.History.FirstOrDefault(MatchesHistoryItem);
                    if (savedHistoryResume != null && savedHistoryResume.Progress > 5
                        && (savedHistoryResume.Duration <= 0 || savedHistoryResume.Progress < savedHistoryResume.Duration - 5))
                    {
                        _savedPosition = savedHistoryResume.Progress;
                        _savedDuration = savedHistoryResume.Duration;
                    }
                    else
                    {
                        _savedPosition = 0;
                        _savedDuration = 0;
                    }
                }

                // The sliders are zeroed so the previous episode's position does not show while
                // the video window starts.
                _lastResumePosition = _savedPosition;
                ProgressSlider.Value = 0;
                BufferSlider.Value = 0;

                // Playback setup runs only when both the show and the episode are known.
                await InitVideoWindowAsync();
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // _navigatedAway is set before the player is released, so UpdateProgressAsync stops at
            // its next tick instead of saving again.
            _navigatedAway = true;
            ReleasePlayer();
        }

        /// <summary>当前集的键：剧名_集数（与片头片尾缓存相同）</summary>
        private string GetEpisodeKey()
        {
            // The key comes from the show and episode through the same builder the intro and outro
            // cache uses, so both look up the same entry.
            return IntroOutroProvider.BuildCacheKey(_currentVod, _currentEpisode);
        }

        /// <summary>
        /// A subtitle added by hand belongs to one episode, so the episode named by episodeKey
        /// starts without one and turning comments off may clear the subtitle track again.
        /// </summary>
        private void ResetManualSubtitleTrack(string episodeKey)
        {
            // Only the flag is cleared. ApplyDanmakuSubtitles reads it before turning off the VLC
            // subtitle track.
            _keepSubtitleTrack = false;
        }
        #endregion

        #region 弹幕

        private async Task SearchDanmakuAsync()
        {
            // The text is trimmed, so a whitespace-only box ends the search without changing any
            // control.
            string keyword = DanmakuKeywordTextBox.Text?.Trim() ?? Resources2.LocalizedStrings.av();
            if (string.IsNullOrEmpty(keyword))
            {
                return;
            }

            // The button stays disabled until the finally block, which runs whether the search
            // succeeds or throws, so clicks cannot start overlapping searches.
            DanmakuSearchButton.IsEnabled = false;
            DanmakuStatusText.Text = Resources2.LocalizedStrings.aCU();
            try
            {
                try
                {
                    AppSettings settings = App.Settings.LoadSettings();
                    // Settings are loaded on every search, so a changed API address takes effect
                    // without reopening the page. Both configured addresses are passed.
                    List<EpisodeInfo> results = await DanmakuEngine.SearchEpisodesAsync(keyword, settings.DanmakuApiUrl, settings.DanmakuApiUrl2);
                    DanmakuResultList.ItemsSource = results;
                    // The result panel shows only when there are results. The status text then
                    // wraps the count between two strings, so 12 results puts 12 between them.
                    DanmakuResultPanel.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    DanmakuStatusText.Text = results.Count <= 0
                        ? Resources2.LocalizedStrings.aCu()
                        : $"{Resources2.LocalizedStrings.aCV()}{results.Count}{Resources2.LocalizedStrings.aCv()}";
                }
                catch (Exception ex)
                {
                    // On failure, the previous result list stays as it was and only the status
                    // text shows the exception message.
                    DanmakuStatusText.Text = Resources2.LocalizedStrings.aCW() + ex.Message;
                }
            }
            finally
            {
                DanmakuSearchButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The status text set before loading is replaced by UpdateDanmakuStatusText once loading
        /// finishes.
        /// </summary>
        private async void OnReloadDanmakuClick(object sender, RoutedEventArgs e)
        {
            DanmakuStatusText.Text = Resources2.LocalizedStrings.aCw();
            await LoadDanmakuAsync();
            UpdateDanmakuStatusText();
        }

        private async void ApplyDanmakuSubtitles()
        {
            // With no comments, or with comments turned off, both players have their subtitle
            // display turned off. The VLC track is left on when a hand-added subtitle is being
            // kept.
            if (DanmakuItems == null || DanmakuItems.Count == 0 || !DanmakuEnabled)
            {
                if (_externalPlayer != null && _externalPlayer.IsConnected)
                {
                    _ = _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.UH(), false);
                    _ = _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.Uh(), Resources2.LocalizedStrings.OG());
                }
                if (_vlcPlayer != null && !_keepSubtitleTrack)
                {
                    _vlcPlayer.SetSpu(-1);
                }
                return;
            }

            try
            {
                // The comments are written to an ASS file using the current display, filter and
                // speed settings. An empty path means nothing was written, and both players are
                // left unchanged.
                string subtitlePath = DanmakuClient.ExportAssFile(DanmakuItems, 1920, 1080, DanmakuAvoidTopBar, DanmakuFontSize, DanmakuOpacity,
                    DanmakuArea, DanmakuSpeed, danmakuFilterTop, danmakuFilterBottom, danmakuFilterColor, 0, 0, 75);
                if (string.IsNullOrEmpty(subtitlePath))
                {
                    return;
                }

                // The previous file is deleted only when the new path differs and the old file
                // still exists. A failed delete is ignored so it cannot stop the new file from
                // being attached.
                if (!string.IsNullOrEmpty(_danmakuAssPath) && _danmakuAssPath != subtitlePath && File.Exists(_danmakuAssPath))
                {
                    try { File.Delete(_danmakuAssPath); } catch { }
                }
                _danmakuAssPath = subtitlePath;

                if (_externalPlayer != null && _externalPlayer.IsConnected)
                {
                    // A track added earlier is removed first, so applying comments again does not
                    // stack duplicate tracks in the external player.
                    if (DanmakuTrackId > 0)
                    {
                        try { await _externalPlayer.SendCommandAsync(Resources2.LocalizedStrings.aCX(), new object[] { DanmakuTrackId }); } catch { }
                    }

                    await _externalPlayer.SendCommandAsync(Resources2.LocalizedStrings.aCR(),
                        new object[] { subtitlePath, Resources2.LocalizedStrings.QZ(), Resources2.LocalizedStrings.abZ() });
                    // The loop keeps the last track whose type and title match the title given
                    // when the file was added, so the most recently listed match wins.
                    List<TrackInfo> tracks = await _externalPlayer.GetTrackListAsync(1200);
                    int trackId = -1;
                    if (tracks != null)
                    {
                        foreach (TrackInfo track in tracks)
                        {
                            if (track.Type == Resources2.LocalizedStrings.aby() && track.Title == Resources2.LocalizedStrings.abZ())
                            {
                                trackId = track.Id;
                            }
                        }
                    }

                    // A found id is stored in DanmakuTrackId so the next call can remove it. When
                    // no track is found, a fallback value is selected instead.
                    if (trackId > 0)
                    {
                        DanmakuTrackId = trackId;
                        _ = _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.Uh(), trackId);
                    }
                    else
                    {
                        _ = _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.Uh(), Resources2.LocalizedStrings.QZ());
                    }
                    _ = _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.UH(), true);
                }

                if (_vlcPlayer != null)
                {
                    // The VLC branch runs independently of the external player branch, so both
                    // receive the file when both exist.
                    _vlcPlayer.AddSlave(MediaSlaveType.Subtitle, new Uri(subtitlePath).AbsoluteUri, true);
                    if (!DanmakuEnabled)
                    {
                        _vlcPlayer.SetSpu(-1);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 集数切换

        /// <summary>
        /// The method returns silently when there is no site, as for live channels, or when the
        /// index is outside _eps. A version of 0 always owns the UI. A positive version stops as
        /// soon as _playVersion has moved past it during the awaits.
        /// </summary>
        private async Task StartPlaybackAsync(int index, int version)
        {
            if (_source == null || _eps == null || index < 0 || index >= _eps.Count)
            {
                return;
            }

            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingText.Text = Resources2.LocalizedStrings.aCx();
            _epIdx = index;
            _currentEpisode = _eps[index];
            EpisodeText.Text = RouteName + Resources2.LocalizedStrings.IQ() + _currentEpisode.DisplayTitle;
            ResetManualSubtitleTrack(GetEpisodeKey());
            // Switching episodes always starts at zero, and marking the resume prompt as handled
            // keeps it from appearing for the new episode.
            _savedPosition = 0;
            _savedDuration = 0;
            _lastResumePosition = 0;
            _resumePromptHandled = true;
            _introSkipped = false;
            _outroSkipped = false;
            _currentSkipPair = null;
            ApplySkipSettings();
            // Intro and outro loading is started here and not awaited, so playback does not wait
            // for it.
            LoadIntroOutroAsync();
            _episodeStarted = false;
            ProgressSlider.Value = 0;
            BufferSlider.Value = 0;
            if (EpisodeGrid != null)
            {
                EpisodeGrid.SelectedIndex = _epIdx;
            }

            PlayResult result;
            // A preloaded result is used only for the same index and a non-empty URL, and it is
            // then cleared so it is never reused. For example, a preload for index 3 serves a
            // switch to 3, but a switch to 4 fetches anew.
            if (PreloadingIndex == index && _preloadedResult != null && !string.IsNullOrEmpty(_preloadedResult.Url))
            {
                result = _preloadedResult;
                PreloadingIndex = -1;
                _preloadedResult = null;
            }
            else
            {
                try
                {
                    result = await App.CatVod.GetPlayUrlAsync(_source, RouteName, _currentEpisode.Url);
                }
                catch (Exception ex)
                {
                    // A failed fetch becomes a result carrying the error message, so the empty-URL
                    // branch below can show it.
                    result = new PlayResult { Parse = 0, Url = Resources2.LocalizedStrings.av(), ErrorMessage = ex.Message };
                }
            }

            // A newer request has taken over, so this older one leaves the overlay and the info
            // bar to the newer one.
            if (version > 0 && version != _playVersion)
            {
                return;
            }

            PlayUrl = result.Url;
            _playHeaders = result.Header;
            if (string.IsNullOrEmpty(PlayUrl))
            {
                if (version == 0 || version == _playVersion)
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    _isLoading = false;
                    PlaybackInfoBar.Severity = InfoBarSeverity.Warning;
                    PlaybackInfoBar.Title = Resources2.LocalizedStrings.aCY();
                    PlaybackInfoBar.Message = result.ErrorMessage ?? Resources2.LocalizedStrings.aCy();
                    PlaybackInfoBar.IsOpen = true;
                }
                return;
            }

            // Comments start loading alongside playback and are not awaited.
            _ = LoadDanmakuAsync();
            try
            {
                try
                {
                    if (_externalPlayer != null && _externalPlayer.IsConnected)
                    {
                        // Two header names, compared without regard to case, are sent as their own
                        // player properties. Every other header becomes a line, and those lines
                        // are joined into one property. For example, three headers with one
                        // special name produce two joined lines.
                        if (_playHeaders != null && _playHeaders.Count > 0)
                        {
                            List<string> headerLines = new List<string>();
                            foreach (KeyValuePair<string, string> header in _playHeaders)
                            {
                                if (header.Key.Equals(Resources2.LocalizedStrings.oY(), StringComparison.OrdinalIgnoreCase))
                                {
                                    await _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.aCZ(), header.Value);
                                }
                                else if (header.Key.Equals(Resources2.LocalizedStrings.oz(), StringComparison.OrdinalIgnoreCase))
                                {
                                    await _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.aCz(), header.Value);
                                }
                                else
                                {
                                    headerLines.Add(header.Key + Resources2.LocalizedStrings.Pa() + header.Value);
                                }
                            }

                            if (headerLines.Count > 0)
                            {
                                await _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.acA(),
                                    string.Join(Resources2.LocalizedStrings.hM(), headerLines));
                            }
                        }

                        // The null-conditional parts mean a missing show or episode leaves only
                        // the separator and whatever name remains.
                        string mediaTitle = _currentVod?.VodName + Resources2.LocalizedStrings.hA() + _currentEpisode?.DisplayTitle;
                        await _externalPlayer.SetPropertyAsync(Resources2.LocalizedStrings.aca(), mediaTitle);
                        await _externalPlayer.LoadFileAsync(PlayUrl, Resources2.LocalizedStrings.acB());
                    }
                    else
                    {
                        PlayWithVlc();
                    }

                    // The progress loop runs on the thread pool for either player and is not
                    // awaited.
                    _ = Task.Run(UpdateProgressAsync);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Only the request that still owns the current version hides the overlay.
                if (version == 0 || version == _playVersion)
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    _isLoading = false;
                }
            }
        }


        /// <summary>LibVLC 播放当前地址：画面绘制到视频窗口，请求头随媒体一起交给 LibVLC</summary>
        private void PlayWithVlc()
        {
            // The LibVLC player is created once and reused, and its events are wired only at
            // creation, so handlers are never attached twice.
            if (_vlcPlayer == null)
            {
                _vlcPlayer = VlcLoader.CreateMediaPlayer(ParentWindowHandle);
                if (_vlcPlayer == null)
                {
                    // VlcLoader gives null when LibVLC cannot load; the system player plays instead.
                    StartPlayback();
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    return;
                }
                _vlcPlayer.Playing += OnVlcPlaying;
                _vlcPlayer.Paused += OnPlaybackPaused;
                _vlcPlayer.Stopped += OnVlcStopped;
                _vlcPlayer.EndReached += OnVlcEndReached;
                _vlcPlayer.EncounteredError += OnErrorRaised;
                _vlcPlayer.Buffering += OnBuffering;
                _vlcPlayer.TimeChanged += OnTimeChanged;
                _vlcPlayer.LengthChanged += OnLengthChanged;
            }

            // The native element is hidden and the VLC host is shown before the hit-test regions
            // are updated, so those regions reflect the visible host.
            NativePlayerElement.Visibility = Visibility.Collapsed;
            if (VlcHostGrid != null) VlcHostGrid.Visibility = Visibility.Visible;
            if (EngineBadgeText != null) EngineBadgeText.Text = "LibVLC";
            ShowWindow(ParentWindowHandle, 4);
            UpdateHitTestRegions();

            // The resume point is copied into _resumePosition before Play is called.
            _resumePosition = _savedPosition;
            // The headers go into the media itself. A null media shows the error info and nothing
            // plays.
            using var media = VlcLoader.CreateMedia(PlayUrl, _playHeaders);
            if (media == null)
            {
                ShowErrorInfo();
                return;
            }
            _vlcPlayer.Play(media);
            // Stream metadata is applied after Play and is not awaited.
            _ = ApplyStreamMetadataAsync();
        }

        /// <summary>进度循环（线程池）：每 5 秒在 UI 线程保存一次进度，换集或离开后结束</summary>
        private async Task UpdateProgressAsync()
        {
            // The version is captured once. For example, if _playVersion moves from 3 to 4, a loop
            // that captured 3 exits at its next tick. Because the checks run after each delay, a
            // loop may wait up to 5 more seconds before ending.
            int version = _playVersion;
            while (true)
            {
                await Task.Delay(5000);
                if (_navigatedAway || _isClosing || version != _playVersion)
                {
                    return;
                }
                // Saving is queued onto the UI thread, because this loop runs on the thread pool.
                DispatcherQueue.TryEnqueue(SaveHistoryProgress);
            }
        }

        #endregion
    }
}
