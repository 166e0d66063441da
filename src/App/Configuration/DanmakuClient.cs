/*
 * Fetches time-coded danmaku comments for a title and episode from HTTP comment APIs, keeps them
 * in an on-disk cache, and turns them into an ASS subtitle file. One static HttpClient and the
 * cache folder are set up once in the static constructor and shared by every instance and call.
 * GetCommentsAsync checks the cache first, keyed by an MD5 of the cleaned title and episode, then
 * calls SearchAndFetch on a primary URL and, if that returns nothing, on a secondary URL; only
 * SearchAndFetch writes the cache. SearchEpisodesAsync and GetCommentsByEpisodeIdAsync split the
 * same search and fetch steps so a caller can pick an episode by hand, and GetCommentListAsync
 * parses markup or several JSON shapes from a direct URL. ExportAssFile places comments on
 * scrolling, top and bottom tracks and writes the result to a temp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using LocalizedStrings = global::Resources2.LocalizedStrings;

namespace App.Configuration
{
    /// <summary>弹幕加载器</summary>
    public class DanmakuClient
    {
        /// <summary>
        /// Shared by all calls. The 10-second timeout set below applies to every request;
        /// PingServerAsync also adds its own shorter token.
        /// </summary>
        private static readonly HttpClient http;
        /// <summary>
        /// Every cache read and write has its own try/catch, so cache failures fall back to the
        /// network instead of throwing.
        /// </summary>
        private static readonly string cacheDir;

        /// <summary>
        /// Runs once before first use. A failure to create the cache folder is swallowed, which
        /// leaves later cache access to fail quietly.
        /// </summary>
        static DanmakuClient()
        {
            // Automatic decompression lets every ReadAsStringAsync call below receive plain text
            // whatever content encoding the server uses.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All
            };
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            cacheDir = Path.Combine(LocalDataStore.DataDirectory, "danmaku_cache");
            try { if (!Directory.Exists(cacheDir)) Directory.CreateDirectory(cacheDir); } catch { }
        }

        /// <summary>测试弹幕 API 连通性</summary>
        public async Task<(bool ok, string msg, int elapsedMs)> PingServerAsync(string baseUrl)
        {
            // A blank URL returns at once with zero elapsed time and sends no request.
            if (string.IsNullOrWhiteSpace(baseUrl)) return (false, "未设置", 0);
            baseUrl = baseUrl.Trim().TrimEnd('/');
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var url = baseUrl.Contains("/danmaku") ? baseUrl : baseUrl + "/api/v1/danmaku";
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("User-Agent", "ObnoVia/1.0");
                // Only the status code is checked and the body is never read. The 6-second token
                // fires before the client's 10-second timeout, and either cancellation surfaces as
                // TaskCanceledException, which is reported as a timeout.
                var resp = await http.SendAsync(req, cts.Token);
                sw.Stop();
                if (resp.IsSuccessStatusCode)
                    return (true, $"API 正常 ({(int)resp.StatusCode})", (int)sw.ElapsedMilliseconds);
                return (false, $"HTTP {(int)resp.StatusCode}", (int)sw.ElapsedMilliseconds);
            }
            catch (TaskCanceledException) { return (false, "连接超时", (int)sw.ElapsedMilliseconds); }
            catch (Exception ex) { return (false, "连接失败: " + ex.Message, (int)sw.ElapsedMilliseconds); }
        }

        /// <summary>搜索视频弹幕：本地缓存 → 主源 → 备用源</summary>
        public async Task<CommentResponse> GetCommentsAsync(string title, string episode, string customApiUrl = null, string customApiUrl2 = null)
        {
            var result = new CommentResponse();
            // A blank title returns an empty response without touching the cache or the network.
            if (string.IsNullOrWhiteSpace(title)) return result;

            string query = CleanTitle(title);
            string episodeText = NormalizeEpisodeText(episode);

            // 1. 本地缓存
            string hash = ComputeMD5(query + "_" + episodeText);
            string cacheFile = Path.Combine(cacheDir, hash + ".json");

            if (File.Exists(cacheFile))
            {
                try
                {
                    string cached = await File.ReadAllTextAsync(cacheFile);
                    var cachedItems = JsonSerializer.Deserialize<List<DanmakuComment>>(cached);
                    // An empty or unreadable cache file falls through to the network instead of
                    // returning nothing, and parse errors are swallowed.
                    if (cachedItems != null && cachedItems.Count > 0)
                    {
                        result.Items = cachedItems;
                        result.Source = "已缓存";
                        result.Message = $"已缓存 {cachedItems.Count} 条";
                        return result;
                    }
                }
                catch { }
            }

            // 2. 主源
            result = await SearchAndFetch(customApiUrl, query, episodeText, cacheFile);
            // The primary result is kept. If the fallback also finds nothing, it is returned at
            // the end together with its error message.
            if (result.Items.Count > 0) return result;

            // 3. 备用源
            if (!string.IsNullOrWhiteSpace(customApiUrl2))
            {
                // The fallback uses the same cacheFile, so a success here is cached and shows as
                // cached on the next call.
                var fallback = await SearchAndFetch(customApiUrl2, query, episodeText, cacheFile);
                if (fallback.Items.Count > 0)
                {
                    // Source is overwritten so the caller can tell that the secondary URL served
                    // these comments.
                    fallback.Source = "弹幕备用源";
                    fallback.Message = $"{LocalizedStrings.Yw()}{fallback.Items.Count} 条";
                    return fallback;
                }
            }

            // When both sources fail, the caller gets the primary's message, not the fallback's.
            return result;
        }

        /// <summary>搜索+加载弹幕：按集数匹配分集，拉取弹幕并写入缓存</summary>
        private async Task<CommentResponse> SearchAndFetch(string apiUrl, string query, string episodeText, string cacheFile)
        {
            var result = new CommentResponse();
            // With no URL, the response comes back empty and its Message is left unset.
            if (string.IsNullOrWhiteSpace(apiUrl)) return result;
            string baseUrl = apiUrl.Trim().TrimEnd('/');

            try
            {
                // The query is URL-escaped as-is. CleanTitle can return an empty string, in which
                // case an empty keyword is sent.
                string url = $"{baseUrl}/api/v2/search/episodes?keyword={Uri.EscapeDataString(query)}";
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("User-Agent", "ObnoVia/4.0");
                var resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    result.Message = $"{LocalizedStrings.YY()}{(int)resp.StatusCode}";
                    return result;
                }

                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // An episode ID of 0 means nothing has been chosen yet. The loop below replaces it
                // with the first episode seen and then, if one exists, with the first episode
                // whose title number equals want.
                long episodeId = 0;
                bool matched = false;
                if (root.TryGetProperty("animes", out var animes) && animes.ValueKind == JsonValueKind.Array)
                {
                    // ParseEpisodeIndex returns 1 for a blank or unrecognised episode, so a
                    // missing episode searches for episode 1.
                    int want = ParseEpisodeIndex(episodeText);
                    foreach (var anime in animes.EnumerateArray())
                    {
                        if (anime.TryGetProperty("episodes", out var episodes) && episodes.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var ep in episodes.EnumerateArray())
                            {
                                // GetProperty throws if an episode has no numeric episodeId. The
                                // outer catch turns that into an error message, so one malformed
                                // entry ends the whole search.
                                long epId = ep.GetProperty("episodeId").GetInt64();
                                string epTitle = ep.TryGetProperty("episodeTitle", out var et) ? et.GetString() ?? "" : "";
                                int epNum = ParseEpisodeIndex(epTitle);
                                // With want = 3 and titles that parse to 1, 2 and 3, the third ID
                                // is chosen. If no title parses to 3, the first episode of the
                                // first anime with episodes is kept. Titles that cannot be parsed
                                // count as 1, so they can match want = 1.
                                if (want > 0 && epNum == want)
                                {
                                    episodeId = epId;
                                    matched = true;
                                    break;
                                }
                                // This keeps the first episode as the fallback choice. An ID of 0
                                // does not stick, because the next episode replaces it.
                                if (episodeId == 0) episodeId = epId;
                            }
                        }
                        // The inner break only leaves the episode list. This break stops the outer
                        // loop over animes once a match is found.
                        if (matched && want > 0) break;
                    }
                }

                // When the search found no episode at all, this block is skipped and the not-found
                // message below is set.
                if (episodeId > 0)
                {
                    string commentUrl = $"{baseUrl}/api/v2/comment/{episodeId}?withRelated=false";
                    var commentReq = new HttpRequestMessage(HttpMethod.Get, commentUrl);
                    commentReq.Headers.Add("User-Agent", "ObnoVia/4.0");
                    var commentResp = await http.SendAsync(commentReq);

                    if (commentResp.IsSuccessStatusCode)
                    {
                        var commentJson = await commentResp.Content.ReadAsStringAsync();
                        using var commentDoc = JsonDocument.Parse(commentJson);

                        // Any comments array, even an empty one, returns from here. An empty list
                        // is then written to the cache, but the cache read ignores it because the
                        // count is 0.
                        if (commentDoc.RootElement.TryGetProperty("comments", out var comments) && comments.ValueKind == JsonValueKind.Array)
                        {
                            var items = new List<DanmakuComment>();
                            foreach (var c in comments.EnumerateArray())
                            {
                                string pStr = c.TryGetProperty("p", out var p) ? p.GetString() ?? "" : "";
                                string text = c.TryGetProperty("m", out var m) ? m.GetString() ?? "" : "";
                                // Comments with blank text are dropped. The "p" parameter string
                                // may be missing, and the comment is then kept with default
                                // timing.
                                if (!string.IsNullOrWhiteSpace(text))
                                    items.Add(ParseDandanCommentParameter(pStr, text));
                            }

                            // List.Sort is not stable, so comments with equal times may end up in
                            // any order.
                            items.Sort((a, b) => a.Time.CompareTo(b.Time));
                            result.Items = items;
                            result.Source = "弹弹Play";
                            result.Message = $"{LocalizedStrings.yD()}{items.Count} 条";
                            try
                            {
                                // A failed cache write is ignored. The fetched comments are still
                                // returned.
                                await File.WriteAllTextAsync(cacheFile, JsonSerializer.Serialize(items));
                            }
                            catch { }
                            return result;
                        }
                    }
                }

                // Reached when no episode was found, the comment request failed, or the response
                // had no comments array.
                result.Message = LocalizedStrings.yd();
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and JSON parse errors all end here, leaving Items empty
                // and the message carrying the exception text.
                result.Message = LocalizedStrings.yE() + ex.Message;
            }
            return result;
        }

        /// <summary>搜索分集：主源无结果时回退备用源</summary>
        public async Task<List<EpisodeInfo>> SearchEpisodesAsync(string title, string customApiUrl = null, string customApiUrl2 = null)
        {
            // SearchEpisodesFromApi swallows its errors, so a failing primary looks the same as
            // one with no results and also triggers the fallback.
            var list = await SearchEpisodesFromApi(title, customApiUrl);
            if (list.Count == 0 && !string.IsNullOrWhiteSpace(customApiUrl2))
                list = await SearchEpisodesFromApi(title, customApiUrl2);
            return list;
        }

        private async Task<List<EpisodeInfo>> SearchEpisodesFromApi(string title, string customApiUrl)
        {
            var list = new List<EpisodeInfo>();
            if (string.IsNullOrWhiteSpace(title)) return list;

            string keyword = CleanTitle(title);
            // If cleaning removes everything, the trimmed raw title is searched instead.
            // SearchAndFetch has no such fallback.
            if (string.IsNullOrWhiteSpace(keyword)) keyword = title.Trim();

            // The title is checked before the URL, so a blank title returns empty even when a URL
            // is set.
            if (string.IsNullOrWhiteSpace(customApiUrl)) return list;
            string baseUrl = customApiUrl.Trim().TrimEnd('/');

            try
            {
                string url = $"{baseUrl}/api/v2/search/episodes?keyword={Uri.EscapeDataString(keyword)}";
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("User-Agent", "ObnoVia/4.0");
                var resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return list;

                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("animes", out var animes) && animes.ValueKind == JsonValueKind.Array)
                {
                    foreach (var anime in animes.EnumerateArray())
                    {
                        var animeTitle = anime.TryGetProperty("animeTitle", out var at) ? at.GetString() ?? "" : "";
                        if (anime.TryGetProperty("episodes", out var episodes) && episodes.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var ep in episodes.EnumerateArray())
                            {
                                long epId = ep.GetProperty("episodeId").GetInt64();
                                string epTitle = ep.TryGetProperty("episodeTitle", out var et) ? et.GetString() ?? "" : "";
                                // Every episode of every anime is flattened into one list with its
                                // anime title. Nothing is filtered, matched or de-duplicated.
                                list.Add(new EpisodeInfo { EpisodeId = epId, AnimeTitle = animeTitle, EpisodeTitle = epTitle });
                            }
                        }
                    }
                }
            }
            catch { }

            // An exception halfway through the loops is swallowed, and the episodes added so far
            // are returned as a partial list.
            return list;
        }

        /// <summary>按分集 ID 获取弹幕：主源无结果时回退备用源</summary>
        public async Task<CommentResponse> GetCommentsByEpisodeIdAsync(long episodeId, string customApiUrl = null, string customApiUrl2 = null)
        {
            // The fallback is tried only when the primary returned no items. Its response then
            // replaces the primary's, message included.
            var result = await FetchDanmakuResult(episodeId, customApiUrl);
            if (result.Items.Count == 0 && !string.IsNullOrWhiteSpace(customApiUrl2))
                result = await FetchDanmakuResult(episodeId, customApiUrl2);
            return result;
        }

        private async Task<CommentResponse> FetchDanmakuResult(long episodeId, string customApiUrl)
        {
            var result = new CommentResponse();
            // A non-positive ID returns an empty response before any request is made.
            if (episodeId <= 0) return result;
            if (string.IsNullOrWhiteSpace(customApiUrl)) return result;

            string baseUrl = customApiUrl.Trim().TrimEnd('/');

            try
            {
                // This is the same comment endpoint SearchAndFetch uses, but results fetched by ID
                // are never written to the cache.
                string url = $"{baseUrl}/api/v2/comment/{episodeId}?withRelated=false";
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("User-Agent", "ObnoVia/4.0");
                var resp = await http.SendAsync(req);

                if (resp.IsSuccessStatusCode)
                {
                    var json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);

                    if (doc.RootElement.TryGetProperty("comments", out var comments) && comments.ValueKind == JsonValueKind.Array)
                    {
                        var items = new List<DanmakuComment>();
                        foreach (var c in comments.EnumerateArray())
                        {
                            string pStr = c.TryGetProperty("p", out var p) ? p.GetString() ?? "" : "";
                            string text = c.TryGetProperty("m", out var m) ? m.GetString() ?? "" : "";
                            if (!string.IsNullOrWhiteSpace(text))
                                items.Add(ParseDandanCommentParameter(pStr, text));
                        }

                        items.Sort((a, b) => a.Time.CompareTo(b.Time));
                        result.Items = items;
                        result.Source = "弹弹Play";
                        result.Message = $"已加载 {items.Count} 条";
                        return result;
                    }
                }

                // Reached on a non-success status or when the body has no comments array.
                result.Message = LocalizedStrings.yF();
            }
            catch (Exception ex)
            {
                result.Message = LocalizedStrings.yE() + ex.Message;
            }

            return result;
        }

        /// <summary>从弹幕地址直接下载弹幕（XML 或 JSON）</summary>
        public async Task<List<DanmakuComment>> GetCommentListAsync(string url)
        {
            // Every failure path returns a list, possibly empty, and no error message is reported.
            var list = new List<DanmakuComment>();
            if (string.IsNullOrWhiteSpace(url)) return list;

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("User-Agent", LocalizedStrings.Ic());
                var resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return list;

                var body = await resp.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body)) return list;
                string txt = body.Trim();

                // Bodies that start with the yf() value take the regex path. Group 1 is passed to
                // ParseDandanCommentParameter as the parameter string, and group 2 is the
                // HTML-decoded, trimmed text.
                if (txt.StartsWith(LocalizedStrings.yf()))
                {
                    foreach (Match match in Regex.Matches(txt, LocalizedStrings.yG(), RegexOptions.IgnoreCase))
                    {
                        string p = match.Groups[1].Value;
                        string text = WebUtility.HtmlDecode(match.Groups[2].Value).Trim();
                        if (!string.IsNullOrWhiteSpace(text))
                            list.Add(ParseDandanCommentParameter(p, text));
                    }
                }
                else if (txt.StartsWith("{") || txt.StartsWith("["))
                {
                    // A top-level array is used directly. For an object, the first array found
                    // under "comments", "danmaku" or "data", in that order, is used. An object
                    // with none of these stays an object and yields nothing.
                    using var doc = JsonDocument.Parse(txt);
                    var root = doc.RootElement;
                    var arr = root;

                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("comments", out var c) && c.ValueKind == JsonValueKind.Array) arr = c;
                        else if (root.TryGetProperty("danmaku", out var d) && d.ValueKind == JsonValueKind.Array) arr = d;
                        else if (root.TryGetProperty("data", out var da) && da.ValueKind == JsonValueKind.Array) arr = da;
                    }

                    if (arr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in arr.EnumerateArray())
                        {
                            if (el.ValueKind == JsonValueKind.Object)
                            {
                                // Objects that have both "p" and "m" follow the parameter-string
                                // format. Otherwise text is taken from "text", "content" or "m",
                                // in that order, and time, mode and colour are optional.
                                if (el.TryGetProperty("p", out var p) && el.TryGetProperty("m", out var m))
                                {
                                    string mv = m.GetString() ?? "";
                                    if (!string.IsNullOrWhiteSpace(mv))
                                        list.Add(ParseDandanCommentParameter(p.GetString() ?? "", mv));
                                }
                                else
                                {
                                    var item = new DanmakuComment();
                                    if (el.TryGetProperty("text", out var t)) item.Text = t.GetString() ?? "";
                                    else if (el.TryGetProperty("content", out var ct)) item.Text = ct.GetString() ?? "";
                                    else if (el.TryGetProperty("m", out var m2)) item.Text = m2.GetString() ?? "";

                                    if (!string.IsNullOrWhiteSpace(item.Text))
                                    {
                                        // Only numeric JSON values are read here. Mode and colour
                                        // keep their DanmakuComment defaults when absent.
                                        if (el.TryGetProperty("time", out var tm) && tm.TryGetDouble(out double tv)) item.Time = tv;
                                        if (el.TryGetProperty("mode", out var md) && md.TryGetInt32(out int mv)) item.Mode = mv;
                                        if (el.TryGetProperty("color", out var clr))
                                        {
                                            // A string colour is used exactly as given. A numeric
                                            // colour keeps only its low 24 bits, so 16777215 gives
                                            // "#FFFFFF" and 0x1FF0000 gives "#FF0000".
                                            if (clr.ValueKind == JsonValueKind.String) item.ColorHex = clr.GetString() ?? "#FFFFFF";
                                            else if (clr.ValueKind == JsonValueKind.Number && clr.TryGetUInt32(out uint cv)) item.ColorHex = $"#{cv & 0xFFFFFF:X6}";
                                        }
                                        list.Add(item);
                                    }
                                }
                            }
                            else if (el.ValueKind == JsonValueKind.Array)
                            {
                                // Array entries need at least two parts. Part 0 is the time. With
                                // five or more parts, part 4 is preferred as the text if it is a
                                // string; otherwise part 1 is used.
                                var arrParts = el.EnumerateArray().ToList();
                                if (arrParts.Count >= 2)
                                {
                                    var item = new DanmakuComment();
                                    // TryGetDouble on a JsonElement that is not a number throws.
                                    // The catch below then ends parsing, and the items gathered so
                                    // far are kept.
                                    if (arrParts[0].TryGetDouble(out double tv)) item.Time = tv;
                                    if (arrParts.Count >= 5 && arrParts[4].ValueKind == JsonValueKind.String) item.Text = arrParts[4].GetString() ?? "";
                                    else if (arrParts[1].ValueKind == JsonValueKind.String) item.Text = arrParts[1].GetString() ?? "";
                                    if (!string.IsNullOrWhiteSpace(item.Text)) list.Add(item);
                                }
                            }
                        }
                    }
                }

                // Sorting happens only on the normal path. When an exception is caught, the
                // partial list is returned in arrival order.
                list.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
            catch (Exception) { }

            return list;
        }

        // ═══ ASS 导出 ═══

        /// <summary>把弹幕导出为 ASS 字幕文件，返回临时文件路径（失败返回空串）</summary>
        public static string ExportAssFile(List<DanmakuComment> comments, int width = 1920, int height = 1080, bool reserveTopArea = true, int fontSize = 22, double opacity = 0.85, string displayArea = "half", double speed = 1d, bool hideTop = false, bool hideBottom = false, bool ignoreColors = false, double timeOffset = 0d, double verticalOffset = 0d, double fontScale = 75d)
        {
            // The header and style lines are LocalizedStrings values, with the width, height, font
            // size and colours inserted between them. Any exception makes the method return an
            // empty string.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(LocalizedStrings.he());
                sb.AppendLine(LocalizedStrings.hF());
                sb.AppendLine(LocalizedStrings.hf());
                sb.AppendLine(LocalizedStrings.hG());
                sb.AppendLine($"{LocalizedStrings.hg()}{width}");
                sb.AppendLine($"{LocalizedStrings.hH()}{height}");
                sb.AppendLine(LocalizedStrings.hh());
                sb.AppendLine(LocalizedStrings.hI());
                sb.AppendLine();

                // The font is scaled to the output height relative to 720 and floored at 18. A
                // size of 22 at 1080 gives 33, and at 480 it gives 14.67, which rounds to 15 and
                // is raised to 18.
                int scaledFont = (int)Math.Round(fontSize * (height / 720d));
                if (scaledFont < 18) scaledFont = 18;

                // ASS alpha runs opposite to opacity, with 00 meaning opaque. An opacity of 0.85
                // gives round(38.25) = 38, and values outside 0..1 are clamped into 0..255.
                byte alpha = (byte)Math.Clamp((int)Math.Round((1d - opacity) * 255d), 0, 255);
                string primaryColor = $"{LocalizedStrings.hi()}{alpha.ToString(LocalizedStrings.hJ())}{LocalizedStrings.hj()}";
                string outlineColor = $"{LocalizedStrings.hi()}{alpha.ToString(LocalizedStrings.hJ())}{LocalizedStrings.hK()}";

                sb.AppendLine(LocalizedStrings.hk());
                sb.AppendLine(LocalizedStrings.hL());
                // The three style lines share the font size and both colours. They differ only in
                // their leading and trailing LocalizedStrings values.
                sb.AppendLine($"{LocalizedStrings.hl()}{scaledFont}{LocalizedStrings.hM()}{primaryColor}{LocalizedStrings.hm()}{outlineColor}{LocalizedStrings.hN()}");
                sb.AppendLine($"{LocalizedStrings.hn()}{scaledFont}{LocalizedStrings.hM()}{primaryColor}{LocalizedStrings.hm()}{outlineColor}{LocalizedStrings.hO()}");
                sb.AppendLine($"{LocalizedStrings.ho()}{scaledFont}{LocalizedStrings.hM()}{primaryColor}{LocalizedStrings.hm()}{outlineColor}{LocalizedStrings.hP()}");
                sb.AppendLine();
                sb.AppendLine(LocalizedStrings.hp());
                sb.AppendLine(LocalizedStrings.hQ());

                double areaRatio;
                // displayArea is compared with five LocalizedStrings values that map to fractions
                // from 0.08 to 0.75 of the usable height. Any other value, null included, gives
                // 0.88.
                if (displayArea == LocalizedStrings.hq()) areaRatio = 0.08;
                else if (displayArea == LocalizedStrings.hR()) areaRatio = 0.15;
                else if (displayArea == LocalizedStrings.hr()) areaRatio = 0.25;
                else if (displayArea == LocalizedStrings.hS()) areaRatio = 0.5;
                else if (displayArea == LocalizedStrings.hs()) areaRatio = 0.75;
                else areaRatio = 0.88;

                // Without the reserved top band, the margin grows with the font. For font 33 it is
                // max(18, ceil(14.85) + 4) = 19.
                int topMargin = reserveTopArea ? 96 : Math.Max(18, (int)Math.Ceiling(scaledFont * 0.45) + 4);
                int gap = (int)Math.Max(12d, scaledFont * 0.32);
                int rowHeight = scaledFont + gap;
                // At 1920x1080 with font 33, the top band reserved and a 0.5 area: gap = 12 and
                // rowHeight = 45. The usable height is (1080 − 100 − 96) × 0.5 = 442, giving 9
                // scroll rows. A small height is floored at 200 before the ratio is applied.
                int usableHeight = (int)(Math.Max(200d, height - 100d - topMargin) * areaRatio);
                int scrollRows = Math.Max(1, usableHeight / rowHeight);
                var scrollFreeAt = new double[scrollRows];
                // At most 4 top and 4 bottom rows are used, and fewer only when there are fewer
                // scroll rows. Each array stores the time at which its row frees up again.
                int fixedRows = Math.Min(4, Math.Max(1, scrollRows));
                var topFreeAt = new double[fixedRows];
                var bottomFreeAt = new double[fixedRows];
                // Every scrolling comment crosses the screen in the same time: 8.5 s at speed 1,
                // 4.25 s at speed 2, and 17 s for any speed at or below 0.5.
                double duration = 8.5 / Math.Max(0.5, speed);
                int rowCursor = 0;

                // The free-at arrays assume times never decrease, so comments are sorted here.
                // Blank texts are dropped first.
                var ordered = comments.Where(c => !string.IsNullOrWhiteSpace(c.Text)).OrderBy(c => c.Time).ToList();
                foreach (var c in ordered)
                {
                    // Mode 5 is treated as a top comment and mode 4 as a bottom comment. Each hide
                    // flag skips only its own mode.
                    if (hideTop && c.Mode == 5) continue;
                    if (hideBottom && c.Mode == 4) continue;

                    // White is used when colours are ignored or the comment has none. ToAssColor
                    // also turns an unparseable hex value into its default colour.
                    var (color, alphaTag) = ToAssColor(!ignoreColors && !string.IsNullOrWhiteSpace(c.ColorHex) ? c.ColorHex : "#FFFFFF", alpha);
                    // Two LocalizedStrings values are removed and two are replaced before the
                    // width estimate, so the estimate uses the final text length.
                    string text = c.Text
                        .Replace(LocalizedStrings.HQ(), "")
                        .Replace(LocalizedStrings.au(), "")
                        .Replace(LocalizedStrings.Hx(), LocalizedStrings.hT())
                        .Replace(LocalizedStrings.ht(), LocalizedStrings.hU());

                    if (c.Mode == 5)
                    {
                        // 顶部固定弹幕
                        int row = -1;
                        // The first row whose free-at time has passed is taken, and each fixed
                        // comment holds its row for 4 s. Comments at 0, 1, 2 and 3 fill rows 0 to
                        // 3. One at 3.5 is dropped, and one at 4.0 gets row 0 again.
                        for (int r = 0; r < fixedRows; r++)
                        {
                            if (topFreeAt[r] <= c.Time) { row = r; break; }
                        }
                        if (row < 0) continue;

                        topFreeAt[row] = c.Time + 4d;
                        string start = FormatAssTime(c.Time);
                        string end = FormatAssTime(c.Time + 4d);
                        // Top rows stack downward from 10 px below topMargin and are centred
                        // horizontally.
                        int y = topMargin + 10 + row * rowHeight;
                        sb.AppendLine($"{LocalizedStrings.hu()}{start}{LocalizedStrings.hM()}{end}{LocalizedStrings.hV()}{width / 2}{LocalizedStrings.hM()}{y}{LocalizedStrings.hv()}{color}{LocalizedStrings.hW()}{alphaTag}{LocalizedStrings.ht()}{text}");
                    }
                    else if (c.Mode == 4)
                    {
                        // 底部固定弹幕
                        int row = -1;
                        for (int r = 0; r < fixedRows; r++)
                        {
                            if (bottomFreeAt[r] <= c.Time) { row = r; break; }
                        }
                        if (row < 0) continue;

                        bottomFreeAt[row] = c.Time + 4d;
                        string start = FormatAssTime(c.Time);
                        string end = FormatAssTime(c.Time + 4d);
                        // Bottom rows stack upward from 100 px above the bottom edge.
                        int y = height - 100 - row * rowHeight;
                        sb.AppendLine($"{LocalizedStrings.hu()}{start}{LocalizedStrings.hM()}{end}{LocalizedStrings.hw()}{width / 2}{LocalizedStrings.hM()}{y}{LocalizedStrings.hv()}{color}{LocalizedStrings.hW()}{alphaTag}{LocalizedStrings.ht()}{text}");
                    }
                    else
                    {
                        // 滚动弹幕：在空闲轨道间轮换
                        var freeRows = new List<int>();
                        // All rows that are free at this comment's time are collected. When none
                        // are free, the comment is dropped.
                        for (int r = 0; r < scrollRows; r++)
                        {
                            if (scrollFreeAt[r] <= c.Time) freeRows.Add(r);
                        }
                        if (freeRows.Count == 0) continue;

                        // The cursor advances once per placed scrolling comment and is taken
                        // modulo the current number of free rows, so placements rotate across rows
                        // instead of always filling the lowest one.
                        int row = freeRows[rowCursor++ % freeRows.Count];
                        // Width is estimated as characters × font × 1.05, so 10 characters at font
                        // 33 come to 346 px.
                        int textWidth = (int)(text.Length * scaledFont * 1.05);
                        int startX = width + 60;
                        int endX = -textWidth - 60;
                        // For that comment at width 1920, it travels from 1980 to −406, which is
                        // 2386 px over 8.5 s, about 280.7 px/s.
                        double pixelsPerSecond = (startX - endX) / duration;
                        double spacing = Math.Max(240d, scaledFont * 7.5);
                        // With spacing = max(240, 247.5) = 247.5, the row is busy for (346 +
                        // 247.5) / 280.7 ≈ 2.11 s. The next comment on that row then starts a full
                        // gap behind this one's tail.
                        double occupied = (textWidth + spacing) / pixelsPerSecond;
                        scrollFreeAt[row] = c.Time + occupied;

                        // Scroll rows start right at topMargin, without the 10 px offset the top
                        // rows use.
                        int y = topMargin + row * rowHeight;
                        string start = FormatAssTime(c.Time);
                        string end = FormatAssTime(c.Time + duration);
                        sb.AppendLine($"{LocalizedStrings.hu()}{start}{LocalizedStrings.hM()}{end}{LocalizedStrings.hX()}{startX}{LocalizedStrings.hM()}{y}{LocalizedStrings.hM()}{endX}{LocalizedStrings.hM()}{y}{LocalizedStrings.hv()}{color}{LocalizedStrings.hW()}{alphaTag}{LocalizedStrings.ht()}{text}");
                    }
                }

                // UTC ticks make the name unique per call. File.WriteAllText with Encoding.UTF8
                // writes a byte-order mark at the start of the file.
                string fileName = $"{LocalizedStrings.hx()}{DateTime.UtcNow.Ticks}{LocalizedStrings.hY()}";
                string path = Path.Combine(Path.GetTempPath(), fileName);
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                return path;
            }
            catch (Exception)
            {
                // The caller has to treat an empty string as failure. Nothing is thrown.
                return string.Empty;
            }
        }

        private static string FormatAssTime(double seconds)
        {
            // Negative times are clamped to zero.
            if (seconds < 0d) seconds = 0d;
            // 3725.456 s rounds to 372546 centiseconds, which gives hours 1, minutes 2, seconds 5
            // and centiseconds 46. Hours are not padded, and the other parts use the hZ() format.
            long totalCentis = (long)Math.Round(seconds * 100d);
            long centis = totalCentis % 100L;
            long totalSeconds = totalCentis / 100L;
            long secs = totalSeconds % 60L;
            long totalMinutes = totalSeconds / 60L;
            long mins = totalMinutes % 60L;
            long hours = totalMinutes / 60L;
            return $"{hours}{LocalizedStrings.hy()}{mins.ToString(LocalizedStrings.hZ())}{LocalizedStrings.hy()}{secs.ToString(LocalizedStrings.hZ())}{LocalizedStrings.hz()}{centis.ToString(LocalizedStrings.hZ())}";
        }

        /// <summary>
        /// ASS colours are written in blue-green-red order, so "#FF8000" comes out with bytes 00,
        /// 80, FF. The alpha tag is built from the same opacity for every comment.
        /// </summary>
        private static (string Color, string Alpha) ToAssColor(string hex, byte alpha)
        {
            string alphaTag = $"{LocalizedStrings.hi()}{alpha.ToString(LocalizedStrings.hJ())}{LocalizedStrings.IA()}";
            if (string.IsNullOrWhiteSpace(hex)) return (LocalizedStrings.Ia(), alphaTag);

            hex = hex.Trim().TrimStart('#');
            // Only exactly six hex digits after an optional '#' are accepted. Any other length or
            // digit falls back to the Ia() value.
            if (hex.Length == 6
                && byte.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, null, out byte r)
                && byte.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, null, out byte g)
                && byte.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, null, out byte b))
            {
                string color = $"{LocalizedStrings.hi()}{b.ToString(LocalizedStrings.hJ())}{g.ToString(LocalizedStrings.hJ())}{r.ToString(LocalizedStrings.hJ())}{LocalizedStrings.IA()}";
                return (color, alphaTag);
            }

            return (LocalizedStrings.Ia(), alphaTag);
        }

        // ═══ 工具 ═══

        private static string CleanTitle(string text)
        {
            // Four regex passes from LocalizedStrings are applied in turn before the trim. The
            // result can be empty, and callers deal with that differently.
            if (string.IsNullOrWhiteSpace(text)) return "";
            string cleaned = Regex.Replace(text, LocalizedStrings.hC(), "");
            cleaned = Regex.Replace(cleaned, LocalizedStrings.hc(), "");
            cleaned = Regex.Replace(cleaned, LocalizedStrings.hD(), "");
            cleaned = Regex.Replace(cleaned, LocalizedStrings.hd(), "");
            return cleaned.Trim();
        }

        private static string NormalizeEpisodeText(string text)
        {
            // Null and blank both become "", so a missing episode always produces the same cache
            // key.
            if (string.IsNullOrWhiteSpace(text)) return "";
            return text.Trim();
        }

        /// <summary>
        /// The parameter string is comma-separated: time, mode, then colour as a decimal number.
        /// "12.34,1,16711680" gives Time 12.34, Mode 1 and "#FF0000". Extra fields are ignored, and
        /// a field that fails to parse keeps the default.
        /// </summary>
        private static DanmakuComment ParseDandanCommentParameter(string p, string text)
        {
            var item = new DanmakuComment { Text = text };
            if (string.IsNullOrWhiteSpace(p)) return item;

            var fields = p.Split(',', StringSplitOptions.None);

            if (fields.Length >= 1 && double.TryParse(fields[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double t))
            {
                // Time is parsed with the invariant culture, so "12.34" means seconds everywhere,
                // and negative times are raised to 0.
                item.Time = Math.Max(0, t);
            }
            if (fields.Length >= 2 && int.TryParse(fields[1], out int m))
            {
                item.Mode = m;
            }
            // Only the low 24 bits of the colour are kept, so any higher byte is discarded.
            if (fields.Length >= 3 && uint.TryParse(fields[2], out uint c))
            {
                item.ColorHex = $"#{c & 0xFFFFFF:X6}";
            }
            return item;
        }

        /// <summary>解析集数标题中的集数序号，无法识别时返回 1</summary>
        private static int ParseEpisodeIndex(string epTitle)
        {
            // Blank titles, titles the hE() pattern does not match, and numbers too large for an
            // int all count as episode 1.
            if (string.IsNullOrWhiteSpace(epTitle)) return 1;
            var m = Regex.Match(epTitle, LocalizedStrings.hE());
            if (m.Success && int.TryParse(m.Groups[1].Value, out int n)) return n;
            return 1;
        }

        /// <summary>
        /// Produces 32 lowercase hex characters from the UTF-8 bytes, used only as the cache file
        /// name.
        /// </summary>
        private static string ComputeMD5(string input)
        {
            using var md5 = MD5.Create();
            return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }
    }
}
