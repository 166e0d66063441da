/*
 * Loads lists of VodItem for a source key: from two remote JSON APIs, from a per-key JSON cache
 * file, or from a built-in sample list, in that order of preference. LoadItemsAsync is the entry
 * point. It sends keys with one prefix to LoadRemoteAsync and keys with another to
 * SearchRemoteAsync, writes any non-empty result to the cache through SaveCache, and otherwise
 * falls back to LoadCached, which returns the cache or the samples. Both remote loaders build a
 * first list and then enrich every item with concurrent extra requests that change the items in
 * place. All of this shares one HttpClient, and failures are swallowed rather than thrown to
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CatPawPlayer.WinUI.Models;

namespace App.Configuration
{
    /// <summary>
    /// Meant to be used through the lazily created Instance so that one HttpClient is reused. The
    /// constructor is public, though, and each new instance creates its own client.
    /// </summary>
    public class VodRepository
    {
        /// <summary>
        /// Shared by every request the instance makes, including the parallel enrichment calls, so
        /// its default headers apply to all of them.
        /// </summary>
        private readonly HttpClient httpClient;

        /// <summary>
        /// The Lazy&lt;T&gt; default mode runs the factory once even under concurrent first access.
        /// LazyInstance is declared further down, but static field initializers run before any use.
        /// </summary>
        public static VodRepository Instance => LazyInstance.Value;

        public VodRepository()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All
            };
            // Any request slower than 10 seconds is cancelled. That surfaces as an exception,
            // which the callers catch.
            httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            // Added once to the default headers, so this header goes out on every request,
            // including the search request that adds its own extra header.
            httpClient.DefaultRequestHeaders.Add(Resources2.LocalizedStrings.oY(), Resources2.LocalizedStrings.pf());
        }

        /// <summary>
        /// Builds a new list on each call, so callers can modify the result without affecting later
        /// calls. Several items reuse the same resource string for VodYear.
        /// </summary>
        public static List<VodItem> CreateSampleItems() => new()
        {
            new() { VodId = Resources2.LocalizedStrings.pG(), VodName = Resources2.LocalizedStrings.pg(), VodBackdrop = Resources2.LocalizedStrings.pH(), VodPic = Resources2.LocalizedStrings.ph(), VodContent = Resources2.LocalizedStrings.pI(), VodDoubanRate = Resources2.LocalizedStrings.pi(), VodYear = Resources2.LocalizedStrings.pJ(), TypeName = Resources2.LocalizedStrings.pj(), VodRemarks = Resources2.LocalizedStrings.pK() },
            new() { VodId = Resources2.LocalizedStrings.pk(), VodName = Resources2.LocalizedStrings.pL(), VodBackdrop = Resources2.LocalizedStrings.pl(), VodPic = Resources2.LocalizedStrings.pM(), VodContent = Resources2.LocalizedStrings.pm(), VodDoubanRate = Resources2.LocalizedStrings.pN(), VodYear = Resources2.LocalizedStrings.pn(), TypeName = Resources2.LocalizedStrings.pO(), VodRemarks = Resources2.LocalizedStrings.po() },
            new() { VodId = Resources2.LocalizedStrings.pP(), VodName = Resources2.LocalizedStrings.pp(), VodBackdrop = Resources2.LocalizedStrings.pQ(), VodPic = Resources2.LocalizedStrings.pq(), VodContent = Resources2.LocalizedStrings.pR(), VodDoubanRate = Resources2.LocalizedStrings.pr(), VodYear = Resources2.LocalizedStrings.pS(), TypeName = Resources2.LocalizedStrings.ps(), VodRemarks = Resources2.LocalizedStrings.pT() },
            new() { VodId = Resources2.LocalizedStrings.pt(), VodName = Resources2.LocalizedStrings.pU(), VodBackdrop = Resources2.LocalizedStrings.pu(), VodPic = Resources2.LocalizedStrings.pV(), VodContent = Resources2.LocalizedStrings.pv(), VodDoubanRate = Resources2.LocalizedStrings.pW(), VodYear = Resources2.LocalizedStrings.pJ(), TypeName = Resources2.LocalizedStrings.pw(), VodRemarks = Resources2.LocalizedStrings.pX() },
            new() { VodId = Resources2.LocalizedStrings.px(), VodName = Resources2.LocalizedStrings.pY(), VodBackdrop = Resources2.LocalizedStrings.py(), VodPic = Resources2.LocalizedStrings.pZ(), VodContent = Resources2.LocalizedStrings.pz(), VodDoubanRate = Resources2.LocalizedStrings.QA(), VodYear = Resources2.LocalizedStrings.pJ(), TypeName = Resources2.LocalizedStrings.Qa(), VodRemarks = Resources2.LocalizedStrings.QB() },
            new() { VodId = Resources2.LocalizedStrings.Qb(), VodName = Resources2.LocalizedStrings.QC(), VodBackdrop = Resources2.LocalizedStrings.Qc(), VodPic = Resources2.LocalizedStrings.QD(), VodContent = Resources2.LocalizedStrings.Qd(), VodDoubanRate = Resources2.LocalizedStrings.QE(), VodYear = Resources2.LocalizedStrings.pJ(), TypeName = Resources2.LocalizedStrings.Qe(), VodRemarks = Resources2.LocalizedStrings.QF() }
        };

        /// <summary>
        /// Splitting on every invalid file-name character and joining with a separator swaps each
        /// such character for that separator. The sanitized key is then wrapped in a fixed prefix
        /// and suffix inside LocalDataStore.DataDirectory.
        /// </summary>
        private string GetCachePath(string sourceKey)
        {
            var safeName = string.Join(Resources2.LocalizedStrings.iE(), sourceKey.Split(System.IO.Path.GetInvalidFileNameChars()));
            return System.IO.Path.Combine(LocalDataStore.DataDirectory, $"{Resources2.LocalizedStrings.Qf()}{safeName}{Resources2.LocalizedStrings.QG()}");
        }

        public List<VodItem> LoadCached(string sourceKey)
        {
            // This key is never cached or fetched and always yields an empty list. LoadItemsAsync
            // runs the same check first.
            if (string.Equals(sourceKey, Resources2.LocalizedStrings.Qg(), StringComparison.OrdinalIgnoreCase))
                return new List<VodItem>();

            try
            {
                // A null key throws inside GetCachePath, and the catch below turns that into the
                // sample list.
                var path = GetCachePath(sourceKey);
                if (System.IO.File.Exists(path))
                {
                    var cached = JsonSerializer.Deserialize<List<VodItem>>(System.IO.File.ReadAllText(path), JsonOptions);
                    // A missing, unreadable, malformed or empty cache file all lead to the
                    // samples, so this method never returns an empty list except for the excluded
                    // key.
                    if (cached is { Count: > 0 })
                        return cached;
                }
            }
            catch (Exception)
            {
            }
            return CreateSampleItems();
        }

        /// <summary>
        /// Empty results are never written, so a previously saved non-empty cache survives a failed
        /// or empty fetch. Write errors are ignored.
        /// </summary>
        private void SaveCache(string sourceKey, List<VodItem> items)
        {
            if (items == null || items.Count == 0) return;
            try
            {
                var path = GetCachePath(sourceKey);
                var json = JsonSerializer.Serialize(items, JsonOptions);
                System.IO.File.WriteAllText(path, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// forceRefresh is accepted but not read. Every call tries the network first for keys with
        /// a recognised prefix.
        /// </summary>
        public async Task<List<VodItem>> LoadItemsAsync(string sourceKey, bool forceRefresh = false)
        {
            if (string.Equals(sourceKey, Resources2.LocalizedStrings.Qg(), StringComparison.OrdinalIgnoreCase))
                return new List<VodItem>();

            try
            {
                List<VodItem>? items = null;
                // The prefix checks ignore case, but the exact-match tables inside both loaders
                // are case-sensitive. A key that differs only in case reaches the loader but falls
                // through to its default path or tag.
                if (sourceKey.StartsWith(Resources2.LocalizedStrings.rw(), StringComparison.OrdinalIgnoreCase))
                    items = await LoadRemoteAsync(sourceKey);
                else if (sourceKey.StartsWith(Resources2.LocalizedStrings.rX(), StringComparison.OrdinalIgnoreCase))
                    items = await SearchRemoteAsync(sourceKey);
                // A key with neither prefix leaves items null and goes straight to the cache. An
                // exception thrown anywhere inside a loader is caught below and takes the same
                // route.
                if (items is { Count: > 0 })
                {
                    SaveCache(sourceKey, items);
                    return items;
                }
            }
            catch (Exception) { }

            // Because LoadCached falls back to the samples, callers get a non-empty list even when
            // fully offline, unless the key is the excluded one.
            return LoadCached(sourceKey);
        }

        private static readonly Lazy<VodRepository> LazyInstance = new(() => new VodRepository());
        /// <summary>
        /// Used both to write and to read the cache. The case-insensitive matching lets property
        /// names in the file bind even if their casing differs from the model.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
        private async Task<List<VodItem>> LoadRemoteAsync(string sourceKey)
        {
            // Settings are reloaded on every call, so changes to the API key or base URL apply to
            // the next fetch without a restart.
            var settings = CatPawPlayer.WinUI.App.Settings.LoadSettings();
            string apiKey = !string.IsNullOrWhiteSpace(settings.TmdbApiKey) ? settings.TmdbApiKey : Resources2.LocalizedStrings.ZT();
            // Trimming trailing slashes keeps the base URL from doubling the slash when it is
            // joined to the path, which is taken from the resources.
            string baseUrl = !string.IsNullOrWhiteSpace(settings.TmdbApiBaseUrl) ? settings.TmdbApiBaseUrl.TrimEnd('/') : Resources2.LocalizedStrings.QX();

            // Exact, case-sensitive match of the whole key. An unknown key falls back to the same
            // path as the first case.
            string path = sourceKey switch
            {
                var _ when sourceKey == Resources2.LocalizedStrings.aR() => Resources2.LocalizedStrings.aaT(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaP() => Resources2.LocalizedStrings.aat(),
                var _ when sourceKey == Resources2.LocalizedStrings.aap() => Resources2.LocalizedStrings.aaU(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaQ() => Resources2.LocalizedStrings.aau(),
                var _ when sourceKey == Resources2.LocalizedStrings.aao() => Resources2.LocalizedStrings.aaV(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaq() => Resources2.LocalizedStrings.aav(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaR() => Resources2.LocalizedStrings.aaW(),
                var _ when sourceKey == Resources2.LocalizedStrings.aar() => Resources2.LocalizedStrings.aaw(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaS() => Resources2.LocalizedStrings.aaX(),
                var _ when sourceKey == Resources2.LocalizedStrings.aas() => Resources2.LocalizedStrings.aax(),
                _ => Resources2.LocalizedStrings.aaT()
            };

            var url = $"{baseUrl}{path}{Resources2.LocalizedStrings.zt()}{apiKey}{Resources2.LocalizedStrings.aaY()}";
            using var response = await httpClient.GetAsync(url);
            // A non-success status yields an empty list rather than an exception, so
            // LoadItemsAsync moves on to the cache.
            if (!response.IsSuccessStatusCode)
                return new List<VodItem>();

            var data = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(data);
            // A body that is not valid JSON makes Parse throw, and the exception propagates to
            // LoadItemsAsync's catch.
            if (!doc.RootElement.TryGetProperty(Resources2.LocalizedStrings.ZX(), out var results) || results.ValueKind != JsonValueKind.Array)
                return new List<VodItem>();

            var items = new List<VodItem>();
            // Only the first eight results are used, which caps the number of parallel logo
            // requests at eight.
            foreach (var item in results.EnumerateArray().Take(8))
            {
                var title = Resources2.LocalizedStrings.av();
                // The title is taken from the first of two properties that holds a non-blank
                // string. An item with neither is skipped below.
                if (item.TryGetProperty(Resources2.LocalizedStrings.mZ(), out var tn) && !string.IsNullOrWhiteSpace(tn.GetString()))
                    title = tn.GetString();
                else if (item.TryGetProperty(Resources2.LocalizedStrings.gr(), out var nm) && !string.IsNullOrWhiteSpace(nm.GetString()))
                    title = nm.GetString();
                if (string.IsNullOrWhiteSpace(title)) continue;

                var backdropPath = item.TryGetProperty(Resources2.LocalizedStrings.zS(), out var backdropEl) ? backdropEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                var posterPath = item.TryGetProperty(Resources2.LocalizedStrings.zr(), out var posterEl) ? posterEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                var overview = item.TryGetProperty(Resources2.LocalizedStrings.zs(), out var ov) ? ov.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                // GetDouble and GetInt32 throw if the property exists but is not a JSON number,
                // for example null. One such item aborts the whole list and sends the caller to
                // the cache.
                double rating = item.TryGetProperty(Resources2.LocalizedStrings.nd(), out var vv) ? vv.GetDouble() : 0;
                // A missing id gives 0, which becomes part of VodId and later stops the logo
                // lookup for that item.
                int tmdbId = item.TryGetProperty(Resources2.LocalizedStrings.Hr(), out var idE) ? idE.GetInt32() : 0;

                var year = Resources2.LocalizedStrings.av();
                // The year is the text before the first hyphen of whichever date property is
                // present, so "2021-05-03" becomes "2021".
                if (item.TryGetProperty(Resources2.LocalizedStrings.zq(), out var rd) && !string.IsNullOrEmpty(rd.GetString()))
                    year = rd.GetString().Split('-')[0];
                else if (item.TryGetProperty(Resources2.LocalizedStrings.zR(), out var fd) && !string.IsNullOrEmpty(fd.GetString()))
                    year = fd.GetString().Split('-')[0];

                items.Add(new VodItem
                {
                    VodId = $"{Resources2.LocalizedStrings.rw()}{tmdbId}",
                    VodName = title,
                    VodBackdrop = !string.IsNullOrEmpty(backdropPath) ? Resources2.LocalizedStrings.zT() + backdropPath : null,
                    VodPic = !string.IsNullOrEmpty(posterPath) ? Resources2.LocalizedStrings.zT() + posterPath : Resources2.LocalizedStrings.av(),
                    VodContent = overview,
                    VodDoubanRate = rating > 0 ? rating.ToString(Resources2.LocalizedStrings.TA()) : null,
                    VodYear = year,
                    TypeName = sourceKey.Contains(Resources2.LocalizedStrings.zQ()) ? Resources2.LocalizedStrings.aaZ() : Resources2.LocalizedStrings.aay(),
                    VodRemarks = Resources2.LocalizedStrings.aaz()
                });
            }

            // Pick the best-rated logo for each title
            await Task.WhenAll(items.Select(async vod =>
            {
                // Each item gets its own try block, so a failed logo request or parse only leaves
                // that item's VodLogo unset.
                try
                {
                    if (!vod.VodId.StartsWith(Resources2.LocalizedStrings.rw()))
                        return;
                    var vodId = vod.VodId;
                    // The numeric id is read from VodId after its first five characters. An id
                    // that does not parse, or is 0 because the id property was missing, means no
                    // logo request.
                    if (!int.TryParse(vodId.Substring(5, vodId.Length - 5), out var id) || id <= 0)
                        return;

                    // The media type for the logo URL comes from the TypeName set above, not from
                    // the source key directly.
                    var mediaType = vod.TypeName?.Contains(Resources2.LocalizedStrings.Il()) ?? false ? Resources2.LocalizedStrings.zQ() : Resources2.LocalizedStrings.pa();
                    var logoUrl = $"{baseUrl}{Resources2.LocalizedStrings.gI()}{mediaType}{Resources2.LocalizedStrings.gH()}{id}{Resources2.LocalizedStrings.zO()}{apiKey}{Resources2.LocalizedStrings.aer()}";
                    using var logoResponse = await httpClient.GetAsync(logoUrl);
                    if (!logoResponse.IsSuccessStatusCode)
                        return;

                    using var logoDoc = JsonDocument.Parse(await logoResponse.Content.ReadAsStringAsync());
                    if (logoDoc.RootElement.TryGetProperty(Resources2.LocalizedStrings.zP(), out var logos) && logos.ValueKind == JsonValueKind.Array && logos.GetArrayLength() > 0)
                    {
                        string? bestPath = null;
                        // Starting below any possible score makes sure the first logo with a path
                        // becomes the initial best.
                        double bestScore = -1;
                        foreach (var logo in logos.EnumerateArray())
                        {
                            var logoPath = logo.TryGetProperty(Resources2.LocalizedStrings.nc(), out var lp) ? lp.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                            if (string.IsNullOrEmpty(logoPath)) continue;

                            var language = logo.TryGetProperty(Resources2.LocalizedStrings.nD(), out var lg) ? lg.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                            double voteAverage = logo.TryGetProperty(Resources2.LocalizedStrings.nd(), out var va) ? va.GetDouble() : 0;
                            int voteCount = logo.TryGetProperty(Resources2.LocalizedStrings.nE(), out var vc) ? vc.GetInt32() : 0;
                            int width = logo.TryGetProperty(Resources2.LocalizedStrings.ne(), out var wd) ? wd.GetInt32() : 0;

                            // Language decides most of the score. A language with one prefix
                            // scores 1000, no language scores 500, one specific language scores
                            // 200, and everything else scores 100.
                            double languageScore = 100;
                            if (language.StartsWith(Resources2.LocalizedStrings.nF(), StringComparison.OrdinalIgnoreCase))
                                languageScore = 1000;
                            else if (string.IsNullOrEmpty(language))
                                languageScore = 500;
                            else if (string.Equals(language, Resources2.LocalizedStrings.nf(), StringComparison.OrdinalIgnoreCase))
                                languageScore = 200;

                            // For example, a logo with a 1000 language score, voteAverage 5.3,
                            // voteCount 2 and width 1000 scores 1000 + 53 + 4 + 10 = 1067. The
                            // width term stops growing at 50 once the width reaches 5000.
                            double score = languageScore + voteAverage * 10 + voteCount * 2 + (width > 0 ? Math.Min(width / 100d, 50) : 0);
                            // The comparison is strict, so when two logos tie, the earlier one in
                            // the array is kept.
                            if (score > bestScore)
                            {
                                bestScore = score;
                                bestPath = logoPath;
                            }
                        }

                        // VodLogo is set on the shared item object. That is safe here only because
                        // each lambda touches a different item.
                        if (!string.IsNullOrEmpty(bestPath))
                            vod.VodLogo = Resources2.LocalizedStrings.nG() + bestPath;
                    }
                }
                catch { }
            }));

            // Items are returned only after every logo task has finished or failed.
            return items;
        }

        private async Task<List<VodItem>> SearchRemoteAsync(string sourceKey)
        {
            // Media type is chosen by a substring of the key, and the tag below by an exact match.
            // Several keys, plus any unknown key, share the same tag.
            var mediaType = sourceKey.Contains(Resources2.LocalizedStrings.zQ()) ? Resources2.LocalizedStrings.zQ() : Resources2.LocalizedStrings.pa();
            var tag = sourceKey switch
            {
                var _ when sourceKey == Resources2.LocalizedStrings.aAZ() => Resources2.LocalizedStrings.aaG(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaA() => Resources2.LocalizedStrings.aaG(),
                var _ when sourceKey == Resources2.LocalizedStrings.aAz() => Resources2.LocalizedStrings.aaG(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaB() => Resources2.LocalizedStrings.aag(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaa() => Resources2.LocalizedStrings.aaH(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaC() => Resources2.LocalizedStrings.aah(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaE() => Resources2.LocalizedStrings.aaI(),
                var _ when sourceKey == Resources2.LocalizedStrings.aae() => Resources2.LocalizedStrings.aai(),
                var _ when sourceKey == Resources2.LocalizedStrings.aab() => Resources2.LocalizedStrings.aaJ(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaF() => Resources2.LocalizedStrings.aaj(),
                var _ when sourceKey == Resources2.LocalizedStrings.aac() => Resources2.LocalizedStrings.aaK(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaf() => Resources2.LocalizedStrings.sG(),
                var _ when sourceKey == Resources2.LocalizedStrings.aaD() => Resources2.LocalizedStrings.aak(),
                var _ when sourceKey == Resources2.LocalizedStrings.aad() => Resources2.LocalizedStrings.aaL(),
                _ => Resources2.LocalizedStrings.aaG()
            };

            // The tag is URL-escaped because it is put into the query string. This request goes to
            // a fixed host from the resources, not to the configured base URL.
            var url = $"{Resources2.LocalizedStrings.aal()}{mediaType}{Resources2.LocalizedStrings.aaM()}{Uri.EscapeDataString(tag)}{Resources2.LocalizedStrings.aam()}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // This header is set only on this request. The default header from the constructor is
            // still sent with it.
            request.Headers.Add(Resources2.LocalizedStrings.oz(), Resources2.LocalizedStrings.zh());

            using var response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return new List<VodItem>();

            var data = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(data);
            if (!doc.RootElement.TryGetProperty(Resources2.LocalizedStrings.aaN(), out var results) || results.ValueKind != JsonValueKind.Array)
                return new List<VodItem>();

            var items = new List<VodItem>();
            // Unlike LoadRemoteAsync, this takes every result without a cap, so the enrichment
            // below sends one request per result.
            foreach (var item in results.EnumerateArray())
            {
                var title = item.TryGetProperty(Resources2.LocalizedStrings.mZ(), out var tn) ? tn.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                if (string.IsNullOrWhiteSpace(title)) continue;

                // The id and rate are read with GetString, which throws if the API sends them as
                // numbers. That abandons the whole search in favour of the cache.
                var id = item.TryGetProperty(Resources2.LocalizedStrings.Hr(), out var idE) ? idE.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                var rate = item.TryGetProperty(Resources2.LocalizedStrings.zj(), out var rateEl) ? rateEl.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                // Two resource-string replacements are applied to the image URL. The same string
                // then serves as both poster and backdrop until enrichment replaces the backdrop.
                var image = (item.TryGetProperty(Resources2.LocalizedStrings.aan(), out var im) ? im.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av())
                    .Replace(Resources2.LocalizedStrings.Is(), Resources2.LocalizedStrings.IT()).Replace(Resources2.LocalizedStrings.It(), Resources2.LocalizedStrings.IT());

                items.Add(new VodItem
                {
                    VodId = $"{Resources2.LocalizedStrings.rX()}{id}",
                    VodName = title,
                    VodPic = image,
                    VodBackdrop = image,
                    VodDoubanRate = rate,
                    TypeName = $"{tag}{Resources2.LocalizedStrings.IQ()}{(mediaType == Resources2.LocalizedStrings.zQ() ? Resources2.LocalizedStrings.Il() : Resources2.LocalizedStrings.IM())}",
                    VodRemarks = Resources2.LocalizedStrings.aaO()
                });
            }

            // Settings are read only after the primary search succeeds, and only for the
            // enrichment requests.
            var settings = CatPawPlayer.WinUI.App.Settings.LoadSettings();
            string apiKey = !string.IsNullOrWhiteSpace(settings.TmdbApiKey) ? settings.TmdbApiKey : Resources2.LocalizedStrings.ZT();
            string baseUrl = !string.IsNullOrWhiteSpace(settings.TmdbApiBaseUrl) ? settings.TmdbApiBaseUrl.TrimEnd('/') : Resources2.LocalizedStrings.QX();

            // Fill in backdrop and overview from the first TMDB match
            await Task.WhenAll(items.Select(async vod =>
            {
                try
                {
                    // Each item is looked up by its display name, escaped for the query string.
                    // The match is therefore by title only and can pick a different work that
                    // shares the name.
                    var searchUrl = $"{baseUrl}{Resources2.LocalizedStrings.Zv()}{apiKey}{Resources2.LocalizedStrings.aeS()}{Uri.EscapeDataString(vod.VodName)}";
                    using var searchResponse = await httpClient.GetAsync(searchUrl);
                    if (!searchResponse.IsSuccessStatusCode)
                        return;

                    using var searchDoc = JsonDocument.Parse(await searchResponse.Content.ReadAsStringAsync());
                    if (searchDoc.RootElement.TryGetProperty(Resources2.LocalizedStrings.ZX(), out var matches) && matches.ValueKind == JsonValueKind.Array)
                    {
                        // FirstOrDefault on an empty array gives a default JsonElement whose
                        // ValueKind is Undefined, so the Object check below skips it.
                        var first = matches.EnumerateArray().FirstOrDefault();
                        if (first.ValueKind == JsonValueKind.Object)
                        {
                            var backdropPath = first.TryGetProperty(Resources2.LocalizedStrings.zS(), out var bd) ? bd.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                            var overview = first.TryGetProperty(Resources2.LocalizedStrings.zs(), out var ov) ? ov.GetString() ?? Resources2.LocalizedStrings.av() : Resources2.LocalizedStrings.av();
                            // Fields are overwritten only with non-empty values, so a match
                            // without a backdrop keeps the search image as VodBackdrop.
                            if (!string.IsNullOrEmpty(backdropPath))
                                vod.VodBackdrop = Resources2.LocalizedStrings.zT() + backdropPath;
                            if (!string.IsNullOrWhiteSpace(overview))
                                vod.VodContent = overview;
                        }
                    }
                }
                catch { }
            }));

            // Enrichment failures are swallowed per item, so the list returned is the primary
            // search result, enriched wherever that worked.
            return items;
        }
    }
}
