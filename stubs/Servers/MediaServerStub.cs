// Stands in for an Emby-style media server as MediaServerClient (src/App/Configuration) talks to it:
// sign-in by name, system info, the signed-in user (Users/Me), a user's libraries (Views), items of
// a library with paging and sorting, search, one item's detail with its people, a series' seasons
// and episodes, and the playback reports posted to Sessions/Playing/Progress. Users with their
// passwords and tokens, libraries and items come from a data file (data/media.json); every request
// but sign-in must carry a user's token. Playback reports are kept in memory for the tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CatPawPlayer.Stubs
{
    /// <summary>
    /// Handles each request in a fixed order: sign-in needs no token, every other path first
    /// resolves the caller's token to a user and gets 401 without one, then the path is matched
    /// against system info, the current user, playback progress, the user's views and items, and a
    /// series' seasons or episodes, with 404 for anything else. Every answer is built fresh from
    /// the data file parsed once in the constructor, while playback reports go into a concurrent
    /// queue that PlaybackReports copies on each read.
    /// </summary>
    public class MediaServerStub : StubServer
    {
        public record PlaybackReport(string UserId, string ItemId, long PositionTicks, bool? IsPaused, string EventName);

        private readonly JsonObject _data;
        private readonly ConcurrentQueue<PlaybackReport> _reports = new ConcurrentQueue<PlaybackReport>();

        /// <summary>Playback progress and state reports received, oldest first.</summary>
        public IReadOnlyList<PlaybackReport> PlaybackReports => _reports.ToList();

        public MediaServerStub(string dataFile, int port = 0) : base(port)
        {
            _data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
        }

        private IEnumerable<JsonNode> Users => _data["users"].AsArray();
        private IEnumerable<JsonNode> Libraries => _data["libraries"].AsArray();
        private IEnumerable<JsonNode> Items => _data["items"].AsArray();

        protected override (int status, string contentType, string body) Handle(HttpListenerRequest request, string requestBody)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            var query = request.QueryString;

            if (request.HttpMethod == "POST" && path.Equals("/Users/AuthenticateByName", StringComparison.OrdinalIgnoreCase))
                return Authenticate(requestBody);

            var user = UserOfToken(request);
            if (user == null) return (401, "text/plain", "Access token is invalid or expired.");
            string uid = (string)user["id"];

            if (path.Equals("/System/Info", StringComparison.OrdinalIgnoreCase))
                return Json(new JsonObject
                {
                    ["ServerName"] = (string)_data["serverName"],
                    ["Version"] = (string)_data["version"],
                    ["Id"] = (string)_data["serverId"],
                }.ToJsonString());

            if (path.Equals("/Users/Me", StringComparison.OrdinalIgnoreCase))
                return Json(UserJson(user).ToJsonString());

            if (request.HttpMethod == "POST" && path.Equals("/Sessions/Playing/Progress", StringComparison.OrdinalIgnoreCase))
            {
                var body = JsonNode.Parse(requestBody);
                _reports.Enqueue(new PlaybackReport(uid, (string)body["ItemId"], (long?)body["PositionTicks"] ?? 0,
                    (bool?)body["IsPaused"], (string)body["EventName"]));
                return (204, "text/plain", "");
            }

            var m = Regex.Match(path, @"^/Users/([^/]+)/(Views|Items)(?:/([^/]+))?$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                // A user sees only his own views and items.
                if (m.Groups[1].Value != uid) return (401, "text/plain", "User does not match the access token.");
                // Every library in the data file is listed for any signed-in user, whereas Emby
                // lists only the libraries that user is allowed to see.
                if (m.Groups[2].Value.Equals("Views", StringComparison.OrdinalIgnoreCase))
                    return Json(ItemsPage(Libraries.Select(l => new JsonObject
                    {
                        ["Id"] = (string)l["id"],
                        ["Name"] = (string)l["name"],
                        ["Type"] = "CollectionFolder",
                        ["CollectionType"] = (string)l["collectionType"],
                    }).ToList(), 0));
                if (m.Groups[3].Success)
                {
                    var item = Items.FirstOrDefault(i => (string)i["id"] == m.Groups[3].Value);
                    return item == null ? NotFound() : Json(ItemJson(item, withPeople: true).ToJsonString());
                }
                return Json(ListItems(query));
            }

            m = Regex.Match(path, @"^/Shows/([^/]+)/(Seasons|Episodes)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                if ((query["userId"] ?? uid) != uid) return (401, "text/plain", "User does not match the access token.");
                var series = Items.FirstOrDefault(i => (string)i["id"] == m.Groups[1].Value && (string)i["type"] == "Series");
                if (series == null) return NotFound();
                var seasons = series["seasons"].AsArray();
                // IndexNumber here is the season's position in the data file counted from 1,
                // whereas Emby reports the season number stored with the season.
                if (m.Groups[2].Value.Equals("Seasons", StringComparison.OrdinalIgnoreCase))
                    return Json(ItemsPage(seasons.Select((s, i) => new JsonObject
                    {
                        ["Id"] = (string)s["id"],
                        ["Name"] = (string)s["name"],
                        ["Type"] = "Season",
                        ["IndexNumber"] = i + 1,
                        ["SeriesId"] = (string)series["id"],
                    }).ToList(), 0));
                // Without a seasonId, or with one the series lacks, this stub answers an empty
                // list, whereas Emby returns the episodes of the whole series when no season is
                // given.
                var season = seasons.FirstOrDefault(s => (string)s["id"] == query["seasonId"]);
                var episodes = season == null ? new List<JsonNode>() : season["episodes"].AsArray().ToList();
                return Json(ItemsPage(episodes.Select(e => new JsonObject
                {
                    ["Id"] = (string)e["id"],
                    ["Name"] = (string)e["name"],
                    ["Type"] = "Episode",
                    ["IndexNumber"] = (int?)e["index"],
                    ["SeasonId"] = (string)season["id"],
                    ["MediaSources"] = MediaSources(e),
                }).ToList(), 0));
            }

            return NotFound();
        }

        private (int, string, string) Authenticate(string body)
        {
            var login = JsonNode.Parse(body);
            string name = (string)login["Username"] ?? "";
            string pw = (string)login["Pw"] ?? "";
            var user = Users.FirstOrDefault(u => string.Equals((string)u["name"], name, StringComparison.OrdinalIgnoreCase) && (string)u["password"] == pw);
            if (user == null) return (401, "text/plain", "Invalid username or password entered.");
            return Json(new JsonObject
            {
                ["User"] = UserJson(user),
                ["AccessToken"] = (string)user["token"],
                ["ServerId"] = (string)_data["serverId"],
            }.ToJsonString());
        }

        /// <summary>The token comes in the X-Emby-Token header, in Token="..." of X-Emby-Authorization, or as api_key.</summary>
        private JsonNode UserOfToken(HttpListenerRequest request)
        {
            string token = request.Headers["X-Emby-Token"];
            if (string.IsNullOrEmpty(token))
            {
                var m = Regex.Match(request.Headers["X-Emby-Authorization"] ?? "", "Token=\"([^\"]*)\"");
                token = m.Success ? m.Groups[1].Value : request.QueryString["api_key"];
            }
            if (string.IsNullOrEmpty(token)) return null;
            return Users.FirstOrDefault(u => (string)u["token"] == token);
        }

        private JsonObject UserJson(JsonNode user) => new JsonObject
        {
            ["Id"] = (string)user["id"],
            ["Name"] = (string)user["name"],
            ["ServerId"] = (string)_data["serverId"],
        };

        /// <summary>Users/{uid}/Items: ParentId (a library), searchTerm, SortBy/SortOrder, StartIndex/Limit.</summary>
        private string ListItems(System.Collections.Specialized.NameValueCollection query)
        {
            // Only ParentId, searchTerm, SortBy, SortOrder, StartIndex, Limit and Fields are read;
            // Emby also filters by parameters such as IncludeItemTypes and Recursive, which this
            // stub ignores.
            IEnumerable<JsonNode> items = Items;
            string parentId = query["ParentId"];
            if (!string.IsNullOrEmpty(parentId))
                items = items.Where(i => (string)i["library"] == parentId);
            string term = query["searchTerm"];
            if (!string.IsNullOrEmpty(term))
                items = items.Where(i => ((string)i["name"]).Contains(term, StringComparison.OrdinalIgnoreCase));

            var sortBy = (query["SortBy"] ?? "SortName").Split(',', StringSplitOptions.RemoveEmptyEntries);
            bool descending = string.Equals(query["SortOrder"], "Descending", StringComparison.OrdinalIgnoreCase);
            IOrderedEnumerable<JsonNode> sorted = null;
            foreach (var key in sortBy)
            {
                Func<JsonNode, string> sel = key.Equals("DateCreated", StringComparison.OrdinalIgnoreCase)
                    ? i => (string)i["created"]
                    : i => (string)i["name"];
                sorted = sorted == null
                    ? (descending ? items.OrderByDescending(sel, StringComparer.Ordinal) : items.OrderBy(sel, StringComparer.Ordinal))
                    : (descending ? sorted.ThenByDescending(sel, StringComparer.Ordinal) : sorted.ThenBy(sel, StringComparer.Ordinal));
            }
            var all = (sorted ?? items).ToList();

            int start = int.TryParse(query["StartIndex"], out var s) ? Math.Max(0, s) : 0;
            int limit = int.TryParse(query["Limit"], out var l) ? l : all.Count;
            bool withPeople = (query["Fields"] ?? "").Split(',').Contains("People", StringComparer.OrdinalIgnoreCase);
            var page = all.Skip(start).Take(limit).Select(i => ItemJson(i, withPeople)).ToList();
            return ItemsPage(page, start, all.Count);
        }

        private static string ItemsPage(List<JsonObject> items, int start, int? total = null)
        {
            var arr = new JsonArray();
            foreach (var i in items) arr.Add(i);
            return new JsonObject { ["Items"] = arr, ["TotalRecordCount"] = total ?? items.Count, ["StartIndex"] = start }.ToJsonString();
        }

        private static JsonObject ItemJson(JsonNode item, bool withPeople)
        {
            var json = new JsonObject
            {
                ["Id"] = (string)item["id"],
                ["Name"] = (string)item["name"],
                ["Type"] = (string)item["type"],
                ["ParentId"] = (string)item["library"],
                ["ProductionYear"] = (int?)item["year"],
                ["CommunityRating"] = (double?)item["rating"],
                ["Overview"] = (string)item["overview"],
                ["DateCreated"] = (string)item["created"],
                ["Genres"] = item["genres"]?.DeepClone() ?? new JsonArray(),
                ["ProductionCountries"] = item["countries"]?.DeepClone() ?? new JsonArray(),
            };
            if ((string)item["type"] == "Movie") json["MediaSources"] = MediaSources(item);
            if (withPeople)
            {
                var people = new JsonArray();
                foreach (var p in item["people"]?.AsArray() ?? new JsonArray())
                    people.Add(new JsonObject { ["Id"] = (string)p["id"], ["Name"] = (string)p["name"], ["Type"] = (string)p["type"], ["Role"] = (string)p["role"] ?? "" });
                json["People"] = people;
            }
            return json;
        }

        private static JsonArray MediaSources(JsonNode item) =>
            item["container"] == null ? new JsonArray() : new JsonArray(new JsonObject { ["Id"] = "ms-" + (string)item["id"], ["Container"] = (string)item["container"] });
    }
}
