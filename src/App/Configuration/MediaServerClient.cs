/*
 * Connects to a media server over HTTP and turns its JSON into the app's VodItem and
 * CategoryResult models for browsing, detail pages, search and playback reporting. Each public
 * data method finds a saved MediaServerConfig by id, normalizes its URL with BaseUrl, and sends
 * requests through one shared HttpClient whose authorization headers come from CreateRequest.
 * TestConnectionAsync is where a login yields the access token and user id, while the other
 * methods read both only from the saved config, so they work only once those values are stored
 * there. MapToVodItem is the common converter for listing, detail and search. It packs the server
 * id and item id into the VodId that GetVodDetailAsync later splits apart. Most methods catch
 * errors and return an empty result, null or nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CatPawPlayer.WinUI.Models;

namespace App.Configuration
{
    /// <summary>
    /// 聚合媒体中心服务（Emby/Jellyfin）
    /// 将内网媒体服务器接口转换为标准 VodItem / CategoryResult 格式
    /// </summary>
    public class MediaServerClient
    {
        /// <summary>
        /// Created on first access to Instance. The constructor is public, so other instances can
        /// still exist, and each of them owns its own HttpClient.
        /// </summary>
        private static MediaServerClient? _instance;
        public static MediaServerClient Instance => _instance ??= new MediaServerClient();

        /// <summary>
        /// Reused for every request of this instance. The 20-second client timeout is the only
        /// limit on the calls that pass no token. The per-call CancellationTokenSources set shorter
        /// limits of 4 to 15 seconds, and whichever limit fires first cancels the request.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// DeviceName and AppVersion appear both in the User-Agent header and in the Client and
        /// Version fields of the authorization header.
        /// </summary>
        private const string DeviceName = "ObnoVia";
        private const string AppVersion = "4.3.0";

        public MediaServerClient()
        {
            // Decompression is done by the handler, so ReadAsStringAsync always receives plain
            // JSON text even when the server compresses its responses.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(20)
            };
            // These default headers go on every request, in addition to the per-request
            // authorization headers added by CreateRequest.
            _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"{DeviceName}/{AppVersion}");
        }

        /// <summary>
        /// Loads the settings on every call, and GetAuthHeader calls this for every request. A
        /// settings load that throws, or a DeviceId that is empty, falls through to the fixed
        /// fallback string.
        /// </summary>
        private static string GetDeviceId()
        {
            try
            {
                var settings = CatPawPlayer.WinUI.App.Settings.LoadSettings();
                if (!string.IsNullOrEmpty(settings.DeviceId)) return settings.DeviceId;
            }
            catch { }
            return "catpaw-advanced-";
        }

        /// <summary>
        /// Builds the value in the MediaBrowser scheme. The Token field is appended only when a
        /// token is given, so the login request, which passes null, carries only the client
        /// identity. For example, token "abc" adds `, Token="abc"` to the end.
        /// </summary>
        private static string GetAuthHeader(string? token = null)
        {
            var did = GetDeviceId();
            var auth = $@"MediaBrowser Client=""{DeviceName}"", Device=""Windows"", DeviceId=""{did}"", Version=""{AppVersion}""";
            if (!string.IsNullOrEmpty(token)) auth += $@", Token=""{token}""";
            return auth;
        }

        /// <summary>
        /// The token is sent twice: once inside the authorization header and once as its own
        /// X-Emby-Token header. An empty token adds neither. The caller gets the request back and
        /// sends it.
        /// </summary>
        private static HttpRequestMessage CreateRequest(HttpMethod method, string url, string? token = null)
        {
            var req = new HttpRequestMessage(method, url);
            req.Headers.Add("X-Emby-Authorization", GetAuthHeader(token));
            if (!string.IsNullOrEmpty(token))
                req.Headers.Add("X-Emby-Token", token);
            return req;
        }

        private static string BaseUrl(string? rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl)) return "";
            var trimmed = rawUrl.Trim();
            if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                trimmed = "http://" + trimmed;
            return trimmed.TrimEnd('/');
        }

        /// <summary>通过 ID 查找已保存的服务器配置</summary>
        public MediaServerConfig? FindServerConfig(string id)
        {
            // An empty id returns null without touching the settings.
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                // Reloads the saved server list on every call and returns the first entry whose Id
                // matches exactly, with case counting. A load that throws gives null, the same
                // result as "not found".
                return CatPawPlayer.WinUI.App.Settings.LoadMediaServers().FirstOrDefault(s => s.Id == id);
            }
            catch { return null; }
        }

        /// <summary>连接测试 — 验证 URL + 账号，返回服务器信息、用户 ID 与访问令牌</summary>
        public async Task<(bool ok, string msg, int ms, string name, string version, string userId, string accessToken)> TestConnectionAsync(MediaServerConfig server)
        {
            // An empty URL fails at once, with -1 for ms and no request sent.
            var baseUrl = BaseUrl(server.Url);
            if (string.IsNullOrEmpty(baseUrl))
                return (false, "URL 不能为空", -1, "", "", "", "");

            // The elapsed time covers the optional login plus the System/Info call, up to the
            // moment its response arrives. The /Users/Me call is not included.
            var swTotal = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The stored token and user id are used unless a login below replaces them.
                var token = server.AccessToken?.Trim() ?? "";
                var uid = server.UserId?.Trim() ?? "";

                var name = ""; var version = "";

                // 登录
                if (!string.IsNullOrEmpty(server.Username) && (string.IsNullOrEmpty(token) || !string.IsNullOrEmpty(server.Password)))
                {
                    // Login runs only when a username is set and either there is no stored token
                    // or a password is given. For example, Username "u", a stored token "t" and an
                    // empty Password skip the login and reuse "t".
                    var authLogin = baseUrl + "/Users/AuthenticateByName";
                    // The username is trimmed and the password is not. A null password is sent as
                    // an empty string.
                    var loginPayload = new { Username = server.Username.Trim(), Pw = server.Password ?? "" };
                    var loginReq = CreateRequest(HttpMethod.Post, authLogin, null);
                    loginReq.Content = new StringContent(JsonConvert.SerializeObject(loginPayload), System.Text.Encoding.UTF8, "application/json");
                    // This 10-second limit applies to the login alone. System/Info gets its own
                    // 10-second limit below.
                    using var loginCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var resp = await _httpClient.SendAsync(loginReq, loginCts.Token);
                    var body = await resp.Content.ReadAsStringAsync();
                    // A rejected login puts the raw response body into the message and reports -1
                    // for ms.
                    if (!resp.IsSuccessStatusCode)
                        return (false, $"登录失败 (HTTP {(int)resp.StatusCode}): {body}", -1, "", "", "", "");
                    // After a successful login, token, uid and version are replaced. A field
                    // missing from the response becomes an empty string, so it overwrites the
                    // stored value.
                    var json = JObject.Parse(body);
                    token = json["AccessToken"]?.ToString() ?? "";
                    uid = json["User"]?["Id"]?.ToString() ?? "";
                    version = json["Version"]?.ToString() ?? "";
                }

                // The server info is fetched with whatever token is now held, which may be empty.
                // Its Version overrides the one from the login only when it is present.
                var url = baseUrl + "/System/Info";
                var req = CreateRequest(HttpMethod.Get, url, token);
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await _httpClient.SendAsync(req, cts.Token);
                // Timing stops when the response arrives, before the body is read or parsed.
                swTotal.Stop();
                int ms = (int)swTotal.ElapsedMilliseconds;

                if (!response.IsSuccessStatusCode)
                    return (false, $"服务器返回 {(int)response.StatusCode}", ms, "", "", "", "");

                var infoJson = JObject.Parse(await response.Content.ReadAsStringAsync());
                version = infoJson["Version"]?.ToString() ?? version;
                name = infoJson["ServerName"]?.ToString() ?? "";

                // 尝试获取用户 ID
                if (string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(token))
                {
                    // Runs only when a token exists but no user id is known. Any failure here is
                    // ignored: uid stays empty and the test still reports success. No per-call
                    // limit is set, so only the 20-second client timeout applies.
                    try
                    {
                        var meUrl = baseUrl + "/Users/Me";
                        var meReq = CreateRequest(HttpMethod.Get, meUrl, token);
                        var meResp = await _httpClient.SendAsync(meReq);
                        if (meResp.IsSuccessStatusCode)
                        {
                            // The body is the signed-in user's object; its Id is the user id.
                            var meJson = JObject.Parse(await meResp.Content.ReadAsStringAsync());
                            uid = meJson["Id"]?.ToString() ?? "";
                        }
                    }
                    catch { }
                }

                // The caller receives the token and user id in this tuple.
                return (true, $"连接成功 ({ms}ms)", ms, name, version, uid, token);
            }
            catch (Exception ex)
            {
                // Any exception, including a timeout cancellation or a JSON parse error, becomes a
                // failure that reports the time elapsed so far.
                swTotal.Stop();
                return (false, $"连接失败: {ex.Message}", (int)swTotal.ElapsedMilliseconds, "", "", "", "");
            }
        }

        // ============================================================
        // 列表 + 分类
        // ============================================================
        /// <summary>获取媒体库列表（分类）</summary>
        public async Task<CategoryResult> GetCategoriesAsync(SiteSource source)
        {
            var result = new CategoryResult();
            // The server id is Ext when it is not null, so an empty Ext is used as it is.
            // Otherwise it is the Key with every "media__" removed, so "media__abc" becomes "abc".
            var srvId = source.Ext ?? source.Key.Replace("media__", "");
            var server = FindServerConfig(srvId);
            // An unknown server gives an empty result and sends no request.
            if (server == null) return result;

            var baseUrl = BaseUrl(server.Url);
            var token = server.AccessToken ?? "";
            // A missing user id leaves an empty path segment, as in "/Users//Views".
            var uid = server.UserId ?? "";

            try
            {
                // Asks for the user's library views. Each view becomes one category, using its Id
                // and Name.
                var url = $"{baseUrl}/Users/{uid}/Views";
                var req = CreateRequest(HttpMethod.Get, url, token);
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(12));
                var response = await _httpClient.SendAsync(req, cts.Token);
                if (!response.IsSuccessStatusCode) return result;

                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                // A response with no Items array, or an empty one, gives a result with no
                // categories.
                if (json["Items"] is not JArray items || items.Count == 0) return result;

                foreach (var item in items)
                {
                    var itemId = item["Id"]?.ToString() ?? "";
                    var itemName = item["Name"]?.ToString() ?? "";
                    result.Class.Add(new CategoryItem
                    {
                        TypeId = itemId,
                        TypeName = itemName,
                    });
                }

                // 默认加载第一个分类的数据
                if (result.Class.Count > 0)
                {
                    // Page 1 of the first category is loaded with the default page size of 24, so
                    // one call here costs two requests. Only the list and the paging fields are
                    // copied over.
                    var firstCat = result.Class[0].TypeId;
                    var catData = await GetCategoryPageAsync(source, firstCat, 1);
                    result.List = catData.List;
                    result.Page = catData.Page;
                    result.PageCount = catData.PageCount;
                    result.Total = catData.Total;
                }

                return result;
            }
            catch
            {
                // Categories added before an exception stay in the returned result.
                return result;
            }
        }

        // ============================================================
        // 媒体列表
        // ============================================================
        /// <summary>获取指定媒体库的媒体列表</summary>
        public async Task<CategoryResult> GetCategoryPageAsync(SiteSource source, string typeId, int page, int pageSize = 24)
        {
            // Starts with the requested page and a PageCount of 1, so early returns still carry a
            // usable paging state.
            var result = new CategoryResult { Page = page, PageCount = 1 };
            var srvId = source.Ext ?? source.Key.Replace("media__", "");
            var server = FindServerConfig(srvId);
            if (server == null) return result;

            var baseUrl = BaseUrl(server.Url);
            var token = server.AccessToken ?? "";
            var uid = server.UserId ?? "";

            try
            {
                // Example: page 3 with size 24 starts at 48. Page 0 or a negative page is clamped
                // to start at 0.
                var start = Math.Max(0, (page - 1) * pageSize);
                // Recursive=true searches nested folders under the parent. The items are sorted by
                // creation date, then by name, newest first.
                var fields = new List<string>
                {
                    "Fields=Name,Overview,PrimaryImageAspectRatio,ProviderIds,OriginalTitle,CommunityRating,CriticRating,ProductionYear,Type,MediaSources",
                    "ImageTypeLimit=1"
                };
                fields.Add($"StartIndex={start}");
                fields.Add($"Limit={pageSize}");
                fields.Add("Recursive=true");
                fields.Add("SortBy=DateCreated,SortName");
                fields.Add("SortOrder=Descending");
                // An empty typeId leaves out ParentId, so the query covers all of the user's
                // items. Of the parameters, only typeId is escaped.
                if (!string.IsNullOrEmpty(typeId))
                    fields.Add($"ParentId={Uri.EscapeDataString(typeId)}");

                var url = $"{baseUrl}/Users/{uid}/Items?{string.Join("&", fields)}";
                var req = CreateRequest(HttpMethod.Get, url, token);
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                var response = await _httpClient.SendAsync(req, cts.Token);

                if (!response.IsSuccessStatusCode) return result;

                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                // A missing TotalRecordCount counts as 0. Example: 50 items at 24 per page gives
                // Ceiling(2.08) = 3 pages. A total of 0 still gives 1 page.
                var total = json["TotalRecordCount"]?.ToObject<int>() ?? 0;
                result.Total = total;
                result.PageCount = Math.Max(1, (int)Math.Ceiling((double)total / pageSize));

                // A missing Items array keeps the counts but returns an empty list.
                var items = json["Items"] as JArray;
                if (items == null) return result;

                foreach (var item in items)
                {
                    // Items without an Id come back null from MapToVodItem and are skipped.
                    var vod = MapToVodItem(item, server, source);
                    if (vod != null) result.List.Add(vod);
                }
            }
            catch { }

            // After an exception, the list holds whatever was mapped before it.
            return result;
        }

        // ============================================================
        // 详情
        // ============================================================
        /// <summary>获取媒体详情，含播放链接</summary>
        public async Task<VodItem?> GetVodDetailAsync(SiteSource source, string vodId)
        {
            var srvId = source.Ext ?? source.Key.Replace("media__", "");
            // An id of the form "聚合媒体:<server>:<item>" picks the server and item; with only one
            // colon the item part is taken and the server stays the one from the source.
            if (vodId.StartsWith("聚合媒体:")) { var parts = vodId.Split(':'); if (parts.Length >= 3) { srvId = parts[1]; vodId = parts[2]; } else if (parts.Length == 2) vodId = parts[1]; }
            // The server id comes from the parsed VodId when there is one, and from the source
            // otherwise. An unknown server returns null.
            var server = FindServerConfig(srvId);
            if (server == null) return null;

            var baseUrl = BaseUrl(server.Url);
            var token = server.AccessToken ?? "";
            var uid = server.UserId ?? "";

            try
            {
                // ---- 单条详情 ----
                var url = $"{baseUrl}/Users/{uid}/Items/{vodId}?Fields=ProviderIds,OriginalTitle,CommunityRating,CriticRating,ProductionYear,Type,Overview,Genres,People,ProductionCountries,MediaSources";
                // The requested fields include People and ProductionCountries, which MapToVodItem
                // turns into actors, directors and area. The listing calls do not request these.
                // vodId goes into the path unescaped.
                var req = CreateRequest(HttpMethod.Get, url, token);
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                var response = await _httpClient.SendAsync(req, cts.Token);
                // A rejected request returns null.
                if (!response.IsSuccessStatusCode) return null;

                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                // If the item has no Id, MapToVodItem returns null, and so does this method.
                var vod = MapToVodItem(json, server, source);
                if (vod == null) return null;

                // ---- 电影：单条播放链接 ----
                var itemType = json["Type"]?.ToString() ?? "Movie";
                // A missing Type counts as a movie. Every other type goes through the season and
                // episode path below.
                if (itemType.Equals("Movie", StringComparison.OrdinalIgnoreCase))
                {
                    // The source label is the fixed prefix followed by the server's BadgeText.
                    vod.VodPlayFrom = "聚合媒体" + server.BadgeText;
                    // The default static stream URL has no container. It is used when there are no
                    // media sources, or when the first source has no Container.
                    var playUrl = $"{baseUrl}/Videos/{vodId}/stream?Static=true&api_key={token}";
                    var mediaSources = json["MediaSources"] as JArray;
                    if (mediaSources != null && mediaSources.Count > 0)
                    {
                        // Only the first media source is used. For example, Container "mkv" gives
                        // /stream.mkv with that source's Id as MediaSourceId.
                        var m = mediaSources[0];
                        var container = m["Container"]?.ToString();
                        var mediaId = m["Id"]?.ToString();
                        if (!string.IsNullOrEmpty(container))
                            playUrl = $"{baseUrl}/Videos/{vodId}/stream.{container}?MediaSourceId={mediaId}&Static=true&api_key={token}";
                    }
                    // The movie gets a single "label$url" entry.
                    vod.VodPlayUrl = "正片$" + playUrl;
                    return vod;
                }

                // ---- 剧集：按季生成播放列表 ----
                var seasonsUrl = $"{baseUrl}/Shows/{vodId}/Seasons?userId={uid}";
                // If the seasons request is rejected, the item is returned without any play data.
                var seasonsReq = CreateRequest(HttpMethod.Get, seasonsUrl, token);
                // No per-call limit is set here or for the episode requests, so only the 20-second
                // client timeout applies.
                var seasonsResp = await _httpClient.SendAsync(seasonsReq);
                if (!seasonsResp.IsSuccessStatusCode) return vod;

                // A missing Items array means there are no seasons.
                var seasons = JObject.Parse(await seasonsResp.Content.ReadAsStringAsync())["Items"] as JArray;
                var playFroms = new List<string>();
                var playUrls = new List<string>();
                if (seasons != null && seasons.Count > 0)
                {
                    foreach (var season in seasons)
                    {
                        var sId = season["Id"]?.ToString() ?? "";
                        // A season without a name falls back to the default label.
                        var sName = season["Name"]?.ToString() ?? "第1季";

                        var epUrl = $"{baseUrl}/Shows/{vodId}/Episodes?seasonId={sId}&userId={uid}";
                        var epReq = CreateRequest(HttpMethod.Get, epUrl, token);
                        var epResp = await _httpClient.SendAsync(epReq);
                        // A season whose episode request fails is skipped and adds nothing to
                        // either list.
                        if (!epResp.IsSuccessStatusCode) continue;

                        var epItems = JObject.Parse(await epResp.Content.ReadAsStringAsync())["Items"] as JArray;
                        if (epItems == null || epItems.Count == 0) continue;

                        // The season name is added only after episodes are confirmed, and its URL
                        // string is added at the end of the same pass. This keeps the two lists
                        // index-aligned, which their $$$-joined strings rely on.
                        playFroms.Add(sName);
                        var eps = new List<string>();
                        foreach (var ep in epItems)
                        {
                            var epId = ep["Id"]?.ToString() ?? "";
                            // A missing IndexNumber uses the episode's position in the list. For
                            // example, the third entry gets 3, because eps.Count is 2.
                            var episodeIndex = ep["IndexNumber"]?.ToObject<int>() ?? eps.Count + 1;
                            var epName = ep["Name"]?.ToString()?.Trim() ?? "";
                            // The episode name is appended unless it is empty or equals the label.
                            // Index 2 with name "Pilot" gives "第2集 Pilot", and a name of "第2集"
                            // gives just the label.
                            var label = $"第{episodeIndex}集";
                            if (!string.IsNullOrWhiteSpace(epName) && !epName.Equals(label, StringComparison.OrdinalIgnoreCase))
                                label += $" {epName}";
                            // Uses the same stream URL rule as the movie branch, but keyed by the
                            // episode id.
                            var playUrl = $"{baseUrl}/Videos/{epId}/stream?Static=true&api_key={token}";
                            var epSources = ep["MediaSources"] as JArray;
                            if (epSources != null && epSources.Count > 0)
                            {
                                var m = epSources[0];
                                var container = m["Container"]?.ToString();
                                var mediaId = m["Id"]?.ToString();
                                if (!string.IsNullOrEmpty(container))
                                    playUrl = $"{baseUrl}/Videos/{epId}/stream.{container}?MediaSourceId={mediaId}&Static=true&api_key={token}";
                            }
                            // Episodes are "label$url" entries joined with "#" within a season.
                            // Seasons are joined with "$$$" below.
                            eps.Add(label + "$" + playUrl);
                        }
                        playUrls.Add(string.Join("#", eps));
                    }
                }

                // If no season produced episodes, the play fields are left unset.
                if (playFroms.Count > 0)
                {
                    vod.VodPlayFrom = string.Join("$$$", playFroms);
                    vod.VodPlayUrl = string.Join("$$$", playUrls);
                }

                return vod;
            }
            catch { }
            // An exception anywhere above returns null, even if the item was already mapped.
            return null;
        }

        // ============================================================
        // 搜索
        // ============================================================
        public async Task<List<VodItem>> SearchVodAsync(SiteSource source, string keyword, CancellationToken cancellationToken = default)
        {
            var results = new List<VodItem>();
            // A blank keyword returns an empty list without looking up the server.
            if (string.IsNullOrWhiteSpace(keyword)) return results;

            var srvId = source.Ext ?? source.Key.Replace("media__", "");
            var server = FindServerConfig(srvId);
            if (server == null) return results;

            var baseUrl = BaseUrl(server.Url);
            var token = server.AccessToken ?? "";
            var uid = server.UserId ?? "";

            try
            {
                // Only the keyword is escaped. The results are capped at 50, with no paging.
                var url = $"{baseUrl}/Users/{uid}/Items?searchTerm={Uri.EscapeDataString(keyword)}&Recursive=true&Limit=50&Fields=Name,Overview,PrimaryImageAspectRatio,ProviderIds,OriginalTitle,CommunityRating,CriticRating,ProductionYear,Type,MediaSources";
                var req = CreateRequest(HttpMethod.Get, url, token);
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                // The linked token cancels when either the caller cancels or the 10 seconds run
                // out.
                using var linkedSearchCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token);
                var response = await _httpClient.SendAsync(req, linkedSearchCts.Token);

                if (!response.IsSuccessStatusCode) return results;

                // Reading the body also honours the linked token.
                var json = JObject.Parse(await response.Content.ReadAsStringAsync(linkedSearchCts.Token));
                var items = json["Items"] as JArray;
                if (items == null) return results;

                foreach (var item in items)
                {
                    // Items are mapped the same way as in the listing. Items without an Id are
                    // dropped.
                    var vod = MapToVodItem(item, server, source);
                    if (vod != null) results.Add(vod);
                }
            }
            catch { }

            // Cancellation and errors are both swallowed, so the caller gets the items collected
            // so far and cannot tell a cancelled search from an empty one.
            return results;
        }

        // ============================================================
        // 工具方法
        // ============================================================

        private static VodItem? MapToVodItem(JToken item, MediaServerConfig server, SiteSource source)
        {
            // An item without an Id cannot be mapped and gives null.
            var itemId = item["Id"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(itemId)) return null;

            var baseUrl = BaseUrl(server.Url);
            var token = server.AccessToken ?? "";

            // A missing Type counts as a movie. A "Series" item gets the generic remarks and type
            // name.
            var isMovie = (item["Type"]?.ToString() ?? "Movie").Equals("Movie", StringComparison.OrdinalIgnoreCase);

            // The image URLs are built from the item id and the token, without checking that the
            // images exist.
            var posterUrl = $"{baseUrl}/Items/{itemId}/Images/Primary?maxWidth=600&maxHeight=900&quality=90&api_key={token}";
            var backdropUrl = $"{baseUrl}/Items/{itemId}/Images/Backdrop?maxWidth=1280&maxHeight=720&quality=90&api_key={token}";

            // A missing or zero rating gives an empty string. Example: 7.456 becomes "7.5",
            // formatted with one decimal in the current culture.
            var rating = item["CommunityRating"]?.ToObject<double>() ?? 0;
            var ratingStr = rating > 0 ? rating.ToString("F1") : "";

            // GetVodDetailAsync splits this VodId back into server id and item id. The same rating
            // string fills both score fields.
            var vod = new VodItem
            {
                VodId = "聚合媒体:" + server.Id + ":" + itemId,
                VodName = item["Name"]?.ToString() ?? "",
                VodPic = posterUrl,
                VodBackdrop = backdropUrl,
                VodRemarks = isMovie ? "电影" : "聚合媒体",
                TypeName = isMovie ? "电影" : "媒体",
                VodYear = item["ProductionYear"]?.ToString(),
                VodScore = ratingStr,
                VodDoubanRate = ratingStr,
                VodContent = item["Overview"]?.ToString(),
                SiteKey = source.Key,
                Site = source,
            };

            // 演员与导演
            if (item["People"] is JArray people && people.Count > 0)
            {
                // A person whose Type is "Director" counts as a director. Every other Type,
                // including an empty one, counts as an actor.
                var actorNames = new List<string>();
                var directorNames = new List<string>();
                var actorItems = new List<ActorItem>();
                foreach (var p in people)
                {
                    var pName = p["Name"]?.ToString() ?? "";
                    var pType = p["Type"]?.ToString() ?? "";
                    var role = p["Role"]?.ToString() ?? "";
                    // A person without an Id gets a null ProfileUrl.
                    var pid = p["Id"]?.ToString() ?? "";
                    if (pType.Equals("Director", StringComparison.OrdinalIgnoreCase))
                    {
                        directorNames.Add(pName);
                        continue;
                    }
                    actorNames.Add(pName);
                    actorItems.Add(new ActorItem
                    {
                        Name = pName,
                        Role = role,
                        ProfileUrl = string.IsNullOrEmpty(pid) ? null : $"{baseUrl}/Items/{pid}/Images/Primary?api_key={token}",
                    });
                }
                // The display strings are capped at six actors and three directors. ActorList
                // keeps every non-director.
                if (actorNames.Count > 0) vod.VodActor = string.Join(", ", actorNames.Take(6));
                if (directorNames.Count > 0) vod.VodDirector = string.Join(", ", directorNames.Take(3));
                if (actorItems.Count > 0) vod.ActorList = actorItems;
            }

            // 地区
            if (item["ProductionCountries"] is JArray countries && countries.Count > 0)
            {
                // Each country entry's string form is joined with " / ".
                vod.VodArea = string.Join(" / ", countries.Select(c => c.ToString()));
            }

            // Fields missing from the response, such as People and ProductionCountries in the
            // listing and search calls, stay unset.
            return vod;
        }

        /// <summary>上报播放进度（当前时间）</summary>
        public async Task ReportPlaybackProgressAsync(string serverKey, string itemId, double positionSeconds)
        {
            try
            {
                // serverKey is looked up directly as a saved config Id. itemId is sent as it is
                // given.
                if (string.IsNullOrEmpty(serverKey) || string.IsNullOrEmpty(itemId)) return;
                var server = FindServerConfig(serverKey);
                if (server == null) return;

                var baseUrl = BaseUrl(server.Url);
                var token = server.AccessToken ?? "";

                // One second is 10,000,000 ticks, so 12.5 seconds becomes 125,000,000.
                var ticks = (long)(positionSeconds * 10_000_000);
                var body = new
                {
                    ItemId = itemId,
                    PositionTicks = ticks
                };
                var url = $"{baseUrl}/Sessions/Playing/Progress";
                var req = CreateRequest(HttpMethod.Post, url, token);
                req.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
                // A 4-second limit applies. The response status is not checked and every error is
                // ignored, so reporting never affects the caller.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
                await _httpClient.SendAsync(req, cts.Token);
            }
            catch { }
        }

        /// <summary>上报播放状态（当前进度与暂停状态）</summary>
        /// <param name="serverKey">服务器配置 ID</param>
        /// <param name="itemId">当前播放条目的 ID</param>
        /// <param name="positionSeconds">当前进度（秒）</param>
        /// <param name="durationSeconds">视频总时长（秒）</param>
        /// <param name="isPaused">是否暂停</param>
        public async Task ReportPlaybackStateAsync(string serverKey, string itemId, double positionSeconds, double durationSeconds, bool isPaused)
        {
            try
            {
                if (string.IsNullOrEmpty(serverKey) || string.IsNullOrEmpty(itemId)) return;
                var server = FindServerConfig(serverKey);
                if (server == null) return;

                var baseUrl = BaseUrl(server.Url);
                var token = server.AccessToken ?? "";

                var posTicks = (long)(positionSeconds * 10_000_000);
                // Sends to the same endpoint as ReportPlaybackProgressAsync, adding the paused
                // flag and a "TimeUpdate" event name.
                var body = new
                {
                    ItemId = itemId,
                    PositionTicks = posTicks,
                    IsPaused = isPaused,
                    EventName = "TimeUpdate"
                };
                var url = $"{baseUrl}/Sessions/Playing/Progress";
                var req = CreateRequest(HttpMethod.Post, url, token);
                req.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
                // The same 4-second limit applies here, and the result is ignored in the same way.
                await _httpClient.SendAsync(req, cts.Token);
            }
            catch { }
        }
    }
}
