// Jobs that talk to servers this machine can't have, run against the stand-ins in stubs/Servers:
// a media server saved in the settings and browsed as a "media__<id>" site through App.CatVod,
// a title enriched from TMDB through MetadataCache, and danmaku comments through DanmakuClient as
// PlayerPage creates it. Settings point each job at its stand-in on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.Stubs;
using CatPawPlayer.WinUI.Models;
using Resources2;
using Xunit;
using WinApp = CatPawPlayer.WinUI.App;

namespace CatPawPlayer.Tests
{
    /// <summary>
    /// Drives the app's own clients against three local stub servers that a class fixture starts
    /// once and xUnit hands to every test through the constructor, so all tests share the same
    /// running servers and the playback reports the media stub has collected. Before each job the
    /// test writes the app's shared settings store: the listing, detail, search and playback tests
    /// go through AddServerAsync, which signs in, saves the server and rebuilds the site list,
    /// while the metadata and danmaku tests save their stub's URL before calling the client.
    /// Expected names, ids and counts are the contents of the stubs' data files.
    /// </summary>
    public class ServerStandInTests : IClassFixture<ServerStandInTests.StandIns>
    {
        /// <summary>The three stand-ins, started once for the class from their data files.</summary>
        public sealed class StandIns : IDisposable
        {
            public MediaServerStub Media { get; }
            public TmdbStub Tmdb { get; }
            public DanmakuStub Danmaku { get; }

            public StandIns()
            {
                // MediaServerStub reads its data file in its constructor, so a missing or
                // malformed file throws here and fails the fixture, and with it every test of the
                // class.
                Media = new MediaServerStub(DataFile("media.json"));
                Media.Start();
                Tmdb = new TmdbStub(DataFile("tmdb.json"));
                Tmdb.Start();
                Danmaku = new DanmakuStub(DataFile("danmaku.json"));
                Danmaku.Start();
            }

            /// <summary>
            /// The data files are looked for in a data folder next to the test assembly, not in the
            /// source tree.
            /// </summary>
            private static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

            /// <summary>
            /// xUnit calls this once, after the last test of the class has run.
            /// </summary>
            public void Dispose()
            {
                Media.Dispose();
                Tmdb.Dispose();
                Danmaku.Dispose();
            }
        }

        // Values of stubs/Servers/data/media.json.
        private const string Token = "tok-alice-7f3a";

        private readonly StandIns _s;

        /// <summary>
        /// xUnit passes the same fixture instance to every test of the class, so state the stubs
        /// keep, such as playback reports, carries over between tests.
        /// </summary>
        public ServerStandInTests(StandIns standIns) => _s = standIns;

        /// <summary>
        /// Only the password varies between callers; AccessToken and UserId stay unset until a
        /// connection test fills them.
        /// </summary>
        private MediaServerConfig NewServer(string password) => new MediaServerConfig
        {
            ServerType = "Emby",
            Name = "Stand-in",
            Url = _s.Media.BaseUrl,
            Username = "alice",
            Password = password,
        };

        /// <summary>
        /// A server added as the settings page does it: the connection test fills its token and
        /// user id, it is saved, and App turns the saved servers into "media__&lt;id&gt;" sites.
        /// </summary>
        private async Task<(MediaServerConfig server, SiteSource site)> AddServerAsync(string password = "wonderland", string token = null)
        {
            // The token is set before the connection test so the token-only case has something to
            // present in place of a password.
            var server = NewServer(password);
            server.AccessToken = token;
            var test = await MediaServerClient.Instance.TestConnectionAsync(server);
            Assert.True(test.ok, test.msg);
            // Whatever the test returned replaces the token and user id given, so the saved server
            // always carries the values the stub handed out.
            server.AccessToken = test.accessToken;
            server.UserId = test.userId;
            // Saving must come before the reload, since LoadMediaServersFromSettings builds the
            // sites from the saved servers; in the other order the lookup below finds no site.
            WinApp.Settings.UpsertMediaServer(server);
            WinApp.LoadMediaServersFromSettings();
            // First throws when no site has the key, which fails the test before any browsing; the
            // key uses server.Id as it stands after UpsertMediaServer.
            var site = WinApp.Sites.First(s => s.Key == "media__" + server.Id);
            return (server, site);
        }

