// Live TV: the channels and categories IptvPage lists, read through the non-UI part of the page
// (IptvPage.LoadChannelsAsync and its grouping) from live sources saved in App.Settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.Stubs;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Pages;
using Xunit;
using LocalizedStrings = Resources2.LocalizedStrings;
using WinUIApp = CatPawPlayer.WinUI.App;

namespace CatPawPlayer.Tests
{
    public class IptvTests
    {
        private static readonly string PlaylistFile = Path.Combine(AppContext.BaseDirectory, "data", "live.m3u");
        private static string ChannelsCacheFile => Path.Combine(LocalDataStore.DataDirectory, LocalizedStrings.TE());

        /// <summary>Saves the sources, makes the last one active and removes any channel cache.</summary>
        private static void UseLiveSources(params string[] urls)
        {
            var sources = urls.Select((url, i) => new LiveSourceItem { Name = "source " + i, Url = url }).ToList();
            WinUIApp.Settings.SaveLiveSources(sources);
            WinUIApp.Settings.SetActiveLiveSourceId(sources[^1].Id);
            if (File.Exists(ChannelsCacheFile)) File.Delete(ChannelsCacheFile);
        }

        private static string ClosedPortUrl() => $"http://127.0.0.1:{StubServer.FreePort()}/live.m3u";

        [Fact]
        public async Task ActiveLiveSourceIsListedByCategory()
        {
            using var stub = new LiveStub(PlaylistFile);
            stub.Start();
            // The first source is not the active one and is never read.
            UseLiveSources(ClosedPortUrl(), stub.PlaylistUrl);

            List<LiveChannelItem> channels = await IptvPage.LoadChannelsAsync();

            // The header with no stream line is dropped; the second stream line is a backup.
            Assert.Equal(new[] { "News One", "News Two", "Sports One", "Movies One" }, channels.Select(c => c.ChannelName));
            Assert.Single(channels[1].BackupUrls);
            // Channels with a blank group fall under the default live category; categories keep
            // the order of their first channel.
            Assert.Equal(new[] { LocalizedStrings.DefaultLiveCategory(), LocalizedStrings.ig() }, IptvPage.GroupCategories(channels));
            Assert.Equal(new[] { "News One", "News Two" },
                IptvPage.ChannelsInCategory(channels, LocalizedStrings.DefaultLiveCategory()).Select(c => c.ChannelName));
        }

        [Fact]
        public async Task UnreachableLiveSourceGivesNoChannels()
        {
            UseLiveSources(ClosedPortUrl());

            List<LiveChannelItem> channels = await IptvPage.LoadChannelsAsync();

            Assert.Empty(channels);
            Assert.Empty(IptvPage.GroupCategories(channels));
        }

        [Fact]
        public async Task LocalPlaylistFileIsRead()
        {
            UseLiveSources(PlaylistFile);

            List<LiveChannelItem> channels = await IptvPage.LoadChannelsAsync();

            Assert.Equal(4, channels.Count);
        }

        [Fact]
        public async Task ChannelCacheFromSettingsIsListedWithItsGuide()
        {
            // The settings page writes the active source's channels to the cache; the page lists
            // them from there without reading the source.
            UseLiveSources(ClosedPortUrl());
            var cached = new List<LiveChannelItem>
            {
                new LiveChannelItem
                {
                    ChannelName = "Cached One",
                    GroupName = null,
                    StreamUrl = "gL127.0.0.1/cached-one.m3u8",
                    EpgList = { new EpgProgramItem { TimeRange = "20:00-21:00", Title = "Evening News" } }
                }
            };
            File.WriteAllText(ChannelsCacheFile, JsonSerializer.Serialize(cached));
            try
            {
                List<LiveChannelItem> channels = await IptvPage.LoadChannelsAsync();

                Assert.Equal("Cached One", Assert.Single(channels).ChannelName);
                Assert.Equal("Evening News", Assert.Single(channels[0].EpgList).Title);
                Assert.Equal(new[] { LocalizedStrings.DefaultLiveCategory() }, IptvPage.GroupCategories(channels));
            }
            finally
            {
                File.Delete(ChannelsCacheFile);
            }
        }
    }
}
