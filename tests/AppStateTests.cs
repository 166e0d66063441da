using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CatPawPlayer.WinUI;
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
            App.Settings.SaveSubscriptions(new List<SubscriptionItem> { new() { Name = "订阅", Url = subUrl, IsActive = true } });
            App.Settings.SetActiveSubUrl(subUrl);
            App.Settings.SaveSiteSources(new List<SiteSource> { new() { Key = "a", Name = "甲", Api = "http://127.0.0.1:1/a" }, new() { Key = "b", Name = "乙", Api = "http://127.0.0.1:1/b" } });
            App.Settings.SetActiveSiteKey("b");
            App.Settings.SaveHistory(new List<HistoryItem> { new() { SiteKey = "b", VodId = "v9", VodName = "看过的" } }, subUrl);
            App.Settings.SaveVods(new List<VodItem> { new() { VodId = "f1", VodName = "收藏的" } });
            App.Settings.UpsertMediaServer(new MediaServerConfig { Id = "srv", Name = "家里", Url = "http://127.0.0.1:1" });
            App.Settings.UpsertMediaServer(new MediaServerConfig { Id = "off", Name = "停用", Url = "http://127.0.0.1:2", IsEnabled = false });

            await App.LoadFromStorageAsync();

            Assert.Equal(subUrl, Assert.Single(App.Subscriptions).Url);
            Assert.Equal(subUrl, App.ActiveSubUrl);
            // The stored sites come first, then the enabled media servers as "media__" sites.
            Assert.Equal(new[] { "a", "b", "media__srv" }, App.Sites.Select(s => s.Key));
            Assert.Equal(10, App.Sites[2].Type);
            Assert.Equal("b", App.ActiveSite.Key);
            Assert.Equal("v9", Assert.Single(App.History).VodId);
            Assert.Equal("f1", Assert.Single(App.Favorites).VodId);

            App.Settings.RemoveMediaServer("srv");
            App.Settings.RemoveMediaServer("off");
        }

        [Fact]
        public void NotifiersRaiseTheirEventsOnce()
        {
            int sites = 0, subscriptions = 0;
            void OnSites() => sites++;
            void OnSubscriptions() => subscriptions++;
            App.ActiveSiteChanged += OnSites;
            App.ActiveSubscriptionChanged += OnSubscriptions;
            try
            {
                App.NotifySitesChanged();
                App.NotifySubscriptionsChanged();
            }
            finally
            {
                App.ActiveSiteChanged -= OnSites;
                App.ActiveSubscriptionChanged -= OnSubscriptions;
            }
            Assert.Equal((1, 1), (sites, subscriptions));
        }

        [Fact]
        public void SwitchingSubscriptionSwitchesHistory()
        {
            App.Settings.SaveHistory(new List<HistoryItem> { new() { SiteKey = "x", VodId = "other" } }, "http://127.0.0.1:1/other.json");
            App.ActiveSubUrl = "http://127.0.0.1:1/other.json";

            App.NotifySubscriptionsChanged();

            Assert.Equal("other", Assert.Single(App.History).VodId);
        }
    }
}
