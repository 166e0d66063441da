/*
 * Drives the home page of a video browser. On first load it shows the cached list for the active
 * site at once, then fetches fresh home content through App.CatVod, caches it and fills an
 * observable collection bound to the grid. A hero banner, fed either from the first six grid items
 * or from a VodRepository source, rotates every five seconds on a DispatcherTimer and can also be
 * stepped by hand. The page instance is kept across navigations, so it saves and restores its
 * scroll offset and reloads only when the active subscription URL or site key differs from what it
 * last loaded. A version counter makes superseded loads drop their results, and background
 * callbacks come back to the UI through DispatcherQueue.
 */
using App.Configuration;
using CatPawPlayer.WinUI.Controls;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LocalizedStrings = Resources2.LocalizedStrings;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Items shown in the banner; LoadHero replaces the whole list, and ShowHero and the play and
    /// detail handlers read it through _heroIndex.
    /// </summary>
    private readonly List<VodItem> _heroItems = new List<VodItem>();
    /// <summary>
    /// Bound as ItemsSource of ItemsGrid in ShowItems; because the collection is observable,
    /// clearing and re-adding items updates the grid in place.
    /// </summary>
    private readonly ObservableCollection<VodItem> _items = new ObservableCollection<VodItem>();
    /// <summary>
    /// Each tick advances the banner; it is stopped on unload and restarted on each manual step, so
    /// the five seconds count from the last change.
    /// </summary>
    private readonly DispatcherTimer _heroTimer = new DispatcherTimer();

    /// <summary>
    /// Site key and subscription URL of the content now shown; comparing them with App.ActiveSite
    /// and App.ActiveSubUrl decides whether a return to the page must reload.
    /// </summary>
    private string _loadedSiteKey;
    private string _loadedSubUrl;
    private int _heroIndex;
    private bool _isLoading;
    /// <summary>
    /// Incremented at the start of each LoadContentAsync; a load whose captured number no longer
    /// matches has been superseded and must not change the UI or clear the loading state.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Set only after the first Page_Loaded finishes its load; until then, navigation and change
    /// events don't trigger reloads.
    /// </summary>
    private bool _hasLoaded;
    /// <summary>
    /// Offset captured on leaving the page; reset to 0 before a reload so a new list starts at the
    /// top.
    /// </summary>
    private double _savedScrollOffset;
    /// <summary>
    /// Panel inside ItemsGrid, captured when it loads and handed to GridViewHelper for item sizing;
    /// null until then.
    /// </summary>
    private ItemsWrapGrid _itemsWrapGrid;

    public HomePage()
    {
        InitializeComponent();
        // The cached instance keeps all fields between visits, which is why the page must detect
        // stale content itself.
        NavigationCacheMode = NavigationCacheMode.Enabled;
        _heroTimer.Interval = TimeSpan.FromSeconds(5);
        _heroTimer.Tick += HeroTimer_Tick;
        Loaded += Page_Loaded;
        Unloaded += Page_Unloaded;
        SizeChanged += Page_SizeChanged;
        MainScroll.ViewChanged += MainScroll_ViewChanged;
        ApplyLocalizedText();
        Localization.LanguageChanged += OnLanguageChanged;
        App.ActiveSubscriptionChanged += OnActiveSubscriptionChanged;
        App.ActiveSiteChanged += OnActiveSiteChanged;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The cached page comes back after the subscription or site changed elsewhere, so it
        // reloads from the top instead of restoring the old scroll position; the site-key test is
        // skipped when no site is active.
        if (_hasLoaded && (_loadedSubUrl != App.ActiveSubUrl || (App.ActiveSite != null && App.ActiveSite.Key != _loadedSiteKey)))
        {
            _savedScrollOffset = 0;
            await LoadContentAsync();
            return;
        }

        // Only back navigation restores the saved position.
        if (e.NavigationMode == NavigationMode.Back && _hasLoaded)
        {
            RestoreScrollOffset();
        }
        OnLayoutChanged();
        // Tells the main window whether the content is scrolled more than 40 pixels, the same
        // threshold MainScroll_ViewChanged uses.
        MainWindow.Instance?.UpdateOverlay(MainScroll?.VerticalOffset > 40);
    }

    protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
    {
        base.OnNavigatingFrom(e);
        SaveScrollOffset();
    }

    public void SaveScrollOffset()
    {
        if (MainScroll != null)
        {
            _savedScrollOffset = MainScroll.VerticalOffset;
        }
    }

    public void RestoreScrollOffset()
    {
        // A zero offset means there is nothing to restore. The scroll is queued and delayed 60 ms
        // so it runs after the page has had a chance to lay out; the last ChangeView argument
        // turns off the animation.
        if (_savedScrollOffset > 0 && MainScroll != null)
        {
            DispatcherQueue.TryEnqueue(async () =>
            {
                await Task.Delay(60);
                MainScroll.ChangeView(null, _savedScrollOffset, null, true);
                MainWindow.Instance?.UpdateOverlay(_savedScrollOffset > 40);
            });
        }
    }

    private void ApplyLocalizedText()
    {
        // Each text comes from LocalizedStrings, some through Localization.Translate and others
        // picked on IsEnglish; OnLanguageChanged calls this again.
        NoSiteText.Text = Localization.Translate(LocalizedStrings.@is(), Array.Empty<object>());
        PlayButton.Content = Localization.IsEnglish ? LocalizedStrings.le() : LocalizedStrings.iU();
        DetailButton.Content = Localization.Translate(LocalizedStrings.iu(), Array.Empty<object>());
        SectionTitle.Text = Localization.IsEnglish ? LocalizedStrings.lf() : LocalizedStrings.su();
    }

    /// <summary>
    /// Runs on every load of the cached page. On later loads it reloads if the subscription or site
    /// changed; otherwise it resumes the banner and restores the scroll position.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateHeroHeight();
        if (_hasLoaded)
        {
            if (_loadedSubUrl != App.ActiveSubUrl || (App.ActiveSite != null && App.ActiveSite.Key != _loadedSiteKey))
            {
                _savedScrollOffset = 0;
                await LoadContentAsync();
                return;
            }

            // Page_Unloaded stopped the timer, so it is restarted here, but only if there are
            // items to rotate.
            if (_heroItems.Count > 0 && !_heroTimer.IsEnabled)
            {
                _heroTimer.Start();
            }
            RestoreScrollOffset();
            return;
        }

        // First load: a non-empty cache for the active site is shown at once, and the fetch below
        // then runs silently, so the cached items stay on screen instead of being replaced by the
        // spinner.
        var showedCache = false;
        if (App.ActiveSite != null)
        {
            var cached = App.Settings.LoadCachedVods(App.ActiveSite.Key);
            if (cached.Count > 0)
            {
                _loadedSiteKey = App.ActiveSite.Key;
                _loadedSubUrl = App.ActiveSubUrl;
                ShowItems(App.ActiveSite, cached);
                LoadingRing.IsActive = false;
                showedCache = true;
                ApplyGridLayout(ItemsGrid);
            }
        }

        if (!showedCache)
        {
            LoadingRing.IsActive = true;
        }

        // Sites may not be loaded yet at startup; if none exist after loading from storage,
        // LoadContentAsync shows the no-site panel.
        if (App.Sites.Count == 0 || App.ActiveSite == null)
        {
            await App.LoadFromStorageAsync();
        }

        await LoadContentAsync(showedCache);
        // Set only after the awaited load, so change events that arrive during the first load
        // don't start a second one.
        _hasLoaded = true;
        ApplyGridLayout(ItemsGrid);
    }

    private void NoSiteSettings_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.NavigateToSettings();
    }

    private void EmptySettings_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.NavigateToSettings();
    }

    /// <summary>
    /// Fetches and shows the active site's home list. When silent is true, a missing site, an empty
    /// result or an error leaves the current UI alone, and only a successful fetch replaces the
    /// items.
    /// </summary>
    private async Task LoadContentAsync(bool silent = false)
    {
        if (App.Sites.Count == 0 || App.ActiveSite == null)
        {
            if (!silent)
            {
                LoadingRing.IsActive = false;
                NoSitePanel.Visibility = Visibility.Visible;
                MainScroll.Visibility = Visibility.Collapsed;
            }
            return;
        }

        NoSitePanel.Visibility = Visibility.Collapsed;
        _isLoading = true;
        if (!silent)
        {
            LoadingRing.IsActive = true;
            EmptyPanel.Visibility = Visibility.Collapsed;
            _heroTimer.Stop();
            // Switching to another site clears the old items at once, so they never appear under
            // the new site's title.
            if (App.ActiveSite != null && App.ActiveSite.Key != _loadedSiteKey)
            {
                _items.Clear();
                SectionTitle.Text = App.ActiveSite.CleanName + LocalizedStrings.abN();
            }
        }

        // Captured before the first await; checks after the fetch compare against it.
        var version = ++_loadVersion;
        try
        {
            // A null site returns early, but the finally block still runs and clears the spinner
            // for the current version.
            var site = App.ActiveSite;
            if (site == null)
            {
                return;
            }

            // Recorded before the request, so a return to the page during the fetch compares
            // against the site being loaded.
            _loadedSiteKey = site.Key;
            _loadedSubUrl = App.ActiveSubUrl;
            var result = await App.CatVod.HomeAsync(site);
            var list = result.List;
            // Fallback when the home list is empty but categories exist: page 1 of at most the
            // first three categories is tried in order, and the first non-empty list is used. A
            // failing category is skipped. With five classes where the first is empty and the
            // second has items, the second list is used and the third is never requested.
            if (list.Count == 0 && result.Class.Count > 0)
            {
                for (var i = 0; i < Math.Min(3, result.Class.Count); i++)
                {
                    try
                    {
                        var category = await App.CatVod.CategoryAsync(site, result.Class[i].TypeId, 1, null);
                        if (category.List.Count > 0)
                        {
                            list = category.List;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // A newer load started while this one was awaiting, so this one's result is dropped.
            if (version != _loadVersion)
            {
                return;
            }

            if (list.Count == 0)
            {
                if (!silent)
                {
                    _items.Clear();
                    ContentPanel.Visibility = Visibility.Collapsed;
                    EmptyPanel.Visibility = Visibility.Visible;
                    MainScroll.Visibility = Visibility.Visible;
                    LoadHero(new List<VodItem>());
                }
                return;
            }

            // Only non-empty results are cached, so an empty or failed fetch keeps the earlier
            // cache for the next start.
            App.Settings.SaveCachedVods(site.Key, list);
            ShowItems(site, list);
        }
        catch
        {
            // A failure shows the empty panel only for a visible load that is still current; a
            // silent refresh keeps the cached items on screen.
            if (!silent && version == _loadVersion)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                MainScroll.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // Only the newest load clears the spinner and _isLoading, so an older load finishing
            // late leaves the newer load's state alone; grid layout is applied either way.
            if (version == _loadVersion)
            {
                LoadingRing.IsActive = false;
                _isLoading = false;
            }
            ApplyGridLayout(ItemsGrid);
        }
    }

    /// <summary>
    /// Copies the items into the existing collection, sets the title with the site name and item
    /// count, and rebuilds the banner from the same list.
    /// </summary>
    private void ShowItems(SiteSource site, List<VodItem> items)
    {
        _items.Clear();
        foreach (var item in items)
        {
            _items.Add(item);
        }
        ItemsGrid.ItemsSource = _items;
        SectionTitle.Text = $"{site.CleanName}{LocalizedStrings.abm()}{items.Count}{LocalizedStrings.bj()}";
        LoadHero(items);
        ContentPanel.Visibility = Visibility.Visible;
        MainScroll.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Appends a timestamped line to a file whose path comes from LocalizedStrings and ignores any
    /// IO failure, then keeps the panel so later layout passes can size its items.
    /// </summary>
    private void ItemsWrapGrid_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            File.AppendAllText(LocalizedStrings.sV(),
                $"{LocalizedStrings.HY()}{DateTime.Now.ToString(LocalizedStrings.sv())}{LocalizedStrings.sW()}{sender}{LocalizedStrings.au()}");
        }
        catch
        {
        }
        _itemsWrapGrid = sender as ItemsWrapGrid;
        ApplyGridLayout(ItemsGrid, false);
    }

    /// <summary>
    /// A non-forced relayout; GridViewHelper receives force false here.
    /// </summary>
    private void ItemsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        try
        {
            File.AppendAllText(LocalizedStrings.sV(),
                $"{LocalizedStrings.HY()}{DateTime.Now.ToString(LocalizedStrings.sv())}{LocalizedStrings.sw()}{e.NewSize.Width.ToString(LocalizedStrings.Ik())}{LocalizedStrings.au()}");
        }
        catch
        {
        }
        ApplyGridLayout(ItemsGrid, false);
    }

    /// <summary>
    /// Runs from OnNavigatedTo and Page_SizeChanged, and is public for callers outside the page. It
    /// logs the current widths, then recomputes the hero height and forces grid item sizing.
    /// </summary>
    public void OnLayoutChanged()
    {
        try
        {
            var widthFormat = LocalizedStrings.Ik();
            var message = $"{LocalizedStrings.HY()}{DateTime.Now.ToString(LocalizedStrings.sv())}{LocalizedStrings.sX()}{ActualWidth.ToString(widthFormat)}"
                + $"{LocalizedStrings.sx()}{MainScroll?.ActualWidth.ToString(widthFormat)}"
                + $"{LocalizedStrings.sY()}{ItemsGrid?.ActualWidth.ToString(widthFormat)}"
                + $"{LocalizedStrings.sy()}{(_itemsWrapGrid != null ? LocalizedStrings.sz() : LocalizedStrings.sZ())}{LocalizedStrings.au()}";
            File.AppendAllText(LocalizedStrings.sV(), message);
        }
        catch
        {
        }
        UpdateHeroHeight();
        if (ItemsGrid != null)
        {
            ApplyGridLayout(ItemsGrid, true);
        }
    }

    private void ApplyGridLayout(GridView grid, bool force = false)
    {
        if (grid == null)
        {
            return;
        }
        // The item size values are fixed for this page; how they turn into item sizes is up to
        // GridViewHelper.
        GridViewHelper.ApplyAdaptiveItemSize(grid, _itemsWrapGrid, 165, 1.5, force, 0);
    }

    private void UpdateHeroHeight()
    {
        if (HeroGrid == null)
        {
            return;
        }

        // Before the first layout, ActualWidth can be 0. The width falls back from the page to the
        // hero grid and then to 1200 when both are 100 or less.
        var width = ActualWidth > 100 ? ActualWidth : HeroGrid.ActualWidth > 100 ? HeroGrid.ActualWidth : 1200;
        if (width > 0)
        {
            // The height is 16:9, clamped to 520 to 720. A width of 1100 gives 618.75, which
            // rounds to 619; 800 gives 450, raised to 520; 1600 gives 900, capped at 720. It is
            // only assigned when it changes by more than one pixel.
            var height = Math.Round(Math.Clamp(width * 9 / 16, 520, 720));
            if (Math.Abs(HeroGrid.Height - height) > 1)
            {
                HeroGrid.Height = height;
            }
        }
    }

    /// <summary>
    /// Ignores an index outside the list. Fills the logo or title, description, rating, year, type,
    /// badge and backdrop from the item, then animates; forward picks the slide direction.
    /// </summary>
    private void ShowHero(int index, bool forward)
    {
        if (_heroItems.Count == 0 || index < 0 || index >= _heroItems.Count)
        {
            return;
        }

        UpdateHeroHeight();
        var item = _heroItems[index];
        HeroTitle.Text = item.VodName;
        var settings = App.Settings.LoadSettings();
        // When logos are enabled and the item has one, a proxied logo image replaces the title
        // text. If the Uri constructor throws, the text title is shown instead.
        if (settings.UseTmdbLogo && !string.IsNullOrWhiteSpace(item.VodLogo))
        {
            try
            {
                HeroLogo.Source = new BitmapImage(new Uri(ImageProxy.BuildProxyUrl(item.VodLogo)));
                HeroLogo.Visibility = Visibility.Visible;
                HeroTitle.Visibility = Visibility.Collapsed;
            }
            catch
            {
                HeroLogo.Visibility = Visibility.Collapsed;
                HeroTitle.Visibility = Visibility.Visible;
            }
        }
        else
        {
            HeroLogo.Visibility = Visibility.Collapsed;
            HeroTitle.Visibility = Visibility.Visible;
        }

        // The item has no logo, so metadata is looked up off the UI thread. The callback applies a
        // logo only if the same item is still at that index and that index is still current, so a
        // late result can't overwrite a banner that has moved on.
        if (settings.UseTmdbLogo && string.IsNullOrWhiteSpace(item.VodLogo))
        {
            Task.Run(async () =>
            {
                try
                {
                    var enriched = await MetadataCache.Instance.EnrichVodItemAsync(item, false);
                    if (enriched != null && !string.IsNullOrWhiteSpace(enriched.VodLogo))
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            if (_heroItems.Count > index && ReferenceEquals(_heroItems[index], item) && index == _heroIndex)
                            {
                                try
                                {
                                    HeroLogo.Source = new BitmapImage(new Uri(ImageProxy.BuildProxyUrl(item.VodLogo)));
                                    HeroLogo.Visibility = Visibility.Visible;
                                    HeroTitle.Visibility = Visibility.Collapsed;
                                }
                                catch
                                {
                                }
                            }
                        });
                    }
                }
                catch
                {
                }
            });
        }

        // Falls back from content to remarks to subtext to a fixed string. Only content is tested
        // for whitespace, so non-null empty remarks are shown as they are.
        HeroDescription.Text = string.IsNullOrWhiteSpace(item.VodContent)
            ? item.VodRemarks ?? item.SubText ?? LocalizedStrings.av()
            : item.VodContent;

        // A rating is shown only if it parses as a positive number; otherwise a fixed placeholder
        // string is shown.
        if (!string.IsNullOrWhiteSpace(item.VodDoubanRate) && double.TryParse(item.VodDoubanRate, out var rating) && rating > 0)
        {
            HeroRating.Text = rating.ToString(LocalizedStrings.TA());
        }
        else
        {
            HeroRating.Text = LocalizedStrings.pi();
        }

        HeroYear.Text = !string.IsNullOrWhiteSpace(item.VodYear) ? item.VodYear : LocalizedStrings.Ta();
        HeroType.Text = !string.IsNullOrWhiteSpace(item.TypeName) ? item.TypeName : LocalizedStrings.TB();
        if (item.HasBadge)
        {
            HeroBadgeText.Text = item.BadgeText;
            HeroBadge.Visibility = Visibility.Visible;
        }
        else
        {
            HeroBadge.Visibility = Visibility.Collapsed;
        }

        // The backdrop is preferred, with the poster as a fallback; a bad URL leaves the previous
        // backdrop in place.
        var backdrop = ImageProxy.BuildProxyUrl(!string.IsNullOrWhiteSpace(item.VodBackdrop) ? item.VodBackdrop : item.VodPic);
        if (!string.IsNullOrEmpty(backdrop))
        {
            try
            {
                HeroBackdrop.Source = new BitmapImage(new Uri(backdrop));
            }
            catch
            {
            }
        }

        AnimateHero(forward);
    }

    /// <summary>
    /// Builds a new storyboard on each call. HeroContent fades from 0.2 to 1, and HeroTranslate
    /// slides from 40 or -40 to 0, both over 320 ms with ease-out; the property paths come from
    /// LocalizedStrings.
    /// </summary>
    private void AnimateHero(bool forward)
    {
        var storyboard = new Storyboard();

        var fade = new DoubleAnimation
        {
            From = 0.2,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(320),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fade, HeroContent);
        Storyboard.SetTargetProperty(fade, LocalizedStrings.Tb());
        storyboard.Children.Add(fade);

        var slide = new DoubleAnimation
        {
            From = forward ? 40 : -40,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(320),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(slide, HeroTranslate);
        Storyboard.SetTargetProperty(slide, LocalizedStrings.TC());
        storyboard.Children.Add(slide);

        storyboard.Begin();
    }

    private void PrevHero_Click(object sender, RoutedEventArgs e)
    {
        if (_heroItems.Count == 0)
        {
            return;
        }
        // Adding Count before the modulo keeps the index non-negative: index 0 of 6 gives (0 - 1 +
        // 6) % 6 = 5. Stopping and starting the timer resets the countdown.
        _heroIndex = (_heroIndex - 1 + _heroItems.Count) % _heroItems.Count;
        ShowHero(_heroIndex, false);
        _heroTimer.Stop();
        _heroTimer.Start();
    }

    private void NextHero_Click(object sender, RoutedEventArgs e)
    {
        ShowNextHero();
    }

    private void ShowNextHero()
    {
        if (_heroItems.Count == 0)
        {
            return;
        }
        // Wraps to the first item: index 5 of 6 gives 0.
        _heroIndex = (_heroIndex + 1) % _heroItems.Count;
        ShowHero(_heroIndex, true);
        _heroTimer.Stop();
        _heroTimer.Start();
    }

    /// <summary>
    /// Three paths. If the banner is disabled, it is hidden and emptied. If the source setting
    /// matches one LocalizedStrings value, the first six of siteItems (or of the current grid
    /// items) are used. Any other value names a VodRepository source, shown from cache and then
    /// refreshed in the background.
    /// </summary>
    private void LoadHero(List<VodItem> siteItems = null)
    {
        var settings = App.Settings.LoadSettings();
        if (!settings.ShowHeroBanner)
        {
            HeroGrid.Visibility = Visibility.Collapsed;
            _heroTimer.Stop();
            _heroItems.Clear();
            return;
        }

        // A null setting falls back to a default from LocalizedStrings, and the comparison ignores
        // case.
        var heroSource = settings.HeroBannerSource ?? LocalizedStrings.aR();
        if (string.Equals(heroSource, LocalizedStrings.Qg(), StringComparison.OrdinalIgnoreCase))
        {
            var source = siteItems ?? _items.ToList();
            _heroItems.Clear();
            _heroItems.AddRange(source.Take(6));
            _heroIndex = 0;
            if (_heroItems.Count > 0)
            {
                ShowHero(_heroIndex, true);
                HeroGrid.Visibility = Visibility.Visible;
                _heroTimer.Start();
                // Metadata enrichment runs off the UI thread and then redraws the current banner
                // item.
                Task.Run(EnrichHeroItemsAsync);
                return;
            }

            HeroGrid.Visibility = Visibility.Collapsed;
            _heroTimer.Stop();
            return;
        }

        // Cached items for the source are shown at once. If the cache is empty, the banner keeps
        // its earlier items and visibility until the background load returns.
        var cached = VodRepository.Instance.LoadCached(heroSource);
        if (cached.Count > 0)
        {
            _heroItems.Clear();
            _heroItems.AddRange(cached);
            _heroIndex = 0;
            ShowHero(_heroIndex, true);
            HeroGrid.Visibility = Visibility.Visible;
            _heroTimer.Start();
        }

        Task.Run(async () =>
        {
            try
            {
                // The refresh replaces the list on the UI thread and keeps the current index if it
                // is still in range; it doesn't start the timer itself.
                var loaded = await VodRepository.Instance.LoadItemsAsync(heroSource, false);
                if (loaded != null && loaded.Count > 0)
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        _heroItems.Clear();
                        _heroItems.AddRange(loaded);
                        if (_heroIndex >= _heroItems.Count)
                        {
                            _heroIndex = 0;
                        }
                        ShowHero(_heroIndex, false);
                        HeroGrid.Visibility = Visibility.Visible;
                    });
                }
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Enriches each banner item in turn, skipping failures, then redraws the current item on the
    /// UI thread.
    /// </summary>
    private async Task EnrichHeroItemsAsync()
    {
        foreach (var item in _heroItems)
        {
            try
            {
                await MetadataCache.Instance.EnrichVodItemAsync(item, false);
            }
            catch
            {
            }
        }

        DispatcherQueue.TryEnqueue(() =>
        {
            if (_heroItems.Count > 0)
            {
                ShowHero(_heroIndex, false);
            }
        });
    }

    /// <summary>
    /// Items whose id starts with either of two prefixes, items without a site, or a missing or
    /// search-only active site lead to a search by name; other items open their detail page.
    /// </summary>
    private void PlayHero_Click(object sender, RoutedEventArgs e)
    {
        if (_heroItems.Count > 0 && _heroIndex < _heroItems.Count)
        {
            var item = _heroItems[_heroIndex];
            if (item.VodId.StartsWith(LocalizedStrings.rw()) || item.VodId.StartsWith(LocalizedStrings.rX()) || item.Site == null || App.ActiveSite == null || IsSearchOnlySite(App.ActiveSite))
            {
                MainWindow.Instance?.NavigateToSearch(item.VodName);
                return;
            }
            MainWindow.Instance?.NavigateToDetail(item, item.Site ?? App.ActiveSite);
        }
    }

    private void DetailHero_Click(object sender, RoutedEventArgs e)
    {
        if (_heroItems.Count > 0 && _heroIndex < _heroItems.Count)
        {
            SaveScrollOffset();
            var item = _heroItems[_heroIndex];
            // Folder items open as a category. Other items open their detail page with the item's
            // site, the active site, or a placeholder site built from LocalizedStrings.
            if (item.IsFolder && App.ActiveSite != null)
            {
                MainWindow.Instance?.NavigateToCategory(App.ActiveSite, item);
                return;
            }

            var site = item.Site ?? App.ActiveSite ?? new SiteSource
            {
                Key = LocalizedStrings.Tc(),
                Name = LocalizedStrings.TD()
            };
            MainWindow.Instance?.NavigateToDetail(item, site);
        }
    }

    /// <summary>
    /// Needs an active site; the scroll offset is saved first so back navigation can return to it.
    /// The site for the detail page comes from the item, then a key lookup in App.Sites, then the
    /// active site.
    /// </summary>
    private void ItemsGrid_ItemClick(object sender, ItemClickEventArgs e)
    {
        var item = e.ClickedItem as VodItem;
        if (item != null && App.ActiveSite != null)
        {
            SaveScrollOffset();
            if (item.IsFolder)
            {
                MainWindow.Instance?.NavigateToCategory(App.ActiveSite, item);
                return;
            }

            if (IsSearchOnlySite(App.ActiveSite))
            {
                MainWindow.Instance?.NavigateToSearch(item.VodName);
                return;
            }

            var site = item.Site ?? App.Sites.FirstOrDefault(s => s.Key == item.SiteKey) ?? App.ActiveSite;
            MainWindow.Instance?.NavigateToDetail(item, site);
        }
    }

    /// <summary>
    /// Lower-cases key, api and name and matches them against fixed substrings from
    /// LocalizedStrings; some substrings are checked only in the name. All three properties must be
    /// non-null, or ToLower throws.
    /// </summary>
    private static bool IsSearchOnlySite(SiteSource site)
    {
        var key = site.Key.ToLower();
        var api = site.Api.ToLower();
        var name = site.Name.ToLower();
        return key.Contains(LocalizedStrings.rH()) || api.Contains(LocalizedStrings.rH()) || name.Contains(LocalizedStrings.rh())
            || key.Contains(LocalizedStrings.rI()) || api.Contains(LocalizedStrings.rI()) || name.Contains(LocalizedStrings.ri())
            || key.Contains(LocalizedStrings.rJ()) || name.Contains(LocalizedStrings.rj())
            || name.Contains(LocalizedStrings.rK()) || name.Contains(LocalizedStrings.rk()) || name.Contains(LocalizedStrings.rL());
    }

    private void HeroTimer_Tick(object sender, object e)
    {
        ShowNextHero();
    }

    /// <summary>
    /// Stops rotation while the page is out of the visual tree; Page_Loaded restarts it.
    /// </summary>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        _heroTimer.Stop();
    }

    private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        OnLayoutChanged();
    }

    /// <summary>
    /// Same 40 pixel threshold as OnNavigatedTo and RestoreScrollOffset.
    /// </summary>
    private void MainScroll_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        MainWindow.Instance?.UpdateOverlay(MainScroll.VerticalOffset > 40);
    }

    private void OnLanguageChanged()
    {
        // The work is deferred through DispatcherQueue so the text is updated on the page's
        // thread.
        DispatcherQueue.TryEnqueue(ApplyLocalizedText);
    }

    private void OnActiveSubscriptionChanged()
    {
        DispatcherQueue.TryEnqueue(ReloadAfterSubscriptionChange);
    }

    /// <summary>
    /// Ignored before the first load; after it, the content is reloaded visibly from the top.
    /// </summary>
    private async void ReloadAfterSubscriptionChange()
    {
        if (_hasLoaded)
        {
            _savedScrollOffset = 0;
            await LoadContentAsync(false);
        }
    }

    private void OnActiveSiteChanged()
    {
        DispatcherQueue.TryEnqueue(ReloadForActiveSite);
    }

    /// <summary>
    /// Nothing happens before the first load, without an active site, or when the site hasn't
    /// changed. With a cache, its items are shown first and then refreshed silently; without one, a
    /// visible load clears the old items.
    /// </summary>
    private async void ReloadForActiveSite()
    {
        if (!_hasLoaded || App.ActiveSite == null || App.ActiveSite.Key == _loadedSiteKey)
        {
            return;
        }

        _savedScrollOffset = 0;
        var cached = App.Settings.LoadCachedVods(App.ActiveSite.Key);
        if (cached.Count > 0)
        {
            _loadedSiteKey = App.ActiveSite.Key;
            _loadedSubUrl = App.ActiveSubUrl;
            ShowItems(App.ActiveSite, cached);
            LoadingRing.IsActive = false;
            ApplyGridLayout(ItemsGrid, false);
            await LoadContentAsync(true);
            return;
        }

        await LoadContentAsync(false);
    }
}
