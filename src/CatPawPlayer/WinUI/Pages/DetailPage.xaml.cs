/*
 * Shows the detail view for one video item and starts its playback. OnNavigatedTo unpacks a
 * navigation tuple, picks the site and draws placeholders through UpdateView. LoadDetailAsync then
 * fetches the full item and RefreshAllSections builds the header, play lines, episode cards, cast
 * and recommendations, with an optional metadata enrichment in the background. Play history feeds
 * the line and episode preselection, the resume position and the progress text. PlayEpisodeAsync
 * hands off to an external player or to PlayerPage. Most methods share _vod, _site and _lineInfos,
 * and LoadPlayLines must fill _lineInfos before UpdateEpisodes and UpdateDescription can show any
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using CatPawPlayer.WinUI.Controls;
using CatPawPlayer.WinUI.Models;
using App.Configuration;
using R = Resources2.LocalizedStrings;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class DetailPage : Page
{
    /// <summary>
    /// One playable line: its display name and the episodes parsed from its URL group, in the order
    /// ParseEpisodes returns them.
    /// </summary>
    private sealed class LineInfo
    {
        public string SourceName { get; set; } = R.av();
        public List<EpisodeItem> Episodes { get; set; } = new();
    }

    /// <summary>
    /// One button per page of EpisodeButtonsPerPage episodes, kept in page order so that a list
    /// index is the page index used by HighlightActivePageButton and
    /// EpisodesScrollViewer_ViewChanged.
    /// </summary>
    private readonly List<Button> _episodePageButtons = new();
    private VodItem? _vod;
    private SiteSource? _site;
    private bool _favorite;
    /// <summary>
    /// Raised while code fills or clears LinesComboBox, so LinesComboBox_SelectionChanged ignores
    /// changes the code makes and only reacts to the user.
    /// </summary>
    private bool _isSyncingLines;
    /// <summary>
    /// Index of the last clicked or auto-played episode in the current line. UpdateEpisodes uses it
    /// to highlight a card only when no history entry exists for this item.
    /// </summary>
    private int _selectedEpisodeIndex;
    /// <summary>
    /// Proxied image and logo URLs currently shown. RefreshHeader compares against them and only
    /// assigns a new BitmapImage when the URL changes, so repeated refreshes do not reload the same
    /// picture.
    /// </summary>
    private string? _resolvedImageUrl;
    private string? _resolvedLogoUrl;
    /// <summary>
    /// Line name passed in the four-part navigation tuple. LoadPlayLines prefers it over the
    /// history entry when choosing the initial line.
    /// </summary>
    private string? _pendingLineName;
    /// <summary>
    /// Together these mark which load is current. Each new navigation cancels the old source and
    /// increments _loadToken, and every async continuation checks both before touching the UI, so a
    /// slow earlier load cannot overwrite a newer item.
    /// </summary>
    private CancellationTokenSource? _cts;
    private long _loadToken = 0;
    /// <summary>
    /// Page size for the episode page bar. Page index = episode index / 20, e.g. episode index 45
    /// is on page 2 (episodes 41 to 60).
    /// </summary>
    private const int EpisodeButtonsPerPage = 20;
    private int _currentDisplayedEpisodePage = 0;
    private ToolTip? _activeEpisodeToolTip;
    private DispatcherTimer? _episodeToolTipTimer;
    private Button? _activeEpisodeButton;
    /// <summary>
    /// Until this UTC time, scroll-driven page highlighting is skipped, so the intermediate offsets
    /// of an animated jump do not flip the highlighted page button.
    /// </summary>
    private DateTime _ignoreViewChangedUntil = DateTime.MinValue;
    /// <summary>
    /// Lines with at least one episode, in the same order as the LinesComboBox items, so the combo
    /// box index selects the entry here.
    /// </summary>
    private readonly List<LineInfo> _lineInfos = new();

    public DetailPage()
    {
        this.InitializeComponent();
        // Keeps this page instance when navigating away, which lets a Back navigation to the same
        // item reuse the built state instead of reloading.
        NavigationCacheMode = NavigationCacheMode.Required;

        ApplyLocalizedText();

        LogoImage.ImageOpened += LogoImage_ImageOpened;
        LogoImage.ImageFailed += LogoImage_ImageFailed;

        // handledEventsToo is true, so wheel events the inner horizontal viewers have already
        // handled still reach Strip_PointerWheelChanged, which turns them into vertical scrolling
        // of the main page.
        EpisodesScrollViewer.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(Strip_PointerWheelChanged), true);
        ActorScrollViewer.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(Strip_PointerWheelChanged), true);
        RecommendationScrollViewer.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(Strip_PointerWheelChanged), true);
        EpisodePagesScrollViewer.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(Strip_PointerWheelChanged), true);
        EpisodesPanel.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(Strip_PointerWheelChanged), true);
        CastListPanel.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(Strip_PointerWheelChanged), true);
        RecommendationsListPanel.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(Strip_PointerWheelChanged), true);
        EpisodePagesPanel.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(Strip_PointerWheelChanged), true);

        Loaded += (s, e) => {
            UpdatePlayButtonBackground();
            UpdateBackdropHeight();
        };
        Unloaded += (s, e) => HideEpisodeToolTip();
        EpisodesScrollViewer.ViewChanging += delegate { HideEpisodeToolTip(); };
        MainScrollViewer.ViewChanging += delegate { HideEpisodeToolTip(); };
        SizeChanged += (s, e) => UpdateBackdropHeight();
        // The window overlay changes state once the page is scrolled more than 40 pixels down.
        MainScrollViewer.ViewChanged += (s, e) => MainWindow.Instance?.UpdateOverlay(MainScrollViewer.VerticalOffset > 40);

        // The handler re-applies every localized label whenever the language changes.
        Localization.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Cancels any pending delayed tooltip and closes the open one, detaching it from its button so
    /// it cannot reappear on hover. Any exception is swallowed, so it can be called from
    /// navigation, unload and scroll handlers without further checks.
    /// </summary>
    private void HideEpisodeToolTip()
    {
        try
        {
            _episodeToolTipTimer?.Stop();
            _episodeToolTipTimer = null;

            if (_activeEpisodeToolTip != null)
            {
                _activeEpisodeToolTip.IsOpen = false;
                if (_activeEpisodeButton != null)
                {
                    ToolTipService.SetToolTip(_activeEpisodeButton, null);
                }
                _activeEpisodeToolTip = null;
                _activeEpisodeButton = null;
            }
        }
        catch { }
    }

    protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
    {
        HideEpisodeToolTip();
        base.OnNavigatingFrom(e);
    }

    /// <summary>
    /// Sizes the hero banner to a 16:9 height clamped to 520 to 680. The width comes from
    /// HeroBorder if above 100, else from the page if above 100, else 1200. Example: 1000 gives
    /// 562.5, which Math.Round takes to 562; 800 gives 450, raised to 520; 1400 gives 787.5, cut to
    /// 680.
    /// </summary>
    private void UpdateBackdropHeight()
    {
        if (HeroBorder == null) return;
        
        double width = HeroBorder.ActualWidth > 100 ? HeroBorder.ActualWidth : (ActualWidth > 100 ? ActualWidth : 1200);
        
        if (width > 0)
        {
            // Set banner height to Width * 9 / 16 (16:9 aspect ratio), clamped between 520 and 680
            double height = Math.Round(Math.Clamp(width * 9.0 / 16.0, 520.0, 680.0));
            // A change of 1 pixel or less is ignored, so the SizeChanged raised by setting the
            // height does not keep resetting it.
            if (Math.Abs(HeroBorder.Height - height) > 1.0)
            {
                HeroBorder.Height = height;
            }
        }
    }

    /// <summary>
    /// Sets static labels. The refresh-metadata menu text depends on whether the saved
    /// MetadataProvider equals R.rN(), compared ignoring case, and on the current language.
    /// </summary>
    private void ApplyLocalizedText()
    {
        BackButtonText.Text = Localization.Translate(R.JG(), Array.Empty<object>());
        SeasonTitleText.Text = Localization.IsEnglish ? R.rm() : R.rM();
        EpisodesSectionTitleText.Text = Localization.Translate(R.JN(), Array.Empty<object>());
        EpisodesEmptyText.Text = Localization.Translate(R.JO(), Array.Empty<object>());
        SearchByNameButton.Content = Localization.Translate(R.JP(), Array.Empty<object>());

        var s = App.Settings.LoadSettings();
        if (RefreshMetadataMenuItem != null)
        {
            if (string.Equals(s.MetadataProvider, R.rN(), StringComparison.OrdinalIgnoreCase))
            {
                RefreshMetadataMenuItem.Text = Localization.IsEnglish ? R.rO() : R.rn();
            }
            else
            {
                RefreshMetadataMenuItem.Text = Localization.IsEnglish ? R.rP() : R.ro();
            }
        }

        UpdateFavoriteUi();

        if (RecommendationsTitleText != null)
        {
            RecommendationsTitleText.Text = Localization.IsEnglish ? R.rQ() : R.rp();
        }
    }

    private void OnLanguageChanged()
    {
        // The UI update is queued on this page's dispatcher, so it runs on the UI thread whichever
        // thread raises LanguageChanged.
        DispatcherQueue.TryEnqueue(ApplyLocalizedText);
    }

    /// <summary>
    /// Accepts three parameter shapes: (item, site, autoPlay, lineName), (item, site, autoPlay) or
    /// (item, site). Any other parameter returns after the overlay update and leaves the page as it
    /// was.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        MainWindow.Instance?.UpdateOverlay(MainScrollViewer != null &&
            MainScrollViewer.VerticalOffset > 40);

        VodItem? targetVod = null;
        SiteSource? targetSite = null;
        bool targetAutoPlay = false;
        _pendingLineName = null;

        if (e.Parameter is (VodItem vodWithSource, SiteSource siteWithSource, bool autoPlayWithSource, string sourceName))
        {
            targetVod = vodWithSource;
            targetSite = siteWithSource;
            targetAutoPlay = autoPlayWithSource;
            _pendingLineName = sourceName;
        }
        else if (e.Parameter is (VodItem vodAuto, SiteSource siteAuto, bool autoPlay))
        {
            targetVod = vodAuto;
            targetSite = siteAuto;
            targetAutoPlay = autoPlay;
        }
        else if (e.Parameter is (VodItem vodOnly, SiteSource siteOnly))
        {
            targetVod = vodOnly;
            targetSite = siteOnly;
        }

        if (targetVod == null || targetSite == null)
        {
            return;
        }

        // Coming Back to the same non-empty VodId skips reloading. Only the state that playback
        // may have changed is refreshed: the favorite flag, the progress text and the episode
        // highlight, keeping the episode scroll position.
        bool isSameVod = _vod != null && !string.IsNullOrEmpty(_vod.VodId) && _vod.VodId == targetVod.VodId;
        if (e.NavigationMode == Microsoft.UI.Xaml.Navigation.NavigationMode.Back && isSameVod)
        {
            _favorite = App.Favorites.Any(f => f.VodId == _vod!.VodId);
            UpdateFavoriteUi();
            UpdateLineAndEpisodeInfo();
            UpdateBackdropHeight();
            UpdateEpisodes(true);
            return;
        }

        // Cancels the previous load before starting a new one. The incremented _loadToken
        // identifies this call to the checks in LoadDetailAsync.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        long myToken = Interlocked.Increment(ref _loadToken);

        // Every scroll viewer jumps back to its start without animation, so a new item never opens
        // at the previous item's scroll position.
        MainScrollViewer?.ChangeView(null, 0, null, true);
        EpisodesScrollViewer?.ChangeView(0, null, null, true);
        ActorScrollViewer?.ChangeView(0, null, null, true);
        RecommendationScrollViewer?.ChangeView(0, null, null, true);
        EpisodePagesScrollViewer?.ChangeView(0, null, null, true);

        _vod = targetVod;
        _site = targetSite;

        // The site is chosen in order: the site whose Key equals the item's SiteKey; else the site
        // of the first history entry matching VodId or VodName; else, for VodIds containing
        // R.sT(), the first site whose key or name contains the fallback markers. If none matches,
        // the passed site stays.
        if (!string.IsNullOrEmpty(_vod.SiteKey))
        {
            var resolved = App.Sites.FirstOrDefault(x => x.Key == _vod.SiteKey);
            if (resolved != null)
            {
                _site = resolved;
            }
        }
        else
        {
            // && binds tighter than ||, so an entry matches on a non-empty VodId or on a non-empty
            // VodName.
            var histMatch = App.History.FirstOrDefault(h => !string.IsNullOrEmpty(_vod.VodId) && h.VodId == _vod.VodId || !string.IsNullOrEmpty(_vod.VodName) && h.VodName == _vod.VodName);
            if (histMatch != null && !string.IsNullOrEmpty(histMatch.SiteKey))
            {
                var resolvedHist = App.Sites.FirstOrDefault(x => x.Key == histMatch.SiteKey);
                if (resolvedHist != null)
                {
                    _site = resolvedHist;
                }
            }
            else if (!string.IsNullOrEmpty(_vod.VodId) && _vod.VodId.Contains(R.sT()))
            {
                var fallbackSite = App.Sites.FirstOrDefault(x => x.Key.Contains(R.HB()) || x.Name.Contains(R.Hb()));
                if (fallbackSite != null)
                {
                    _site = fallbackSite;
                }
            }
        }

        if (_site != null)
        {
            // Writes the chosen site back into the item, so later history and favorite entries
            // carry the right site key.
            _vod.Site = _site;
            _vod.SiteKey = _site.Key;
        }

        // Folder items do not get a detail view; they are handed to the category view and loading
        // stops here.
        if (_vod.IsFolder)
        {
            MainWindow.Instance?.NavigateToCategory(_site!, _vod);
            return;
        }

        _favorite = App.Favorites.Any(f => f.VodId == _vod.VodId);
        UpdateFavoriteUi();
        // UpdateView draws placeholders from the passed item at once. LoadDetailAsync then
        // replaces them with fetched data.
        UpdateView();
        await LoadDetailAsync(myToken, ct);
        // Auto-play waits for the detail load and only runs if this load was not cancelled and
        // produced at least one line.
        if (targetAutoPlay && !ct.IsCancellationRequested && _lineInfos.Count > 0)
        {
            PlayEpisode_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Fetches full detail and then builds every section. VodIds starting with R.rw() or R.rX()
    /// skip the fetch and are shown as passed. Returns early whenever the token or load counter
    /// shows a newer navigation has started.
    /// </summary>
    private async Task LoadDetailAsync(long myToken, CancellationToken ct)
    {
        if (_vod is null || ct.IsCancellationRequested || _loadToken != myToken) return;
        if (_site != null && !_vod.VodId.StartsWith(R.rw()) && !_vod.VodId.StartsWith(R.rX())) {
            try {
                // The passed item's identity and artwork are kept so that fields the detail
                // response leaves empty can be filled back.
                string? prevVodId = _vod.VodId;
                string? prevVodName = _vod.VodName;
                string? prevVodLogo = _vod.VodLogo;
                string? prevVodBackdrop = _vod.VodBackdrop;
                var detail = await App.CatVod.GetDetailAsync(_site, _vod.VodId);
                // Staleness is checked right after the await, because the user may have opened
                // another item while the request was running.
                if (ct.IsCancellationRequested || _loadToken != myToken) {
                    return;
                }
                if (detail != null) {
                    detail.Site = _site;
                    detail.SiteKey = _site.Key;
                    // VodId and VodName are always restored when missing. Logo and backdrop are
                    // restored only if the old item had them, so an empty value never replaces an
                    // empty one.
                    if (string.IsNullOrEmpty(detail.VodId)) {
                        detail.VodId = prevVodId;
                    }
                    if (string.IsNullOrEmpty(detail.VodName)) {
                        detail.VodName = prevVodName;
                    }
                    if (string.IsNullOrEmpty(detail.VodLogo) && !string.IsNullOrEmpty(prevVodLogo)) {
                        detail.VodLogo = prevVodLogo;
                    }
                    if (string.IsNullOrEmpty(detail.VodBackdrop) && !string.IsNullOrEmpty(prevVodBackdrop)) {
                        detail.VodBackdrop = prevVodBackdrop;
                    }
                    _vod = detail;
                }
            } catch (Exception) {
            }
        }
        // Checked again because, with no fetch, nothing above has checked the counter since the
        // method began.
        if (ct.IsCancellationRequested || _loadToken != myToken) {
            return;
        }
        LoadingRing.IsActive = false;
        MainScrollViewer.Visibility = Visibility.Visible;
        RefreshAllSections();
        var settings = App.Settings.LoadSettings();
        // Background enrichment runs when the provider setting differs from R.ax() (ignoring case)
        // or when TMDB logos are enabled.
        if (!string.Equals(settings.MetadataProvider, R.ax(), StringComparison.OrdinalIgnoreCase) || settings.UseTmdbLogo) {
            // Runs on the thread pool with the load's token, so a load that is already cancelled
            // never starts it.
            _ = Task.Run(async () => {
                try {
                    if (ct.IsCancellationRequested || _loadToken != myToken) return;
                    if (_vod is null) return;
                    // Only whether the call returned an item is used. The queued UI refresh then
                    // reads _vod again.
                    var enriched = await MetadataCache.Instance.EnrichVodItemAsync(_vod, false);
                    if (ct.IsCancellationRequested || _loadToken != myToken) return;
                    if (enriched != null) {
                        // UI work is queued back to the dispatcher and checks the token a third
                        // time, since a new load may have begun while enrichment ran.
                        DispatcherQueue.TryEnqueue(() => {
                            if (ct.IsCancellationRequested || _loadToken != myToken) return;
                            RefreshHeader();
                            UpdateEpisodes(true);
                            UpdateCastAndCrew();
                            UpdateSimilarRecommendations();
                        });
                    }
                } catch (Exception) { }
            }, ct);
        }
    }

    /// <summary>
    /// Only Back navigation cancels the running load. Forward navigation, such as to PlayerPage,
    /// lets it finish, so the cached page is complete on return.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        HideEpisodeToolTip();
        if (e.NavigationMode == Microsoft.UI.Xaml.Navigation.NavigationMode.Back)
        {
            _cts?.Cancel();
        }
    }

    /// <summary>
    /// Resets the page to a loading state for the current _vod: clears the images, lines, episode
    /// cards, page buttons, cast and recommendations, and fills the header text from the data
    /// already on the item.
    /// </summary>
    private void UpdateView()
    {
        if (_vod == null) return;

        HideEpisodeToolTip();

        _resolvedImageUrl = null;
        _resolvedLogoUrl = null;
        PosterImage.Source = null;
        LogoImage.Source = null;
        LogoImage.Visibility = Visibility.Collapsed;
        LogoFallbackText.Visibility = Visibility.Visible;
        LogoFallbackText.Text = _vod.DisplayName;

        // Prefers the backdrop over the poster picture. A URL that the proxy or Uri constructor
        // rejects simply leaves no image.
        var rawImageUrl = !string.IsNullOrWhiteSpace(_vod.VodBackdrop) ? _vod.VodBackdrop : _vod.VodPic;
        if (!string.IsNullOrWhiteSpace(rawImageUrl))
        {
            try
            {
                var uri = ImageProxy.BuildProxyUrl(rawImageUrl);
                _resolvedImageUrl = uri;
                PosterImage.Source = new BitmapImage(new Uri(uri));
            }
            catch
            {
                PosterImage.Source = null;
            }
        }

        UpdateBackdropHeight();

        // The first history entry for this item decides the episode line: the last episode name if
        // known, else the remarks, else the type name.
        var hist = App.History.FirstOrDefault(h => (!string.IsNullOrEmpty(_vod.VodId) && h.VodId == _vod.VodId) || (!string.IsNullOrEmpty(_vod.VodName) && h.VodName == _vod.VodName));
        if (hist != null && !string.IsNullOrEmpty(hist.EpName))
        {
            EpisodeInfoText.Text = R.rq() + hist.EpName;
        }
        else if (!string.IsNullOrEmpty(_vod.VodRemarks))
        {
            EpisodeInfoText.Text = _vod.VodRemarks;
        }
        else
        {
            EpisodeInfoText.Text = _vod.TypeName ?? R.av();
        }
        
        VodYearText.Text = !string.IsNullOrEmpty(_vod.VodYear) ? _vod.VodYear : R.av();
        var metaParts = new List<string>();
        if (!string.IsNullOrEmpty(_vod.VodArea)) metaParts.Add(_vod.VodArea);
        if (!string.IsNullOrEmpty(_vod.TypeName)) metaParts.Add(_vod.TypeName);
        VodMetaText.Text = string.Join(R.IQ(), metaParts);
        
        VodRateText.Text = !string.IsNullOrEmpty(_vod.VodDoubanRate) ? _vod.VodDoubanRate : R.rR();
        VodDescText.Text = !string.IsNullOrWhiteSpace(_vod.VodContent) ? _vod.VodContent.Trim() : Localization.IsEnglish ? R.rS() : R.rr();

        UpdateDescription();
        ProgressInfoText.Text = Localization.IsEnglish ? R.rT() : R.rs();
        UpdatePlayButtonBackground();
        UpdateFavoriteUi();

        _lineInfos.Clear();
        _episodePageButtons.Clear();
        _currentDisplayedEpisodePage = 0;
        _selectedEpisodeIndex = 0;

        // Cleared under _isSyncingLines so the resulting SelectionChanged does not rebuild
        // episodes from an empty list.
        _isSyncingLines = true;
        LinesComboBox.Items.Clear();
        _isSyncingLines = false;

        EpisodePagesPanel.Children.Clear();
        EpisodePagesScrollViewer.Visibility = Visibility.Collapsed;
        EpisodeCountText.Text = Localization.IsEnglish ? R.rT() : R.rs();
        SeasonTitleText.Text = Localization.IsEnglish ? R.lm() : R.rt();
        EpisodesEmptyBorder.Visibility = Visibility.Collapsed;
        EpisodesScrollViewer.Visibility = Visibility.Visible;

        EpisodesPanel.Children.Clear();
        // A spinner row fills the episode strip until LoadPlayLines replaces it with cards or
        // switches to the empty state.
        var loadingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 24, 4, 24)
        };
        loadingPanel.Children.Add(new ProgressRing
        {
            IsActive = true,
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        });
        loadingPanel.Children.Add(new TextBlock
        {
            Text = Localization.IsEnglish ? R.ru() : R.rU(),
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources[R.rF()],
            VerticalAlignment = VerticalAlignment.Center
        });
        EpisodesPanel.Children.Add(loadingPanel);

        DetailPageCastCrewPanel.Visibility = Visibility.Collapsed;
        CastCrewHeaderText.Text = R.rV();
        CastListPanel.Children.Clear();

        DetailPageRecommendationsPanel.Visibility = Visibility.Collapsed;
        RecommendationsHeaderText.Text = R.rv();
        RecommendationsListPanel.Children.Clear();

        InfoBar.IsOpen = false;

        // The main content is made visible and the page-level spinner stopped right away, so the
        // user sees the placeholders instead of a blank page.
        if (MainScrollViewer != null)
        {
            MainScrollViewer.Visibility = Visibility.Visible;
        }
        if (LoadingRing != null)
        {
            LoadingRing.IsActive = false;
        }
    }

    /// <summary>
    /// Rebuilds every section after detail loads. LoadPlayLines must run before the episode and
    /// description parts can show lines; it ends with its own UpdateDescription, so the description
    /// is right even though RefreshHeader runs first.
    /// </summary>
    private void RefreshAllSections()
    {
        UpdateBackdropHeight();
        RefreshHeader();
        LoadPlayLines();
        UpdateCastAndCrew();
        UpdateSimilarRecommendations();
    }

    /// <summary>
    /// Refreshes header text and artwork from _vod without clearing the episode list. Used after
    /// detail load, enrichment and a manual metadata refresh.
    /// </summary>
    private void RefreshHeader()
    {
        if (_vod == null) return;

        LogoFallbackText.Text = _vod.DisplayName;

        // The logo image shows only when the UseTmdbLogo setting is on and the item has a logo.
        // Otherwise the title text is shown. ImageFailed later switches back to the text if
        // loading fails.
        if (App.Settings.LoadSettings().UseTmdbLogo && !string.IsNullOrWhiteSpace(_vod.VodLogo))
        {
            try
            {
                var uri = ImageProxy.BuildProxyUrl(_vod.VodLogo);
                // Reassigning the same Source would reload the image, so a new BitmapImage is made
                // only when the proxied URL changes.
                if (_resolvedLogoUrl != uri)
                {
                    _resolvedLogoUrl = uri;
                    var bmp = new BitmapImage(new Uri(uri));
                    LogoImage.Source = bmp;
                }
                LogoImage.Visibility = Visibility.Visible;
                LogoFallbackText.Visibility = Visibility.Collapsed;
            }
            catch
            {
                _resolvedLogoUrl = null;
                LogoImage.Visibility = Visibility.Collapsed;
                LogoFallbackText.Visibility = Visibility.Visible;
            }
        }
        else
        {
            _resolvedLogoUrl = null;
            LogoImage.Visibility = Visibility.Collapsed;
            LogoFallbackText.Visibility = Visibility.Visible;
        }

        var hist = App.History.FirstOrDefault(h => !string.IsNullOrEmpty(_vod.VodId) && h.VodId == _vod.VodId || !string.IsNullOrEmpty(_vod.VodName) && h.VodName == _vod.VodName);
        if (hist != null && !string.IsNullOrEmpty(hist.EpName))
        {
            EpisodeInfoText.Text = R.rq() + hist.EpName;
        }
        else if (!string.IsNullOrEmpty(_vod.VodRemarks))
        {
            EpisodeInfoText.Text = _vod.VodRemarks;
        }
        else
        {
            EpisodeInfoText.Text = _vod.TypeName ?? R.av();
        }

        var imageUrl = !string.IsNullOrWhiteSpace(_vod.VodBackdrop) ? _vod.VodBackdrop : _vod.VodPic;
        if (!string.IsNullOrEmpty(imageUrl))
        {
            try
            {
                var uri = ImageProxy.BuildProxyUrl(imageUrl);
                // Same URL cache as the logo. If building the URL fails, the previous image stays
                // in place.
                if (_resolvedImageUrl != uri)
                {
                    _resolvedImageUrl = uri;
                    PosterImage.Source = new BitmapImage(new Uri(uri));
                }
            }
            catch
            {
            }
        }

        VodYearText.Text = !string.IsNullOrEmpty(_vod.VodYear) ? _vod.VodYear : R.av();
        
        var metaParts = new List<string>();
        if (!string.IsNullOrEmpty(_vod.VodArea)) metaParts.Add(_vod.VodArea);
        if (!string.IsNullOrEmpty(_vod.TypeName)) metaParts.Add(_vod.TypeName);
        VodMetaText.Text = string.Join(R.IQ(), metaParts);
        
        if (!string.IsNullOrEmpty(_vod.VodDoubanRate))
        {
            VodRateText.Text = _vod.VodDoubanRate;
        }
        else
        {
            VodRateText.Text = R.rR();
        }

        // Unlike UpdateView, an empty VodContent here shows R.rW() whatever the language.
        VodDescText.Text = string.IsNullOrEmpty(_vod.VodContent) ? R.rW() : _vod.VodContent.Trim();

        UpdateDescription();
        UpdateLineAndEpisodeInfo();
        UpdatePlayButtonBackground();
        UpdateFavoriteUi();
        UpdateCastAndCrew();
    }

    /// <summary>
    /// Builds the two description lines. VodIds with the R.rw() or R.rX() prefix get a fixed text;
    /// with no lines the remarks are shown; otherwise the selected line is classified by matching
    /// patterns against a sample of its data.
    /// </summary>
    private void UpdateDescription()
    {
        if (_vod == null) return;

        if (_vod.VodId.StartsWith(R.rw()) || _vod.VodId.StartsWith(R.rX()))
        {
            DescriptionText.Text = _vod.DisplayName + R.rx();
            DescMetaText.Text = R.rY();
            return;
        }

        if (_lineInfos.Count == 0)
        {
            string remarksText = !string.IsNullOrWhiteSpace(_vod.VodRemarks) ? _vod.VodRemarks.Trim() : R.ry();
            DescriptionText.Text = _vod.DisplayName + R.IQ() + remarksText;
            DescMetaText.Text = R.rZ();
            return;
        }

        // An out-of-range combo selection (such as -1 during rebuilds) falls back to the first
        // line, so the index below is always valid while _lineInfos is non-empty.
        int lineIdx = LinesComboBox.SelectedIndex >= 0 && LinesComboBox.SelectedIndex < _lineInfos.Count
            ? LinesComboBox.SelectedIndex : 0;
        var line = _lineInfos[lineIdx];
        string lineName = line.SourceName?.Trim() ?? R.av();
        string siteName = _site?.CleanName ?? _site?.Name ?? R.av();
        string remarks = _vod.VodRemarks?.Trim() ?? R.av();
        
        // The sample joins the line name, remarks and, for at most the first 5 episodes, their raw
        // name and URL, all joined by R.iC(). Every classification below scans only this sample.
        var sampleEps = line.Episodes.Take(5).ToList();
        string sampleRawStr = lineName + R.iC() + remarks + R.iC() + string.Join(R.iC(), sampleEps.Select(ep => ep.RawName + R.iC() + ep.Url));
        
        // Each group takes the first pattern that matches, in the order written, so when several
        // match the earlier pattern decides.
        string category = R.av();
        if (Regex.IsMatch(sampleRawStr, R.rz())) category = R.SA();
        else if (Regex.IsMatch(sampleRawStr, R.Sa())) category = R.SB();
        else if (Regex.IsMatch(sampleRawStr, R.Sb())) category = R.SC();
        else if (Regex.IsMatch(sampleRawStr, R.Sc())) category = R.SD();

        string source = R.av();
        if (Regex.IsMatch(sampleRawStr, R.Sd())) source = R.Ob();
        else if (Regex.IsMatch(sampleRawStr, R.SE())) source = R.Se();
        else if (Regex.IsMatch(sampleRawStr, R.SF())) source = R.OF();

        string resolution = R.av();
        if (Regex.IsMatch(sampleRawStr, R.Sf())) resolution = R.SG();
        else if (Regex.IsMatch(sampleRawStr, R.Sg())) resolution = R.nv();
        else if (Regex.IsMatch(sampleRawStr, R.SH())) resolution = R.ny();

        // Language starts at R.Sh(). The first five checks look at the sample or the line name,
        // the last two only at the first episode's URL. The first hit wins.
        string lang = R.Sh();
        string playUrl = sampleEps.FirstOrDefault()?.Url ?? R.av();
        if (sampleRawStr.Contains(R.PI()) || lineName.Contains(R.gx()))
        {
            lang = R.SI();
        }
        else if (sampleRawStr.Contains(R.Pi()) || sampleRawStr.Contains(R.PJ()) || lineName.Contains(R.gy()))
        {
            lang = R.Si();
        }
        else if (sampleRawStr.Contains(R.PK()) || lineName.Contains(R.Ha()))
        {
            lang = R.SJ();
        }
        else if (sampleRawStr.Contains(R.Pj()) || lineName.Contains(R.gZ()))
        {
            lang = R.Sj();
        }
        else if (sampleRawStr.Contains(R.SK()) || lineName.Contains(R.Sk()))
        {
            lang = R.SL();
        }
        else if (playUrl.Contains(R.gW()))
        {
            lang = R.Sl();
        }
        else if (playUrl.Contains(R.gw()))
        {
            lang = R.SM();
        }

        // The size comes from the first sampled episode that has a SizeTag and gets the R.Sm()
        // prefix.
        string fileSize = sampleEps.FirstOrDefault(ep => !string.IsNullOrEmpty(ep.SizeTag))?.SizeTag ?? R.av();
        if (!string.IsNullOrEmpty(fileSize))
        {
            fileSize = R.Sm() + fileSize;
        }

        // The first line shows the line name and the category. The remarks appear only when there
        // is no category and the line name does not already contain them.
        var metaParts = new List<string>();
        if (!string.IsNullOrEmpty(lineName)) metaParts.Add(lineName);
        if (!string.IsNullOrEmpty(category)) metaParts.Add(category);
        else if (!string.IsNullOrEmpty(remarks) && !lineName.Contains(remarks)) metaParts.Add(remarks);

        DescriptionText.Text = metaParts.Count > 0 ? _vod.DisplayName + R.IQ() + string.Join(R.IQ(), metaParts) : _vod.DisplayName + R.SN();

        var techParts = new List<string>();
        if (!string.IsNullOrEmpty(siteName)) techParts.Add(R.Sn() + siteName);
        techParts.Add(lang);
        if (!string.IsNullOrEmpty(source)) techParts.Add(source);
        if (!string.IsNullOrEmpty(resolution)) techParts.Add(resolution);
        if (!string.IsNullOrEmpty(fileSize)) techParts.Add(fileSize);
        
        // With no episode names passed, only the item's category and remarks decide here.
        // UpdateEpisodes also passes names, so the two can classify the same item differently.
        bool isSeriesVod = IsSeriesVod(_vod, null);
        string epCountDesc;
        // Count text: none for an empty line. For non-series a single episode gives R.SP(), and N
        // episodes give R.SO() + N + R.So(). For series N episodes give R.SO() + N + R.Sp(), e.g.
        // 24 episodes give R.SO() + "24" + R.Sp().
        if (line.Episodes.Count <= 0)
        {
            epCountDesc = R.av();
        }
        else if (!isSeriesVod)
        {
            epCountDesc = line.Episodes.Count != 1 ? R.SO() + line.Episodes.Count + R.So() : R.SP();
        }
        else
        {
            epCountDesc = R.SO() + line.Episodes.Count + R.Sp();
        }
        if (!string.IsNullOrEmpty(epCountDesc)) techParts.Add(epCountDesc);
        // The technical line always ends with R.SQ() and is joined with R.IP().
        techParts.Add(R.SQ());

        DescMetaText.Text = string.Join(R.IP(), techParts);
    }

    /// <summary>
    /// Turns VodPlayFrom and VodPlayUrl into lines, fills the combo box and picks the starting
    /// line. Names and URL groups are paired by position after both are split on the same two
    /// separators.
    /// </summary>
    private void LoadPlayLines()
    {
        if (_vod == null) return;

        _lineInfos.Clear();
        string[] lineNames = _vod.VodPlayFrom?.Split(new[] { R.HX(), R.Sq() }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        string[] lineUrls = _vod.VodPlayUrl?.Split(new[] { R.HX(), R.Sq() }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        int maxEpisodeCount = 0;
        string unit = IsSeriesVod(_vod, null) ? R.Sr() : R.SR();

        for (int i = 0; i < lineNames.Length; i++)
        {
            // A leading '$' is trimmed from names and URL groups. A blank name becomes R.SS() plus
            // the 1-based position in VodPlayFrom.
            string sourceName = lineNames[i]?.Trim() ?? R.av();
            sourceName = sourceName.TrimStart('$').Trim();
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                sourceName = R.SS() + (i + 1);
            }

            // A name without a matching URL group is parsed from R.av(). A line that yields no
            // episodes is dropped, so later lines move up and _lineInfos positions can differ from
            // VodPlayFrom positions.
            var episodes = ParseEpisodes((i < lineUrls.Length ? lineUrls[i] : R.av()).TrimStart('$'), _vod.VodName, _vod);
            if (episodes.Count == 0) continue;

            if (episodes.Count > maxEpisodeCount)
            {
                maxEpisodeCount = episodes.Count;
            }
            _lineInfos.Add(new LineInfo { SourceName = sourceName, Episodes = episodes });
        }

        _isSyncingLines = true;
        LinesComboBox.Items.Clear();
        foreach (var line in _lineInfos)
        {
            // Each entry reads name + R.bE() + episode count + R.iC() + unit + R.bj(). The unit is
            // the series or non-series word chosen above.
            LinesComboBox.Items.Add(line.SourceName + R.bE() + line.Episodes.Count + R.iC() + unit + R.bj());
        }

        if (LinesComboBox.Items.Count > 0)
        {
            int selectedIndex = 0;
            string sourceFilter = _pendingLineName ?? R.av();
            if (string.IsNullOrWhiteSpace(sourceFilter) && _vod != null && App.History != null)
            {
                var lastPlayed = App.History.FirstOrDefault(h => h != null && h.SiteKey == _site?.Key && h.VodId == _vod.VodId && !string.IsNullOrWhiteSpace(h.SourceName));
                if (lastPlayed != null)
                {
                    sourceFilter = lastPlayed.SourceName;
                }
            }

            if (!string.IsNullOrWhiteSpace(sourceFilter))
            {
                int matchIndex = _lineInfos.FindIndex(l => string.Equals(l.SourceName, sourceFilter, StringComparison.OrdinalIgnoreCase) || l.SourceName.Contains(sourceFilter) || sourceFilter.Contains(l.SourceName));
                if (matchIndex >= 0)
                {
                    selectedIndex = matchIndex;
                }
            }

            LinesComboBox.SelectedIndex = selectedIndex;
        }
        _isSyncingLines = false;

        // The count shown is the largest episode count across all lines, not that of the selected
        // line.
        EpisodeCountText.Text = maxEpisodeCount <= 0 ? R.Ss() + unit : maxEpisodeCount + R.iC() + unit;

        if (_lineInfos.Count == 0)
        {
            EpisodesEmptyBorder.Visibility = Visibility.Visible;
            EpisodesScrollViewer.Visibility = Visibility.Collapsed;
            EpisodePagesScrollViewer.Visibility = Visibility.Collapsed;
        }
        else
        {
            EpisodesEmptyBorder.Visibility = Visibility.Collapsed;
            EpisodesScrollViewer.Visibility = Visibility.Visible;
            UpdateEpisodes(false);
        }

        UpdateDescription();
        UpdateLineAndEpisodeInfo();
    }

    /// <summary>
    /// Only user changes get here (see _isSyncingLines). Scroll is not preserved, so the new line
    /// starts at its resume position or its first page.
    /// </summary>
    private void LinesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSyncingLines) return;
        UpdateDescription();
        UpdateEpisodes(false);
    }

    /// <summary>
    /// Rebuilds the episode strip for the selected line: one card button per episode, the page bar,
    /// the highlight from history, tooltips and click-to-play. preserveScroll restores the current
    /// horizontal offset; otherwise the strip scrolls to the resume episode or the start.
    /// </summary>
    private void UpdateEpisodes(bool preserveScroll = false)
    {
        HideEpisodeToolTip();
        if (_vod == null || _lineInfos.Count == 0) return;

        int lineIndex = LinesComboBox.SelectedIndex >= 0 && LinesComboBox.SelectedIndex < _lineInfos.Count
            ? LinesComboBox.SelectedIndex : 0;
        var line = _lineInfos[lineIndex];
        double savedOffset = EpisodesScrollViewer.HorizontalOffset;

        // When this returns true, cards keep their parsed names and the shared fallback image.
        // Otherwise TmdbEpisodes entries supply names, overviews and stills, matched by episode
        // number.
        bool isSeriesVod = IsSeriesVod(_vod, line.Episodes.Select(ep => ep.RawName).ToList());
        if (isSeriesVod)
        {
            SeasonTitleText.Text = R.ST();
        }
        else
        {
            // Non-series items show R.rM() for season 1 or below, otherwise R.St() + season number
            // + R.SU().
            int season = MetadataCache.ParseSeasonNumber(_vod.VodName);
            SeasonTitleText.Text = season <= 1 ? R.rM() : R.St() + season + R.SU();
        }

        EpisodesPanel.Children.Clear();
        BuildEpisodePageButtons(line.Episodes.Count);

        // One history entry drives the highlight and resume for every card, matched on VodId or
        // VodName.
        var hist = App.History.FirstOrDefault(h => (!string.IsNullOrEmpty(_vod.VodId) && h.VodId == _vod.VodId) || (!string.IsNullOrEmpty(_vod.VodName) && h.VodName == _vod.VodName));
        string fallbackImage = !string.IsNullOrWhiteSpace(_vod.VodBackdrop) ? _vod.VodBackdrop : _vod.VodPic;
        int resumeIndex = -1;
        var settings = App.Settings.LoadSettings();

        for (int i = 0; i < line.Episodes.Count; i++)
        {
            var episode = line.Episodes[i];
            int episodeIndex = i;
            string displayName;
            string? imageUrl;

            if (isSeriesVod)
            {
                displayName = episode.Name;
                imageUrl = fallbackImage;
            }
            else
            {
                // Cards with no parsed number use their 1-based position to look up TmdbEpisodes.
                // Special episodes never get TMDB data.
                int episodeNumber = episode.EpisodeNumber > 0 ? episode.EpisodeNumber : i + 1;
                TmdbEpisodeInfo? tmdbEpisode = null;
                if (!episode.IsSpecial && _vod.TmdbEpisodes != null && _vod.TmdbEpisodes.Count > 0)
                {
                    tmdbEpisode = _vod.TmdbEpisodes.FirstOrDefault(t => t.EpisodeNumber == episodeNumber);
                }

                if (tmdbEpisode != null && !string.IsNullOrWhiteSpace(tmdbEpisode.Name))
                {
                    // With a TMDB title the card reads number + R.Su() + title, plus the size tag
                    // in R.bE()/R.bj() when present. Example: episode 3 with size tag "1.2G" gives
                    // "3" + R.Su() + title + R.bE() + "1.2G" + R.bj().
                    displayName = string.IsNullOrEmpty(episode.SizeTag)
                        ? episodeNumber + R.Su() + tmdbEpisode.Name
                        : episodeNumber + R.Su() + tmdbEpisode.Name + R.bE() + episode.SizeTag + R.bj();
                }
                else
                {
                    displayName = episode.Name;
                }

                if (tmdbEpisode != null && !string.IsNullOrWhiteSpace(tmdbEpisode.Overview))
                {
                    // The TMDB overview is written into the shared EpisodeItem, so it stays for
                    // later rebuilds of the same line.
                    episode.Overview = tmdbEpisode.Overview;
                }
                imageUrl = !string.IsNullOrWhiteSpace(tmdbEpisode?.StillUrl) ? tmdbEpisode!.StillUrl : fallbackImage;
            }

            // DisplayName is stored on the episode because MatchesEpisode compares history names
            // against it.
            episode.DisplayName = displayName;
            // && binds tighter than ||: when a history entry exists only MatchesEpisode decides,
            // and _selectedEpisodeIndex counts only when there is none. If several episodes match,
            // resumeIndex ends at the last of them.
            bool isSelected = hist != null && MatchesEpisode(hist.EpName, episode) || hist == null && i == _selectedEpisodeIndex;
            if (isSelected)
            {
                resumeIndex = i;
            }

            var thumbBorder = new Border
            {
                Height = 112,
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(30, 128, 128, 128)),
                BorderBrush = isSelected ? new SolidColorBrush(Color.FromArgb(255, 123, 94, 167)) : (Brush)Application.Current.Resources[R.SV()],
                BorderThickness = new Thickness(isSelected ? 2 : 1)
            };
            var thumbImage = new Image
            {
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (!string.IsNullOrEmpty(imageUrl))
            {
                try
                {
                    thumbImage.Source = new BitmapImage(new Uri(ImageProxy.BuildProxyUrl(imageUrl)));
                }
                catch
                {
                }
            }
            thumbBorder.Child = thumbImage;

            var titleText = new TextBlock
            {
                Text = displayName,
                FontSize = 12.5,
                FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal,
                Foreground = isSelected ? new SolidColorBrush(Color.FromArgb(255, 123, 94, 167)) : (Brush)Application.Current.Resources[R.Sv()],
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
                Margin = new Thickness(2, 6, 2, 0)
            };

            // Every card is 200 wide because the scroll and page maths below treat each card as a
            // fixed 214-pixel step.
            var cardContent = new StackPanel { Width = 200, Spacing = 2 };
            cardContent.Children.Add(thumbBorder);
            cardContent.Children.Add(titleText);

            if (settings.ShowEpisodeOverview)
            {
                string overview = episode.Overview;
                if (!string.IsNullOrWhiteSpace(overview))
                {
                    cardContent.Children.Add(new TextBlock
                    {
                        Text = overview.Trim(),
                        FontSize = 11.5,
                        Foreground = (Brush)Application.Current.Resources[R.rF()],
                        TextWrapping = TextWrapping.Wrap,
                        MaxLines = 3,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        LineHeight = 16,
                        Margin = new Thickness(2, 4, 2, 0),
                        Opacity = 0.85
                    });
                }
            }

            var button = new Button
            {
                Content = cardContent,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                Style = (Style)Application.Current.Resources[R.rE()],
                Tag = episode,
                VerticalAlignment = VerticalAlignment.Top
            };

            // A tooltip that is just R.SW() or a number of at most three digits says nothing, so
            // it is replaced by the display name, or by R.Sw() + text + R.So() if that is blank.
            // Example: raw name "07" is replaced.
            string tooltipText = !string.IsNullOrWhiteSpace(episode.RawName) ? episode.RawName.Trim() : episode.Name.Trim();
            if (tooltipText == R.SW() || int.TryParse(tooltipText, out _) && tooltipText.Length <= 3)
            {
                tooltipText = !string.IsNullOrWhiteSpace(displayName) ? displayName : R.Sw() + tooltipText + R.So();
            }

            // Hovering closes any other tooltip and opens this one only after 2 seconds, and only
            // if the page and button are still loaded and this button is still the active one. The
            // tooltip is attached to the button only at that point.
            button.PointerEntered += (s, e) =>
            {
                HideEpisodeToolTip();
                if (!IsLoaded || !button.IsLoaded || button.XamlRoot == null) return;

                var toolTipContent = new TextBlock
                {
                    Text = tooltipText,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420,
                    FontSize = 12
                };
                var toolTip = new ToolTip { Content = toolTipContent };
                _activeEpisodeToolTip = toolTip;
                _activeEpisodeButton = button;
                _episodeToolTipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _episodeToolTipTimer.Tick += (ts, te) =>
                {
                    _episodeToolTipTimer?.Stop();
                    _episodeToolTipTimer = null;
                    if (!IsLoaded || !button.IsLoaded || button.XamlRoot == null || _activeEpisodeButton != button)
                    {
                        if (toolTip != null)
                        {
                            toolTip.IsOpen = false;
                        }
                        return;
                    }
                    ToolTipService.SetToolTip(button, toolTip);
                    toolTip.IsOpen = true;
                };
                _episodeToolTipTimer.Start();
            };
            // Exit and cancel close the tooltip only if this button owns it, so leaving an older
            // button cannot close a newer button's tooltip.
            button.PointerExited += (s, e) =>
            {
                if (_activeEpisodeButton == button) HideEpisodeToolTip();
            };
            button.PointerCanceled += (s, e) =>
            {
                if (_activeEpisodeButton == button) HideEpisodeToolTip();
            };
            button.Click += async (s, e) =>
            {
                HideEpisodeToolTip();
                _selectedEpisodeIndex = episodeIndex;
                // Resume applies only to the history episode, and only when its progress is above
                // 5 seconds and more than 5 seconds before the end; a duration of 0 or less counts
                // as unknown. Example: progress 1200 of 1203 restarts at 0; 1200 of 2400 resumes.
                double resumeProgress = isSelected && hist != null && hist.Progress > 5 && (hist.Duration <= 0 || hist.Progress < hist.Duration - 5)
                    ? hist.Progress : 0;
                await PlayEpisodeAsync(episode, episodeIndex, line.SourceName, line.Episodes, resumeProgress);
                // Rebuilt after playback starts so the highlight follows the updated history,
                // keeping the scroll position.
                UpdateEpisodes(true);
            };

            EpisodesPanel.Children.Add(button);
        }

        if (preserveScroll)
        {
            // Restoring is queued on the dispatcher so it runs after this method has put the new
            // cards in the panel.
            DispatcherQueue.TryEnqueue(() => EpisodesScrollViewer.ChangeView(savedOffset, null, null, true));
            return;
        }

        // Index 0 and no match (-1) both fall through to the start. Otherwise the page bar jumps
        // to the resume page and the strip scrolls one card before it. Example: index 45 gives
        // page 2 and offset 44 × 214 = 9416.
        if (resumeIndex > 0)
        {
            int resumePage = resumeIndex / EpisodeButtonsPerPage;
            HighlightActivePageButton(resumePage, true);
            DispatcherQueue.TryEnqueue(() =>
            {
                double offset = Math.Max(0, resumeIndex * 214.0 - 214.0);
                EpisodesScrollViewer.ChangeView(offset, null, null, false);
            });
            return;
        }

        HighlightActivePageButton(0, true);
        DispatcherQueue.TryEnqueue(() => EpisodesScrollViewer.ChangeView(0, null, null, true));
    }

    /// <summary>
    /// Builds the page bar for a line. 20 episodes or fewer show no bar and leave the list empty.
    /// Otherwise there are ceil(total / 20) buttons; e.g. 45 episodes give "1"+R.Ql()+"20",
    /// "21"+R.Ql()+"40" and "41"+R.Ql()+"45", and a last page with one episode shows just its
    /// number.
    /// </summary>
    private void BuildEpisodePageButtons(int totalEpisodes)
    {
        EpisodePagesPanel.Children.Clear();
        _episodePageButtons.Clear();
        _currentDisplayedEpisodePage = 0;

        if (totalEpisodes <= EpisodeButtonsPerPage)
        {
            EpisodePagesScrollViewer.Visibility = Visibility.Collapsed;
            return;
        }

        EpisodePagesScrollViewer.Visibility = Visibility.Visible;
        int pageCount = (int)Math.Ceiling(totalEpisodes / (double)EpisodeButtonsPerPage);
        for (int page = 0; page < pageCount; page++)
        {
            int pageIndex = page;
            int firstEpisodeNumber = page * EpisodeButtonsPerPage + 1;
            int lastEpisodeNumber = Math.Min((page + 1) * EpisodeButtonsPerPage, totalEpisodes);
            string label = firstEpisodeNumber != lastEpisodeNumber
                ? firstEpisodeNumber + R.Ql() + lastEpisodeNumber
                : firstEpisodeNumber.ToString();

            var pageButton = new Button
            {
                Content = label,
                Tag = pageIndex,
                Style = page == 0 ? (Style)Application.Current.Resources[R.re()] : (Style)Application.Current.Resources[R.rE()],
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            pageButton.Click += (s, e) => ScrollToEpisodePage(pageIndex, firstEpisodeNumber);
            _episodePageButtons.Add(pageButton);
            EpisodePagesPanel.Children.Add(pageButton);
        }
    }

    /// <summary>
    /// Jumps the strip to the first card of a page, e.g. page 2 starting at episode 41 scrolls to
    /// 40 × 214 = 8560. For 500 ms scroll-based highlighting is skipped, so the animation's
    /// intermediate offsets do not highlight other pages.
    /// </summary>
    private void ScrollToEpisodePage(int pageIndex, int firstEpisodeNumber)
    {
        double offset = (firstEpisodeNumber - 1) * 214.0;
        _ignoreViewChangedUntil = DateTime.UtcNow.AddMilliseconds(500);
        EpisodesScrollViewer.ChangeView(offset, null, null, false);
        HighlightActivePageButton(pageIndex, true);
    }

    /// <summary>
    /// Gives the active style to one page button and the normal style to the rest, and records the
    /// page. Out-of-range indexes are ignored, so callers need not check the page count.
    /// </summary>
    private void HighlightActivePageButton(int pageIndex, bool scrollIntoView = false)
    {
        if (pageIndex < 0 || pageIndex >= _episodePageButtons.Count) return;

        _currentDisplayedEpisodePage = pageIndex;
        for (int i = 0; i < _episodePageButtons.Count; i++)
        {
            var pageButton = _episodePageButtons[i];
            bool isActive = i == pageIndex;
            pageButton.Style = isActive ? (Style)Application.Current.Resources[R.re()] : (Style)Application.Current.Resources[R.rE()];
            // Corner radius and padding are set again with each style change, so every page button
            // keeps the shape it was built with.
            pageButton.CornerRadius = new CornerRadius(12);
            pageButton.Padding = new Thickness(10, 3, 10, 3);
        }

        if (scrollIntoView && pageIndex >= 0 && pageIndex < _episodePageButtons.Count)
        {
            BringPageButtonIntoView(pageIndex);
        }
    }

    private void BringPageButtonIntoView(int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= _episodePageButtons.Count) return;

        try
        {
            _episodePageButtons[pageIndex].StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true });
        }
        catch
        {
            // If StartBringIntoView throws, the bar scrolls to an estimate of 64 pixels per page
            // button.
            double offset = pageIndex * 64.0;
            EpisodePagesScrollViewer.ChangeView(offset, null, null, false);
        }
    }

    /// <summary>
    /// Keeps the page bar in step with manual scrolling of the episode strip. It does nothing
    /// during the suppression window or when there is at most one page, and only restyles when the
    /// page actually changes.
    /// </summary>
    private void EpisodesScrollViewer_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        if (DateTime.UtcNow < _ignoreViewChangedUntil) return;
        if (_episodePageButtons.Count <= 1) return;

        double offset = EpisodesScrollViewer.HorizontalOffset;
        int page;
        // Within 20 pixels of the right end the last page is chosen, since a short last page may
        // never reach the left edge.
        if (EpisodesScrollViewer.ScrollableWidth > 0 && offset >= EpisodesScrollViewer.ScrollableWidth - 20)
        {
            page = _episodePageButtons.Count - 1;
        }
        else
        {
            // A card counts as passed once 60 pixels or less of its 214-pixel step remains in
            // view. Example: offset 4230 gives floor(4290 / 214) = 20, so page 20 / 20 = 1.
            int firstVisibleIndex = (int)Math.Floor((offset + 60) / 214.0);
            if (firstVisibleIndex < 0)
            {
                firstVisibleIndex = 0;
            }
            page = firstVisibleIndex / EpisodeButtonsPerPage;
            if (page >= _episodePageButtons.Count)
            {
                page = _episodePageButtons.Count - 1;
            }
        }

        if (page != _currentDisplayedEpisodePage)
        {
            HighlightActivePageButton(page, true);
        }
    }

    /// <summary>
    /// Turns vertical wheel motion over the horizontal strips into vertical scrolling of the main
    /// page. Horizontal wheel input is left to the strip.
    /// </summary>
    private void Strip_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var props = e.GetCurrentPoint(MainScrollViewer).Properties;
        if (props.IsHorizontalMouseWheel) return;

        int delta = props.MouseWheelDelta;
        if (delta == 0) return;

        // The strip's viewer is the sender itself, or the nearest ancestor ScrollViewer that is
        // not the main one.
        var horizontalViewer = sender as ScrollViewer;
        if (horizontalViewer == null && sender is FrameworkElement element)
        {
            for (var parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is ScrollViewer viewer && viewer != MainScrollViewer)
                {
                    horizontalViewer = viewer;
                    break;
                }
            }
        }

        if (horizontalViewer != null)
        {
            // Its current offset is saved and restored on the next dispatcher pass if it moved by
            // more than 0.1 pixel, undoing any sideways move the inner viewer made for this same
            // wheel event.
            var viewerToRestore = horizontalViewer;
            double savedOffset = viewerToRestore.HorizontalOffset;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (Math.Abs(viewerToRestore.HorizontalOffset - savedOffset) > 0.1)
                {
                    viewerToRestore.ChangeView(savedOffset, null, null, true);
                }
            });
        }

        // A positive delta (wheel away from the user) lowers the offset. Example: offset 500 and
        // delta 120 target 380. The target is then clamped to 0..ScrollableHeight.
        double target = MainScrollViewer.VerticalOffset - delta;
        if (target < 0)
        {
            target = 0;
        }
        if (target > MainScrollViewer.ScrollableHeight)
        {
            target = MainScrollViewer.ScrollableHeight;
        }
        MainScrollViewer.ChangeView(null, target, null, false);
        e.Handled = true;
    }

    private void EpisodesScrollLeftButton_Click(object? sender, RoutedEventArgs e)
    {
        EpisodesScrollViewer.ChangeView(Math.Max(0, EpisodesScrollViewer.HorizontalOffset - 440), null, null, false);
    }

    private void EpisodesScrollRightButton_Click(object? sender, RoutedEventArgs e)
    {
        EpisodesScrollViewer.ChangeView(EpisodesScrollViewer.HorizontalOffset + 440, null, null, false);
    }

    /// <summary>
    /// Plays from the Play button or auto-play. With no lines it searches by name instead.
    /// Otherwise it plays the history episode of the selected line with resume, or the line's first
    /// episode from the start.
    /// </summary>
    private async void PlayEpisode_Click(object? sender, RoutedEventArgs e)
    {
        if (_vod is null) return;
        if (_lineInfos.Count == 0)
        {
            SearchByName_Click(sender, e);
            return;
        }
        if (_site is null) return;

        int lineIndex = LinesComboBox.SelectedIndex >= 0 && LinesComboBox.SelectedIndex < _lineInfos.Count
            ? LinesComboBox.SelectedIndex : 0;
        var line = _lineInfos[lineIndex];
        if (line.Episodes.Count == 0) return;

        var hist = App.History.FirstOrDefault(h => (!string.IsNullOrEmpty(_vod.VodId) && h.VodId == _vod.VodId) || (!string.IsNullOrEmpty(_vod.VodName) && h.VodName == _vod.VodName));

        EpisodeItem ep = line.Episodes[0];
        int epIndex = 0;
        double resumeProgress = 0;
        if (hist != null && !string.IsNullOrEmpty(hist.EpName))
        {
            // History names are first matched by MatchesEpisode. If that fails, the parsed number
            // of the history name is compared with each episode's EpisodeNumber or the number
            // parsed from its Name.
            var historyEpisodeIndex = line.Episodes.FindIndex(x => MatchesEpisode(hist.EpName, x));
            if (historyEpisodeIndex < 0)
            {
                int exactNumber = ParseEpisodeNumber(hist.EpName);
                if (exactNumber > 0)
                {
                    historyEpisodeIndex = line.Episodes.FindIndex(x => x.EpisodeNumber == exactNumber || ParseEpisodeNumber(x.Name) == exactNumber);
                }
            }
            if (historyEpisodeIndex >= 0)
            {
                ep = line.Episodes[historyEpisodeIndex];
                epIndex = historyEpisodeIndex;
                // Same resume window as card clicks: more than 5 seconds in and more than 5
                // seconds before a known end.
                if (hist.Progress > 5 && (hist.Duration <= 0 || hist.Progress < hist.Duration - 5))
                {
                    resumeProgress = hist.Progress;
                }
            }
            else
            {
                resumeProgress = 0;
            }
        }

        _selectedEpisodeIndex = epIndex;
        await PlayEpisodeAsync(ep, epIndex, line.SourceName, line.Episodes, resumeProgress);
        UpdateEpisodes(true);
    }

    /// <summary>
    /// Resolves the episode's play URL through the site, then reports a failure or starts playback:
    /// with the external player when enabled and available, otherwise, or if the launch fails, by
    /// navigating to PlayerPage with a seven-part tuple.
    /// </summary>
    private async Task PlayEpisodeAsync(EpisodeItem ep, int epIndex, string lineName, List<EpisodeItem> siteEpisodeQueue, double resumeProgressSeconds = 0)
    {
        if (_vod is null || _site is null) return;

        InfoBar.Severity = InfoBarSeverity.Informational;
        InfoBar.Title = R.aBx();
        InfoBar.Message = R.aBY() + _vod.VodName + R.hA() + ep.Name + R.aBy();
        InfoBar.ActionButton = null;
        InfoBar.IsOpen = true;

        var playResult = await App.CatVod.GetPlayUrlAsync(_site, lineName, ep.Url);
        var url = playResult.Url;
        // A URL counts as failed if it is empty, starts with R.gq() or contains any of the listed
        // markers. A non-empty ErrorMessage also counts as failure even when a URL came back.
        bool isFail = string.IsNullOrEmpty(url) || url.StartsWith(R.gq()) || url.Contains(R.PI()) || url.Contains(R.Pi()) || url.Contains(R.PJ()) || url.Contains(R.aBZ()) || url.Contains(R.PK());
        if (isFail || !string.IsNullOrEmpty(playResult.ErrorMessage))
        {
            // Errors whose message contains one of these markers, and failures with no message at
            // all, get a warning with a button to the settings section R.bp(). Every other failure
            // shows an error with a button that searches by name.
            if (!string.IsNullOrEmpty(playResult.ErrorMessage) && (playResult.ErrorMessage.Contains(R.aBz()) || playResult.ErrorMessage.Contains(R.abA()) || playResult.ErrorMessage.Contains(R.aba()) || playResult.ErrorMessage.Contains(R.abB()) || playResult.ErrorMessage.Contains(R.abb()) || playResult.ErrorMessage.Contains(R.gS()))
                || isFail && string.IsNullOrEmpty(playResult.ErrorMessage))
            {
                var guideMsg = !string.IsNullOrEmpty(playResult.ErrorMessage) ? R.abc() + playResult.ErrorMessage : R.abC();
                InfoBar.Severity = InfoBarSeverity.Warning;
                InfoBar.Title = R.abD();
                InfoBar.Message = guideMsg;
                var setBtn = new Button() { Content = R.abd(), Style = (Style)Application.Current.Resources[R.re()] };
                setBtn.Click += (_, _) => MainWindow.Instance?.NavigateToSettingsSection(R.bp());
                InfoBar.ActionButton = setBtn;
                InfoBar.IsOpen = true;
                return;
            }

            InfoBar.Severity = InfoBarSeverity.Error;
            InfoBar.Title = R.abE();
            InfoBar.Message = R.abe() + (!string.IsNullOrEmpty(playResult.ErrorMessage) ? playResult.ErrorMessage : R.abF()) + R.abf();
            var searchBtn = new Button { Content = R.SX(), Style = (Style)Application.Current.Resources[R.re()] };
            searchBtn.Click += (s, e) =>
            {
                MainWindow.Instance?.NavigateToSearch(_vod!.VodName);
            };
            InfoBar.ActionButton = searchBtn;
            InfoBar.IsOpen = true;
            return;
        }

        if (App.Settings.LoadSettings().UseExternalMpv && MpvLauncher.IsMpvAvailable)
        {
            // && binds tighter than ||, so the entry must match the episode together with either
            // VodId or VodName.
            var hist = App.History.FirstOrDefault(h => (!string.IsNullOrEmpty(_vod.VodId) && h.VodId == _vod.VodId) && MatchesEpisode(h.EpName, ep) || (!string.IsNullOrEmpty(_vod.VodName) && h.VodName == _vod.VodName) && MatchesEpisode(h.EpName, ep));
            // A non-zero resume from the caller wins; otherwise the matching entry's saved
            // progress is used, or 0.
            double resumeSeconds = resumeProgressSeconds > 0 ? resumeProgressSeconds : (hist?.Progress ?? 0);
            double duration = hist?.Duration ?? 0;
            if (MpvLauncher.PlayEpisodes(siteEpisodeQueue, epIndex, _vod.VodName, _site, lineName, url, playResult.Header, _vod, resumeSeconds))
            {
                InfoBar.Severity = InfoBarSeverity.Success;
                InfoBar.Title = R.abG();
                InfoBar.Message = R.Jw();
                var store = App.Settings;
                // The history id joins site key, VodId and episode name with R.iE(). Progress
                // stores the start position given to the player.
                var historyEntry = new HistoryItem
                {
                    Id = _site.Key + R.iE() + _vod.VodId + R.iE() + ep.Name,
                    SiteKey = _site.Key,
                    SiteName = _site.CleanName,
                    VodId = _vod.VodId,
                    VodName = _vod.VodName,
                    VodPic = _vod.VodPic,
                    EpName = ep.Name,
                    Url = url,
                    Progress = resumeSeconds,
                    Duration = duration,
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    SubUrl = App.ActiveSubUrl
                };
                store.AddHistoryItem(historyEntry, App.History, App.ActiveSubUrl);
                UpdateLineAndEpisodeInfo();
            }
            else
            {
                InfoBar.Severity = InfoBarSeverity.Error;
                InfoBar.Title = R.abg();
                InfoBar.Message = R.abH();
                Frame.Navigate(typeof(PlayerPage), (_vod, _site, lineName, ep, siteEpisodeQueue, epIndex, resumeProgressSeconds));
            }
        }
        else
        {
            Frame.Navigate(typeof(PlayerPage), (_vod, _site, lineName, ep, siteEpisodeQueue, epIndex, resumeProgressSeconds));
        }
    }

    /// <summary>
    /// Sets the progress line: R.SX() with no lines, R.iU() with no history episode, otherwise
    /// R.Sy() + episode name and, if progress is above 0, the formatted position.
    /// </summary>
    private void UpdateLineAndEpisodeInfo()
    {
        if (_vod == null) return;

        if (_lineInfos.Count == 0)
        {
            ProgressInfoText.Text = R.SX();
            return;
        }

        var hist = App.History.FirstOrDefault(h => (!string.IsNullOrEmpty(_vod.VodId) && h.VodId == _vod.VodId) || (!string.IsNullOrEmpty(_vod.VodName) && h.VodName == _vod.VodName));

        if (hist != null && !string.IsNullOrEmpty(hist.EpName))
        {
            string progressStr = R.av();
            if (hist.Progress > 0)
            {
                var ts = TimeSpan.FromSeconds(hist.Progress);
                // Positions of one hour or more use format R.SY(), shorter ones R.Sx(). Example:
                // 3725 seconds is about 1.03 hours and uses R.SY().
                progressStr = ts.TotalHours >= 1 ? R.iC() + ts.ToString(R.SY()) : R.iC() + ts.ToString(R.Sx());
            }
            ProgressInfoText.Text = R.Sy() + hist.EpName + progressStr;
        }
        else
        {
            ProgressInfoText.Text = R.iU();
        }
    }

    private void SearchByName_Click(object? sender, RoutedEventArgs e)
    {
        if (_vod != null && !string.IsNullOrWhiteSpace(_vod.VodName))
        {
            MainWindow.Instance?.NavigateToSearch(_vod.VodName);
        }
    }

    /// <summary>
    /// Flips the favorite flag and saves the whole favorites list. Adding inserts at the front only
    /// if no entry has the same VodId; removing deletes every entry with that VodId.
    /// </summary>
    private void FavoriteToggle_Click(object? sender, RoutedEventArgs e)
    {
        if (_vod is null)
        {
            return;
        }

        _favorite = !_favorite;
        if (_favorite)
        {
            if (_site != null)
            {
                _vod.Site = _site;
                _vod.SiteKey = _site.Key;
            }
            if (!App.Favorites.Any(f => f.VodId == _vod.VodId))
            {
                App.Favorites.Insert(0, _vod);
            }
        }
        else
        {
            App.Favorites.RemoveAll(f => f.VodId == _vod.VodId);
        }
        
        App.Settings.SaveVods(App.Favorites);
        UpdateFavoriteUi();
    }

    private void UpdateFavoriteUi()
    {
        if (FavoriteIcon_Checkbox == null) return;

        FavoriteIcon_Checkbox.Glyph = _favorite ? R.Sz() : R.SZ();
        if (_favorite)
        {
            // ClearValue in the other branch drops this gold colour, so the icon goes back to its
            // default foreground.
            FavoriteIcon_Checkbox.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 193, 7));
        }
        else
        {
            FavoriteIcon_Checkbox.ClearValue(Microsoft.UI.Xaml.Controls.IconElement.ForegroundProperty);
        }

        ToolTipService.SetToolTip(FavoriteToggleButton, _favorite ? R.sA() : R.Jh());
    }

    /// <summary>
    /// Copies the theme brush R.BG() into the button background and into three keys of the button's
    /// own resources. Lookups from the button's template find these before the application-level
    /// values. Any failure leaves the button unchanged.
    /// </summary>
    private void UpdatePlayButtonBackground()
    {
        try
        {
            var themeBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[R.BG()];
            if (themeBrush != null)
            {
                PlayEpisodeButton.Background = themeBrush;
                PlayEpisodeButton.Resources[R.sa()] = themeBrush;
                PlayEpisodeButton.Resources[R.sB()] = themeBrush;
                PlayEpisodeButton.Resources[R.sb()] = themeBrush;
            }
        }
        catch { }
    }

    private void CopyShareLink_Click(object? sender, RoutedEventArgs e)
    {
        if (_vod != null && !string.IsNullOrEmpty(_vod.VodName))
        {
            var dataPackage = new DataPackage();
            // Only VodName goes on the clipboard, as plain text.
            dataPackage.SetText(_vod.VodName);
            Clipboard.SetContent(dataPackage);
            InfoBar.Severity = InfoBarSeverity.Success;
            InfoBar.Title = R.Lz();
            InfoBar.Message = R.sC() + _vod.VodName + R.sc();
            InfoBar.IsOpen = true;
        }
    }

    /// <summary>
    /// Forces a metadata refresh (true) and replaces _vod with the result. Header, episodes, cast
    /// and recommendations are rebuilt, but play lines are not reparsed. A null result shows a
    /// warning and an exception shows its message.
    /// </summary>
    private async void RefreshMetadata_Click(object? sender, RoutedEventArgs e)
    {
        if (_vod == null) return;

        var settings = App.Settings.LoadSettings();
        string providerName = string.Equals(settings.MetadataProvider, R.rN(), StringComparison.OrdinalIgnoreCase) ? R.rh() : R.Qy();
        InfoBar.Severity = InfoBarSeverity.Informational;
        InfoBar.Title = R.abh();
        InfoBar.Message = R.abI() + providerName + R.abi();
        InfoBar.IsOpen = true;

        try
        {
            var refreshed = await MetadataCache.Instance.EnrichVodItemAsync(_vod, true);
            if (refreshed != null)
            {
                _vod = refreshed;
                RefreshHeader();
                UpdateEpisodes(true);
                UpdateCastAndCrew();
                UpdateSimilarRecommendations();
                InfoBar.Severity = InfoBarSeverity.Success;
                InfoBar.Title = R.abJ();
                InfoBar.Message = R.abj() + providerName + R.abK();
            }
            else
            {
                InfoBar.Severity = InfoBarSeverity.Warning;
                InfoBar.Title = R.abk();
                InfoBar.Message = R.abL() + providerName + R.abl();
            }
        }
        catch (Exception ex)
        {
            InfoBar.Severity = InfoBarSeverity.Error;
            InfoBar.Title = R.abM();
            InfoBar.Message = ex.Message;
        }
    }

    private void BackButton_Click(object? sender, RoutedEventArgs e)
    {
        HideEpisodeToolTip();
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
    }

    /// <summary>
    /// Parses one line's URL group. Episodes are separated by '#', and each is split at the first
    /// '$' only into name and URL, so a URL that itself holds '$' stays whole. Example: "a$u1#b$u2"
    /// gives episodes a and b. A part without '$' is taken as a URL with no name.
    /// </summary>
    private static List<EpisodeItem> ParseEpisodes(string playUrl, string vodName = "", VodItem? vod = null)
    {
        var episodes = new List<EpisodeItem>();
        if (string.IsNullOrWhiteSpace(playUrl)) return episodes;

        string[] parts = playUrl.Split('#', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string[] pair = parts[i].Split('$', 2, StringSplitOptions.None);
            string rawName = R.av();
            string url = R.av();
            if (pair.Length == 2)
            {
                rawName = pair[0].Trim();
                url = pair[1].Trim();
            }
            else if (pair.Length == 1 && !string.IsNullOrWhiteSpace(pair[0]))
            {
                rawName = R.av();
                url = pair[0].Trim();
            }

            // The 1-based position and total let ParseEpisodeName number and name episodes that
            // have no usable name.
            var (name, number, sizeTag, isSpecial) = ParseEpisodeName(rawName, vodName, i + 1, parts.Length);
            episodes.Add(new EpisodeItem
            {
                Name = name,
                Url = url,
                EpisodeNumber = number,
                SizeTag = sizeTag,
                RawName = rawName,
                IsSpecial = isSpecial
            });
        }

        // Episodes are reordered only when a numbered non-special episode has a lower number than
        // an earlier one. Specials then go last, and the rest are sorted by number, with ties
        // keeping their input order because OrderBy is stable. Example: numbers 3, 1, 2 become 1,
        // 2, 3.
        if (episodes.Count > 1 && episodes.Any(ep => ep.EpisodeNumber > 0 && !ep.IsSpecial))
        {
            bool outOfOrder = false;
            int lastNumber = 0;
            foreach (var ep in episodes)
            {
                if (!ep.IsSpecial && ep.EpisodeNumber > 0)
                {
                    if (ep.EpisodeNumber < lastNumber)
                    {
                        outOfOrder = true;
                        break;
                    }
                    lastNumber = ep.EpisodeNumber;
                }
            }

            if (outOfOrder)
            {
                episodes = episodes
                    .OrderBy(ep => ep.IsSpecial ? 1 : 0)
                    .ThenBy(ep => ep.EpisodeNumber <= 0 ? int.MaxValue : ep.EpisodeNumber)
                    .ToList();
            }
        }

        return episodes;
    }

    /// <summary>
    /// Splits a raw episode name into display name, number, size tag and special flag. The size tag
    /// is group 1 of R.sD(), trimmed and upper-cased. The number falls back to the position when
    /// none can be parsed, so it is always positive for positions from 1.
    /// </summary>
    public static (string Name, int Number, string SizeTag, bool IsSpecial) ParseEpisodeName(string rawName, string vodName, int index, int total)
    {
        string sizeTag = R.av();
        if (!string.IsNullOrWhiteSpace(rawName))
        {
            var sizeMatch = Regex.Match(rawName, R.sD(), RegexOptions.IgnoreCase);
            if (sizeMatch.Success)
            {
                sizeTag = sizeMatch.Groups[1].Value.Trim().ToUpper();
            }
        }

        bool isSpecial = !string.IsNullOrWhiteSpace(rawName) && Regex.IsMatch(rawName, R.sd(), RegexOptions.IgnoreCase);
        int number = ParseEpisodeNumber(rawName);
        if (number <= 0)
        {
            number = index;
        }

        // Blank names become R.Sw() + position + R.So() when there are several episodes, and
        // R.SP() for a single one. The same default is used when stripping R.sE() matches leaves
        // nothing.
        if (string.IsNullOrWhiteSpace(rawName))
        {
            string defaultName = total != 1 ? R.Sw() + index + R.So() : R.SP();
            return (defaultName, number, sizeTag, isSpecial);
        }

        string name = rawName.Trim();
        name = Regex.Replace(name, R.sE(), R.av()).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            name = total != 1 ? R.Sw() + index + R.So() : R.SP();
        }

        return (name, number, sizeTag, isSpecial);
    }

    /// <summary>
    /// Another normalization: it always returns the position as the number and never flags
    /// specials. It removes R.sE() matches, size text when a tag is found, and a leading vodName
    /// with the separators after it, then appends the tag in R.bE()/R.bj() if the name lacks it.
    /// Blank results become R.Sw() + position + R.Sp().
    /// </summary>
    public static (string Name, int Number, string SizeTag, bool IsSpecial) NormalizeEpisodeName(string rawName, string vodName, int index, int total)
    {
        string sizeTag = R.av();
        var sizeMatch = Regex.Match(rawName ?? R.av(), R.sD(), RegexOptions.IgnoreCase);
        if (sizeMatch.Success)
        {
            sizeTag = sizeMatch.Groups[1].Value.Trim().ToUpper();
        }

        if (string.IsNullOrWhiteSpace(rawName))
        {
            return (R.Sw() + index + R.Sp(), index, sizeTag, false);
        }

        string name = rawName.Trim();
        name = Regex.Replace(name, R.sE(), R.av()).Trim();
        if (!string.IsNullOrEmpty(sizeTag))
        {
            name = Regex.Replace(name, R.se(), R.iC()).Trim();
        }
        if (!string.IsNullOrWhiteSpace(vodName) && name.StartsWith(vodName, StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(vodName.Length).TrimStart(' ', '.', '-', '_', ':', '：');
        }
        name = Regex.Replace(name, R.sF(), R.sf()).Trim();
        name = Regex.Replace(name, R.nC(), R.iC()).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            name = R.Sw() + index + R.Sp();
        }
        if (!string.IsNullOrEmpty(sizeTag) && !name.Contains(sizeTag, StringComparison.OrdinalIgnoreCase))
        {
            name = name + R.bE() + sizeTag + R.bj();
        }

        return (name, index, sizeTag, false);
    }

    /// <summary>
    /// Decides between the two episode presentations used above. The item's TypeName, VodClass and
    /// VodTag together, or its remarks, can decide on their own; otherwise the raw episode names
    /// vote.
    /// </summary>
    public static bool IsSeriesVod(VodItem? vod, List<string>? episodeRawNames = null)
    {
        if (vod != null)
        {
            // String concatenation treats null parts as empty, so missing category fields never
            // throw here.
            string combinedCategory = (vod.TypeName + R.iC() + vod.VodClass + R.iC() + vod.VodTag).Trim();
            if (combinedCategory.Contains(R.sG()) || combinedCategory.Contains(R.sg()) ||
                combinedCategory.Contains(R.sH()) || combinedCategory.Contains(R.sh()) ||
                combinedCategory.Contains(R.sI()) || combinedCategory.Contains(R.si()) ||
                combinedCategory.Contains(R.sJ()))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(vod.VodRemarks))
            {
                if (vod.VodRemarks.Contains(R.Sr()) ||
                    Regex.IsMatch(vod.VodRemarks, R.sj()))
                {
                    return true;
                }
            }
        }

        // Each non-blank name containing R.Sr() or matching R.sK() or R.sk() counts once. Up to 3
        // names need one hit; more need at least 25%. Example: 2 hits of 8 names is 0.25 and gives
        // true; 1 of 8 is 0.125 and does not.
        if (episodeRawNames != null && episodeRawNames.Count > 0)
        {
            int multiIndicators = 0;
            foreach (var raw in episodeRawNames)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                if (raw.Contains(R.Sr()) ||
                    Regex.IsMatch(raw, R.sK()) ||
                    Regex.IsMatch(raw, R.sk()))
                {
                    multiIndicators++;
                }
            }
            if (episodeRawNames.Count <= 3 && multiIndicators >= 1)
            {
                return true;
            }
            if (episodeRawNames.Count > 3 && (double)multiIndicators / episodeRawNames.Count >= 0.25)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fills the cast strip. A non-empty ActorList is used as it is. Otherwise names are split from
    /// VodDirector and VodActor on the listed separators, directors first; an actor whose exact
    /// name is already listed is skipped. No people hides the section.
    /// </summary>
    private void UpdateCastAndCrew()
    {
        if (_vod == null)
        {
            DetailPageCastCrewPanel.Visibility = Visibility.Collapsed;
            CastListPanel?.Children.Clear();
            return;
        }

        var people = new List<ActorItem>();
        if (_vod.ActorList != null && _vod.ActorList.Count > 0)
        {
            people.AddRange(_vod.ActorList);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(_vod.VodDirector))
            {
                var dirs = _vod.VodDirector.Split(new[] { '/', ',', '，', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var dir in dirs)
                {
                    var trimmed = dir.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;
                    if (!people.Any(p => p.Name == trimmed))
                    {
                        people.Add(new ActorItem { Name = trimmed, Role = R.sL() });
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(_vod.VodActor))
            {
                var acts = _vod.VodActor.Split(new[] { '/', ',', '，', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var act in acts)
                {
                    var trimmed = act.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;
                    if (!people.Any(p => p.Name == trimmed))
                    {
                        people.Add(new ActorItem { Name = trimmed, Role = R.sl() });
                    }
                }
            }
        }

        if (people.Count == 0)
        {
            DetailPageCastCrewPanel.Visibility = Visibility.Collapsed;
            CastListPanel?.Children.Clear();
            return;
        }

        DetailPageCastCrewPanel.Visibility = Visibility.Visible;
        CastCrewHeaderText.Text = people.Count + R.sM();
        CastListPanel.Children.Clear();

        foreach (var actor in people)
        {
            var card = CreateActorCard(actor);
            CastListPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Builds one 84-wide card with a 64×64 round avatar, name and role. The photo is decoded at
    /// 128 logical pixels wide and drawn as an ImageBrush. A load failure, a bad URL or no URL
    /// shows a grey circle with a glyph instead.
    /// </summary>
    private FrameworkElement CreateActorCard(ActorItem actor)
    {
        var card = new StackPanel
        {
            Width = 84,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var imgBorder = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            Background = new SolidColorBrush(Color.FromArgb(30, 128, 128, 128)),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        if (!string.IsNullOrWhiteSpace(actor.ProfileUrl))
        {
            try
            {
                var bmp = new BitmapImage(new Uri(ImageProxy.BuildProxyUrl(actor.ProfileUrl)));
                bmp.DecodePixelType = DecodePixelType.Logical;
                bmp.DecodePixelWidth = 128;
                var imageBrush = new ImageBrush { ImageSource = bmp, Stretch = Stretch.UniformToFill };
                imgBorder.Background = imageBrush;
                bmp.ImageFailed += delegate {
                    imgBorder.Background = new SolidColorBrush(Color.FromArgb(30, 128, 128, 128));
                    imgBorder.Child = CreateAvatarFallback();
                };
            }
            catch
            {
                imgBorder.Child = CreateAvatarFallback();
            }
        }
        else
        {
            imgBorder.Child = CreateAvatarFallback();
        }

        var nameText = new TextBlock
        {
            Text = actor.Name,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources[R.Sv()],
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var roleText = new TextBlock
        {
            Text = !string.IsNullOrWhiteSpace(actor.Role) ? actor.Role : R.sl(),
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources[R.rF()],
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        card.Children.Add(imgBorder);
        card.Children.Add(nameText);
        card.Children.Add(roleText);

        // The tooltip shows the full name and role, since both text lines are cut to one line with
        // an ellipsis.
        ToolTipService.SetToolTip(card, actor.Name + R.au() + (actor.Role ?? R.sl()));
        return card;
    }

    private static FontIcon CreateAvatarFallback()
    {
        var ic = new FontIcon
        {
            Glyph = R.sm(),
            FontSize = 26
        };
        ic.Foreground = (Brush)Application.Current.Resources[R.rF()];
        ic.HorizontalAlignment = HorizontalAlignment.Center;
        ic.VerticalAlignment = VerticalAlignment.Center;
        return ic;
    }

    private void ActorScrollLeftButton_Click(object? sender, RoutedEventArgs e)
    {
        ActorScrollViewer.ChangeView(Math.Max(0, ActorScrollViewer.HorizontalOffset - 400), null, null, false);
    }

    private void ActorScrollRightButton_Click(object? sender, RoutedEventArgs e)
    {
        ActorScrollViewer.ChangeView(ActorScrollViewer.HorizontalOffset + 400, null, null, false);
    }

    /// <summary>
    /// Fills the recommendations strip from SimilarList, or else from the cached list R.aR(), or
    /// from R.sN() if that gives nothing. Cached entries with the same VodId or DisplayName are
    /// skipped and at most 14 are taken. Cache errors are ignored and an empty result hides the
    /// section.
    /// </summary>
    private void UpdateSimilarRecommendations()
    {
        if (_vod == null || DetailPageRecommendationsPanel == null || RecommendationsListPanel == null)
        {
            if (DetailPageRecommendationsPanel != null) DetailPageRecommendationsPanel.Visibility = Visibility.Collapsed;
            RecommendationsListPanel?.Children.Clear();
            return;
        }

        var recommendations = new List<VodItem>();

        if (_vod.SimilarList != null && _vod.SimilarList.Count > 0)
        {
            recommendations.AddRange(_vod.SimilarList);
        }

        if (recommendations.Count == 0)
        {
            try
            {
                var cachedPrimary = VodRepository.Instance.LoadCached(R.aR());
                if (cachedPrimary != null && cachedPrimary.Count > 0)
                {
                    recommendations.AddRange(cachedPrimary.Where(c => (c.VodId != _vod.VodId && c.DisplayName != _vod.DisplayName)).Take(14));
                }

                if (recommendations.Count == 0)
                {
                    var cachedSecondary = VodRepository.Instance.LoadCached(R.sN());
                    if (cachedSecondary != null && cachedSecondary.Count > 0)
                    {
                        recommendations.AddRange(cachedSecondary.Where(c => (c.VodId != _vod.VodId && c.DisplayName != _vod.DisplayName)).Take(14));
                    }
                }
            }
            catch { }
        }

        if (recommendations.Count == 0)
        {
            DetailPageRecommendationsPanel.Visibility = Visibility.Collapsed;
            RecommendationsListPanel?.Children.Clear();
            return;
        }

        DetailPageRecommendationsPanel.Visibility = Visibility.Visible;
        RecommendationsHeaderText.Text = recommendations.Count + R.sn();
        RecommendationsListPanel.Children.Clear();

        foreach (var rec in recommendations)
        {
            // Recommendations without a site are given the current one, changing those shared item
            // objects so cards opened from here have a site to load from.
            if (rec.Site == null && _site != null)
            {
                rec.Site = _site;
                rec.SiteKey = _site.Key;
            }

            var card = new MediaCard
            {
                Width = 145,
                Height = 225,
                Item = rec
            };
            RecommendationsListPanel.Children.Add(card);
        }
    }

    private void RecommendationScrollLeftButton_Click(object? sender, RoutedEventArgs e)
    {
        RecommendationScrollViewer.ChangeView(Math.Max(0, RecommendationScrollViewer.HorizontalOffset - 480), null, null, false);
    }

    private void RecommendationScrollRightButton_Click(object? sender, RoutedEventArgs e)
    {
        RecommendationScrollViewer.ChangeView(RecommendationScrollViewer.HorizontalOffset + 480, null, null, false);
    }

    /// <summary>
    /// Pulls an episode number out of a raw name, or returns -1. Size tags and other parts that
    /// could hold digits are replaced first, then R.sq() is tried (either of its two groups) and
    /// R.sR() as fallback. A digit run too large for int fails TryParse and falls through to the
    /// next pattern or -1.
    /// </summary>
    public static int ParseEpisodeNumber(string? rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName)) return -1;

        string cleaned = rawName;
        cleaned = Regex.Replace(cleaned, R.se(), R.iC());
        cleaned = Regex.Replace(cleaned, R.sO(), R.iC());
        cleaned = cleaned.Replace(R.so(), R.iC());
        cleaned = Regex.Replace(cleaned, R.sP(), R.iC());
        cleaned = Regex.Replace(cleaned, R.sp(), R.iC());
        cleaned = Regex.Replace(cleaned, R.sE(), R.av());
        cleaned = Regex.Replace(cleaned, R.sQ(), R.iC());

        var match1 = Regex.Match(cleaned, R.sq());
        if (match1.Success)
        {
            string numStr = !string.IsNullOrEmpty(match1.Groups[1].Value) ? match1.Groups[1].Value : match1.Groups[2].Value;
            if (int.TryParse(numStr, out int num))
            {
                return num;
            }
        }

        var match2 = Regex.Match(cleaned, R.sR());
        if (match2.Success)
        {
            if (int.TryParse(match2.Groups[1].Value, out int num))
            {
                return num;
            }
        }

        return -1;
    }

    /// <summary>
    /// History names match an episode if they equal its Name, DisplayName or RawName ignoring case,
    /// or if both parse to the same positive number. Example: a history name parsing to 5 matches
    /// an episode with EpisodeNumber 5 even when the texts differ. Blank names never match.
    /// </summary>
    public static bool MatchesEpisode(string? histEpName, EpisodeItem ep)
    {
        if (string.IsNullOrWhiteSpace(histEpName) || ep == null) return false;
        if (string.Equals(histEpName, ep.Name, StringComparison.OrdinalIgnoreCase) || 
            string.Equals(histEpName, ep.DisplayName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(histEpName, ep.RawName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        int histNum = ParseEpisodeNumber(histEpName);
        // The stored EpisodeNumber is preferred; the number is parsed from the episode's Name only
        // when that is 0 or less.
        int epNum = ep.EpisodeNumber > 0 ? ep.EpisodeNumber : ParseEpisodeNumber(ep.Name);

        if (histNum > 0 && epNum > 0 && histNum == epNum)
        {
            return true;
        }

        return false;
    }

    private void LogoImage_ImageOpened(object sender, RoutedEventArgs e)
    {
        // A logo that finishes loading is shown only if the setting is still on and the current
        // item still has a logo, so a late image cannot show after either has changed.
        if (App.Settings.LoadSettings().UseTmdbLogo)
        {
            if (!string.IsNullOrWhiteSpace(_vod?.VodLogo))
            {
                LogoImage.Visibility = Visibility.Visible;
                LogoFallbackText.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void LogoImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        LogoImage.Visibility = Visibility.Collapsed;
        LogoFallbackText.Visibility = Visibility.Visible;
    }
}
