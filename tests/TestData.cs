// Shared by the test files. App.Settings is static and LocalDataStore takes its folder from
// LocalApplicationData ($XDG_DATA_HOME) when first touched, so one fresh data folder serves the
// whole run: call TestData.Init() before touching App or LocalDataStore. The app's state is
// shared, so tests run one at a time.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CatPawPlayer.Tests
{
    public static class TestData
    {
        /// <summary>The run's data folder, created and set as XDG_DATA_HOME on first use.</summary>
        public static readonly string DataHome = CreateDataHome();

        public static void Init() => _ = DataHome;

        private static string CreateDataHome()
        {
            string dir = Path.Combine(Path.GetTempPath(), "catpaw-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            return dir;
        }
    }
}
