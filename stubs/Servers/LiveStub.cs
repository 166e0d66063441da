// Stands in for a live-TV source: the playlist server a live-source URL on the settings page points
// at. It serves the playlist in its data file at /<file name> (e.g. http://127.0.0.1:<port>/live.m3u),
// read afresh on each request; any other path is not found.
using System.IO;
using System.Net;

namespace CatPawPlayer.Stubs
{
    public sealed class LiveStub : StubServer
    {
        private readonly string _dataFile;

        public LiveStub(string dataFile, int port = 0) : base(port)
        {
            _dataFile = dataFile;
        }

        /// <summary>The URL to add as a live source.</summary>
        public string PlaylistUrl => BaseUrl + "/" + Path.GetFileName(_dataFile);

        protected override (int status, string contentType, string body) Handle(HttpListenerRequest request, string requestBody)
        {
            if (request.Url.AbsolutePath != "/" + Path.GetFileName(_dataFile)) return NotFound();
            return (200, "audio/x-mpegurl; charset=utf-8", File.ReadAllText(_dataFile));
        }
    }
}
