// Settings jobs whose logic runs outside the page. SettingsPage itself can't be created here (WinUI
// does not run), so each test drives the classes its handlers call, in the order they call them:
// App.Settings (LocalDataStore), IconSourceCatalog, MediaServerClient.
using System;
using System.Linq;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using Xunit;

// Inside CatPawPlayer.WinUI, App names the app's App class, as in the app's own files.
namespace CatPawPlayer.WinUI.Tests
{
    public class SettingsTests
    {
        private static string WriteFile(string name, string content) => CatPawPlayer.Tests.TestData.TempFile(name, content);

        [Fact]
        public void SettingSavedThroughAppSettingsIsReadBack()
        {
            // OnThemeChanged, OnDanmakuOpacityChanged and OnPlayerPathTextChanged: load, change, save.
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
            // OnTestMediaServerConnection / OnSaveServerClicked: the test against a port nobody
            // listens on returns a failure with a message, and no token or user id.
            var config = new MediaServerConfig { ServerType = MediaServerConfig.EmbyServerType, Url = $"http://127.0.0.1:{CatPawPlayer.Stubs.StubServer.FreePort()}", Username = "user", Password = "secret" };
            var (ok, msg, ms, name, version, userId, accessToken) = await MediaServerClient.Instance.TestConnectionAsync(config);

            Assert.False(ok);
            Assert.False(string.IsNullOrEmpty(msg));
            Assert.Equal("", userId);
            Assert.Equal("", accessToken);
        }
    }
}