        [Fact]
        public async Task MediaServer_ConnectionTest_WithGoodPassword_SignsInAndReadsServerInfo()
        {
            // A fresh server each time, never saved, so the result shows only what sign-in and the
            // system info request returned.
            var result = await MediaServerClient.Instance.TestConnectionAsync(NewServer("wonderland"));

            Assert.True(result.ok, result.msg);
            Assert.Equal(Token, result.accessToken);
            Assert.Equal("u-alice", result.userId);
            Assert.Equal("Stand-in Media", result.name);
            Assert.Equal("4.8.10.0", result.version);
        }

        [Fact]
        public async Task MediaServer_ConnectionTest_WithWrongPassword_FailsWithoutToken()
        {
            // The stub answers 401 for a name and password pair it does not hold, and the message
            // is expected to carry that status.
            var result = await MediaServerClient.Instance.TestConnectionAsync(NewServer("not-the-password"));

            Assert.False(result.ok);
            Assert.Contains("401", result.msg);
            // On failure the token and user id come back as empty strings, not null.
            Assert.Equal("", result.accessToken);
            Assert.Equal("", result.userId);
        }

        [Fact]
        public async Task MediaServer_Home_ListsLibrariesWithFirstPageOfTheFirst()
        {
            var (_, site) = await AddServerAsync();

            var home = await WinApp.CatVod.HomeAsync(site);

            // Libraries appear in the order the stub's Views lists them, which is their order in
            // media.json.
            Assert.Equal(new[] { "Movies", "Shows" }, home.Class.Select(c => c.TypeName));
            Assert.Equal(new[] { "lib-movies", "lib-shows" }, home.Class.Select(c => c.TypeId));
            // 24 items is the first page; the total of 27 is the count the stub reports for the
            // whole listing, not the page size.
            Assert.Equal(24, home.List.Count);
            Assert.Equal(27, home.Total);
            // Newest first, as the client asks.
            Assert.Equal("Velvet Static", home.List[0].VodName);
        }

        [Fact]
        public async Task MediaServer_AddedWithTokenOnly_ListsItsLibraries()
        {
            // No password: the connection test has only the stored token to go on, and the stub
            // accepts a user's token on every request but sign-in.
            var (_, site) = await AddServerAsync(password: null, token: Token);

            var home = await WinApp.CatVod.HomeAsync(site);

            Assert.Equal(new[] { "lib-movies", "lib-shows" }, home.Class.Select(c => c.TypeId));
        }

        [Fact]
        public async Task MediaServer_Category_SecondPageHoldsTheRest()
        {
            var (_, site) = await AddServerAsync();

            // With 24 per page as the home list shows, page 2 starts at item 25 of 27, so it holds
            // 27 − 24 = 3 items and PageCount is 27 / 24 rounded up, 2.
            var page = await WinApp.CatVod.CategoryAsync(site, "lib-movies", 2, null);

            Assert.Equal(2, page.Page);
            Assert.Equal(2, page.PageCount);
            Assert.Equal(27, page.Total);
            Assert.Equal(new[] { "The Quiet Orchard", "Paper Moon Road", "Harbor Lights" }, page.List.Select(v => v.VodName));
            // Each item is tagged with the key of the site it came from, which later detail calls
            // use to reach the same server.
            Assert.All(page.List, v => Assert.Equal(site.Key, v.SiteKey));
        }

        [Fact]
        public async Task MediaServer_MovieDetail_HasCastDirectorAndStream()
        {
            var (_, site) = await AddServerAsync();
            // Harbor Lights is one of the three movies on the second page, so the detail is read
            // with the id the listing gave.
            var listed = (await WinApp.CatVod.CategoryAsync(site, "lib-movies", 2, null)).List.Single(v => v.VodName == "Harbor Lights");

            // The stub's single-item route always includes People, which the cast, director and
            // roles below are built from.
            var detail = await WinApp.CatVod.GetDetailAsync(site, listed.VodId);

            Assert.NotNull(detail);
            Assert.Equal(new[] { "Mara Voss", "Theo Lind" }, detail.ActorList.Select(a => a.Name));
            Assert.Equal(new[] { "Keeper Anna", "Pilot Jonas" }, detail.ActorList.Select(a => a.Role));
            Assert.Equal("Ilse Brandt", detail.VodDirector);
            // The item's production countries are joined with " / ".
            Assert.Equal("Norway / Denmark", detail.VodArea);
            // The literal "$" ends the episode name; the URL after it is built from the base URL,
            // item id m01, the stub's media source id "ms-m01", Static=true and the token as
            // api_key.
            Assert.EndsWith($"${_s.Media.BaseUrl}/Videos/m01/stream.mkv?MediaSourceId=ms-m01&Static=true&api_key={Token}", detail.VodPlayUrl);
        }

