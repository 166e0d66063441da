// Stand-in for a VOD site (the common JSON VOD API the site service speaks) and for the
// subscription that lists such sites. Everything is computed from a data file of sites
// (data/vod.json): GET /sub.json lists the sites; GET /api/<key> answers home, category (ac=detail
// with t, pg and the filters in f), detail (ids), search (wd) and play (ac=play with flag and id).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CatPawPlayer.Stubs
{
    public class VodStub : StubServer
    {
        private readonly JsonArray _sites;

        public VodStub(string dataFile, int port = 0) : base(port)
        {
            _sites = JsonNode.Parse(File.ReadAllText(dataFile))!["sites"]!.AsArray();
        }

        public string SubscriptionUrl => BaseUrl + "/sub.json";

        protected override (int status, string contentType, string body) Handle(HttpListenerRequest request, string requestBody)
        {
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            if (path == "/sub.json")
            {
                var sites = new JsonArray(_sites.Select(s => (JsonNode)new JsonObject
                {
                    ["key"] = (string)s!["key"],
                    ["name"] = (string)s["name"],
                    ["type"] = 1,
                    ["api"] = BaseUrl + "/api/" + (string)s["key"],
                    ["searchable"] = 1,
                }).ToArray());
                return Json(new JsonObject { ["sites"] = sites }.ToJsonString());
            }
            if (!path.StartsWith("/api/")) return NotFound();
            var site = _sites.FirstOrDefault(s => (string)s!["key"] == path.Substring(5));
            if (site == null) return NotFound();
            var q = request.QueryString;
            var list = site["list"]!.AsArray().Select(v => v!.AsObject()).ToList();
            int size = (int?)site["pagesize"] ?? 20;

            if (q["ac"] == "play")
            {
                var id = q["id"] ?? "";
                if (!list.SelectMany(EpisodeIds).Contains(id)) return NotFound();
                return Json(new JsonObject
                {
                    ["parse"] = 0,
                    ["url"] = BaseUrl + "/media/" + id + ".m3u8",
                    ["header"] = new JsonObject { ["Referer"] = BaseUrl + "/" },
                }.ToJsonString());
            }
            if (q["ids"] != null)
            {
                var ids = q["ids"].Split(',');
                return Json(Page(list.Where(v => ids.Contains((string)v["vod_id"])), 1, size));
            }
            if (q["wd"] != null)
                return Json(Page(list.Where(v => ((string)v["vod_name"] ?? "").Contains(q["wd"])), 1, 1000));
            if (q["t"] != null)
            {
                var items = list.Where(v => (string)v["type_id"] == q["t"]);
                if (!string.IsNullOrEmpty(q["f"]))
                    foreach (var f in JsonSerializer.Deserialize<Dictionary<string, string>>(q["f"])!)
                        items = items.Where(v => (string)v[f.Key] == f.Value);
                int page = int.TryParse(q["pg"], out var pg) && pg > 0 ? pg : 1;
                return Json(Page(items, page, size));
            }
            // Home: the classes, their filters and the first page of every title.
            var home = JsonNode.Parse(Page(list, 1, size))!.AsObject();
            home["class"] = site["class"]?.DeepClone();
            home["filters"] = site["filters"]?.DeepClone();
            return Json(home.ToJsonString());
        }

        /// <summary>
        /// Episode ids of a title: lines are split by the app's line separator, the hidden string
        /// HX() (under the stand-in string table its name, "HX"), episodes by '#', name and id by '$'.
        /// </summary>
        private static IEnumerable<string> EpisodeIds(JsonObject vod) =>
            ((string)vod["vod_play_url"] ?? "").Split("HX").SelectMany(line => line.Split('#'))
                .Select(ep => ep.Split('$')).Where(p => p.Length == 2).Select(p => p[1]);

        private static string Page(IEnumerable<JsonObject> items, int page, int size)
        {
            var all = items.ToList();
            return new JsonObject
            {
                ["page"] = page,
                ["pagecount"] = Math.Max(1, (all.Count + size - 1) / size),
                ["total"] = all.Count,
                ["list"] = new JsonArray(all.Skip((page - 1) * size).Take(size).Select(v => v.DeepClone()).ToArray()),
            }.ToJsonString();
        }
    }
}
