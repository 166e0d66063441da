/*
 * Works out intro and outro skip ranges for an episode, keyed by show title plus episode number or
 * name. ResolveIntroOutroAsync first checks an in-memory dictionary that is loaded once from
 * intro_cache.json. Depending on the IntroOutroDatabase setting, it then asks AniSkip and/or
 * TheIntroDB, both of which first find the show on TMDB by name. If neither gives a result, it
 * falls back to fixed lengths from settings. Successful lookups and manual edits go into the
 * dictionary, and the whole dictionary is then rewritten to disk under a lock. Network, parse and
 * file errors are caught and become a missing result rather than an exception.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Pages;

namespace App.Configuration
{
    /// <summary>
    /// 片头/片尾跳过服务：通过 AniSkip / TheIntroDB 获取剧集的开头/片尾时间戳
    /// 结合本地缓存保证性能，未命中时回退到默认跳过时长
    /// </summary>
    public class IntroOutroProvider
    {
        /// <summary>
        /// Shared by every instance and every request, so the 8-second timeout set in the static
        /// constructor applies to each TMDB, AniSkip and TheIntroDB call. A timeout surfaces as an
        /// exception that the fetch methods catch.
        /// </summary>
        private static readonly HttpClient _client;
        /// <summary>
        /// Keys come from BuildCacheKey and compare case-insensitively, so "Show_3" and "show_3"
        /// share one entry. Values are handed out by reference, so callers and later manual edits
        /// work on the same object.
        /// </summary>
        private readonly ConcurrentDictionary<string, SkipSegment> _cache = new ConcurrentDictionary<string, SkipSegment>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serializes the one-time load and every file rewrite, so two saves never write
        /// intro_cache.json at the same time.
        /// </summary>
        private readonly object _fileLock = new object();
        /// <summary>
        /// Set even when loading fails, so a missing or unreadable file is read at most once per
        /// instance.
        /// </summary>
        private bool _isLoaded = false;

        private static string CacheFilePath => Path.Combine(LocalDataStore.DataDirectory, "intro_cache.json");

        static IntroOutroProvider()
        {
            // 设置超时时间，缩短超时时间提升体验
            var handler = new HttpClientHandler();
            _client = new HttpClient(handler);
            _client.Timeout = TimeSpan.FromSeconds(8);
        }

        // ==================== 缓存读写 ====================

        public IntroOutroProvider()
        {
            // Reads the file in the constructor. The public methods still call LoadCache again,
            // which is cheap after the first time because of the flag.
            LoadCache();
        }

        private void LoadCache()
        {
            // The check outside the lock skips locking once loaded. The second check inside stops
            // a thread that waited on the lock from loading a second time.
            if (_isLoaded) return;
            lock (_fileLock)
            {
                if (_isLoaded) return;
                try
                {
                    if (File.Exists(CacheFilePath))
                    {
                        var json = File.ReadAllText(CacheFilePath);
                        // The file holds one JSON object mapping cache keys to segments, the same
                        // shape SaveCache writes.
                        var data = JsonSerializer.Deserialize<Dictionary<string, SkipSegment>>(json);
                        if (data != null)
                        {
                            // Copies into the case-insensitive dictionary. If the file has keys
                            // that differ only in case, the later one wins.
                            foreach (var kvp in data) _cache[kvp.Key] = kvp.Value;
                        }
                    }
                }
                catch (Exception)
                {
                    // 忽略缓存加载失败
                }
                // After a corrupt file the cache starts empty, and the next save replaces that
                // file with only the new entries.
                _isLoaded = true;
            }
        }

        private void SaveCache()
        {
            lock (_fileLock)
            {
                try
                {
                    if (!Directory.Exists(LocalDataStore.DataDirectory))
                    {
                        Directory.CreateDirectory(LocalDataStore.DataDirectory);
                    }

                    // Copies the concurrent dictionary to a plain one so the serializer sees a
                    // fixed snapshot. Every entry is written, not just the changed one.
                    var json = JsonSerializer.Serialize(new Dictionary<string, SkipSegment>(_cache), new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(CacheFilePath, json);
                }
                catch (Exception)
                {
                    // 忽略缓存保存失败
                }
            }
        }

        // ==================== 匹配缓存 Key ====================

        /// <summary>
        /// 生成缓存 Key：剧名_集数（如 葬送的芙莉莲_3）
        /// 集数无法解析时使用集数名
        /// </summary>
        public static string BuildCacheKey(VodItem vod, EpisodeItem episode)
        {
            // Null names become a fixed fallback text, so a null title or episode name still
            // yields a usable key.
            string title = vod?.VodName?.Trim() ?? "未知";
            string epName = episode?.Name?.Trim() ?? "未知";
            
            // A positive number gives a key such as "title_3", so differently worded names for the
            // same episode share an entry. Otherwise the trimmed episode name itself is used.
            int epNumber = DetailPage.ParseEpisodeNumber(epName);
            if (epNumber > 0)
            {
                return $"{title}_{epNumber}";
            }
            
            return $"{title}_{epName}";
        }

        /// <summary>
        /// 从标题和集数名中提取数字，取第一个匹配分组的值
        /// 1. 带有 E 前缀的数字 (如 E01, E12)
        /// 2. 带有 第 前缀的数字 (如 第1话, 第01集)
        /// 3. 独立的 1~3 位数字
        /// </summary>
        public static int ParseEpisodeNumber(string title, string epName)
        {
            // Joining with a space keeps the title's last word and the episode name's first word
            // from fusing into one token for the \b checks.
            string combined = (title + " " + epName);

            // The three alternatives are tried at each position from left to right, so the
            // earliest matching number in the combined text wins. For "Show E05" the E form
            // matches "E05" and gives 5; for "第03话" the 第 form gives 3. In .NET, letters including
            // CJK count as word characters, so a digit glued to letters fails the \b form.
            var match = Regex.Match(combined, @"(?i)\bE0?(\d+)\b|第0?(\d+)(?:集|话|話|期)|\b0?(\d{1,3})\b");
            if (match.Success)
            {
                // Only the group of the alternative that matched is non-empty, so this picks
                // whichever of the three captured.
                string value = !string.IsNullOrEmpty(match.Groups[1].Value) ? match.Groups[1].Value
                    : !string.IsNullOrEmpty(match.Groups[2].Value) ? match.Groups[2].Value
                    : match.Groups[3].Value;
                // A match of "0" or "00" parses to zero and falls through to the fallback of 1.
                if (int.TryParse(value, out int number) && number > 0)
                {
                    return number;
                }
            }
            
            // Fallback
            return 1;
        }

        // ==================== 获取开头/片尾时间戳 ====================
        
        /// <summary>
        /// 异步获取剧集的开头/片尾时间戳
        /// </summary>
        public async Task<SkipSegment> ResolveIntroOutroAsync(VodItem vod, EpisodeItem episode, double duration, AppSettings settings)
        {
            // Null input gives an empty segment rather than null, so callers can always read its
            // fields.
            if (vod == null || episode == null) return new SkipSegment();
            
            string key = BuildCacheKey(vod, episode);
            LoadCache();

            if (_cache.TryGetValue(key, out var cached) && cached != null)
            {
                // A cached entry with no intro or outro is not trusted, unless it was set
                // manually. Such an entry falls through to a fresh lookup.
                if (cached.Source == "manual" || cached.HasIntro || cached.HasOutro)
                {
                    return cached; // 使用缓存或手动设置的值
                }
            }
            
            // "auto" tries AniSkip, then TheIntroDB; "aniskip" or "theintrodb" tries only that
            // service. Any other value except "off" tries neither and ends in the default segment.
            string sourceType = settings.IntroOutroDatabase ?? "auto";
            
            if (sourceType.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                return BuildDefaultSegment(settings, duration);
            }

            int epNum = DetailPage.ParseEpisodeNumber(episode.Name);
            // The episode number comes from the name first, then from the stored EpisodeNumber,
            // and is 1 if neither is positive.
            if (epNum <= 0) epNum = episode.EpisodeNumber > 0 ? episode.EpisodeNumber : 1;
            // The season is the first number found in the show title by ParseEpisodeNumber, or 1
            // if there is none.
            int seasonNum = ParseEpisodeNumber(vod.VodName, string.Empty);

            SkipSegment apiData = null;

            // 按照设置进行匹配
            if (sourceType.Equals("auto", StringComparison.OrdinalIgnoreCase) || sourceType.Equals("aniskip", StringComparison.OrdinalIgnoreCase))
            {
                // In "auto" mode TMDB is searched here and searched again inside the TheIntroDB
                // path if AniSkip misses.
                apiData = await FetchAniSkipTimingsAsync(vod, seasonNum, epNum, settings);
            }

            // 若 AniSkip 未命中（缺失或未标记开头结尾），则 fallback 到 TheIntroDB
            if ((apiData == null || (!apiData.HasIntro && !apiData.HasOutro)) 
                && (sourceType.Equals("auto", StringComparison.OrdinalIgnoreCase) || sourceType.Equals("theintrodb", StringComparison.OrdinalIgnoreCase)))
            {
                apiData = await FetchIntroDbTimingsAsync(vod, seasonNum, epNum, settings);
            }

            // Only real API hits are cached and saved. Default segments are rebuilt on every call
            // because they depend on the current duration and settings.
            if (apiData != null && (apiData.HasIntro || apiData.HasOutro))
            {
                _cache[key] = apiData;
                SaveCache();
                return apiData;
            }

            // 所有 API 都没命中时，回退到默认跳过时长
            return BuildDefaultSegment(settings, duration);
        }

        /// <summary>
        /// 根据设置中的默认跳过秒数生成开头/片尾区间
        /// </summary>
        private static SkipSegment BuildDefaultSegment(AppSettings settings, double duration)
        {
            // With both settings at zero, the segment is returned with whatever values SkipSegment
            // starts with and its Source unchanged.
            var data = new SkipSegment();
            if (settings.DefaultSkipIntroSec > 0)
            {
                data.IntroStart = 0;
                data.IntroEnd = settings.DefaultSkipIntroSec;
                data.Source = "default";
            }
            // With intro 90 and outro 120 on a 1440-second episode, the result is intro 0–90 and
            // outro 1320–1440. If the duration is 120 or less, for example 0 when it is still
            // unknown, no outro is set.
            if (settings.DefaultSkipOutroSec > 0 && duration > settings.DefaultSkipOutroSec)
            {
                data.OutroStart = duration - settings.DefaultSkipOutroSec;
                data.OutroEnd = duration;
                data.Source = "default";
            }
            return data;
        }

        // ==================== 手动设置 ====================

        /// <summary>
        /// 手动设置开头结束时间
        /// </summary>
        public SkipSegment SaveManualIntro(VodItem vod, EpisodeItem episode, double introEnd)
        {
            // An intro end of one second or less is rejected and not stored.
            if (vod == null || episode == null || introEnd <= 1.0)
                return new SkipSegment();

            string key = BuildCacheKey(vod, episode);
            LoadCache();
            
            // An existing entry is reused so its outro values survive when only the intro is set.
            if (!_cache.TryGetValue(key, out var data) || data == null)
            {
                data = new SkipSegment();
            }

            data.IntroStart = 0;
            // Rounds to one decimal, so 95.37 is stored as 95.4.
            data.IntroEnd = Math.Round(introEnd, 1);
            // Marking the entry "manual" makes ResolveIntroOutroAsync return it without asking any
            // API.
            data.Source = "manual";
            data.UpdatedAt = DateTime.Now;

            _cache[key] = data;
            SaveCache();
            
            return data;
        }

        public Task<SkipSegment> SaveManualIntroAsync(VodItem vod, EpisodeItem episode, double introEnd)
        {
            // Runs synchronously, including the file write, on the caller's thread, and returns an
            // already completed task.
            return Task.FromResult(SaveManualIntro(vod, episode, introEnd));
        }

        /// <summary>
        /// 手动设置片尾进入时间（未给出结束时间时，结束时间为开始时间加 120 秒）
        /// </summary>
        public SkipSegment SaveManualOutro(VodItem vod, EpisodeItem episode, double outroStart, double outroEnd = 0)
        {
            // An outro start of five seconds or less is rejected and not stored.
            if (vod == null || episode == null || outroStart <= 5.0)
                return new SkipSegment();

            string key = BuildCacheKey(vod, episode);
            LoadCache();
            
            if (!_cache.TryGetValue(key, out var data) || data == null)
            {
                data = new SkipSegment();
            }

            // Outro start 1300.04 with no end gives start 1300.0 and end 1420.0, because 1300.04 +
            // 120 is rounded to one decimal.
            data.OutroStart = Math.Round(outroStart, 1);
            // 如果有结束时间则使用，否则使用开始时间 + 120 秒
            data.OutroEnd = outroEnd > outroStart ? Math.Round(outroEnd, 1) : Math.Round(outroStart + 120, 1);
            data.Source = "manual";
            data.UpdatedAt = DateTime.Now;

            _cache[key] = data;
            SaveCache();

            return data;
        }

        public Task<SkipSegment> SaveManualOutroAsync(VodItem vod, EpisodeItem episode, double outroStart, double outroEnd = 0)
        {
            return Task.FromResult(SaveManualOutro(vod, episode, outroStart, outroEnd));
        }

        /// <summary>
        /// 从缓存中删除某个剧集的开始结束时间
        /// </summary>
        public void RemoveCachedEntry(VodItem vod, EpisodeItem episode)
        {
            if (vod == null || episode == null) return;
            string key = BuildCacheKey(vod, episode);
            LoadCache();
            // Removing a missing key is a no-op, but the file is still rewritten.
            _cache.TryRemove(key, out _);
            SaveCache();
        }

        /// <summary>
        /// 异步版本：从缓存中删除某个剧集的开始结束时间
        /// </summary>
        public Task RemoveCachedEntryAsync(VodItem vod, EpisodeItem episode)
        {
            // The removal and the file write happen before the completed task is returned.
            RemoveCachedEntry(vod, episode);
            return Task.CompletedTask;
        }

        // ==================== API 路由：AniSkip ====================
        /// <summary>
        /// AniSkip API：通过 TMDB ID + 季度 + 集数 获取开头/片尾时间戳（毫秒）
        /// </summary>
        public async Task<SkipSegment> FetchAniSkipTimingsAsync(VodItem vod, int season, int episode, AppSettings settings)
        {
            try
            {
                int tmdbId = await SearchTmdbIdAsync(vod, settings);
                // Without a TMDB match no AniSkip request is sent.
                if (tmdbId <= 0) return null;

                string url = $"https://api.aniskip.com/v2/skip-times/{tmdbId}?season={season}&episode={episode}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Accept", "application/json");
                
                using var response = await _client.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                var data = new SkipSegment { Source = "aniskip" };
                
                // Only the first element of each array is read. Millisecond integers become
                // seconds, so 90500 becomes 90.5.
                if (root.TryGetProperty("intro", out var results) && results.ValueKind == JsonValueKind.Array && results.GetArrayLength() > 0)
                {
                    var firstIntro = results[0];
                    if (firstIntro.TryGetProperty("startMs", out var startMs) && startMs.TryGetInt64(out long sms))
                    {
                        data.IntroStart = sms / 1000.0;
                    }
                    if (firstIntro.TryGetProperty("endMs", out var endMs) && endMs.TryGetInt64(out long ems))
                    {
                        data.IntroEnd = ems / 1000.0;
                    }
                }

                // The outro array is read from "ed_results" with the same first-element rule as
                // the intro array.
                if (root.TryGetProperty("ed_results", out var edResults) && edResults.ValueKind == JsonValueKind.Array && edResults.GetArrayLength() > 0)
                {
                    var firstOutro = edResults[0];
                    if (firstOutro.TryGetProperty("startMs", out var startMs) && startMs.TryGetInt64(out long sms))
                    {
                        data.OutroStart = sms / 1000.0;
                    }
                    if (firstOutro.TryGetProperty("endMs", out var endMs) && endMs.TryGetInt64(out long ems))
                    {
                        data.OutroEnd = ems / 1000.0;
                    }
                }

                // A response with neither range usable counts as a miss and returns null, which
                // lets the auto mode try TheIntroDB.
                if (data.HasIntro || data.HasOutro)
                {
                    return data;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        // ==================== API 路由：TheIntroDB ====================
        /// <summary>
        /// TheIntroDB API：通过外部 ID + 季度 + 集数 获取开头/片尾时间戳
        /// </summary>
        public async Task<SkipSegment> FetchIntroDbTimingsAsync(VodItem vod, int season, int episode, AppSettings settings)
        {
            try
            {
                string externalId = await LookupExternalIdAsync(vod, settings);
                // An empty ID, whether from no TMDB match or no IMDb ID, ends the lookup before
                // any TheIntroDB request.
                if (string.IsNullOrEmpty(externalId)) return null;

                string url = $"https://api.theintrodb.org/api/v1/timestamps/{externalId}?season={season}&episode={episode}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Accept", "application/json");
                
                using var response = await _client.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                var data = new SkipSegment { Source = "theintrodb" };
                
                // Here intro and outro are single objects, not arrays. Their numbers are stored as
                // parsed, with no unit conversion.
                if (root.TryGetProperty("intro", out var intro) && intro.ValueKind == JsonValueKind.Object)
                {
                    if (intro.TryGetProperty("start_ms", out var startMs) && startMs.TryGetDouble(out double sms))
                    {
                        data.IntroStart = sms;
                    }
                    if (intro.TryGetProperty("end_ms", out var endMs) && endMs.TryGetDouble(out double ems))
                    {
                        data.IntroEnd = ems;
                    }
                }

                if (root.TryGetProperty("outro", out var outro) && outro.ValueKind == JsonValueKind.Object)
                {
                    if (outro.TryGetProperty("start_ms", out var startMs) && startMs.TryGetDouble(out double sms))
                    {
                        data.OutroStart = sms;
                    }
                    if (outro.TryGetProperty("end_ms", out var endMs) && endMs.TryGetDouble(out double ems))
                    {
                        data.OutroEnd = ems;
                    }
                }

                // As with AniSkip, returning null on no usable range lets ResolveIntroOutroAsync
                // fall back to the default segment.
                if (data.HasIntro || data.HasOutro)
                {
                    return data;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        // ==================== TMDB API 路由 ====================

        /// <summary>
        /// 通过 TMDB 搜索剧名，返回第一个结果的 ID
        /// </summary>
        private static async Task<int> SearchTmdbIdAsync(VodItem vod, AppSettings settings)
        {
            try
            {
                // A blank setting falls back to a fixed key string, and a blank base URL falls
                // back to the public TMDB v3 endpoint. A trailing slash is trimmed so the joined
                // path has one slash.
                string tmdbKey = !string.IsNullOrWhiteSpace(settings.TmdbApiKey) ? settings.TmdbApiKey : "YOUR_TMDB_API_KEY";
                string tmdbBase = !string.IsNullOrWhiteSpace(settings.TmdbApiBaseUrl) ? settings.TmdbApiBaseUrl.TrimEnd('/') : "https://api.themoviedb.org/3";

                // Searches TV shows only, by the raw VOD title with Japanese as the result
                // language. A null title makes EscapeDataString throw, and that is caught into 0.
                string searchUrl = $"{tmdbBase}/search/tv?api_key={tmdbKey}&query={Uri.EscapeDataString(vod.VodName)}&language=ja-JP";
                using var response = await _client.GetAsync(searchUrl);
                if (!response.IsSuccessStatusCode) return 0;

                var content = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(content);
                if (doc.RootElement.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array && results.GetArrayLength() > 0)
                {
                    // Returns the first result that has an integer id, not necessarily the closest
                    // title match. An empty result list returns 0.
                    foreach (var res in results.EnumerateArray())
                    {
                        if (res.TryGetProperty("id", out var idProp) && idProp.TryGetInt32(out int id))
                        {
                            return id;
                        }
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// 通过 TMDB ID 获取外部 ID（先按剧集查找，再按电影查找）
        /// </summary>
        private static async Task<string> LookupExternalIdAsync(VodItem vod, AppSettings settings)
        {
            try
            {
                // Repeats the TMDB name search, so every TheIntroDB lookup costs one search plus
                // up to two external-ID requests.
                int tmdbId = await SearchTmdbIdAsync(vod, settings);
                if (tmdbId <= 0) return string.Empty;

                string tmdbKey = !string.IsNullOrWhiteSpace(settings.TmdbApiKey) ? settings.TmdbApiKey : "YOUR_TMDB_API_KEY";
                string tmdbBase = !string.IsNullOrWhiteSpace(settings.TmdbApiBaseUrl) ? settings.TmdbApiBaseUrl.TrimEnd('/') : "https://api.themoviedb.org/3";

                string tvUrl = $"{tmdbBase}/tv/{tmdbId}/external_ids?api_key={tmdbKey}";
                using var tvResponse = await _client.GetAsync(tvUrl);
                if (tvResponse.IsSuccessStatusCode)
                {
                    var tvContent = await tvResponse.Content.ReadAsStringAsync();
                    using var tvDoc = JsonDocument.Parse(tvContent);
                    // A JSON null imdb_id reads as null and is turned into an empty string, so the
                    // movie endpoint is tried next.
                    if (tvDoc.RootElement.TryGetProperty("imdb_id", out var tvIdProp))
                    {
                        string tvId = tvIdProp.GetString() ?? string.Empty;
                        if (!string.IsNullOrEmpty(tvId)) return tvId;
                    }
                }

                // Uses the same TMDB ID as a movie ID in case the TV lookup gave no IMDb ID. The
                // search itself only looked at TV shows.
                string movieUrl = $"{tmdbBase}/movie/{tmdbId}/external_ids?api_key={tmdbKey}";
                using var movieResponse = await _client.GetAsync(movieUrl);
                if (movieResponse.IsSuccessStatusCode)
                {
                    var movieContent = await movieResponse.Content.ReadAsStringAsync();
                    using var movieDoc = JsonDocument.Parse(movieContent);
                    if (movieDoc.RootElement.TryGetProperty("imdb_id", out var movieIdProp))
                    {
                        string movieId = movieIdProp.GetString() ?? string.Empty;
                        if (!string.IsNullOrEmpty(movieId)) return movieId;
                    }
                }
            }
            catch { }
            // Reached when both lookups fail or any step throws. The caller treats the empty
            // string as "no ID".
            return string.Empty;
        }
    }
}