        [Fact]
        public async Task MediaServer_SeriesDetail_HasOneLinePerSeasonWithItsEpisodes()
        {
            var (_, site) = await AddServerAsync();
            var listed = (await WinApp.CatVod.CategoryAsync(site, "lib-shows", 1, null)).List.Single(v => v.VodName == "Harbor Watch");

            var detail = await WinApp.CatVod.GetDetailAsync(site, listed.VodId);

            // Each season becomes a play source; sources are joined with "$$$" and named after the
            // seasons.
            Assert.Equal("Season 1$$$Season 2", detail.VodPlayFrom);
            var lines = detail.VodPlayUrl.Split("$$$");
            Assert.Equal(2, lines.Length);
            // Episodes of a season are joined with '#': two in the first season, one in the
            // second.
            var firstSeason = lines[0].Split('#');
            Assert.Equal(2, firstSeason.Length);
            Assert.EndsWith($"{_s.Media.BaseUrl}/Videos/s01-1-2/stream.mkv?MediaSourceId=ms-s01-1-2&Static=true&api_key={Token}", firstSeason[1]);
            Assert.Single(lines[1].Split('#'));
        }

        [Fact]
        public async Task MediaServer_Search_FindsItemsOfEveryLibrary()
        {
            var (_, site) = await AddServerAsync();
            var batches = new ConcurrentQueue<AggregateSearchResult>();

            // The callback is a ConcurrentQueue's Enqueue, so batches delivered from other threads
            // are added without a lock.
            await WinApp.CatVod.SearchAggregateAsync(new List<SiteSource> { site }, "harbor", batches.Enqueue, CancellationToken.None);

            // With no ParentId the stub's search matches names across every library,
            // case-insensitively; the names are sorted because the test does not rely on batch or
            // item order.
            var found = batches.Where(b => b.SiteKey == site.Key).SelectMany(b => b.List).Select(v => v.VodName).OrderBy(n => n);
            Assert.Equal(new[] { "Harbor Lights", "Harbor Watch" }, found);
        }

        [Fact]
        public async Task MediaServer_PlaybackProgress_IsRecordedByTheServer()
        {
            var (server, _) = await AddServerAsync();

            // As MpvLauncher reports it when an external player ends: server id, item id, seconds.
            await MediaServerClient.Instance.ReportPlaybackProgressAsync(server.Id, "m02", 90.5);

            // Seconds become ticks of 100 ns: 90.5 s × 10,000,000 = 905,000,000; the stub records
            // the user of the token the client sent for this server id.
            Assert.Contains(_s.Media.PlaybackReports, r => r.UserId == "u-alice" && r.ItemId == "m02" && r.PositionTicks == 905_000_000);

            // A pause with its position goes to the same progress endpoint.
            await MediaServerClient.Instance.ReportPlaybackStateAsync(server.Id, "m02", 120, 1800, true);
            // 120 s × 10,000,000 = 1,200,000,000 ticks; Contains is used because the report list
            // keeps every report of earlier calls and tests.
            Assert.Contains(_s.Media.PlaybackReports, r => r.ItemId == "m02" && r.PositionTicks == 1_200_000_000 && r.IsPaused == true);
        }

        /// <summary>
        /// Saved into the shared settings store, which MetadataCache is expected to read; the
        /// provider value is whatever LocalizedStrings.Qy() gives.
        /// </summary>
        private void PointMetadataAtTmdbStandIn()
        {
            var settings = WinApp.Settings.LoadSettings();
            settings.MetadataProvider = LocalizedStrings.Qy();
            settings.TmdbApiKey = "tmdb-standin-key";
            settings.TmdbApiBaseUrl = _s.Tmdb.ApiBaseUrl;
            WinApp.Settings.SaveSettings(settings);
        }

