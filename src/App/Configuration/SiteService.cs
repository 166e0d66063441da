using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CatPawPlayer.WinUI.Models;

namespace App.Configuration
{
    /// <summary>
    /// A loaded subscription: the sites it lists.
    /// </summary>
    public class SubscriptionConfig
    {
        [JsonPropertyName("sites")]
        public List<SiteSource> Sites { get; set; } = new List<SiteSource>();
    }

    /// <summary>
    /// 站点服务：读取订阅，并以通用 JSON 点播接口访问站点（首页、分类、详情、播放、聚合搜索）。
    /// Media-server sites ("media__" keys) go to MediaServerClient; script sites (type 3) run in the
    /// Node.js runtime of App.NodeHost and are then reached over HTTP like any other site.
    /// </summary>
    public class SiteService
    {
        /// <summary>Key prefix of the sites that stand for media servers (MediaServerClient strips it).</summary>
        public const string MediaSiteKeyPrefix = "media__";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new LooseStringConverter() }
        };

        private readonly HttpClient _httpClient;
        private readonly Dictionary<string, SubscriptionConfig> _loaded = new Dictionary<string, SubscriptionConfig>(StringComparer.OrdinalIgnoreCase);

        public SiteService()
        {
            var handler = new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All };
            _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }

        /// <summary>
        /// Turns what the user typed into a subscription address: http(s) URLs stay as they are,
        /// file URIs and rooted paths become full local paths, anything else gives "".
        /// </summary>
        public static string NormalizeLocalPath(string input)
        {
            var text = (input ?? string.Empty).Trim().Trim('"', '\'').Trim();
            if (text.Length == 0) return string.Empty;
            if (Uri.TryCreate(text, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) return text;
                if (uri.IsFile) return uri.LocalPath;
            }
            return Path.IsPathRooted(text) ? Path.GetFullPath(text) : string.Empty;
        }

        /// <summary>
        /// Reads a subscription from a URL or a local file. A loaded subscription is kept and handed
        /// out again unless forceRefresh is set. Unreadable subscriptions give null.
        /// </summary>
        public async Task<SubscriptionConfig> LoadSubscriptionAsync(string url, bool forceRefresh = false)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (!forceRefresh && _loaded.TryGetValue(url, out var cached)) return cached;
            try
            {
                string text = File.Exists(url) ? await File.ReadAllTextAsync(url) : await _httpClient.GetStringAsync(url);
                var config = JsonSerializer.Deserialize<SubscriptionConfig>(text, JsonOptions);
                if (config?.Sites == null) return null;
                config.Sites.RemoveAll(s => s == null || string.IsNullOrWhiteSpace(s.Key));
                foreach (var site in config.Sites.Where(s => s.Type == 3))
                    site.Api = ResolveRelative(url, site.Api);
                _loaded[url] = config;
                return config;
            }
            catch
            {
                return null;
            }
        }

        public async Task<CategoryResult> HomeAsync(SiteSource site)
        {
            if (IsMediaSite(site)) return await MediaServerClient.Instance.GetCategoriesAsync(site);
            return await GetJsonAsync<CategoryResult>(site, new Dictionary<string, string>()) ?? new CategoryResult();
        }

        public async Task<CategoryResult> CategoryAsync(SiteSource site, string typeId, int page, Dictionary<string, string> filters)
        {
            if (IsMediaSite(site)) return await MediaServerClient.Instance.GetCategoryPageAsync(site, typeId, page);
            var query = new Dictionary<string, string> { ["ac"] = "detail", ["t"] = typeId ?? string.Empty, ["pg"] = Math.Max(1, page).ToString() };
            // Filter values go as one JSON object; empty values mean "all" and are left out.
            var chosen = filters?.Where(f => !string.IsNullOrEmpty(f.Value)).ToDictionary(f => f.Key, f => f.Value);
            if (chosen != null && chosen.Count > 0) query["f"] = JsonSerializer.Serialize(chosen);
            return await GetJsonAsync<CategoryResult>(site, query) ?? new CategoryResult { Page = page };
        }

        public async Task<VodItem> GetDetailAsync(SiteSource site, string vodId)
        {
            if (IsMediaSite(site)) return await MediaServerClient.Instance.GetVodDetailAsync(site, vodId);
            var result = await GetJsonAsync<CategoryResult>(site, new Dictionary<string, string> { ["ac"] = "detail", ["ids"] = vodId ?? string.Empty });
            var vod = result?.List.FirstOrDefault();
            if (vod != null) vod.SiteKey = site.Key;
            return vod;
        }

        /// <summary>
        /// Resolves an episode (flag = line name, id = the episode's address). A site without a play
        /// answer plays the address itself: directly when it names a media file, through a parser
        /// otherwise.
        /// </summary>
        public async Task<PlayResult> GetPlayUrlAsync(SiteSource site, string flag, string id)
        {
            if (!IsMediaSite(site))
            {
                var result = await GetJsonAsync<PlayResult>(site, new Dictionary<string, string> { ["ac"] = "play", ["flag"] = flag ?? string.Empty, ["id"] = id ?? string.Empty });
                if (result != null && !string.IsNullOrEmpty(result.Url)) return result;
            }
            return new PlayResult { Url = id ?? string.Empty, Parse = IsMediaUrl(id) ? 0 : 1 };
        }

        /// <summary>
        /// Searches every searchable site at once and hands each site's batch to onBatch as it
        /// arrives; stops handing on batches once the token is cancelled.
        /// </summary>
        public async Task SearchAggregateAsync(List<SiteSource> sites, string keyword, Action<AggregateSearchResult> onBatch, CancellationToken cancellationToken = default)
        {
            var searchSites = (sites ?? new List<SiteSource>()).Where(s => s.Searchable != 0).ToList();
            var tasks = searchSites.Select(async site =>
            {
                List<VodItem> list;
                try
                {
                    list = IsMediaSite(site)
                        ? await MediaServerClient.Instance.SearchVodAsync(site, keyword, cancellationToken)
                        : (await GetJsonAsync<CategoryResult>(site, new Dictionary<string, string> { ["ac"] = "detail", ["wd"] = keyword ?? string.Empty }, cancellationToken))?.List;
                }
                catch
                {
                    list = null;
                }
                if (cancellationToken.IsCancellationRequested) return;
                list ??= new List<VodItem>();
                foreach (var vod in list) vod.SiteKey ??= site.Key;
                onBatch?.Invoke(new AggregateSearchResult { SiteKey = site.Key, SiteName = site.CleanName, List = list });
            });
            await Task.WhenAll(tasks);
        }

        /// <summary>Sends one request of the JSON VOD API to the site and reads the answer; failures give null.</summary>
        private async Task<T> GetJsonAsync<T>(SiteSource site, Dictionary<string, string> query, CancellationToken cancellationToken = default) where T : class
        {
            try
            {
                var baseUrl = await GetBaseUrlAsync(site);
                if (string.IsNullOrWhiteSpace(baseUrl)) return null;
                var qs = string.Join("&", query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                var url = qs.Length == 0 ? baseUrl : baseUrl + (baseUrl.Contains('?') ? "&" : "?") + qs;
                using var response = await _httpClient.GetAsync(url, cancellationToken);
                if (!response.IsSuccessStatusCode) return null;
                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Script sites answer at the address NodeHost gives for the running script (started if it is not);
        /// a stored ApiBase may be a process gone since, so it is replaced each time.
        /// </summary>
        private static async Task<string> GetBaseUrlAsync(SiteSource site)
        {
            if (site.Type != 3) return site.Api;
            site.ApiBase = await CatPawPlayer.WinUI.App.NodeHost.StartAsync(site.Api);
            return site.ApiBase;
        }

        /// <summary>"./x.js" in a subscription is relative to the subscription's own location.</summary>
        private static string ResolveRelative(string subscriptionUrl, string path)
        {
            if (string.IsNullOrEmpty(path) || !(path.StartsWith("./") || path.StartsWith("../"))) return path;
            if (File.Exists(subscriptionUrl))
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(subscriptionUrl)) ?? string.Empty, path));
            return Uri.TryCreate(new Uri(subscriptionUrl), path, out var resolved) ? resolved.ToString() : path;
        }

        public static bool IsMediaSite(SiteSource site) => site.Key.StartsWith(MediaSiteKeyPrefix, StringComparison.Ordinal);

        private static bool IsMediaUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            var path = url.Split('?', '#')[0];
            return new[] { ".m3u8", ".mp4", ".mkv", ".flv", ".ts", ".mp3", ".m4a", ".webm", ".avi", ".mov" }
                .Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sites write ids and numbers as strings or numbers, and "ext" as a string or an object;
        /// string properties take any of them as text.
        /// </summary>
        private sealed class LooseStringConverter : JsonConverter<string>
        {
            public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.String: return reader.GetString();
                    case JsonTokenType.Null: return null;
                    case JsonTokenType.StartObject:
                    case JsonTokenType.StartArray:
                        using (var doc = JsonDocument.ParseValue(ref reader)) return doc.RootElement.GetRawText();
                    default:
                        using (var doc = JsonDocument.ParseValue(ref reader)) return doc.RootElement.ToString();
                }
            }

            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
        }
    }
}
