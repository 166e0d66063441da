/*
 * Tests SiteService, reached through WinUIApp.CatVod, against a VodStub HTTP server that answers
 * from the vod.json data. Most tests first load the stub's subscription and store its sites in the
 * static WinUIApp.Sites, which the search tests then pass back in. Because that state is static
 * and shared, these tests depend on the assembly-wide setting that runs tests one at a time. The
 * cases cover subscriptions from a URL and from a local file, home and category pages, detail and
 * play URLs, aggregate search with and without cancellation, and a script site answered through
 * Node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.Stubs;
using WinUIApp = CatPawPlayer.WinUI.App;
using CatPawPlayer.WinUI.Models;
using Xunit;

namespace CatPawPlayer.Tests
{
    public class SiteServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts its own stub here and
        /// Dispose stops it.
        /// </summary>
        private readonly VodStub _vod = (VodStub)new VodStub(TestData.StubData("vod.json")).Start();

        public void Dispose() => _vod.Dispose();

        /// <summary>
        /// Loading the subscription and assigning WinUIApp.Sites must happen before any call that
        /// needs a site; First throws if the data has no "demo" site.
        /// </summary>
        private async Task<SiteSource> LoadDemoSiteAsync()
        {
            var config = await WinUIApp.CatVod.LoadSubscriptionAsync(_vod.SubscriptionUrl, true);
            WinUIApp.Sites = config.Sites;
            return WinUIApp.Sites.First(s => s.Key == "demo");
        }

        [Fact]
        public async Task SubscriptionLoadsFromUrlAndFromLocalFile()
        {
            var fromUrl = await WinUIApp.CatVod.LoadSubscriptionAsync(_vod.SubscriptionUrl, true);
            // The local file opens with a // comment line and has a trailing comma after its last
            // site, so the loader must accept both; its ext object comes back as compact JSON
            // text.
            var file = TestData.TempFile("sub.json", "// 本地订阅\n{\"sites\":[{\"key\":\"local\",\"name\":\"本地\",\"type\":1,\"api\":\"" + _vod.BaseUrl + "/api/demo\",\"searchable\":0,\"ext\":{\"k\":1}},]}");
            // The path is wrapped in quotes, and NormalizeLocalPath must strip them before the
            // loader sees it.
            var fromFile = await WinUIApp.CatVod.LoadSubscriptionAsync(SiteService.NormalizeLocalPath("\"" + file + "\""), true);

            Assert.Equal(new[] { "demo", "demo2" }, fromUrl.Sites.Select(s => s.Key));
            var local = Assert.Single(fromFile.Sites);
            Assert.Equal((0, "{\"k\":1}"), (local.Searchable, local.Ext));
        }

        [Fact]
        public async Task UnreadableSubscriptionGivesNoSites()
        {
            // A file missing on the server gives null rather than an empty config, and text that
            // is not a path normalizes to an empty string.
            Assert.Null(await WinUIApp.CatVod.LoadSubscriptionAsync(_vod.BaseUrl + "/missing.json", true));
            Assert.Equal(string.Empty, SiteService.NormalizeLocalPath("not a path"));
        }

        [Fact]
        public async Task HomeAndFilteredCategoryPage()
        {
            var site = await LoadDemoSiteAsync();

            var home = await WinUIApp.CatVod.HomeAsync(site);
            // Category "1", page 2, filtered by year 2024; the empty "area" value is passed along
            // as well. A total of 3 over 2 pages leaves one item, m4, on page 2.
            var page2 = await WinUIApp.CatVod.CategoryAsync(site, "1", 2, new Dictionary<string, string> { ["year"] = "2024", ["area"] = "" });

            Assert.Equal(new[] { "电影", "剧集" }, home.Class.Select(c => c.TypeName));
            Assert.Equal("year", Assert.Single(home.Filters["1"]).Key);
            Assert.Equal(2, home.List.Count);
            Assert.Equal((2, 2, 3), (page2.Page, page2.PageCount, page2.Total));
            Assert.Equal("m4", Assert.Single(page2.List).VodId);
        }

        [Fact]
        public async Task DetailWithTwoLinesAndItsPlayUrl()
        {
            var site = await LoadDemoSiteAsync();

            var detail = await WinUIApp.CatVod.GetDetailAsync(site, "s1");
            var play = await WinUIApp.CatVod.GetPlayUrlAsync(site, "线路二", "s1-b2");

            Assert.Equal(("长街故事", "demo"), (detail.VodName, detail.SiteKey));
            // The detail carries two play lines, so splitting on the separator gives 2 parts.
            Assert.Equal(2, detail.VodPlayUrl.Split("HX").Length);
            Assert.Equal(_vod.BaseUrl + "/media/s1-b2.m3u8", play.Url);
            Assert.Equal(_vod.BaseUrl + "/", play.Header["Referer"]);
        }

        [Fact]
        public async Task EpisodeWithoutPlayAnswerPlaysItsOwnAddress()
        {
            var site = await LoadDemoSiteAsync();

            // These ids have no play answer from the site, so the id is used as the address: a
            // media file comes back with Parse 0 and a page address with Parse 1.
            var direct = await WinUIApp.CatVod.GetPlayUrlAsync(site, "线路一", "http://127.0.0.1:1/v.mp4");
            var page = await WinUIApp.CatVod.GetPlayUrlAsync(site, "线路一", "http://127.0.0.1:1/play/7");

            Assert.Equal(("http://127.0.0.1:1/v.mp4", 0), (direct.Url, direct.Parse));
            Assert.Equal(1, page.Parse);
        }

        [Fact]
        public async Task AggregateSearchHandsOnEachSitesBatch()
        {
            await LoadDemoSiteAsync();
            var batches = new List<AggregateSearchResult>();

            // The lock keeps the list consistent in case batches arrive on different threads.
            await WinUIApp.CatVod.SearchAggregateAsync(WinUIApp.Sites, "星", r => { lock (batches) batches.Add(r); }, CancellationToken.None);

            // Batches are ordered by site key because their arrival order is not fixed; each site
            // hands on one batch of its own matches.
            Assert.Equal(new[] { ("demo", 3), ("demo2", 1) }, batches.OrderBy(b => b.SiteKey).Select(b => (b.SiteKey, b.List.Count)));
            Assert.Equal("演示站二", batches.Single(b => b.SiteKey == "demo2").SiteName);
        }

        [Fact]
        public async Task CancelledSearchHandsOnNothing()
        {
            await LoadDemoSiteAsync();
            var batches = 0;
            using var cts = new CancellationTokenSource();
            // The token is cancelled before the search starts, so no site may hand on a batch.
            cts.Cancel();

            await WinUIApp.CatVod.SearchAggregateAsync(WinUIApp.Sites, "星", r => batches++, cts.Token);

            Assert.Equal(0, batches);
        }

        [Fact]
        public async Task ScriptSiteAnswersThroughNodeUntilDisposed()
        {
            var script = System.IO.Path.Combine(AppContext.BaseDirectory, "node", "vod-site.js");
            // Backslashes are doubled so a Windows path stays valid inside the JSON string.
            var file = TestData.TempFile("node-sub.json", "{\"sites\":[{\"key\":\"js\",\"name\":\"脚本站\",\"type\":3,\"api\":\"" + script.Replace("\\", "\\\\") + "\"}]}");
            var site = Assert.Single((await WinUIApp.CatVod.LoadSubscriptionAsync(file, true)).Sites);
            site.ApiBase = "http://127.0.0.1:1"; // as stored with the sites by an earlier run, its process gone

            // HomeAsync must notice the dead ApiBase, start the script through Node and store the
            // new port in ApiBase, which is read below.
            var home = await WinUIApp.CatVod.HomeAsync(site);

            Assert.Equal("m1", home.List[0].VodId);
            var port = new Uri(site.ApiBase).Port;
            Assert.True(IsListening(port));
            // Disposing NodeHost must stop the Node process, so its port stops accepting
            // connections.
            WinUIApp.NodeHost.Dispose();
            Assert.False(IsListening(port));
        }

        /// <summary>
        /// Any exception from the connect attempt, such as a refused connection, counts as not
        /// listening.
        /// </summary>
        private static bool IsListening(int port)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                client.Connect(System.Net.IPAddress.Loopback, port);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
