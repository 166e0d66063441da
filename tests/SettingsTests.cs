// Settings jobs whose logic runs outside the page. SettingsPage itself can't be created here (WinUI
// does not run), so each test drives the classes its handlers call, in the order they call them:
// App.Settings (LocalDataStore), App.CatVod, PlaylistParser, IconSourceCatalog, MediaServerClient.
// Where data passes through a hidden string (the playlist's line separator and URL prefix), the
// data uses that string's name, as the hidden-string stand-in returns it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using Xunit;
using LocalizedStrings = Resources2.LocalizedStrings;

// Inside CatPawPlayer.WinUI, App names the app's App class, as in the app's own files.
namespace CatPawPlayer.WinUI.Tests
{
    public class SettingsTests
    {
        private static string WriteFile(string name, string content) => CatPawPlayer.Tests.TestData.TempFile(name, content);

        /// <summary>A playlist in the plain "name,url" form, one line per channel.</summary>
        private static string Playlist(params string[] names)
        {
            // Lines are split on iF(); a stream URL must start with gL().
            return string.Join(LocalizedStrings.iF(), names.Select((n, i) => $"{n},{LocalizedStrings.gL()}stream{i}"));
        }

        [Fact]
        public void SettingSavedThroughAppSettingsIsReadBack()
        {
            // OnThemeChanged, OnDanmakuOpacityChanged and OnApiSettingsTextChanged: load, change, save.
            var s = App.Settings.LoadSettings();
            s.Theme = "Dark";
            s.DanmakuOpacity = Math.Clamp(55 / 100.0, 0.1, 1.0);
            s.SetPlayerPath(PlayerType.PotPlayer, @"C:\Players\PotPlayer.exe");
            s.SetPlayerPath(PlayerType.Vlc, @"C:\Players\vlc.exe");
            App.Settings.SaveSettings(s);
            // OnAppIconStyleClicked stores the style through its own setter.
            App.Settings.SetAppIconStyle("black");

            var store = new LocalDataStore();
            var back = store.LoadSettings();
            Assert.Equal("Dark", back.Theme);
            Assert.Equal(0.55, back.DanmakuOpacity, 3);
            // Each player type keeps its own path.
            Assert.Equal(@"C:\Players\PotPlayer.exe", back.GetPlayerPath(PlayerType.PotPlayer));
            Assert.Equal(@"C:\Players\vlc.exe", back.GetPlayerPath(PlayerType.Vlc));
            Assert.Equal("black", store.GetAppIconStyle());
        }

        [Fact]
        public async Task SubscriptionImportedFromFileIsStoredActiveAndDeleted()
        {
            // BtnSubLoad_Click with a local file path: the subscription is read through App.CatVod,
            // put first in App.Subscriptions, and stored with the active subscription URL. The page
            // has no export logic of its own: what it keeps is this storage, read back below.
            var url = WriteFile("subscription.json",
                "{\"sites\":[{\"key\":\"alpha\",\"name\":\"Alpha\",\"type\":1,\"api\":\"http://127.0.0.1:9/alpha\"}," +
                "{\"key\":\"beta\",\"name\":\"Beta\",\"type\":1,\"api\":\"http://127.0.0.1:9/beta\"}]}");

            var config = await App.CatVod.LoadSubscriptionAsync(url, false);
            Assert.NotNull(config);
            Assert.Equal(2, config.Sites.Count);

            var item = new SubscriptionItem { Name = "local", Url = url, SiteCount = config.Sites.Count };
            App.Subscriptions.Insert(0, item);
            App.Sites = config.Sites;
            App.ActiveSubUrl = url;
            App.ActiveSite = config.Sites.FirstOrDefault();
            App.Settings.SaveSubscriptions(App.Subscriptions);
            App.Settings.SetActiveSubUrl(url);

            var store = new LocalDataStore();
            var saved = store.LoadSubscriptions().Single(x => x.Url == url);
            Assert.Equal(2, saved.SiteCount);
            Assert.Equal(url, store.GetActiveSubUrl());

            // OnDeleteSubscriptionClick: removed from the list, the list saved, the URL removed.
            App.Subscriptions.Remove(item);
            App.Settings.SaveSubscriptions(App.Subscriptions);
            App.Settings.RemoveSubscription(item.Url);
            Assert.DoesNotContain(new LocalDataStore().LoadSubscriptions(), x => x.Url == url);
        }

