/*
 * Enriches VodItem objects with posters, ratings, credits, logos, similar titles and episode lists
 * fetched over HTTP, according to the metadata provider chosen in settings, and caches the results
 * in a JSON file keyed by provider, cleaned title and year. EnrichVodItemAsync drives the flow:
 * SplitTitleAndYear cleans the name and BuildCacheKey forms the key. A usable cache hit is copied
 * onto the item; otherwise FetchDoubanInfoAsync or FetchTmdbInfoAsync builds a VodDetailCache that
 * ApplyMetadataToVodItem copies over before it is stored and SaveCache writes it out.
 * FindLogoUrlAsync, FetchTmdbIdDirectAsync and PickBestLogoUrl form a separate logo lookup for
 * items still lacking a logo. The dictionary and its dirty flag are shared by every caller of the
 * single Instance and guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using CatPawPlayer.WinUI.Models;

namespace App.Configuration
{
    public class MetadataCache
    {
        /// <summary>
        /// Single shared instance, built on first access. Building it runs the constructor, so the
        /// first read of Instance also reads the cache file from disk.
        /// </summary>
        public static MetadataCache Instance => _instance.Value;
        /// <summary>
        /// Lazy&lt;T&gt; created with only a factory uses its thread-safe default mode, so
        /// concurrent first accesses still produce exactly one MetadataCache.
        /// </summary>
        private static readonly Lazy<MetadataCache> _instance = new Lazy<MetadataCache>(() => new MetadataCache());
        /// <summary>
        /// One HttpClient serves every request in this class. The 8-second timeout surfaces as an
        /// exception, which each fetch method's catch turns into a null or zero result instead of a
        /// failure.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>
        /// Reads a season number out of a text such as an area or remarks field, returning 1
        /// whenever nothing usable is found: null, empty or whitespace input, no regex match, or a
        /// match whose groups hold no recognisable number.
        /// </summary>
        public static int ParseSeasonNumber(string area)
        {
            if (string.IsNullOrWhiteSpace(area)) return 1;
            // The pattern comes from NX(). The code below relies on it defining at least three
            // groups, checked in the order 2, 3, then 1.
            var match = System.Text.RegularExpressions.Regex.Match(area, Resources2.LocalizedStrings.NX());
            if (match.Success)
            {
                // Groups 2 and 3 are tried first as plain integers; an empty or failed group
                // simply falls through to the next check.
                if (int.TryParse(match.Groups[2].Value, out int num)) return num;
                if (int.TryParse(match.Groups[3].Value, out int num2)) return num2;
                // Group 1 is accepted either as digits or, failing that, as one of the single
                // characters handled by the switch below.
                var digitStr = match.Groups[1].Value;
                if (int.TryParse(digitStr, out int num3)) return num3;
                // Maps the characters 一 through 十 to 1 through 10. Any other text in group 1,
                // including multi-character numerals, falls to the default of 1.
                return digitStr switch { "一" => 1, "二" => 2, "三" => 3, "四" => 4, "五" => 5, "六" => 6, "七" => 7, "八" => 8, "九" => 9, "十" => 10, _ => 1 };
            }
            return 1;
        }

        /// <summary>
        /// Maps keys from BuildCacheKey to cached metadata. Keys are already lower-cased by
        /// BuildCacheKey, so the case-insensitive comparer only matters for keys built some other
        /// way.
        /// </summary>
        private readonly Dictionary<string, VodDetailCache> _cache = new Dictionary<string, VodDetailCache>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _cache and _dirty. Monitor locks are re-entrant, so SaveCache taking this lock
        /// while a caller already holds it would not deadlock.
        /// </summary>
        private readonly object _lockObj = new object();
        private readonly string _cachePath;
        /// <summary>
        /// Set when EnrichVodItemAsync stores a new entry and cleared only after a successful file
        /// write. A failed write therefore leaves it set so the next SaveCache tries again.
        /// </summary>
        private bool _dirty;

        private MetadataCache()
        {
            // The file name comes from Nx() and sits inside LocalDataStore.DataDirectory. The
            // cache is loaded straight away, so the dictionary is populated before any lookup.
            _cachePath = Path.Combine(LocalDataStore.DataDirectory, Resources2.LocalizedStrings.Nx());
            LoadCache();
        }

        /// <summary>
        /// Fills the dictionary from the cache file. A missing file leaves the cache empty, and any
        /// read or JSON error is swallowed, which also leaves the cache empty or partly filled.
        /// </summary>
        private void LoadCache()
        {
            lock (_lockObj)
            {
                if (!File.Exists(_cachePath)) return;
                try
                {
                    var json = File.ReadAllText(_cachePath);
                    var list = JsonSerializer.Deserialize<List<VodDetailCache>>(json);
                    if (list != null)
                    {
                        foreach (var item in list)
                        {
                            // Keys are rebuilt from each stored entry's own Provider, Title and
                            // Year rather than read from the file. When two entries produce the
                            // same key, the later one in the list overwrites the earlier one.
                            string key = BuildCacheKey(item.Provider, item.Title, item.Year);
                            _cache[key] = item;
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes the dictionary to disk as a JSON array, but only when something changed since the
        /// last successful write. IO or serialization errors are swallowed, so the cache keeps
        /// working in memory.
        /// </summary>
        private void SaveCache()
        {
            lock (_lockObj)
            {
                if (!_dirty) return;
                try
                {
                    // Caps the file at 1000 entries, taken from the end of the dictionary's
                    // enumeration order. With 1500 entries, the first 500 enumerated are left out
                    // of the file, though they stay in memory until restart.
                    var list = _cache.Values.TakeLast(1000).ToList();
                    var json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = false });
                    File.WriteAllText(_cachePath, json);
                    _dirty = false;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Joins provider, title and year with the separator from iE(), substitutes av() for a null
        /// year, then lower-cases and trims the whole string. Both LoadCache and EnrichVodItemAsync
        /// build keys this way, so lookups are insensitive to case in any of the three parts.
        /// </summary>
        private static string BuildCacheKey(string provider, string title, string year)
        {
            return $"{provider}{Resources2.LocalizedStrings.iE()}{title}{Resources2.LocalizedStrings.iE()}{year ?? Resources2.LocalizedStrings.av()}".ToLowerInvariant().Trim();
        }

        /// <summary>
        /// Splits a raw display name into a search title and an optional four-part year match. It
        /// returns av() and null for blank input, and otherwise always returns a non-null name,
        /// which may still end up empty after cleanup.
        /// </summary>
        public static (string CleanName, string? ExtractedYear) SplitTitleAndYear(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return (Resources2.LocalizedStrings.av(), null);
            string cleanName = name.Trim();
            string? year = null;
            // Only the first match of the NY() pattern is taken as the year and cut out of the
            // name; later matches stay in the text for the cleanup passes below.
            var yearMatch = Regex.Match(cleanName, Resources2.LocalizedStrings.NY());
            if (yearMatch.Success)
            {
                year = yearMatch.Value;
                cleanName = cleanName.Remove(yearMatch.Index, yearMatch.Length);
            }
            // When the name has a bracketed part (pattern Ny(), group 1), that inner text may
            // replace the whole name as the title, provided it is not just a number or episode
            // marker as judged by NZ().
            var bracketMatch = Regex.Match(cleanName, Resources2.LocalizedStrings.Ny());
            if (bracketMatch.Success)
            {
                string bracketContent = bracketMatch.Groups[1].Value.Trim();
                bool isNumericOrEpisode = Regex.IsMatch(bracketContent, Resources2.LocalizedStrings.NZ(), RegexOptions.IgnoreCase);
                if (!isNumericOrEpisode && bracketContent.Length > 0)
                {
                    var innerYearMatch = Regex.Match(bracketContent, Resources2.LocalizedStrings.NY());
                    if (innerYearMatch.Success)
                    {
                        // A year already taken from outside the brackets wins; the inner one is
                        // still removed from the bracket text so it does not end up in the
                        // returned title.
                        if (year == null) year = innerYearMatch.Value;
                        bracketContent = bracketContent.Remove(innerYearMatch.Index, innerYearMatch.Length);
                    }
                    bracketContent = Regex.Replace(bracketContent, Resources2.LocalizedStrings.Nz(), Resources2.LocalizedStrings.iC()).Trim();
                    if (!string.IsNullOrWhiteSpace(bracketContent))
                    {
                        // The bracket text is returned as the title without the five cleanup
                        // passes that the outer name goes through below.
                        return (bracketContent, year);
                    }
                }
            }
            // Five replacement passes, each using a pattern from a resource accessor and replacing
            // matches with iC(), strip unwanted fragments from the name. Only the second and third
            // passes ignore case, and the final Trim removes whitespace left at either end.
            cleanName = Regex.Replace(cleanName, Resources2.LocalizedStrings.nA(), Resources2.LocalizedStrings.iC());
            cleanName = Regex.Replace(cleanName, Resources2.LocalizedStrings.na(), Resources2.LocalizedStrings.iC(), RegexOptions.IgnoreCase);
            cleanName = Regex.Replace(cleanName, Resources2.LocalizedStrings.nB(), Resources2.LocalizedStrings.iC(), RegexOptions.IgnoreCase);
            cleanName = Regex.Replace(cleanName, Resources2.LocalizedStrings.nb(), Resources2.LocalizedStrings.iC());
            cleanName = Regex.Replace(cleanName, Resources2.LocalizedStrings.nC(), Resources2.LocalizedStrings.iC()).Trim();
            return (cleanName, year);
        }

        /// <summary>
        /// Fills metadata on the given item in place and returns the same instance, or null when
        /// null is passed. Every network or parse failure is swallowed, so the worst case is an
        /// item returned unchanged.
        /// </summary>
        public async Task<VodItem?> EnrichVodItemAsync(VodItem vodItem, bool forceRefresh = false)
        {
            if (vodItem == null) return vodItem;
            // Settings are reloaded on every call, so a change of provider, API key or logo option
            // applies to the next enrichment without a restart.
            var settings = CatPawPlayer.WinUI.App.Settings.LoadSettings();
            string provider = settings.MetadataProvider ?? Resources2.LocalizedStrings.ax();
            var (cleanName, extractedYear) = SplitTitleAndYear(vodItem.VodName);
            // If cleanup strips the name to nothing, the raw VodName is used as the title so that
            // the cache key and the searches are never empty.
            if (string.IsNullOrWhiteSpace(cleanName)) cleanName = vodItem.VodName;
            // A year already on the item takes priority over one parsed from the name; with
            // neither, av() is used, and that value also feeds the cache key.
            string targetYear = string.IsNullOrWhiteSpace(vodItem.VodYear) ? extractedYear ?? Resources2.LocalizedStrings.av() : vodItem.VodYear;
            string cacheKey = BuildCacheKey(provider, cleanName, targetYear);
            // For the provider matching ax(), which is also the default when settings name none,
            // no metadata is fetched or cached. At most a logo is looked up when the option is on
            // and the item has none.
            if (string.Equals(provider, Resources2.LocalizedStrings.ax(), StringComparison.OrdinalIgnoreCase))
            {
                if (settings.UseTmdbLogo && string.IsNullOrWhiteSpace(vodItem.VodLogo))
                {
                    try
                    {
                        // An empty configured key falls back to the key from ZT(), so the logo
                        // lookup is attempted even without user configuration.
                        string logoApiKey = !string.IsNullOrWhiteSpace(settings.TmdbApiKey) ? settings.TmdbApiKey : Resources2.LocalizedStrings.ZT();
                        string? logoUrl = await FindLogoUrlAsync(cleanName, targetYear, logoApiKey, settings.TmdbApiBaseUrl);
                        if (!string.IsNullOrEmpty(logoUrl))
                            vodItem.VodLogo = logoUrl;
                    }
                    catch { }
                }
                return vodItem;
            }
            // forceRefresh skips the cache read but not the write, so a refreshed result replaces
            // the stored entry.
            if (!forceRefresh)
            {
                lock (_lockObj)
                {
                    if (_cache.TryGetValue(cacheKey, out var cached))
                    {
                        // A cache hit is used only when it is complete enough. It must already
                        // carry a logo when logos are enabled, and for the Qy() provider it must
                        // have a non-empty cast list. Otherwise the code falls through and fetches
                        // again, then overwrites the entry.
                        bool needsLogo = settings.UseTmdbLogo && string.IsNullOrEmpty(cached.LogoUrl);
                        bool needsCast = string.Equals(provider, Resources2.LocalizedStrings.Qy(), StringComparison.OrdinalIgnoreCase) && (cached.Cast == null || cached.Cast.Count == 0);
                        if (!needsLogo && !needsCast)
                        {
                            ApplyMetadataToVodItem(vodItem, cached);
                            return vodItem;
                        }
                    }
                }
            }
            VodDetailCache? metaItem = null;
            try
            {
                // Only the rN() and Qy() providers fetch anything. Any other provider value leaves
                // metaItem null, so nothing is applied or cached and only the logo step below can
                // change the item.
                if (string.Equals(provider, Resources2.LocalizedStrings.rN(), StringComparison.OrdinalIgnoreCase))
                {
                    metaItem = await FetchDoubanInfoAsync(cleanName, targetYear);
                }
                else if (string.Equals(provider, Resources2.LocalizedStrings.Qy(), StringComparison.OrdinalIgnoreCase))
                {
                    string apiKey = !string.IsNullOrWhiteSpace(settings.TmdbApiKey) ? settings.TmdbApiKey : Resources2.LocalizedStrings.ZT();
                    metaItem = await FetchTmdbInfoAsync(cleanName, targetYear, apiKey, settings.TmdbApiBaseUrl, vodItem.VodName);
                    // For the Qy() provider, a failed or empty lookup falls back to
                    // FetchDoubanInfoAsync; the result's Provider is overwritten before caching,
                    // so it is stored under the Qy() key.
                    if (metaItem == null)
                        metaItem = await FetchDoubanInfoAsync(cleanName, targetYear);
                }
            }
            catch (Exception) { }
            // A separate logo lookup runs only when neither the fetched metadata nor the item
            // itself has one. A logo found here is stored both on the item and on the metadata so
            // it is cached with it.
            if (settings.UseTmdbLogo)
            {
                bool needsLogoFromFetch = metaItem == null || string.IsNullOrWhiteSpace(metaItem.LogoUrl);
                bool needsLogoFromVodItem = string.IsNullOrWhiteSpace(vodItem.VodLogo);
                if (needsLogoFromFetch && needsLogoFromVodItem)
                {
                    try
                    {
                        string logoApiKey = !string.IsNullOrWhiteSpace(settings.TmdbApiKey) ? settings.TmdbApiKey : Resources2.LocalizedStrings.ZT();
                        string? logoUrl = await FindLogoUrlAsync(cleanName, targetYear, logoApiKey, settings.TmdbApiBaseUrl);
                        if (!string.IsNullOrEmpty(logoUrl))
                        {
                            vodItem.VodLogo = logoUrl;
                            if (metaItem != null)
                                metaItem.LogoUrl = logoUrl;
                        }
                    }
                    catch { }
                }
            }
            if (metaItem != null)
            {
                // Title and Provider are set to the values used in the cache key, so LoadCache
                // later rebuilds keys from the same provider and title.
                metaItem.Title = cleanName;
                metaItem.Provider = provider;
                ApplyMetadataToVodItem(vodItem, metaItem);
                lock (_lockObj)
                {
                    _cache[cacheKey] = metaItem;
                    _dirty = true;
                }
                // Called after the lock is released; SaveCache takes the lock again itself and
                // writes only if the dirty flag set above is still on.
                SaveCache();
            }
            return vodItem;
        }

        /// <summary>
        /// Copies metadata onto the item with three rules. Poster, backdrop, rating, director,
        /// actor, overview and logo overwrite whenever the metadata has a non-blank value. Year,
        /// area and type only fill fields that are blank on the item. The episode, cast and similar
        /// lists are assigned only when non-empty, so empty lists never erase existing data.
        /// </summary>
        private static void ApplyMetadataToVodItem(VodItem item, VodDetailCache meta)
        {
            if (!string.IsNullOrWhiteSpace(meta.PosterUrl)) item.VodPic = meta.PosterUrl;
            if (!string.IsNullOrWhiteSpace(meta.BackdropUrl)) item.VodBackdrop = meta.BackdropUrl;
            // The rating goes into VodDoubanRate whichever provider produced it.
            if (!string.IsNullOrWhiteSpace(meta.Rating)) item.VodDoubanRate = meta.Rating;
            if (!string.IsNullOrWhiteSpace(meta.Director)) item.VodDirector = meta.Director;
            if (!string.IsNullOrWhiteSpace(meta.Actor)) item.VodActor = meta.Actor;
            if (!string.IsNullOrWhiteSpace(meta.Overview)) item.VodContent = meta.Overview;
            if (!string.IsNullOrWhiteSpace(meta.Year) && string.IsNullOrWhiteSpace(item.VodYear)) item.VodYear = meta.Year;
            if (!string.IsNullOrWhiteSpace(meta.Area) && string.IsNullOrWhiteSpace(item.VodArea)) item.VodArea = meta.Area;
            if (!string.IsNullOrWhiteSpace(meta.TypeName) && string.IsNullOrWhiteSpace(item.TypeName)) item.TypeName = meta.TypeName;
            if (!string.IsNullOrWhiteSpace(meta.LogoUrl)) item.VodLogo = meta.LogoUrl;
            if (meta.Episodes != null && meta.Episodes.Count > 0) item.TmdbEpisodes = meta.Episodes;
            if (meta.Cast != null && meta.Cast.Count > 0) item.ActorList = meta.Cast;
            if (meta.Similar != null && meta.Similar.Count > 0) item.SimilarList = meta.Similar;
        }

        /// <summary>
        /// Searches by title on the endpoint from zH() and builds a VodDetailCache from the best
        /// result, then enriches it from a second detail request when the result has an id. Returns
        /// null on a non-success search, a non-array or empty response, or any exception. A failed
        /// detail request still returns the search-level item.
        /// </summary>
        private async Task<VodDetailCache?> FetchDoubanInfoAsync(string title, string year)
        {
            try
            {
                string url = Resources2.LocalizedStrings.zH() + Uri.EscapeDataString(title);
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Both requests send the same two extra headers from oY()/pf() and oz()/zh().
                req.Headers.Add(Resources2.LocalizedStrings.oY(), Resources2.LocalizedStrings.pf());
                req.Headers.Add(Resources2.LocalizedStrings.oz(), Resources2.LocalizedStrings.zh());
                using var resp = await _httpClient.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                {
                    // Defaults to the first result and switches to the first element whose gT()
                    // property equals the title exactly, using a case-sensitive comparison.
                    JsonElement best = root[0];
                    foreach (var el in root.EnumerateArray())
                    {
                        string strTitle = el.TryGetProperty(Resources2.LocalizedStrings.gT(), out var t) ? t.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                        if (!string.IsNullOrEmpty(title) && strTitle == title)
                        {
                            best = el;
                            break;
                        }
                    }
                    string subId = best.TryGetProperty(Resources2.LocalizedStrings.Hr(), out var sid) ? sid.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                    string imgRaw = best.TryGetProperty(Resources2.LocalizedStrings.zI(), out var img) ? img.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                    // Two pairs of substring replacements rewrite the image URL: Is() and It()
                    // both become IT(), and IU() and IV() both become Iu().
                    if (!string.IsNullOrWhiteSpace(imgRaw))
                    {
                        imgRaw = imgRaw.Replace(Resources2.LocalizedStrings.Is(), Resources2.LocalizedStrings.IT()).Replace(Resources2.LocalizedStrings.It(), Resources2.LocalizedStrings.IT())
                                       .Replace(Resources2.LocalizedStrings.IU(), Resources2.LocalizedStrings.Iu()).Replace(Resources2.LocalizedStrings.IV(), Resources2.LocalizedStrings.Iu());
                    }
                    var item = new VodDetailCache
                    {
                        Title = title,
                        PosterUrl = imgRaw
                    };
                    item.Year = best.TryGetProperty(Resources2.LocalizedStrings.gT(), out var y) ? y.GetString() : null;
                    item.Provider = Resources2.LocalizedStrings.rN();
                    if (!string.IsNullOrWhiteSpace(subId))
                    {
                        string detailUrl = Resources2.LocalizedStrings.zi() + subId;
                        using var detailReq = new HttpRequestMessage(HttpMethod.Get, detailUrl);
                        detailReq.Headers.Add(Resources2.LocalizedStrings.oY(), Resources2.LocalizedStrings.pf());
                        detailReq.Headers.Add(Resources2.LocalizedStrings.oz(), Resources2.LocalizedStrings.zh());
                        using var detailResp = await _httpClient.SendAsync(detailReq);
                        if (detailResp.IsSuccessStatusCode)
                        {
                            var detailJson = await detailResp.Content.ReadAsStringAsync();
                            using var detailDoc = JsonDocument.Parse(detailJson);
                            // All detail fields sit under the zJ() object. Each is set only when
                            // present and non-blank, so missing fields keep the values from the
                            // search result.
                            if (detailDoc.RootElement.TryGetProperty(Resources2.LocalizedStrings.zJ(), out var subject))
                            {
                                if (subject.TryGetProperty(Resources2.LocalizedStrings.zj(), out var rating) && !string.IsNullOrWhiteSpace(rating.GetString()))
                                    item.Rating = rating.GetString();
                                // List fields such as directors, actors and types are joined with
                                // the separator from IP(), after dropping null or empty entries.
                                if (subject.TryGetProperty(Resources2.LocalizedStrings.zK(), out var directors) && directors.ValueKind == JsonValueKind.Array)
                                    item.Director = string.Join(Resources2.LocalizedStrings.IP(), directors.EnumerateArray().Select(d => d.GetString() ?? Resources2.LocalizedStrings.av()).Where(d => !string.IsNullOrEmpty(d)));
                                if (subject.TryGetProperty(Resources2.LocalizedStrings.zk(), out var actors) && actors.ValueKind == JsonValueKind.Array)
                                    item.Actor = string.Join(Resources2.LocalizedStrings.IP(), actors.EnumerateArray().Select(a => a.GetString() ?? Resources2.LocalizedStrings.av()).Where(a => !string.IsNullOrEmpty(a)));
                                if (subject.TryGetProperty(Resources2.LocalizedStrings.zL(), out var area) && !string.IsNullOrWhiteSpace(area.GetString()))
                                    item.Area = area.GetString();
                                if (subject.TryGetProperty(Resources2.LocalizedStrings.zl(), out var types) && types.ValueKind == JsonValueKind.Array)
                                    item.TypeName = string.Join(Resources2.LocalizedStrings.IP(), types.EnumerateArray().Select(g => g.GetString() ?? Resources2.LocalizedStrings.av()).Where(g => !string.IsNullOrEmpty(g)));
                                // A year from the detail object replaces the one read from the
                                // search result.
                                if (subject.TryGetProperty(Resources2.LocalizedStrings.zM(), out var subjectYear) && !string.IsNullOrWhiteSpace(subjectYear.GetString()))
                                    item.Year = subjectYear.GetString();
                            }
                        }
                    }
                    return item;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds a logo image URL for a title and returns null when nothing is found or on any
        /// error. Up to three id searches run, then up to two image requests; the first non-empty
        /// logo wins.
        /// </summary>
        public async Task<string?> FindLogoUrlAsync(string title, string year, string apiKey, string baseUrl)
        {
            // Without an API key or a title, no request is made at all.
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(title))
                return null;
            try
            {
                // A trailing slash is trimmed from a configured base URL so the path fragments
                // appended later are not doubled; a blank base falls back to QX().
                string apiBase = !string.IsNullOrWhiteSpace(baseUrl) ? baseUrl.TrimEnd('/') : Resources2.LocalizedStrings.QX();
                var (tmdbId, type) = await FetchTmdbIdDirectAsync(title, year, apiKey, apiBase);
                if (tmdbId <= 0)
                {
                    // Second attempt: the title is stripped with the zm() and then zN() patterns
                    // and searched again without the year. The retry only happens when stripping
                    // actually changed the title (ignoring case) and left something.
                    string cleanedTitle = System.Text.RegularExpressions.Regex.Replace(title, Resources2.LocalizedStrings.zm(), Resources2.LocalizedStrings.av()).Trim();
                    cleanedTitle = System.Text.RegularExpressions.Regex.Replace(cleanedTitle, Resources2.LocalizedStrings.zN(), Resources2.LocalizedStrings.av()).Trim();
                    if (!string.IsNullOrWhiteSpace(cleanedTitle) && !string.Equals(cleanedTitle, title, StringComparison.OrdinalIgnoreCase))
                    {
                        (tmdbId, type) = await FetchTmdbIdDirectAsync(cleanedTitle, null, apiKey, apiBase);
                    }
                }
                if (tmdbId <= 0)
                {
                    // Third attempt: the original title, not the one from the second attempt, is
                    // stripped with zn() and searched without the year, under the same
                    // changed-and-non-empty condition.
                    string cleanedTitle2 = System.Text.RegularExpressions.Regex.Replace(title, Resources2.LocalizedStrings.zn(), Resources2.LocalizedStrings.av()).Trim();
                    if (!string.IsNullOrWhiteSpace(cleanedTitle2) && !string.Equals(cleanedTitle2, title, StringComparison.OrdinalIgnoreCase))
                    {
                        (tmdbId, type) = await FetchTmdbIdDirectAsync(cleanedTitle2, null, apiKey, apiBase);
                    }
                }
                if (tmdbId <= 0) return null;
                // The first image request adds the zo() query suffix. If it fails or yields no
                // usable logo, the same request is repeated without it below.
                string extUrl = $"{apiBase}{Resources2.LocalizedStrings.gI()}{type}{Resources2.LocalizedStrings.gH()}{tmdbId}{Resources2.LocalizedStrings.zO()}{apiKey}{Resources2.LocalizedStrings.zo()}";
                using var extResp = await _httpClient.GetAsync(extUrl);
                if (extResp.IsSuccessStatusCode)
                {
                    var extJson = await extResp.Content.ReadAsStringAsync();
                    using var extDoc = JsonDocument.Parse(extJson);
                    if (extDoc.RootElement.TryGetProperty(Resources2.LocalizedStrings.zP(), out var logosEl))
                    {
                        string? apiExtendedLogo = PickBestLogoUrl(logosEl);
                        if (!string.IsNullOrEmpty(apiExtendedLogo)) return apiExtendedLogo;
                    }
                }
                string extUrl2 = $"{apiBase}{Resources2.LocalizedStrings.gI()}{type}{Resources2.LocalizedStrings.gH()}{tmdbId}{Resources2.LocalizedStrings.zO()}{apiKey}";
                using var extResp2 = await _httpClient.GetAsync(extUrl2);
                if (extResp2.IsSuccessStatusCode)
                {
                    var extJson2 = await extResp2.Content.ReadAsStringAsync();
                    using var extDoc2 = JsonDocument.Parse(extJson2);
                    if (extDoc2.RootElement.TryGetProperty(Resources2.LocalizedStrings.zP(), out var logosEl2))
                    {
                        // The second request's result is returned as is, so a null from
                        // PickBestLogoUrl here means no logo.
                        return PickBestLogoUrl(logosEl2);
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Builds full metadata from a search, a detail request, optional logo requests and a
        /// season request, with the media type chosen by the search deciding the detail paths. The
        /// search or the selection failing returns null; failures in the later requests only leave
        /// the corresponding fields unset.
        /// </summary>
        private async Task<VodDetailCache?> FetchTmdbInfoAsync(string title, string year, string apiKey, string apiBaseUrl, string originalVodName = null)
        {
            if (string.IsNullOrWhiteSpace(apiKey)) return null;

            try
            {
                string baseUrl = !string.IsNullOrWhiteSpace(apiBaseUrl)
                    ? apiBaseUrl.TrimEnd('/')
                    : Resources2.LocalizedStrings.QX();

                string searchUrl = $"{baseUrl}{Resources2.LocalizedStrings.Zv()}{apiKey}{Resources2.LocalizedStrings.ZW()}{Uri.EscapeDataString(title)}{Resources2.LocalizedStrings.Zw()}";
                using var searchResp = await _httpClient.GetAsync(searchUrl);
                if (!searchResp.IsSuccessStatusCode) return null;

                string searchJson = await searchResp.Content.ReadAsStringAsync();
                // Not a using declaration, because the document may be swapped for a retry result
                // below. Each path out of this section disposes the current document exactly once.
                var searchDoc = JsonDocument.Parse(searchJson);
                JsonElement results = default;
                bool hasResults = searchDoc.RootElement.TryGetProperty(Resources2.LocalizedStrings.ZX(), out results) && results.ValueKind == JsonValueKind.Array && results.GetArrayLength() > 0;

                // An empty or failed first search is retried once with the title stripped by the
                // zm() and zN() patterns, without changing the year.
                if (!hasResults)
                {
                    string cleanedTitle = Regex.Replace(title, Resources2.LocalizedStrings.zm(), Resources2.LocalizedStrings.av()).Trim();
                    cleanedTitle = Regex.Replace(cleanedTitle, Resources2.LocalizedStrings.zN(), Resources2.LocalizedStrings.av()).Trim();
                    if (!string.IsNullOrWhiteSpace(cleanedTitle) && !string.Equals(cleanedTitle, title, StringComparison.OrdinalIgnoreCase))
                    {
                        string retryUrl = $"{baseUrl}{Resources2.LocalizedStrings.Zv()}{apiKey}{Resources2.LocalizedStrings.ZW()}{Uri.EscapeDataString(cleanedTitle)}{Resources2.LocalizedStrings.Zw()}";
                        using (var retryResp = await _httpClient.GetAsync(retryUrl))
                        {
                            if (retryResp.IsSuccessStatusCode)
                            {
                                string retryJson = await retryResp.Content.ReadAsStringAsync();
                                // The previous document is disposed before being replaced; results
                                // is then re-read from the new document so it never refers to the
                                // disposed one.
                                searchDoc.Dispose();
                                searchDoc = JsonDocument.Parse(retryJson);
                                hasResults = searchDoc.RootElement.TryGetProperty(Resources2.LocalizedStrings.ZX(), out results) && results.ValueKind == JsonValueKind.Array && results.GetArrayLength() > 0;
                            }
                        }
                    }
                }

                if (!hasResults)
                {
                    searchDoc.Dispose();
                    return null;
                }

                JsonElement best = default;
                bool found = false;
                using (searchDoc)
                {
                    // Only results whose type is pa() or zQ() are eligible. The first eligible
                    // result whose date starts with the year wins immediately; without such a
                    // match, the first eligible result is kept.
                    foreach (var el in results.EnumerateArray())
                    {
                        string mediaType = el.TryGetProperty(Resources2.LocalizedStrings.zp(), out var mt) ? mt.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                        if (mediaType == Resources2.LocalizedStrings.pa() || mediaType == Resources2.LocalizedStrings.zQ())
                        {
                            string date = Resources2.LocalizedStrings.av();
                            if (el.TryGetProperty(Resources2.LocalizedStrings.zq(), out var rd))
                                date = rd.GetString() ?? Resources2.LocalizedStrings.av();
                            else if (el.TryGetProperty(Resources2.LocalizedStrings.zR(), out var fad))
                                date = fad.GetString() ?? Resources2.LocalizedStrings.av();
                            // When the year is null or empty, no result can match here, so the
                            // first eligible result is always chosen.
                            if (!string.IsNullOrEmpty(year) && date.StartsWith(year))
                            {
                                // Clone is needed because best is used after the using block
                                // disposes searchDoc, and an uncloned element would point into
                                // freed memory.
                                best = el.Clone();
                                found = true;
                                break;
                            }
                            if (!found)
                            {
                                best = el.Clone();
                                found = true;
                            }
                        }
                    }
                }

                if (!found) return null;

                // A result without an id gives 0, which stops the method after the search-level
                // metadata is built.
                int tmdbId = best.TryGetProperty(Resources2.LocalizedStrings.Hr(), out var idEl) ? idEl.GetInt32() : 0;
                string type = best.TryGetProperty(Resources2.LocalizedStrings.zp(), out var typeEl) ? typeEl.GetString() ?? Resources2.LocalizedStrings.pa() : Resources2.LocalizedStrings.pa();
                string poster = best.TryGetProperty(Resources2.LocalizedStrings.zr(), out var p) ? p.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                string backdrop = best.TryGetProperty(Resources2.LocalizedStrings.zS(), out var bd) ? bd.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                double tRate = best.TryGetProperty(Resources2.LocalizedStrings.nd(), out var r) ? r.GetDouble() : 0;
                string overview = best.TryGetProperty(Resources2.LocalizedStrings.zs(), out var o) ? o.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                string releaseDate = Resources2.LocalizedStrings.av();
                if (best.TryGetProperty(Resources2.LocalizedStrings.zq(), out var rdProp) && !string.IsNullOrEmpty(rdProp.GetString()))
                {
                    // Only the text before the first hyphen is kept, so a date such as
                    // "2019-05-03" yields "2019"; the zq() date is preferred over zR().
                    releaseDate = rdProp.GetString().Split('-')[0];
                }
                else if (best.TryGetProperty(Resources2.LocalizedStrings.zR(), out var fadProp) && !string.IsNullOrEmpty(fadProp.GetString()))
                {
                    releaseDate = fadProp.GetString().Split('-')[0];
                }

                // Image paths are turned into URLs by prefixing zT(). The rating is formatted with
                // the TA() format and is left null when it is zero or missing.
                var meta = new VodDetailCache
                {
                    Title = title,
                    PosterUrl = !string.IsNullOrEmpty(poster) ? Resources2.LocalizedStrings.zT() + poster : null,
                    BackdropUrl = !string.IsNullOrEmpty(backdrop) ? Resources2.LocalizedStrings.zT() + backdrop : null,
                    Rating = tRate > 0 ? tRate.ToString(Resources2.LocalizedStrings.TA()) : null,
                    Overview = overview,
                    Year = releaseDate,
                    Provider = Resources2.LocalizedStrings.Qy()
                };

                if (tmdbId <= 0) return meta;

                // One detail request fetches genres, credits, images and recommendation data
                // together through the zt() and zU() query parts.
                string detailUrl = $"{baseUrl}{Resources2.LocalizedStrings.gI()}{type}{Resources2.LocalizedStrings.gH()}{tmdbId}{Resources2.LocalizedStrings.zt()}{apiKey}{Resources2.LocalizedStrings.zU()}";
                using var detailResp = await _httpClient.GetAsync(detailUrl);
                if (detailResp.IsSuccessStatusCode)
                {
                    var detailJson = await detailResp.Content.ReadAsStringAsync();
                    using var detailDoc = JsonDocument.Parse(detailJson);
                    var root = detailDoc.RootElement;

                    if (root.TryGetProperty(Resources2.LocalizedStrings.zu(), out var genres) && genres.ValueKind == JsonValueKind.Array)
                    {
                        meta.TypeName = string.Join(Resources2.LocalizedStrings.IP(), genres.EnumerateArray()
                            .Select(g => g.TryGetProperty(Resources2.LocalizedStrings.gr(), out var gName) ? gName.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av())
                            .Where(g => !string.IsNullOrEmpty(g)));
                    }

                    if (root.TryGetProperty(Resources2.LocalizedStrings.ZS(), out var credits))
                    {
                        // The cast list is created whenever credits exist, even if it stays empty.
                        // Directors are added first, so they appear ahead of actors in ActorList.
                        meta.Cast = new List<ActorItem>();
                        if (credits.TryGetProperty(Resources2.LocalizedStrings.zV(), out var crew) && crew.ValueKind == JsonValueKind.Array)
                        {
                            var directors = new List<string>();
                            foreach (var member in crew.EnumerateArray())
                            {
                                string job = member.TryGetProperty(Resources2.LocalizedStrings.zv(), out var jb) ? jb.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                                // A crew member counts when the job equals IO(), or equals zW()
                                // and the media type is zQ(). The first case is given role sL(),
                                // the second zX().
                                if (string.Equals(job, Resources2.LocalizedStrings.IO(), StringComparison.OrdinalIgnoreCase) || (string.Equals(job, Resources2.LocalizedStrings.zW(), StringComparison.OrdinalIgnoreCase) && type == Resources2.LocalizedStrings.zQ()))
                                {
                                    string name = member.TryGetProperty(Resources2.LocalizedStrings.gr(), out var n) ? n.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                                    string profile = member.TryGetProperty(Resources2.LocalizedStrings.zw(), out var prof) ? prof.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                                    // Names are deduplicated, so a person listed under several
                                    // matching jobs is added only once, with the role from the
                                    // first job seen.
                                    if (!string.IsNullOrWhiteSpace(name) && !directors.Contains(name))
                                    {
                                        directors.Add(name);
                                        meta.Cast.Add(new ActorItem { Name = name, Role = string.Equals(job, Resources2.LocalizedStrings.IO(), StringComparison.OrdinalIgnoreCase) ? Resources2.LocalizedStrings.sL() : Resources2.LocalizedStrings.zX(), ProfileUrl = !string.IsNullOrEmpty(profile) ? Resources2.LocalizedStrings.zx() + profile : null });
                                    }
                                }
                            }
                            if (directors.Count > 0) meta.Director = string.Join(Resources2.LocalizedStrings.IP(), directors);
                        }
                        if (credits.TryGetProperty(Resources2.LocalizedStrings.zY(), out var cast) && cast.ValueKind == JsonValueKind.Array)
                        {
                            var casters = new List<string>();
                            // At most the first 24 cast entries are examined. Blank or repeated
                            // names are skipped, and a missing character name falls back to sl().
                            foreach (var member in cast.EnumerateArray().Take(24))
                            {
                                string name = member.TryGetProperty(Resources2.LocalizedStrings.gr(), out var n) ? n.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                                string role = member.TryGetProperty(Resources2.LocalizedStrings.zy(), out var roleEl) ? roleEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                                string profile = member.TryGetProperty(Resources2.LocalizedStrings.zw(), out var prof) ? prof.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                                if (!string.IsNullOrWhiteSpace(name) && !casters.Contains(name))
                                {
                                    casters.Add(name);
                                    meta.Cast.Add(new ActorItem { Name = name, Role = !string.IsNullOrWhiteSpace(role) ? role : Resources2.LocalizedStrings.sl(), ProfileUrl = !string.IsNullOrEmpty(profile) ? Resources2.LocalizedStrings.zx() + profile : null });
                                }
                            }
                            // The Actor text holds only the first 8 distinct names, while Cast
                            // keeps up to 24; for example, 20 distinct names give 20 ActorItem
                            // entries but an 8-name string.
                            if (casters.Count > 0) meta.Actor = string.Join(Resources2.LocalizedStrings.IP(), casters.Take(8));
                        }
                    }

                    if (root.TryGetProperty(Resources2.LocalizedStrings.NC(), out var images) && images.TryGetProperty(Resources2.LocalizedStrings.zP(), out var logos))
                    {
                        meta.LogoUrl = PickBestLogoUrl(logos);
                    }

                    JsonElement similarEl = default;
                    // Recommendations under zZ() are preferred, and the similar list under zz() is
                    // used only when there are no recommendations; at most 16 entries are turned
                    // into VodItem objects.
                    if (root.TryGetProperty(Resources2.LocalizedStrings.zZ(), out var recommendations) && recommendations.TryGetProperty(Resources2.LocalizedStrings.ZX(), out var recResults) && recResults.ValueKind == JsonValueKind.Array && recResults.GetArrayLength() > 0)
                    {
                        similarEl = recResults;
                    }
                    else if (root.TryGetProperty(Resources2.LocalizedStrings.zz(), out var similar) && similar.TryGetProperty(Resources2.LocalizedStrings.ZX(), out var simResults) && simResults.ValueKind == JsonValueKind.Array && simResults.GetArrayLength() > 0)
                    {
                        similarEl = simResults;
                    }
                    if (similarEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var sEl in similarEl.EnumerateArray().Take(16))
                        {
                            // The title is read from mZ() and falls back to gr(), as results of
                            // either media type may carry either field. Entries with no usable
                            // name are skipped.
                            string sName = sEl.TryGetProperty(Resources2.LocalizedStrings.mZ(), out var sTitleEl)
                                ? sTitleEl.GetString() ?? Resources2.LocalizedStrings.av()
                                : (sEl.TryGetProperty(Resources2.LocalizedStrings.gr(), out var sNameEl) ? sNameEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av());
                            if (string.IsNullOrWhiteSpace(sName)) continue;
                            string sPoster = sEl.TryGetProperty(Resources2.LocalizedStrings.zr(), out var spEl) ? spEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                            string sBackdrop = sEl.TryGetProperty(Resources2.LocalizedStrings.zS(), out var sbEl) ? sbEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                            double sRate = sEl.TryGetProperty(Resources2.LocalizedStrings.nd(), out var srEl) ? srEl.GetDouble() : 0;
                            string sAirDate = Resources2.LocalizedStrings.av();
                            if (sEl.TryGetProperty(Resources2.LocalizedStrings.zq(), out var saEl) && !string.IsNullOrEmpty(saEl.GetString()))
                                sAirDate = saEl.GetString().Split('-')[0];
                            else if (sEl.TryGetProperty(Resources2.LocalizedStrings.zR(), out var fsaEl) && !string.IsNullOrEmpty(fsaEl.GetString()))
                                sAirDate = fsaEl.GetString().Split('-')[0];
                            int sId = sEl.TryGetProperty(Resources2.LocalizedStrings.Hr(), out var sIdEl) ? sIdEl.GetInt32() : 0;
                            // An entry without its own media type inherits the type of the main
                            // title, which then decides the TypeName label of Im() or IM().
                            string sType = sEl.TryGetProperty(Resources2.LocalizedStrings.zp(), out var sTypeEl) ? sTypeEl.GetString() ?? type : type;
                            // VodId is rw() followed by the numeric id. The poster uses the nG()
                            // prefix while the backdrop uses zT(), and the remarks show the
                            // formatted rating after aAa() or fall back to aAA().
                            meta.Similar.Add(new VodItem
                            {
                                VodId = $"{Resources2.LocalizedStrings.rw()}{sId}",
                                VodName = sName,
                                VodPic = !string.IsNullOrEmpty(sPoster) ? Resources2.LocalizedStrings.nG() + sPoster : Resources2.LocalizedStrings.av(),
                                VodBackdrop = !string.IsNullOrEmpty(sBackdrop) ? Resources2.LocalizedStrings.zT() + sBackdrop : Resources2.LocalizedStrings.av(),
                                VodDoubanRate = sRate > 0 ? sRate.ToString(Resources2.LocalizedStrings.TA()) : null,
                                VodYear = sAirDate,
                                VodRemarks = sRate > 0 ? Resources2.LocalizedStrings.aAa() + sRate.ToString(Resources2.LocalizedStrings.TA()) : Resources2.LocalizedStrings.aAA(),
                                TypeName = sType == Resources2.LocalizedStrings.zQ() ? Resources2.LocalizedStrings.Im() : Resources2.LocalizedStrings.IM()
                            });
                        }
                    }
                }

                // When the detail request produced no logo, the same two image requests as in
                // FindLogoUrlAsync are tried, first with the zo() suffix and then without. They
                // sit in their own try, so a failure here keeps the metadata gathered so far.
                if (string.IsNullOrEmpty(meta.LogoUrl))
                {
                    try
                    {
                        string extUrl = $"{baseUrl}{Resources2.LocalizedStrings.gI()}{type}{Resources2.LocalizedStrings.gH()}{tmdbId}{Resources2.LocalizedStrings.zO()}{apiKey}{Resources2.LocalizedStrings.zo()}";
                        using var extResp = await _httpClient.GetAsync(extUrl);
                        if (extResp.IsSuccessStatusCode)
                        {
                            var extJson = await extResp.Content.ReadAsStringAsync();
                            using var extDoc = JsonDocument.Parse(extJson);
                            if (extDoc.RootElement.TryGetProperty(Resources2.LocalizedStrings.zP(), out var logosEl))
                            {
                                meta.LogoUrl = PickBestLogoUrl(logosEl);
                            }
                        }
                        if (string.IsNullOrEmpty(meta.LogoUrl))
                        {
                            string extUrl2 = $"{baseUrl}{Resources2.LocalizedStrings.gI()}{type}{Resources2.LocalizedStrings.gH()}{tmdbId}{Resources2.LocalizedStrings.zO()}{apiKey}";
                            using var extResp2 = await _httpClient.GetAsync(extUrl2);
                            if (extResp2.IsSuccessStatusCode)
                            {
                                var extJson2 = await extResp2.Content.ReadAsStringAsync();
                                using var extDoc2 = JsonDocument.Parse(extJson2);
                                if (extDoc2.RootElement.TryGetProperty(Resources2.LocalizedStrings.zP(), out var logosEl2))
                                {
                                    meta.LogoUrl = PickBestLogoUrl(logosEl2);
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                // Episode data is fetched only for the zQ() media type, from one season endpoint
                // built with Zt(), aAB() and aAb(). Its failure is swallowed and the episode list
                // is left as it was.
                if (type == Resources2.LocalizedStrings.zQ())
                {
                    try
                    {
                        string seasonUrl = $"{baseUrl}{Resources2.LocalizedStrings.Zt()}{tmdbId}{Resources2.LocalizedStrings.aAB()}{apiKey}{Resources2.LocalizedStrings.aAb()}";
                        using var seasonResp = await _httpClient.GetAsync(seasonUrl);
                        if (seasonResp.IsSuccessStatusCode)
                        {
                            var seasonJson = await seasonResp.Content.ReadAsStringAsync();
                            using var seasonDoc = JsonDocument.Parse(seasonJson);
                            var seasonRoot = seasonDoc.RootElement;
                            if (seasonRoot.TryGetProperty(Resources2.LocalizedStrings.YZ(), out var epsEl) && epsEl.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var epEl in epsEl.EnumerateArray())
                                {
                                    // Missing episode numbers become 0 and missing ratings 0.0.
                                    // Still images get the nG() prefix, and a missing still is
                                    // left null rather than given a bare prefix.
                                    int epNum = epEl.TryGetProperty(Resources2.LocalizedStrings.aAC(), out var epnEl) ? epnEl.GetInt32() : 0;
                                    string epName = epEl.TryGetProperty(Resources2.LocalizedStrings.gr(), out var epnmEl) ? epnmEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                                    string epStill = epEl.TryGetProperty(Resources2.LocalizedStrings.aAc(), out var stillEl) ? stillEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                                    string epOverview = epEl.TryGetProperty(Resources2.LocalizedStrings.zs(), out var epoEl) ? epoEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                                    double epVote = epEl.TryGetProperty(Resources2.LocalizedStrings.nd(), out var epvEl) ? epvEl.GetDouble() : 0;
                                    meta.Episodes.Add(new TmdbEpisodeInfo { EpisodeNumber = epNum, Name = epName, StillUrl = !string.IsNullOrEmpty(epStill) ? Resources2.LocalizedStrings.nG() + epStill : null, Overview = epOverview, VoteAverage = epVote });
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                return meta;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Scores every logo entry that has a file path and returns the highest-scoring one
        /// prefixed with nG(), or null for a non-array, empty or path-less list. The strict
        /// greater-than means ties keep the earlier entry.
        /// </summary>
        public static string? PickBestLogoUrl(JsonElement logosEl)
        {
            if (logosEl.ValueKind != JsonValueKind.Array || logosEl.GetArrayLength() == 0) return null;
            string? bestPath = null;
            double bestScore = -1;
            foreach (var logo in logosEl.EnumerateArray())
            {
                string filePath = logo.TryGetProperty(Resources2.LocalizedStrings.nc(), out var fp) ? fp.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                if (string.IsNullOrEmpty(filePath)) continue;
                string lang = logo.TryGetProperty(Resources2.LocalizedStrings.nD(), out var l) ? l.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                double rating = logo.TryGetProperty(Resources2.LocalizedStrings.nd(), out var rt) ? rt.GetDouble() : 0;
                int voteCount = logo.TryGetProperty(Resources2.LocalizedStrings.nE(), out var vc) ? vc.GetInt32() : 0;
                int count = logo.TryGetProperty(Resources2.LocalizedStrings.ne(), out var c) ? c.GetInt32() : 0;
                // Language dominates the score: 1000 when the language starts with nF(), 500 when
                // no language is given, 200 when it equals nf(), and 100 otherwise.
                double languageScore = 100;
                if (lang.StartsWith(Resources2.LocalizedStrings.nF(), StringComparison.OrdinalIgnoreCase)) languageScore = 1000;
                else if (string.IsNullOrEmpty(lang)) languageScore = 500;
                else if (string.Equals(lang, Resources2.LocalizedStrings.nf(), StringComparison.OrdinalIgnoreCase)) languageScore = 200;
                // Worked example: a logo in the nF() language rated 5.0 with 2 votes and no count
                // scores 1000+50+4 = 1054. An unlabelled one rated 5.5 with 10 votes and count
                // 3000 scores 500+55+20+30 = 605. The count term is capped at 50, reached at 5000.
                double score = languageScore + rating * 10 + voteCount * 2 + (count > 0 ? Math.Min(count / 100.0, 50) : 0);
                if (score > bestScore) { bestScore = score; bestPath = filePath; }
            }
            return !string.IsNullOrEmpty(bestPath) ? Resources2.LocalizedStrings.nG() + bestPath : null;
        }

        /// <summary>
        /// Runs one search and returns the id and media type of the chosen result, or (0, av()) on
        /// any failure. It uses the same eligibility and year rules as FetchTmdbInfoAsync; callers
        /// treat an id of 0 or less as not found.
        /// </summary>
        private async Task<(int, string)> FetchTmdbIdDirectAsync(string title, string year, string apiKey, string baseUrl)
        {
            try
            {
                string url = $"{baseUrl}{Resources2.LocalizedStrings.Zv()}{apiKey}{Resources2.LocalizedStrings.ZW()}{Uri.EscapeDataString(title)}{Resources2.LocalizedStrings.Zw()}";
                using var resp = await _httpClient.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return (0, Resources2.LocalizedStrings.av());
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty(Resources2.LocalizedStrings.ZX(), out var results) || results.ValueKind != JsonValueKind.Array || results.GetArrayLength() == 0)
                    return (0, Resources2.LocalizedStrings.av());
                // No Clone is needed here, unlike FetchTmdbInfoAsync, because id and type are read
                // from best before doc is disposed at the end of the method.
                JsonElement best = default;
                bool found = false;
                foreach (var el in results.EnumerateArray())
                {
                    string mediaType = el.TryGetProperty(Resources2.LocalizedStrings.zp(), out var mt) ? mt.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                    if (mediaType == Resources2.LocalizedStrings.pa() || mediaType == Resources2.LocalizedStrings.zQ())
                    {
                        string date = Resources2.LocalizedStrings.av();
                        if (el.TryGetProperty(Resources2.LocalizedStrings.zq(), out var rd))
                            date = rd.GetString() ?? Resources2.LocalizedStrings.av();
                        else if (el.TryGetProperty(Resources2.LocalizedStrings.zR(), out var fad))
                            date = fad.GetString() ?? Resources2.LocalizedStrings.av();
                        // A null year, as passed by FindLogoUrlAsync's retries, skips the year
                        // match, so the first eligible result is used.
                        if (!string.IsNullOrEmpty(year) && date.StartsWith(year))
                        {
                            best = el;
                            found = true;
                            break;
                        }
                        if (!found)
                        {
                            best = el;
                            found = true;
                        }
                    }
                }
                if (found)
                {
                    int id = best.TryGetProperty(Resources2.LocalizedStrings.Hr(), out var idProp) ? idProp.GetInt32() : 0;
                    // A missing media type defaults to pa(), matching the default in
                    // FetchTmdbInfoAsync so both build the same request paths.
                    string type = best.TryGetProperty(Resources2.LocalizedStrings.zp(), out var typeProp) ? typeProp.GetString() ?? Resources2.LocalizedStrings.pa() : Resources2.LocalizedStrings.pa();
                    return (id, type);
                }
            }
            catch
            {
            }
            return (0, Resources2.LocalizedStrings.av());
        }
    }
}
