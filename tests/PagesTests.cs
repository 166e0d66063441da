using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Pages;
using CatPawPlayer.WinUI.Services;
using Xunit;

namespace CatPawPlayer.Tests
{
    /// <summary>
    /// MainWindow's start-up (the licence/device guard and the disclaimer) and the rules the content
    /// pages hand to the app's non-UI classes; the window and pages cannot be created here.
    /// </summary>
    public class PagesTests
    {
        private static LocalDataStore Store => CatPawPlayer.WinUI.App.Settings;

        private const string DeviceA = "AN-1A2B-3C4D-5E6F-7081";
        private const string DeviceB = "AN-9F8E-7D6C-5B4A-3928";

        [Fact]
        public void AllowedDevicePassesTheGuardWithoutKey()
        {
            var config = new DeviceResponse { AllowedDevices = { " an-1a2b-3c4d-5e6f-7081 " } };

            Assert.True(RemoteGuardService.IsAuthorized(config, null, DeviceA));
            Assert.False(RemoteGuardService.IsAuthorized(config, null, DeviceB));
        }

        [Fact]
        public void ListedKeyPassesTheGuardOnAnyDevice()
        {
            var config = new DeviceResponse { ValidKeys = { "TEST-KEY-1" } };

            Assert.True(RemoteGuardService.IsAuthorized(config, "  test-key-1 ", DeviceA));
            Assert.True(RemoteGuardService.IsAuthorized(config, "TEST-KEY-1", DeviceB));
            Assert.False(RemoteGuardService.IsAuthorized(config, "TEST-KEY-2", DeviceA));
        }

        [Fact]
        public void DeviceBoundKeyPassesOnlyOnItsDevice()
        {
            var config = new DeviceResponse { DeviceKeys = { [DeviceA] = "BOUND-KEY" } };

            Assert.True(RemoteGuardService.IsAuthorized(config, " bound-key", DeviceA));
            Assert.False(RemoteGuardService.IsAuthorized(config, "BOUND-KEY", DeviceB));
        }

        [Fact]
        public void BlankKeyIsRefusedEvenWhereABlankKeyIsListed()
        {
            // A blank key is refused before any list is read.
            Assert.False(RemoteGuardService.IsAuthorized(new DeviceResponse { ValidKeys = { " " } }, " ", DeviceA));
        }

        [Fact]
        public void DeviceIdIsMadeOnceAndStored()
        {
            // The id keys are bound to, and the one the settings page shows and copies.
            var id = RemoteGuardService.GetDeviceId();

            Assert.Matches("^AN-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", id);
            Assert.Equal(id, Store.LoadSettings().DeviceId);
            Assert.Equal(id, RemoteGuardService.GetDeviceId());
        }

        [Fact]
        public async Task WithNoControlServerTheStoredDisabledStateStillStopsTheApp()
        {
            // Nothing here starts the preflight check, so no control server answers and the guard
            // decides from the stored state. Its kill action shows a message through user32, which
            // does not exist here: the attempt to load it shows that the action ran. The "silent"
            // action would end the test process, so a message action is stored.
            var saved = Store.LoadSettings();
            var disabled = Store.LoadSettings();
            disabled.IsRemotelyDisabled = true;
            disabled.RemoteDisabledAction = "message";
            disabled.RemoteDisabledMessage = "已停用";
            Store.SaveSettings(disabled);
            var loads = new ConcurrentQueue<string>();
            Func<Assembly, string, IntPtr> onResolving = (assembly, library) =>
            {
                if (assembly == typeof(RemoteGuardService).Assembly) loads.Enqueue(library);
                return IntPtr.Zero;
            };
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += onResolving;
            try
            {
                await RemoteGuardService.Instance.VerifyGuardsAsync(null);
            }
            finally
            {
                AssemblyLoadContext.Default.ResolvingUnmanagedDll -= onResolving;
                Store.SaveSettings(saved);
            }

            Assert.Contains("user32.dll", loads);
        }

