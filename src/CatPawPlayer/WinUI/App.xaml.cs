using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Services;
using Microsoft.UI.Xaml;

namespace CatPawPlayer.WinUI
{
    /// <summary>
    /// Starts the program and holds the state its pages share: the store, the site service, the
    /// active subscription with its sites, history and favourites. State lives in LocalDataStore;
    /// the notifiers raise the events MainWindow, the pages and the cards listen to.
    /// </summary>
    public partial class App : Application
    {
        private Window _window;

        public static LocalDataStore Settings { get; } = new LocalDataStore();
        public static SiteService CatVod { get; } = new SiteService();
        public static IntroOutroProvider IntroOutro { get; } = new IntroOutroProvider();
        public static NodeHost NodeHost { get; } = new NodeHost();

        /// <summary>Sites of the active subscription, followed by the enabled media servers.</summary>
        public static List<SiteSource> Sites { get; set; } = new List<SiteSource>();
        public static SiteSource ActiveSite { get; set; }
        private static string _activeSubUrl = string.Empty;

        /// <summary>The active subscription's URL; changing it switches History to that subscription.</summary>
        public static string ActiveSubUrl
        {
            get => _activeSubUrl;
            set
            {
                if (value == _activeSubUrl) return;
                _activeSubUrl = value;
                LoadHistory();
            }
        }
        public static List<SubscriptionItem> Subscriptions { get; } = new List<SubscriptionItem>();

        /// <summary>History of the active subscription; pages lock on this one list instance.</summary>
        public static List<HistoryItem> History { get; } = new List<HistoryItem>();
        public static List<VodItem> Favorites { get; } = new List<VodItem>();

        public static bool ShowCardBadge { get; set; } = Settings.LoadSettings().ShowCardBadge;
        public static bool ShowCardSubtitle { get; set; } = Settings.LoadSettings().ShowCardSubtitle;
        public static bool ShowHeroBanner { get; set; } = Settings.LoadSettings().ShowHeroBanner;
        public static string HeroBannerSource { get; set; } = Settings.LoadSettings().HeroBannerSource;

        public static event Action ActiveSiteChanged;
        public static event Action ActiveSubscriptionChanged;
        public static event Action ShowCardBadgeChanged;
        public static event Action ShowCardSubtitleChanged;
        public static event Action HeroBannerChanged;
        public static event Action TmdbLogoChanged;

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // The guard's remote check runs while the window comes up; VerifyGuardsAsync awaits it
            // once the disclaimer is done.
            RemoteGuardService.Instance.StartPreflightCheck();
            _window = new MainWindow();
            _window.Activate();
        }

        /// <summary>
        /// Restores the stored state: subscriptions, the active subscription URL and its sites (loaded
        /// from the subscription when none are stored), the media servers, the active site, its history
        /// and the favourites.
        /// </summary>
        public static async Task LoadFromStorageAsync()
        {
            Subscriptions.Clear();
            Subscriptions.AddRange(Settings.LoadSubscriptions());
            ActiveSubUrl = Settings.GetActiveSubUrl();

            var sites = Settings.LoadSiteSources();
            if (sites.Count == 0 && !string.IsNullOrWhiteSpace(ActiveSubUrl))
            {
                var config = await CatVod.LoadSubscriptionAsync(ActiveSubUrl);
                if (config?.Sites != null && config.Sites.Count > 0)
                {
                    sites = config.Sites;
                    Settings.SaveSiteSources(sites);
                }
            }
            Sites = sites;
            LoadMediaServers();

            var activeKey = Settings.GetActiveSiteKey();
            ActiveSite = Sites.FirstOrDefault(s => s.Key == activeKey) ?? Sites.FirstOrDefault();

            LoadHistory();
            Favorites.Clear();
            Favorites.AddRange(Settings.LoadVods());
            NotifySitesChanged();
        }

