using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// App's state is static and LocalDataStore fixes its folder on first use, so the tests run one at
// a time against one data folder made before anything touches the store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CatPawPlayer.Tests
{
    internal static class TestData
    {
        /// <summary>LocalApplicationData on Linux is $XDG_DATA_HOME; it must exist to be used.</summary>
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "catpaw-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        /// <summary>The stand-in servers' data files, copied beside the test assembly.</summary>
        public static string StubData(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        public static string TempFile(string name, string content)
        {
            var path = Path.Combine(DataHome, name);
            File.WriteAllText(path, content);
            return path;
        }
    }

    /// <summary>Serves fixed answers on 127.0.0.1, for the tests that need one file over HTTP.</summary>
    internal sealed class FileServer : CatPawPlayer.Stubs.StubServer
    {
        private readonly System.Collections.Generic.Dictionary<string, string> _files = new();

        public FileServer Add(string path, string body)
        {
            _files[path] = body;
            return this;
        }

        /// <summary>Honours a "bytes=0-N" Range as most file servers do.</summary>
        protected override (int status, string contentType, string body) Handle(System.Net.HttpListenerRequest request, string requestBody)
        {
            if (!_files.TryGetValue(request.Url.AbsolutePath, out var body)) return NotFound();
            var range = request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=0-") && int.TryParse(range[8..], out var last) && last + 1 < body.Length)
                return (206, "text/plain; charset=utf-8", body[..(last + 1)]);
            return (200, "text/plain; charset=utf-8", body);
        }
    }
}