        [Fact]
        public void DisclaimerIsShownUntilAgreed()
        {
            // MainWindow shows the first-run disclaimer whenever the stored version does not count.
            Assert.False(DisclaimerService.IsAgreed(null));
            Assert.False(DisclaimerService.IsAgreed("  "));
            Assert.True(DisclaimerService.IsAgreed(DisclaimerService.CurrentDisclaimerVersion));
            // Any agreement within the current major version counts.
            Assert.True(DisclaimerService.IsAgreed("3.2.1"));
            Assert.False(DisclaimerService.IsAgreed("2.9.0"));
            Assert.False(DisclaimerService.IsAgreed("30.0"));
        }

        [Fact]
        public void UnparsedSeasonIsSeasonOne()
        {
            // DetailPage gives season 1 or less the plain season label.
            Assert.Equal(1, MetadataCache.ParseSeasonNumber(null));
            Assert.Equal(1, MetadataCache.ParseSeasonNumber(" "));
            Assert.Equal(1, MetadataCache.ParseSeasonNumber("Movie"));
        }

        [Fact]
        public void HistoryEpisodeIsFoundByItsNameIgnoringCase()
        {
            // DetailPage finds the episode to resume this way; neither name carries a number.
            var episode = new EpisodeItem { Name = "Pilot", RawName = "The Pilot" };

            Assert.True(DetailPage.MatchesEpisode("pilot", episode));
            Assert.True(DetailPage.MatchesEpisode("THE PILOT", episode));
            Assert.False(DetailPage.MatchesEpisode("Finale", episode));
            Assert.False(DetailPage.MatchesEpisode(" ", episode));
        }

        [Fact]
        public void HistoryPageShowsOneEntryPerTitleTheNewestFirst()
        {
            var shown = LocalDataStore.DeduplicateHistory(new List<HistoryItem>
            {
                new() { Id = "1", SiteKey = "demo", VodId = "v1", EpName = "第1集", UpdatedAt = 10 },
                new() { Id = "2", SiteKey = "DEMO", VodId = "V1", EpName = "第3集", UpdatedAt = 30 },
                new() { Id = "3", SiteKey = "demo", VodName = "无编号", UpdatedAt = 20 },
            });

            Assert.Equal(new[] { "2", "3" }, shown.Select(h => h.Id));
        }

        [Fact]
        public void HomeCacheSurvivesAnEmptyFetch()
        {
            // HomePage shows the active site's cached list at once and caches each non-empty fetch.
            Store.SaveCachedVods("home-a", Enumerable.Range(1, 30).Select(i => new VodItem { VodId = "a" + i }).ToList());
            Store.SaveCachedVods("home-a", new List<VodItem>());
            Store.SaveCachedVods("home-b", new List<VodItem> { new() { VodId = "b1" } });

            var a = Store.LoadCachedVods("home-a");
            Assert.Equal(24, a.Count);
            Assert.Equal("a1", a[0].VodId);
            Assert.Equal("b1", Assert.Single(Store.LoadCachedVods("home-b")).VodId);
            Assert.Empty(Store.LoadCachedVods("home-c"));
        }

        [Fact]
        public void SearchHistoryKeepsOneEntryPerWordNewestFirst()
        {
            // SearchPage adds each search, removes a chip's word and reads the list back when shown.
            var history = new List<string>();
            Store.AddSearchHistory("Star", history);
            Store.AddSearchHistory("海", history);
            Store.AddSearchHistory("  star ", history);
            Store.AddSearchHistory(" ", history);
            Assert.Equal(new[] { "star", "海" }, Store.LoadSearchHistory());

            Store.RemoveSearchHistory("STAR", history);
            Assert.Equal(new[] { "海" }, Store.LoadSearchHistory());

            for (int i = 1; i <= 31; i++) Store.AddSearchHistory("w" + i, history);
            var kept = Store.LoadSearchHistory();
            Assert.Equal(30, kept.Count);
            Assert.Equal("w31", kept[0]);
        }
    }
}
