/*
 * Checks that the static App state is rebuilt from App.Settings and stays in step with it. Each
 * test writes subscriptions, sites, history, favourites or media servers through Settings. It then
 * calls LoadFromStorageAsync, NotifySitesChanged, SaveSettings or SaveSiteStructure and reads the
 * App properties back. The tests share App and its Settings store, so each one stores the data it
 * later asserts on. Subscriptions are loaded from temp files written by SubscriptionFile.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WinUIApp = CatPawPlayer.WinUI.App;
using CatPawPlayer.WinUI.Models;
using Xunit;

namespace CatPawPlayer.Tests
{
    public class AppStateTests
    {
        [Fact]
        public async Task StartUpRestoresTheStoredState()
        {
            const string subUrl = "http://127.0.0.1:1/sub.json";
            WinUIApp.Settings.SaveSubscriptions(new List<SubscriptionItem> { new() { Name = "订阅", Url = subUrl, IsActive = true } });
            WinUIApp.Settings.SetActiveSubUrl(subUrl);
            WinUIApp.Settings.SaveSiteSources(new List<SiteSource> { new() { Key = "a", Name = "甲", Api = "http://127.0.0.1:1/a" }, new() { Key = "b", Name = "乙", Api = "http://127.0.0.1:1/b" } });
            WinUIApp.Settings.SetActiveSiteKey("b");
            // History is stored per subscription URL. This entry belongs to subUrl, which is also
            // made the active URL above, so the load has to return it.
            WinUIApp.Settings.SaveHistory(new List<HistoryItem> { new() { SiteKey = "b", VodId = "v9", VodName = "看过的" } }, subUrl);
            WinUIApp.Settings.SaveVods(new List<VodItem> { new() { VodId = "f1", VodName = "收藏的" } });
            WinUIApp.Settings.SaveMediaServers(new List<MediaServerConfig> { new() { Id = "srv", Name = "家里", Url = "http://127.0.0.1:1" } });
            // This server is upserted after the save, so both servers are stored. Because it is
            // disabled, the assertions below expect it not to become a site.
            WinUIApp.Settings.UpsertMediaServer(new MediaServerConfig { Id = "off", Name = "停用", Url = "http://127.0.0.1:2", IsEnabled = false });

            await WinUIApp.LoadFromStorageAsync();

            Assert.Equal(subUrl, Assert.Single(WinUIApp.Subscriptions).Url);
            Assert.Equal(subUrl, WinUIApp.ActiveSubUrl);
            // The stored sites come first, then the enabled media servers as "media__" sites.
            Assert.Equal(new[] { "a", "b", "media__srv" }, WinUIApp.Sites.Select(s => s.Key));
            Assert.Equal(10, WinUIApp.Sites[2].Type);
            Assert.Equal("b", WinUIApp.ActiveSite.Key);
            Assert.Equal("v9", Assert.Single(WinUIApp.History).VodId);
            Assert.Equal("f1", Assert.Single(WinUIApp.Favorites).VodId);
        }

        /// <summary>
        /// Writes a subscription JSON holding one site whose key is also its name. It returns what
        /// TestData.TempFile gives, which the tests pass to LoadSubscriptionAsync.
        /// </summary>
        private static string SubscriptionFile(string name, string siteKey) =>
            TestData.TempFile(name, "{\"sites\":[{\"key\":\"" + siteKey + "\",\"name\":\"" + siteKey + "\",\"type\":1,\"api\":\"http://127.0.0.1:1/api\"}]}");

        [Fact]
        public async Task MediaServerSiteOutlivesASubscriptionSwitchAndGoesWithItsServer()
        {
            WinUIApp.Settings.SaveMediaServers(new List<MediaServerConfig> { new() { Id = "keep", Name = "书房", Url = "http://127.0.0.1:1" } });
            await WinUIApp.LoadFromStorageAsync();

            // The title bar's subscription switch: the loaded sites replace App.Sites, then the sites are announced.
            WinUIApp.Sites = (await WinUIApp.CatVod.LoadSubscriptionAsync(SubscriptionFile("switched.json", "s1"), true)).Sites;
            // The loaded subscription lists only s1, yet the media server's site is expected to be
            // appended after it once the sites are announced.
            WinUIApp.NotifySitesChanged();
            Assert.Equal(new[] { "s1", "media__keep" }, WinUIApp.Sites.Select(s => s.Key));

            // Settings' remove handler: the server is removed, then the settings are saved.
            WinUIApp.Settings.RemoveMediaServer("keep");
            WinUIApp.SaveSettings();
            // After SaveSettings, the removed server's site has to be gone without another load
            // from storage.
            Assert.Equal("s1", Assert.Single(WinUIApp.Sites).Key);
        }

        [Fact]
        public void HistoryFollowsTheActiveSubscription()
        {
            // The entry is stored only under the other subscription's URL. It can appear in
            // History only once that URL is the active one.
            WinUIApp.Settings.SaveHistory(new List<HistoryItem> { new() { SiteKey = "x", VodId = "other" } }, "http://127.0.0.1:1/other.json");

            // The title bar's switch sets the URL and announces only the sites.
            WinUIApp.ActiveSubUrl = "http://127.0.0.1:1/other.json";
            WinUIApp.NotifySitesChanged();

            Assert.Equal("other", Assert.Single(WinUIApp.History).VodId);
        }

        [Fact]
        public async Task AddedSubscriptionsSitesAreRestoredAtStart()
        {
            WinUIApp.Settings.SaveSiteSources(new List<SiteSource> { new() { Key = "old", Name = "旧", Api = "http://127.0.0.1:1/old" } });

            // Settings' add handler makes the new subscription's sites active, then stores them through App.
            WinUIApp.Sites = (await WinUIApp.CatVod.LoadSubscriptionAsync(SubscriptionFile("added.json", "new1"), false)).Sites;
            WinUIApp.ActiveSite = WinUIApp.Sites[0];
            // Stores the current Sites and ActiveSite, so the reload below has to bring back new1
            // in place of the site saved first.
            WinUIApp.SaveSiteStructure();

            await WinUIApp.LoadFromStorageAsync();

            Assert.Equal(("new1", "new1"), (WinUIApp.Sites.First().Key, WinUIApp.ActiveSite.Key));
        }
    }
}