        /// <summary>Tells the listeners that the active subscription changed; its history and media-server sites are refreshed first.</summary>
        public static void NotifySubscriptionsChanged()
        {
            LoadHistory();
            LoadMediaServers();
            ActiveSubscriptionChanged?.Invoke();
        }

        /// <summary>Tells the listeners that the sites or the active site changed; media-server sites are rebuilt first.</summary>
        public static void NotifySitesChanged()
        {
            LoadMediaServers();
            ActiveSiteChanged?.Invoke();
        }

        public static void OnShowCardBadgeChanged() => ShowCardBadgeChanged?.Invoke();

        public static void OnShowCardSubtitleChanged() => ShowCardSubtitleChanged?.Invoke();

        public static void OnHeroBannerChanged() => HeroBannerChanged?.Invoke();

        public static void OnTmdbLogoChanged() => TmdbLogoChanged?.Invoke();

        /// <summary>
        /// Loads the active subscription again and keeps the active site when it is still listed.
        /// </summary>
        public static async Task ReloadActiveSubscription()
        {
            if (string.IsNullOrWhiteSpace(ActiveSubUrl)) return;
            var config = await CatVod.LoadSubscriptionAsync(ActiveSubUrl, true);
            if (config?.Sites == null || config.Sites.Count == 0) return;

            var activeKey = ActiveSite?.Key;
            Sites = config.Sites;
            LoadMediaServers();
            ActiveSite = Sites.FirstOrDefault(s => s.Key == activeKey) ?? Sites.FirstOrDefault();
            SaveSites();
            SaveSelectedHomeSiteKey();
            NotifySubscriptionsChanged();
        }

        public static void SaveSelectedHomeSiteKey()
        {
            Settings.SetActiveSiteKey(ActiveSite?.Key ?? string.Empty);
        }

        /// <summary>Stores the shared state: subscriptions, the active subscription, its sites and the active site.</summary>
        public static void SaveSettings()
        {
            Settings.SaveSubscriptions(Subscriptions);
            Settings.SetActiveSubUrl(ActiveSubUrl);
            SaveSites();
            SaveSelectedHomeSiteKey();
        }

        /// <summary>Stores the sites and the active site of a newly activated subscription and tells the listeners.</summary>
        public static void SaveSiteStructure()
        {
            SaveSites();
            SaveSelectedHomeSiteKey();
            NotifySubscriptionsChanged();
        }

        /// <summary>Stores the subscription's own sites; media-server sites are rebuilt from their settings.</summary>
        public static void SaveSites()
        {
            LoadMediaServers();
            Settings.SaveSiteSources(Sites.Where(s => !SiteService.IsMediaSite(s)).ToList());
        }

        /// <summary>Rebuilds the media-server sites from the saved servers and tells the listeners.</summary>
        public static void LoadMediaServersFromSettings()
        {
            NotifySitesChanged();
        }

        private static void LoadMediaServers()
        {
            var sites = Sites.Where(s => !SiteService.IsMediaSite(s)).ToList();
            foreach (var server in Settings.LoadMediaServers().Where(s => s.IsEnabled))
            {
                sites.Add(new SiteSource
                {
                    Key = SiteService.MediaSiteKeyPrefix + server.Id,
                    Name = server.DisplayName,
                    Type = 10,
                    Api = server.Url,
                    Ext = server.Id,
                    Icon = server.EffectiveIcon,
                });
            }
            Sites = sites;
            // The active media site is swapped for its rebuilt copy, or dropped with its server.
            if (ActiveSite != null && SiteService.IsMediaSite(ActiveSite))
                ActiveSite = Sites.FirstOrDefault(s => s.Key == ActiveSite.Key) ?? Sites.FirstOrDefault();
        }

        private static void LoadHistory()
        {
            var history = Settings.LoadHistory(ActiveSubUrl);
            lock (History)
            {
                History.Clear();
                History.AddRange(history);
            }
        }
    }
}
