// Stands in for the TMDB API under the app's TmdbApiBaseUrl setting (use http://127.0.0.1:<port>/3):
// the title search, details (genres, credits, images, recommendations, similar), images (logos) and
// season episodes that MetadataCache asks for, the home lists of VodRepository, and the TV search
// and external ids of IntroOutroProvider. MetadataCache and VodRepository build their paths and read
// their JSON keys through the hidden string table, so those paths and keys are answered under the
// table's names (e.g. a search is <base>Zv<key>ZW<title>Zw and its results come under "ZX").
// Titles, their artwork, people, logos, episodes and the home lists come from a data file
// (data/tmdb.json); every request must carry the data file's API key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CatPawPlayer.Stubs
{
    public class TmdbStub : StubServer
    {
        private const string Movie = "pa";
        private const string Tv = "zQ";
        private readonly JsonObject _data;

        /// <summary>What to put in the TmdbApiBaseUrl setting.</summary>
        public string ApiBaseUrl => BaseUrl + "/3";

        public TmdbStub(string dataFile, int port = 0) : base(port)
        {
            _data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
        }

        private IEnumerable<JsonNode> Titles => _data["titles"].AsArray();
        private string ApiKey => (string)_data["apiKey"];
        private JsonNode Title(string id) => Titles.FirstOrDefault(t => ((int)t["id"]).ToString() == id);

        protected override (int status, string contentType, string body) Handle(HttpListenerRequest request, string requestBody)
        {
            // Paths built from hidden strings carry no '?', so the whole raw URL after the base is read.
            string raw = request.RawUrl;
            if (!raw.StartsWith("/3")) return NotFound();
            raw = raw.Substring(2);

            Match m;
            if ((m = Regex.Match(raw, @"^Zv(?<key>.+?)ZW(?<q>.*?)Zw$")).Success)
            {
                if (m.Groups["key"].Value != ApiKey) return BadKey();
                string q = Uri.UnescapeDataString(m.Groups["q"].Value);
                return Results("ZX", Titles.Where(t => Matches(t, q)));
            }
            if ((m = Regex.Match(raw, @"^gI(?<type>.+?)gH(?<id>\d+)zt(?<key>.+?)zU$")).Success)
            {
                if (m.Groups["key"].Value != ApiKey) return BadKey();
                var t = Title(m.Groups["id"].Value);
                if (t == null || (string)t["type"] != m.Groups["type"].Value) return NotFound();
                return Json(Details(t).ToJsonString());
            }
            // The images request comes with one of two suffixes or none.
            if ((m = Regex.Match(raw, @"^gI(?<type>.+?)gH(?<id>\d+)zO(?<key>.+?)(?:zo|aer)?$")).Success)
            {
                if (m.Groups["key"].Value != ApiKey) return BadKey();
                var t = Title(m.Groups["id"].Value);
                if (t == null || (string)t["type"] != m.Groups["type"].Value) return NotFound();
                return Json(new JsonObject { ["Hr"] = (int)t["id"], ["zP"] = Logos(t) }.ToJsonString());
            }
            if ((m = Regex.Match(raw, @"^Zt(?<id>\d+)aAB(?<key>.+?)aAb$")).Success)
            {
                if (m.Groups["key"].Value != ApiKey) return BadKey();
                var t = Title(m.Groups["id"].Value);
                if (t == null || (string)t["type"] != Tv) return NotFound();
                var eps = new JsonArray();
                foreach (var e in t["episodes"]?.AsArray() ?? new JsonArray())
                    eps.Add(new JsonObject { ["aAC"] = (int)e["number"], ["gr"] = (string)e["name"], ["aAc"] = (string)e["still"], ["zs"] = (string)e["overview"], ["nd"] = (double?)e["rating"] ?? 0 });
                return Json(new JsonObject { ["YZ"] = eps }.ToJsonString());
            }
            if ((m = Regex.Match(raw, @"^(?<list>aaT|aat|aaU|aau|aaV|aav|aaW|aaw|aaX|aax)zt(?<key>.+?)aaY$")).Success)
            {
                if (m.Groups["key"].Value != ApiKey) return BadKey();
                var ids = _data["lists"]?[m.Groups["list"].Value]?.AsArray().Select(i => ((int)i).ToString()) ?? Enumerable.Empty<string>();
                return Results("ZX", ids.Select(Title).Where(t => t != null));
            }

            // IntroOutroProvider's lookups use the plain TMDB paths.
            string path = request.Url.AbsolutePath.Substring(2);
            if (request.QueryString["api_key"] != ApiKey) return BadKey();
            if (path == "/search/tv")
            {
                var found = new JsonArray();
                foreach (var t in Titles.Where(t => (string)t["type"] == Tv && Matches(t, request.QueryString["query"] ?? "")))
                    found.Add(new JsonObject { ["id"] = (int)t["id"], ["name"] = (string)t["title"], ["first_air_date"] = (string)t["date"] });
                return Json(new JsonObject { ["page"] = 1, ["results"] = found, ["total_results"] = found.Count }.ToJsonString());
            }
            if ((m = Regex.Match(path, @"^/(?<type>tv|movie)/(?<id>\d+)/external_ids$")).Success)
            {
                var t = Title(m.Groups["id"].Value);
                if (t == null || (string)t["type"] != (m.Groups["type"].Value == "tv" ? Tv : Movie)) return NotFound();
                return Json(new JsonObject { ["id"] = (int)t["id"], ["imdb_id"] = (string)t["imdbId"] }.ToJsonString());
            }
            return NotFound();
        }

        private static (int, string, string) BadKey() =>
            Json("{\"status_code\":7,\"status_message\":\"Invalid API key: You must be granted a valid key.\",\"success\":false}", 401);

        private static bool Matches(JsonNode t, string q) =>
            q.Trim().Length > 0 && ((string)t["title"]).Contains(q.Trim(), StringComparison.OrdinalIgnoreCase);

        private (int, string, string) Results(string key, IEnumerable<JsonNode> titles)
        {
            var arr = new JsonArray();
            foreach (var t in titles) arr.Add(Summary(t));
            return Json(new JsonObject { ["page"] = 1, [key] = arr, ["total_results"] = arr.Count }.ToJsonString());
        }

        /// <summary>A title as search results and lists give it: a film has a title and release date, a series a name and first air date.</summary>
        private static JsonObject Summary(JsonNode t)
        {
            bool tv = (string)t["type"] == Tv;
            return new JsonObject
            {
                ["Hr"] = (int)t["id"],
                ["zp"] = (string)t["type"],
                [tv ? "gr" : "mZ"] = (string)t["title"],
                [tv ? "zR" : "zq"] = (string)t["date"],
                ["zr"] = (string)t["poster"],
                ["zS"] = (string)t["backdrop"],
                ["nd"] = (double?)t["rating"] ?? 0,
                ["zs"] = (string)t["overview"],
            };
        }

        private JsonObject Details(JsonNode t)
        {
            var d = Summary(t);
            var genres = new JsonArray();
            foreach (var g in t["genres"]?.AsArray() ?? new JsonArray()) genres.Add(new JsonObject { ["gr"] = (string)g });
            d["zu"] = genres;

            var crew = new JsonArray();
            foreach (var c in t["crew"]?.AsArray() ?? new JsonArray())
                crew.Add(new JsonObject { ["gr"] = (string)c["name"], ["zv"] = (string)c["job"], ["zw"] = (string)c["profile"] });
            var cast = new JsonArray();
            foreach (var c in t["cast"]?.AsArray() ?? new JsonArray())
                cast.Add(new JsonObject { ["gr"] = (string)c["name"], ["zy"] = (string)c["character"], ["zw"] = (string)c["profile"] });
            d["ZS"] = new JsonObject { ["zY"] = cast, ["zV"] = crew };
            d["NC"] = new JsonObject { ["zP"] = Logos(t) };
            d["zZ"] = new JsonObject { ["ZX"] = Related(t["recommendations"]) };
            d["zz"] = new JsonObject { ["ZX"] = Related(t["similar"]) };
            return d;
        }

        private JsonArray Related(JsonNode ids)
        {
            var arr = new JsonArray();
            foreach (var id in ids?.AsArray() ?? new JsonArray())
            {
                var r = Title(((int)id).ToString());
                if (r != null) arr.Add(Summary(r));
            }
            return arr;
        }

        private static JsonArray Logos(JsonNode t)
        {
            var arr = new JsonArray();
            foreach (var l in t["logos"]?.AsArray() ?? new JsonArray())
                arr.Add(new JsonObject { ["nc"] = (string)l["path"], ["nD"] = (string)l["lang"], ["nd"] = (double?)l["rating"] ?? 0, ["nE"] = (int?)l["votes"] ?? 0, ["ne"] = (int?)l["width"] ?? 0 });
            return arr;
        }
    }
}
