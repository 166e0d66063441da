// Tests of what the built-in player (PlayerPage) hands to and reads back from the app's non-UI
// classes: the play result's URL and headers on mpv's command line (MpvLauncher), the history an
// external player's session updates, and intro and outro marks (IntroOutroProvider); the progress it keeps goes through LocalDataStore (StorageTests). The page itself cannot be created here (WinUI does not run off Windows).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using Xunit;
using LocalizedStrings = Resources2.LocalizedStrings;

namespace CatPawPlayer.Tests
{
    /// <summary>
    /// The mpv test puts a stand-in player where MpvLauncher looks first, so it runs apart from
    /// other tests that might look for a player.
    /// </summary>
    [CollectionDefinition(nameof(PlayerTests), DisableParallelization = true)]
    public class PlayerTestsCollection
    {
    }

    [Collection(nameof(PlayerTests))]
    public class PlayerTests
    {
        private static VodItem NewVod() => new VodItem
        {
            VodId = "vod-" + Guid.NewGuid().ToString("N"),
            VodName = "StandInShow" + Guid.NewGuid().ToString("N"),
        };

        [Fact]
        public async Task PlayResultUrlAndHeadersReachMpvCommandLine()
        {
            // MpvLauncher's first place to look for the player: a stand-in that records its
            // arguments, bigger than the 5 MiB a real player must be.
            string playerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LocalizedStrings.OT(), LocalizedStrings.Ot(), LocalizedStrings.OU());
            string argsPath = playerPath + ".args";
            Directory.CreateDirectory(Path.GetDirectoryName(playerPath));
            File.WriteAllText(playerPath, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\nexit 0\n#" + new string('#', 5 * 1024 * 1024) + "\n");
            File.SetUnixFileMode(playerPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            try
            {
                // A play result as a site returns it; header names travel through the hidden
                // strings the launcher compares them with.
                var result = new PlayResult
                {
                    Url = "http://127.0.0.1:9/ep1/index.m3u8",
                    Header = new Dictionary<string, string>
                    {
                        [LocalizedStrings.oY()] = "http://127.0.0.1:9/page",
                        ["X-Token"] = "abc",
                    },
                };

                // As PlayerPage.InitMpvEngineAsync starts mpv.
                using var process = MpvLauncher.LaunchMpv(IntPtr.Zero, result.Url, "StandInShow", "StandInShow", 0, result.Header);
                Assert.NotNull(process);
                await process.WaitForExitAsync();

                string[] args = File.ReadAllText(argsPath).TrimEnd('\n').Split(LocalizedStrings.iC());
                Assert.Equal(LocalizedStrings.If() + result.Url + LocalizedStrings.If(), args[^1]);
                Assert.Contains(LocalizedStrings.oy() + "http://127.0.0.1:9/page" + LocalizedStrings.If(), args);
                Assert.Contains(LocalizedStrings.PB() + "X-Token" + LocalizedStrings.Pa() + "abc" + LocalizedStrings.If(), args);
                // The site's referer replaces the default one.
                Assert.DoesNotContain(LocalizedStrings.Pb(), args);
            }
            finally
            {
                Directory.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LocalizedStrings.OT()), true);
            }
        }

        [Fact]
        public async Task ExternalPlayerSessionUpdatesTheHistoryOfItsOwnShow()
        {
            // An external player that plays for 11 seconds; sessions of 10 seconds or less are not
            // recorded.
            string playerPath = Path.Combine(Path.GetTempPath(), "ext-" + Guid.NewGuid().ToString("N"), "mpv.sh");
            Directory.CreateDirectory(Path.GetDirectoryName(playerPath));
            File.WriteAllText(playerPath, "#!/bin/sh\nsleep 11\n");
            File.SetUnixFileMode(playerPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var store = CatPawPlayer.WinUI.App.Settings;
            var original = store.LoadSettings();
            var settings = store.LoadSettings();
            settings.ExternalPlayerType = PlayerType.MpvYaozhi;
            settings.SetPlayerPath(PlayerType.MpvYaozhi, playerPath);
            store.SaveSettings(settings);
            var vod = NewVod();
            string previousSubUrl = CatPawPlayer.WinUI.App.ActiveSubUrl;
            string subUrl = "http://127.0.0.1:1/external-" + vod.VodId + ".json";
            CatPawPlayer.WinUI.App.ActiveSubUrl = subUrl;
            // Another show with the same episode name was watched after this one.
            store.AddHistoryItem(new HistoryItem { VodId = vod.VodId, VodName = vod.VodName, EpName = "第1集" }, CatPawPlayer.WinUI.App.History, subUrl);
            store.AddHistoryItem(new HistoryItem { VodId = "other-" + vod.VodId, VodName = "OtherShow", EpName = "第1集" }, CatPawPlayer.WinUI.App.History, subUrl);
            try
            {
                // As DetailPage hands an episode to the external player.
                var episodes = new List<EpisodeItem> { new EpisodeItem { Name = "第1集", Url = "http://127.0.0.1:9/ep1.m3u8" } };
                Assert.True(MpvLauncher.PlayEpisodes(episodes, 0, vod.VodName, null, "", episodes[0].Url, null, vod));

                var saved = store.LoadHistory(subUrl);
                for (int i = 0; i < 100 && saved.All(h => h.Progress == 0); i++)
                {
                    await Task.Delay(200);
                    saved = store.LoadHistory(subUrl);
                }
                Assert.True(saved.Single(h => h.VodId == vod.VodId).Progress > 10);
                Assert.Equal(0, saved.Single(h => h.VodId != vod.VodId).Progress);
            }
            finally
            {
                CatPawPlayer.WinUI.App.ActiveSubUrl = previousSubUrl;
                store.SaveSettings(original);
                Directory.Delete(Path.GetDirectoryName(playerPath), true);
            }
        }

        [Fact]
        public async Task MarkedIntroAndOutroAreFoundAgainForTheSameEpisode()
        {
            var vod = NewVod();
            var ep = new EpisodeItem { Name = "第3集" };

            // As PlayerPage.OnMarkIntroClick / OnMarkOutroClick mark them: the outro runs to the
            // end of the known duration.
            await CatPawPlayer.WinUI.App.IntroOutro.SaveManualIntroAsync(vod, ep, 85.34);
            await CatPawPlayer.WinUI.App.IntroOutro.SaveManualOutroAsync(vod, ep, 1300, 1420);

            // A later start, with online lookups off, finds the marks in the cache file.
            var settings = new AppSettings { IntroOutroDatabase = "off" };
            var found = await new IntroOutroProvider().ResolveIntroOutroAsync(vod, new EpisodeItem { Name = "第3集" }, 1420, settings);

            Assert.Equal("manual", found.Source);
            Assert.Equal(0, found.IntroStart);
            Assert.Equal(85.3, found.IntroEnd);
            Assert.Equal(1300, found.OutroStart);
            Assert.Equal(1420, found.OutroEnd);
        }

        [Fact]
        public async Task MarksOfOneEpisodeDoNotApplyToAnother()
        {
            var vod = NewVod();
            await CatPawPlayer.WinUI.App.IntroOutro.SaveManualIntroAsync(vod, new EpisodeItem { Name = "第3集" }, 85);

            var settings = new AppSettings { IntroOutroDatabase = "off" };
            var found = await new IntroOutroProvider().ResolveIntroOutroAsync(vod, new EpisodeItem { Name = "第4集" }, 1420, settings);

            Assert.False(found.HasIntro);
            Assert.False(found.HasOutro);
        }
    }
}