        [Fact]
        public void LiveSourceIsAddedSwitchedAndRefreshed()
        {
            // BtnLoad_Click: the playlist (a local file, which the page reads from disk) is parsed,
            // and only a playlist with channels is stored, as the active source.
            var pathA = WriteFile("live-a.txt", Playlist("News", "Sports"));
            var pathB = WriteFile("live-b.txt", Playlist("Movies", "Music", "Kids"));

            string AddSource(string path)
            {
                var channels = PlaylistParser.ParsePlaylist(File.ReadAllText(path));
                Assert.NotEmpty(channels);
                var sources = App.Settings.LoadLiveSources();
                var created = new LiveSourceItem { Name = Path.GetFileNameWithoutExtension(path), Url = path, ChannelCount = channels.Count, UpdatedAt = DateTime.Now };
                sources.Add(created);
                App.Settings.SaveLiveSources(sources);
                App.Settings.SetActiveLiveSourceId(created.Id);
                return created.Id;
            }

            var idA = AddSource(pathA);
            var idB = AddSource(pathB);
            Assert.Equal(idB, App.Settings.GetActiveLiveSourceId());
            Assert.Equal(2, App.Settings.LoadLiveSources().Single(x => x.Id == idA).ChannelCount);
            Assert.Equal(3, App.Settings.LoadLiveSources().Single(x => x.Id == idB).ChannelCount);

            // SelectLiveSourceAsync: switching back to A reads and parses it again, updates its
            // stored count and makes it the active source.
            var switched = PlaylistParser.ParsePlaylist(File.ReadAllText(pathA));
            var saved = App.Settings.LoadLiveSources();
            saved.Single(x => x.Id == idA).ChannelCount = switched.Count;
            App.Settings.SaveLiveSources(saved);
            App.Settings.SetActiveLiveSourceId(idA);
            Assert.Equal(idA, App.Settings.GetActiveLiveSourceId());
            Assert.Equal(new[] { "News", "Sports" }, switched.Select(c => c.ChannelName));

            // OnRefreshLiveSourceClickedAsync: the source's playlist gained a channel; the refresh
            // stores the new count.
            File.WriteAllText(pathA, Playlist("News", "Sports", "Weather"));
            var sources = App.Settings.LoadLiveSources();
            var source = sources.Single(x => x.Id == idA);
            source.ChannelCount = PlaylistParser.ParsePlaylist(File.ReadAllText(source.Url)).Count;
            App.Settings.SaveLiveSources(sources);
            Assert.Equal(3, new LocalDataStore().LoadLiveSources().Single(x => x.Id == idA).ChannelCount);
        }

        [Fact]
        public async Task IconSourceImportedFromFileIsMergedAfterBuiltInIcons()
        {
            // Core (the add-icon-source dialog) with a local file and no name: the name comes from
            // the file's JSON, and the source is stored.
            var path = WriteFile("icons.json",
                "{\"name\":\"Test icons\",\"icons\":[{\"name\":\"Alpha\",\"url\":\"http://127.0.0.1/alpha.png\"},{\"name\":\"Beta\",\"url\":\"http://127.0.0.1/beta.png\"}]}");
            var (success, source, message) = await IconSourceCatalog.ImportIconSourceAsync("", path);
            Assert.True(success, message);
            Assert.Equal("Test icons", source.Name);
            Assert.Equal(2, source.IconCount);
            App.Settings.UpsertIconSource(source);

            // PickIconSourceAsync merges the stored sources after the built-in icons.
            var builtIn = IconSourceCatalog.CreateDefaultIconSource().Icons.Select(i => i.Url).ToList();
            var merged = IconSourceCatalog.MergeIconSources(App.Settings.LoadIconSources());
            Assert.Equal(builtIn, merged.Take(builtIn.Count).Select(i => i.Url));
            var imported = merged.Skip(builtIn.Count).Where(i => i.SourceName == "Test icons").Select(i => i.Name);
            Assert.Equal(new[] { "Alpha", "Beta" }, imported);

            // OnIconSourceToggled switches the source off; its icons leave the merged list.
            source.IsEnabled = false;
            App.Settings.UpsertIconSource(source);
            Assert.DoesNotContain(IconSourceCatalog.MergeIconSources(App.Settings.LoadIconSources()), i => i.SourceName == "Test icons");

            App.Settings.RemoveIconSource(source.Id);
            Assert.DoesNotContain(App.Settings.LoadIconSources(), x => x.Id == source.Id);
        }

        [Fact]
        public async Task IconFileWithoutIconsIsNotImported()
        {
            // Core stores nothing when the import reports failure.
            var path = WriteFile("no-icons.json", "{\"name\":\"Empty\",\"icons\":[]}");
            var (success, source, message) = await IconSourceCatalog.ImportIconSourceAsync("Empty", path);
            Assert.False(success);
            Assert.Null(source);
            Assert.False(string.IsNullOrEmpty(message));
        }

        [Fact]
        public async Task MediaServerConnectionTestFailsCleanlyOnClosedPort()
        {
            // OnTestMediaServerConnection / SaveServerSettings: the test against a port nobody
            // listens on returns a failure with a message, and no token or user id.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var config = new MediaServerConfig { ServerType = MediaServerConfig.EmbyServerType, Url = $"http://127.0.0.1:{port}", Username = "user", Password = "secret" };
            var (ok, msg, ms, name, version, userId, accessToken) = await MediaServerClient.Instance.TestConnectionAsync(config);

            Assert.False(ok);
            Assert.False(string.IsNullOrEmpty(msg));
            Assert.Equal("", userId);
            Assert.Equal("", accessToken);
        }
    }
}
