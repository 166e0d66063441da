using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using Xunit;

namespace CatPawPlayer.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// The property returns the app's single store each time, so these saves land in the data
        /// folder that TestData set up and that the other tests share.
        /// </summary>
        private static LocalDataStore Store => CatPawPlayer.WinUI.App.Settings;

        [Fact]
        public void SubscriptionsAndFavouritesAreStoredAndReadBack()
        {
            // Assert.Single below relies on SaveSubscriptions storing exactly the list given,
            // replacing what was there before.
            Store.SaveSubscriptions(new List<SubscriptionItem> { new() { Name = "主订阅", Url = "http://127.0.0.1:1/a.json", IsActive = true, SiteCount = 3 } });
            Store.SaveVods(new List<VodItem> { new() { VodId = "v1", VodName = "片名", SiteKey = "demo", Site = new SiteSource { Key = "demo" } } });

            var sub = Assert.Single(Store.LoadSubscriptions());
            Assert.Equal(("主订阅", "http://127.0.0.1:1/a.json", true, 3), (sub.Name, sub.Url, sub.IsActive, sub.SiteCount));
            var fav = Assert.Single(Store.LoadVods());
            Assert.Equal(("v1", "片名", "demo"), (fav.VodId, fav.VodName, fav.SiteKey));
            // The site is bound at run time only; favourites keep its key.
            Assert.Null(fav.Site);
        }

        [Fact]
        public void HistoryIsKeptPerSubscriptionAndDeduplicated()
        {
            var history = new List<HistoryItem>();
            // The history list passed in is the in-memory list; the third argument is the
            // subscription URL that keys the stored history.
            Store.AddHistoryItem(new HistoryItem { SiteKey = "demo", VodId = "v1", EpName = "第1集", UpdatedAt = 1 }, history, "http://127.0.0.1:1/one.json");
            // Same SiteKey and VodId as the entry above, so it replaces it: v1 appears once, with
            // episode 2 and progress 30.
            Store.AddHistoryItem(new HistoryItem { SiteKey = "demo", VodId = "v1", EpName = "第2集", Progress = 30, UpdatedAt = 2 }, history, "http://127.0.0.1:1/one.json");
            Store.AddHistoryItem(new HistoryItem { SiteKey = "demo", VodId = "v2", UpdatedAt = 3 }, history, "http://127.0.0.1:1/one.json");

            var one = Store.LoadHistory("http://127.0.0.1:1/one.json");
            // v2 comes first; here both the insertion order and UpdatedAt (3 against 2) put it
            // before v1.
            Assert.Equal(new[] { "v2", "v1" }, one.Select(h => h.VodId));
            Assert.Equal(("第2集", 30d), (one[1].EpName, one[1].Progress));
            Assert.All(one, h => Assert.Equal("http://127.0.0.1:1/one.json", h.SubUrl));
            // A subscription URL with no history gives an empty list, not null.
            Assert.Empty(Store.LoadHistory("http://127.0.0.1:1/unplayed.json"));
        }

        [Fact]
        public void TaggedPlaylistKeepsNamesAndBackupUrls()
        {
            // The playlist markers, line breaks and URL prefixes are hidden strings; under the
            // stand-in table each is its own name (iG = channel header, HQ = line break, gL = a
            // stream URL prefix).
            var text = "iG tvg-x,频道一HQgL//127.0.0.1/one.m3u8HQgL//127.0.0.1/one-b.m3u8HQiG,频道二HQgL//127.0.0.1/two.m3u8";
            // The second stream under the first channel becomes a backup URL, and a channel header
            // with no attributes before its comma still gives the name.
            var channels = PlaylistParser.ParsePlaylist(text);

            Assert.Equal(new[] { "频道一", "频道二" }, channels.Select(c => c.ChannelName));
            Assert.Equal("gL//127.0.0.1/one.m3u8", channels[0].StreamUrl);
            Assert.Equal(new[] { "gL//127.0.0.1/one-b.m3u8" }, channels[0].BackupUrls);
        }

        [Fact]
        public void PlainPlaylistCarriesGroupsForward()
        {
            // "im" marks a group line, "HQ" breaks lines, "gL" starts a stream URL.
            var text = "央视,imHQCCTV1,gL//127.0.0.1/1.m3u8#gL//127.0.0.1/1b.m3u8HQCCTV2,gL//127.0.0.1/2.m3u8HQ卫视,imHQ湖南,gL//127.0.0.1/3.m3u8HQ坏行,ftp://x";
            // A group line sets the group for the channels after it until the next group line; "#"
            // separates backup URLs, and the last line, whose URL lacks the stream prefix, yields
            // no channel.
            var channels = PlaylistParser.ParsePlaylist(text);

            Assert.Equal(new[] { ("CCTV1", "央视"), ("CCTV2", "央视"), ("湖南", "卫视") }, channels.Select(c => (c.ChannelName, c.GroupName)));
            Assert.Equal(new[] { "gL//127.0.0.1/1b.m3u8" }, channels[0].BackupUrls);
        }

        [Fact]
        public async Task StreamProberReadsHlsMasterPlaylist()
        {
            using var server = new FileServer().Add("/live/master.m3u8",
                "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1200000,RESOLUTION=1280x720,CODECS=\"avc1.64001f,mp4a.40.2\"\nlow/index.m3u8\n" +
                "#EXT-X-STREAM-INF:BANDWIDTH=6500000,RESOLUTION=3840x2160,FRAME-RATE=59.94,CODECS=\"hvc1.2.4.L150,mp4a.40.2\",VIDEO-RANGE=PQ\nhigh/index.m3u8\n");
            server.Start();

            // The variant with the highest bandwidth wins: 6500000 gives "6.5 Mbps", 3840x2160
            // gives "4K", 59.94 rounds to "60 FPS", PQ marks HDR, and its relative URI resolves
            // against /live/.
            var meta = await StreamProber.ProbeAsync(server.BaseUrl + "/live/master.m3u8");

            Assert.True(meta.IsMasterPlaylist);
            Assert.Equal(2, meta.Tracks.Count);
            Assert.Equal(server.BaseUrl + "/live/high/index.m3u8", meta.BestTrack.Url);
            Assert.Equal("4K", meta.PrimaryResolution);
            Assert.Equal("60 FPS", meta.FrameRateText);
            Assert.Equal("6.5 Mbps", meta.BitrateText);
            Assert.True(meta.HasHdr);

            // A master playlist past the 4 KB Range window is read whole, so a variant after it counts.
            var renditions = string.Concat(Enumerable.Range(1, 60).Select(i => $"#EXT-X-MEDIA:TYPE=SUBTITLES,GROUP-ID=\"subs\",NAME=\"Sub {i}\",URI=\"subs/{i}.m3u8\"\n"));
            // Each rendition line is about 75 bytes, so 60 of them come to over 4,600 bytes, and
            // both variants sit past the first 4 KB.
            server.Add("/live/big.m3u8", "#EXTM3U\n" + renditions + "#EXT-X-STREAM-INF:BANDWIDTH=1200000,RESOLUTION=1280x720\nlow/index.m3u8\n" +
                "#EXT-X-STREAM-INF:BANDWIDTH=6500000,RESOLUTION=3840x2160\nhigh/index.m3u8\n");
            var big = await StreamProber.ProbeAsync(server.BaseUrl + "/live/big.m3u8");
            Assert.Equal(server.BaseUrl + "/live/high/index.m3u8", big.BestTrack.Url);
        }

        [Fact]
        public void IconSourcesAreParsedFromJsonAndText()
        {
            // The icon with the relative URL "m.png" is dropped; the fallback name is not used
            // because the JSON has its own name.
            var json = IconSourceCatalog.ParseIconSourceContent("{\"name\":\"图标包\",\"icons\":[{\"name\":\"电影\",\"url\":\"https://127.0.0.1/m.png\",\"group\":\"影视\"},{\"name\":\"坏\",\"url\":\"m.png\"}]}", "备用名");
            // In the text form, "#" lines are skipped, and a comma or "|" separates name from URL,
            // including a URL that starts with "//".
            var text = IconSourceCatalog.ParseIconItems("# 注释\n剧集,https://127.0.0.1/t.png\n动漫|//127.0.0.1/a.png", "文本包");

            Assert.Equal("图标包", json.SourceName);
            var icon = Assert.Single(json.Icons);
            Assert.Equal(("电影", "影视"), (icon.Name, icon.Category));
            Assert.Equal(new[] { "剧集", "动漫" }, text.Select(i => i.Name));

            // A numeric type, as box-style configs carry, leaves the category empty and keeps the icon.
            var numeric = IconSourceCatalog.ParseIconSourceContent("{\"sites\":[{\"name\":\"剧\",\"logo\":\"https://127.0.0.1/t.png\",\"type\":3}]}", "备用名");
            Assert.Equal(("剧", ""), (Assert.Single(numeric.Icons).Name, numeric.Icons[0].Category));
        }
    }
}
