// Tests of what the built-in player (PlayerPage) hands to and reads back from the app's non-UI
// classes: the play result's URL and headers on mpv's command line (MpvLauncher), progress kept in
// history as the resume point (App.Settings / LocalDataStore), intro and outro marks
// (IntroOutroProvider). The page itself cannot be created here (WinUI does not run off Windows).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Pages;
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

        /// <summary>The history entry the player writes for an episode (PlayerPage.SaveHistoryProgress).</summary>
        private static HistoryItem Progress(SiteSource site, VodItem vod, EpisodeItem ep, double position, double duration) => new HistoryItem
        {
            Id = site.Key + LocalizedStrings.iE() + vod.VodId + LocalizedStrings.iE() + ep.Name,
            SiteKey = site.Key,
            SiteName = site.CleanName,
            VodId = vod.VodId,
            VodName = vod.VodName,
            EpName = ep.Name,
            Progress = position,
            Duration = duration,
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        /// <summary>How the player finds the resume point of an episode (PlayerPage.MatchesHistoryItem).</summary>
        private static HistoryItem Resume(List<HistoryItem> history, VodItem vod, EpisodeItem ep) =>
            history.FirstOrDefault(h => h.VodId == vod.VodId && DetailPage.MatchesEpisode(h.EpName, ep));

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
        public void SavedProgressIsReadBackAsResumePosition()
        {
            var site = new SiteSource { Key = "stand-in", Name = "Stand-in" };
            var vod = NewVod();
            var ep = new EpisodeItem { Name = "第3集" };
            string subUrl = "http://127.0.0.1:9/sub-" + Guid.NewGuid().ToString("N") + ".json";

            CatPawPlayer.WinUI.App.Settings.AddHistoryItem(Progress(site, vod, ep, 600, 1400), new List<HistoryItem>(), subUrl);

            // The next start reads the subscription's history from disk.
            var resume = Resume(new LocalDataStore().LoadHistory(subUrl), vod, ep);
            Assert.NotNull(resume);
            Assert.Equal(600, resume.Progress);
            Assert.Equal(1400, resume.Duration);
        }

        [Fact]
        public void PlayingAnotherEpisodeMovesTheTitlesResumePoint()
        {
            var site = new SiteSource { Key = "stand-in", Name = "Stand-in" };
            var vod = NewVod();
            var ep1 = new EpisodeItem { Name = "第1集" };
            var ep2 = new EpisodeItem { Name = "第2集" };
            string subUrl = "http://127.0.0.1:9/sub-" + Guid.NewGuid().ToString("N") + ".json";
            var history = new List<HistoryItem>();

            CatPawPlayer.WinUI.App.Settings.AddHistoryItem(Progress(site, vod, ep1, 900, 1400), history, subUrl);
            CatPawPlayer.WinUI.App.Settings.AddHistoryItem(Progress(site, vod, ep2, 120, 1400), history, subUrl);

            // History keeps one entry per title: episode 1 no longer resumes, episode 2 does.
            var reloaded = new LocalDataStore().LoadHistory(subUrl);
            Assert.Single(reloaded, h => h.VodId == vod.VodId);
            Assert.Null(Resume(reloaded, vod, ep1));
            Assert.Equal(120, Resume(reloaded, vod, ep2).Progress);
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