        [Fact]
        public async Task Metadata_KnownTitle_TakesPosterRatingAndYearFromTmdb()
        {
            PointMetadataAtTmdbStandIn();
            var vod = new VodItem { VodId = "v1", VodName = "Salt Harbor", VodPic = "http://site.invalid/salt.jpg" };

            var enriched = await MetadataCache.Instance.EnrichVodItemAsync(vod, false);

            // The poster path from the stub is joined to the image base that LocalizedStrings.zT()
            // gives, replacing the site's own picture.
            Assert.Equal(LocalizedStrings.zT() + "/salt-harbor-poster.jpg", enriched.VodPic);
            // The rating is compared as text, formatted with the numeric format string
            // LocalizedStrings.TA() gives.
            Assert.Equal(7.9.ToString(LocalizedStrings.TA()), enriched.VodDoubanRate);
            Assert.Equal("2016", enriched.VodYear);
            Assert.Equal("Ada Quill", enriched.VodDirector);
        }

        [Fact]
        public async Task Metadata_UnknownTitle_IsLeftAsItWas()
        {
            PointMetadataAtTmdbStandIn();
            var vod = new VodItem { VodId = "v2", VodName = "Velvet Sky", VodPic = "http://site.invalid/sky.jpg", VodYear = "2001", VodDoubanRate = "6.1" };

            var enriched = await MetadataCache.Instance.EnrichVodItemAsync(vod, false);

            // A title the stub does not know leaves every field as the site gave it and adds no
            // logo.
            Assert.Equal("http://site.invalid/sky.jpg", enriched.VodPic);
            Assert.Equal("6.1", enriched.VodDoubanRate);
            Assert.Equal("2001", enriched.VodYear);
            Assert.Null(enriched.VodLogo);
        }

        private AppSettings PointDanmakuAtStandIn()
        {
            var settings = WinApp.Settings.LoadSettings();
            settings.DanmakuApiUrl = _s.Danmaku.BaseUrl;
            settings.DanmakuApiUrl2 = string.Empty;
            WinApp.Settings.SaveSettings(settings);
            return WinApp.Settings.LoadSettings();
        }

        [Fact]
        public async Task Danmaku_EpisodeComments_AreFetchedInTimeOrderAndWrittenAsAss()
        {
            var settings = PointDanmakuAtStandIn();

            var result = await new DanmakuClient().GetCommentsAsync("Harbor Watch", "第1集", settings.DanmakuApiUrl, settings.DanmakuApiUrl2);

            // Comments come back sorted by time, whatever their order in the data file.
            Assert.Equal(new[] { "first!", "great opening", "the fog again" }, result.Items.Select(c => c.Text));
            Assert.Equal(3.5, result.Items[0].Time);
            // "first!" carries mode 5 and is the one dropped when top comments are hidden below,
            // so mode 5 is what ExportAssFile treats as top.
            Assert.Equal(5, result.Items[0].Mode);
            Assert.Equal("#FF0000", result.Items[0].ColorHex);

            // As PlayerPage lays the comments out for the player: one ASS file, top comments left
            // out when they are filtered.
            var all = System.IO.File.ReadAllText(DanmakuClient.ExportAssFile(result.Items));
            var noTop = System.IO.File.ReadAllText(DanmakuClient.ExportAssFile(result.Items, hideTop: true));
            Assert.All(result.Items, c => Assert.Contains(c.Text, all));
            Assert.DoesNotContain("first!", noTop);
            Assert.Contains("the fog again", noTop);
        }

        [Fact]
        public async Task Danmaku_PickedSearchResult_LoadsThatEpisodesComments()
        {
            var settings = PointDanmakuAtStandIn();
            var client = new DanmakuClient();

            // PlayerPage's danmaku search, then a picked result: its episode id is the match the comments load by.
            var results = await client.SearchEpisodesAsync("Harbor", settings.DanmakuApiUrl, settings.DanmakuApiUrl2);
            // Single fails the test if no result, or more than one, has a title starting with
            // "第2话".
            var picked = results.Single(r => r.EpisodeTitle.StartsWith("第2话"));
            var comments = await client.GetCommentsByEpisodeIdAsync(picked.EpisodeId, settings.DanmakuApiUrl, settings.DanmakuApiUrl2);

            Assert.Equal("where is the boat", comments.Items.First().Text);
        }

        [Fact]
        public async Task Danmaku_MissingEpisode_GivesEmptyList()
        {
            var settings = PointDanmakuAtStandIn();

            // A title the stub has no comments for gives an empty Items list rather than null or
            // an exception.
            var result = await new DanmakuClient().GetCommentsAsync("Velvet Sky", "第1集", settings.DanmakuApiUrl, settings.DanmakuApiUrl2);

            Assert.Empty(result.Items);
        }
    }
}
