// Stands in for the danmaku API that DanmakuClient (src/App/Configuration) reads under the app's
// DanmakuApiUrl setting: the episode search (/api/v2/search/episodes?keyword=), an episode's
// comments (/api/v2/comment/{episodeId}, each as p = "time,mode,color,user" and m = text) and the
// connectivity ping (/api/v1/danmaku). Shows, episodes and their comments come from a data file
// (data/danmaku.json); an episode the file doesn't hold has no comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CatPawPlayer.Stubs
{
    public class DanmakuStub : StubServer
    {
        private readonly JsonObject _data;

        public DanmakuStub(string dataFile, int port = 0) : base(port)
        {
            _data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
        }

        private IEnumerable<JsonNode> Animes => _data["animes"].AsArray();

        protected override (int status, string contentType, string body) Handle(HttpListenerRequest request, string requestBody)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');

            if (path == "/api/v1/danmaku")
                return Json(new JsonObject { ["success"] = true, ["animes"] = Animes.Count() }.ToJsonString());

            if (path == "/api/v2/search/episodes")
            {
                string keyword = (request.QueryString["keyword"] ?? "").Trim();
                var found = new JsonArray();
                foreach (var a in Animes.Where(a => keyword.Length > 0 && ((string)a["animeTitle"]).Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                {
                    var eps = new JsonArray();
                    foreach (var e in a["episodes"].AsArray())
                        eps.Add(new JsonObject { ["episodeId"] = (long)e["episodeId"], ["episodeTitle"] = (string)e["episodeTitle"] });
                    found.Add(new JsonObject { ["animeId"] = (long)a["animeId"], ["animeTitle"] = (string)a["animeTitle"], ["type"] = (string)a["type"], ["episodes"] = eps });
                }
                return Json(new JsonObject { ["hasMore"] = false, ["animes"] = found, ["errorCode"] = 0, ["success"] = true }.ToJsonString());
            }

            var m = Regex.Match(path, @"^/api/v2/comment/(\d+)$");
            if (m.Success)
            {
                long id = long.Parse(m.Groups[1].Value);
                var episode = Animes.SelectMany(a => a["episodes"].AsArray()).FirstOrDefault(e => (long)e["episodeId"] == id);
                var comments = new JsonArray();
                int cid = 0;
                foreach (var c in episode?["comments"]?.AsArray() ?? new JsonArray())
                {
                    string p = string.Join(",", ((double)c["time"]).ToString("0.00", CultureInfo.InvariantCulture),
                        (int?)c["mode"] ?? 1, (long?)c["color"] ?? 16777215, (string)c["user"] ?? "u0");
                    comments.Add(new JsonObject { ["cid"] = ++cid, ["p"] = p, ["m"] = (string)c["text"] });
                }
                return Json(new JsonObject { ["count"] = comments.Count, ["comments"] = comments }.ToJsonString());
            }

            return NotFound();
        }
    }
}
