/*
 * Persists the app's local data as indented JSON files in a per-user local application data
 * folder: one file for each kind of data, plus one history file per subscription. The constructor
 * settles that folder once, copying files from an older folder on first run, and builds the
 * store's file paths from it. Each Load method reads its file on every call and returns an empty
 * list or default settings when the file is missing or unreadable. Upsert, Remove and the settings
 * setters load, change and save, so each call rewrites the whole file, while the history and
 * search helpers change a list the caller owns and then save it.
 */
using Resources2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using CatPawPlayer.WinUI.Models;
using System.Security.Cryptography;
using System.Text;

namespace App.Configuration
{
    /// <summary>
    /// Keeps no data in memory apart from the file paths fixed in the constructor, so two instances
    /// read and write the same files.
    /// </summary>
    public class LocalDataStore
    {
        /// <summary>
        /// Computed once when the type is first used; every path field below and every
        /// per-subscription history file sits directly in this folder.
        /// </summary>
        public static readonly string DataDirectory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LocalizedStrings.BU());
        /// <summary>
        /// The older folder, used only as the source of the first-run copy and by the subscription
        /// methods that also write there.
        /// </summary>
        private static readonly string LegacyDataDirectory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LocalizedStrings.NK());

        /// <summary>
        /// Used only when serializing; every Deserialize call in this class uses the default
        /// options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        public const string ApiKey = "YOUR_TMDB_API_KEY";
        public const string TmdbBaseUrl = "https://api.tmdb.org";

        /// <summary>
        /// These ten paths are assigned once in the constructor and point into DataDirectory.
        /// </summary>
        private readonly string subscriptionsPath;
        private readonly string liveSourcesPath;
        private readonly string mediaServersPath;
        private readonly string iconSourcesPath;
        private readonly string historyPath;
        private readonly string vodsPath;
        private readonly string settingsPath;
        private readonly string searchHistoryPath;
        private readonly string siteSourcesPath;
        private readonly string siteVodCachePath;

        public LocalDataStore()
        {
            try
            {
                // The marker file lives in the old folder and records that the copy has already
                // run, so the old folder is not copied again.
                string markerPath = Path.Combine(LegacyDataDirectory, LocalizedStrings.Qp());
                // Copies only when the new folder is absent, the old one exists and no marker is
                // present; in every other case it just makes sure the new folder exists.
                if (!Directory.Exists(DataDirectory) && Directory.Exists(LegacyDataDirectory) && !File.Exists(markerPath))
                {
                    Directory.CreateDirectory(DataDirectory);

                    // Directory.GetFiles lists only top-level files, so subfolders of the old
                    // folder are not copied.
                    foreach (string file in Directory.GetFiles(LegacyDataDirectory))
                    {
                        string target = Path.Combine(DataDirectory, Path.GetFileName(file));
                        // Files already in the new folder are kept, and overwrite is false, so
                        // existing data is never replaced by the copy.
                        if (!File.Exists(target)) File.Copy(file, target, false);
                    }

                    // The marker is written after the loop, so an exception during the copy leaves
                    // no marker, but the new folder then exists and the condition above is false
                    // on the next run.
                    File.WriteAllText(markerPath, DateTime.UtcNow.ToString(LocalizedStrings.QQ()));
                }
                else
                {
                    Directory.CreateDirectory(DataDirectory);
                }
            }
            catch
            {
                // Any failure during the copy still leaves the folder created so the paths below
                // can be used; if this call throws, the constructor throws.
                Directory.CreateDirectory(DataDirectory);
            }

            // The file names come from LocalizedStrings calls and are joined to DataDirectory.
            subscriptionsPath = Path.Combine(DataDirectory, LocalizedStrings.Qq());
            liveSourcesPath = Path.Combine(DataDirectory, LocalizedStrings.QR());
            mediaServersPath = Path.Combine(DataDirectory, LocalizedStrings.Qr());
            iconSourcesPath = Path.Combine(DataDirectory, LocalizedStrings.QS());
            historyPath = Path.Combine(DataDirectory, LocalizedStrings.Qs());
            vodsPath = Path.Combine(DataDirectory, LocalizedStrings.QT());
            settingsPath = Path.Combine(DataDirectory, LocalizedStrings.Qt());
            searchHistoryPath = Path.Combine(DataDirectory, LocalizedStrings.QU());
            siteSourcesPath = Path.Combine(DataDirectory, LocalizedStrings.Qu());
            siteVodCachePath = Path.Combine(DataDirectory, LocalizedStrings.QV());
        }

        /// <summary>
        /// Returns an empty list when the file is missing, unreadable or holds JSON null, so
        /// callers never get null.
        /// </summary>
        public List<SubscriptionItem> LoadSubscriptions()
        {
            if (!File.Exists(subscriptionsPath)) return new List<SubscriptionItem>();
            try
            {
                return JsonSerializer.Deserialize<List<SubscriptionItem>>(File.ReadAllText(subscriptionsPath)) ?? new List<SubscriptionItem>();
            }
            catch { return new List<SubscriptionItem>(); }
        }

        /// <summary>
        /// Any serialization or write error is swallowed, so callers get no signal that the save
        /// failed.
        /// </summary>
        public void SaveSubscriptions(List<SubscriptionItem> subs)
        {
            try
            {
                string json = JsonSerializer.Serialize(subs, JsonOptions);
                File.WriteAllText(subscriptionsPath, json);

                // 同步写入旧版程序目录（兼容回滚）
                string legacy = Path.Combine(LegacyDataDirectory, LocalizedStrings.Qq());
                // The copy in the old folder is updated only if it already exists; this method
                // never creates it.
                if (File.Exists(legacy))
                    File.WriteAllText(legacy, JsonSerializer.Serialize(subs, JsonOptions));
            }
            catch { }
        }

        public void RemoveSubscription(string subUrl)
        {
            try
            {
                string legacy = Path.Combine(LegacyDataDirectory, LocalizedStrings.Qq());
                if (File.Exists(legacy))
                {
                    var subs = JsonSerializer.Deserialize<List<SubscriptionItem>>(File.ReadAllText(legacy));
                    if (subs != null)
                    {
                        int removed = subs.RemoveAll(s => string.Equals(s.Url?.Trim(), subUrl?.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (removed > 0) File.WriteAllText(legacy, JsonSerializer.Serialize(subs, JsonOptions));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same missing or unreadable file gives an empty list pattern as the other loaders.
        /// </summary>
        public List<LiveSourceItem> LoadLiveSources()
        {
            if (!File.Exists(liveSourcesPath)) return new List<LiveSourceItem>();
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<List<LiveSourceItem>>(File.ReadAllText(liveSourcesPath)) ?? new List<LiveSourceItem>();
            }
            catch { return new List<LiveSourceItem>(); }
        }

        /// <summary>
        /// Errors are swallowed, as in SaveSubscriptions.
        /// </summary>
        public void SaveLiveSources(List<LiveSourceItem> sources)
        {
            try { File.WriteAllText(liveSourcesPath, System.Text.Json.JsonSerializer.Serialize(sources, JsonOptions)); }
            catch { }
        }

        public List<MediaServerConfig> LoadMediaServers()
        {
            if (!File.Exists(mediaServersPath)) return new List<MediaServerConfig>();
            try
            {
                return JsonSerializer.Deserialize<List<MediaServerConfig>>(File.ReadAllText(mediaServersPath)) ?? new List<MediaServerConfig>();
            }
            catch { return new List<MediaServerConfig>(); }
        }

        public void SaveMediaServers(List<MediaServerConfig> servers)
        {
            try { File.WriteAllText(mediaServersPath, JsonSerializer.Serialize(servers, JsonOptions)); }
            catch { }
        }

        /// <summary>
        /// An existing entry is replaced at the same index, so list order is kept; otherwise the
        /// new entry is appended. Ids are compared with ordinal ==, and only the first match is
        /// replaced.
        /// </summary>
        public void UpsertMediaServer(MediaServerConfig server)
        {
            var servers = this.LoadMediaServers();
            var existing = servers.FirstOrDefault(s => s.Id == server.Id);
            if (existing != null)
            {
                int idx = servers.IndexOf(existing);
                servers[idx] = server;
            }
            else
            {
                servers.Add(server);
            }
            this.SaveMediaServers(servers);
        }

        /// <summary>
        /// Removes every entry with that Id and saves even if nothing matched.
        /// </summary>
        public void RemoveMediaServer(string serverId)
        {
            var servers = this.LoadMediaServers();
            servers.RemoveAll(s => s.Id == serverId);
            this.SaveMediaServers(servers);
        }

        public List<IconSourceConfig> LoadIconSources()
        {
            if (!File.Exists(iconSourcesPath)) return new List<IconSourceConfig>();
            try { return JsonSerializer.Deserialize<List<IconSourceConfig>>(File.ReadAllText(iconSourcesPath)) ?? new List<IconSourceConfig>(); }
            catch { return new List<IconSourceConfig>(); }
        }

        public void SaveIconSources(List<IconSourceConfig> icons)
        {
            try { File.WriteAllText(iconSourcesPath, JsonSerializer.Serialize(icons, JsonOptions)); }
            catch { }
        }

        /// <summary>
        /// Same replace-in-place-or-append rule as UpsertMediaServer, keyed by Id.
        /// </summary>
        public void UpsertIconSource(IconSourceConfig icon)
        {
            var icons = this.LoadIconSources();
            var existing = icons.FirstOrDefault(i => i.Id == icon.Id);
            if (existing != null)
            {
                int idx = icons.IndexOf(existing);
                icons[idx] = icon;
            }
            else
            {
                icons.Add(icon);
            }
            this.SaveIconSources(icons);
        }

        /// <summary>
        /// Removes all matching Ids and rewrites the file unconditionally.
        /// </summary>
        public void RemoveIconSource(string iconId)
        {
            var icons = this.LoadIconSources();
            icons.RemoveAll(i => i.Id == iconId);
            this.SaveIconSources(icons);
        }

        /// <summary>MD5(subUrl)[:12] — compact per-subscription identifier for history files.</summary>
        public static string HashSubUrl(string subUrl)
        {
            // Blank input and any hashing failure both return the same LocalizedStrings fallback
            // instead of a hash.
            if (string.IsNullOrWhiteSpace(subUrl)) return LocalizedStrings.Qv();
            try
            {
                using (var md5 = MD5.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(subUrl.Trim().ToLowerInvariant());
                    byte[] hash = md5.ComputeHash(bytes);
                    // BitConverter.ToString renders the 16-byte digest as hex pairs joined by
                    // separators; after the Replace and lowercasing, only the first 12 characters
                    // are kept.
                    return System.BitConverter.ToString(hash).Replace(LocalizedStrings.Ql(), LocalizedStrings.av()).ToLowerInvariant().Substring(0, 12);
                }
            }
            catch { return LocalizedStrings.Qv(); }
        }

        /// <summary>History file path for a given subscription URL. Empty/null → legacy shared path.</summary>
        public string GetHistoryPath(string subUrl = null)
        {
            // A null or blank URL selects the single shared history file.
            if (string.IsNullOrWhiteSpace(subUrl)) return historyPath;
            // The per-subscription file name is a LocalizedStrings prefix, the 12-character hash
            // and a LocalizedStrings suffix, so two URLs that differ only in case or outer spaces
            // map to the same file.
            return System.IO.Path.Combine(DataDirectory, LocalizedStrings.QW() + HashSubUrl(subUrl) + LocalizedStrings.QG());
        }

        public List<HistoryItem> LoadHistory(string subUrl = null)
        {
            string path = this.GetHistoryPath(subUrl);
            if (!File.Exists(path))
            {
                // One-time migration: if caller wants a subscription-scoped file but we have a legacy
                // un-scoped history file, claim entries whose SubUrl is empty or matching. Entries with
                // a SubUrl that doesn't match stay in the legacy file.
                if (!string.IsNullOrWhiteSpace(subUrl) && File.Exists(historyPath))
                {
                    try
                    {
                        var legacy = JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(historyPath)) ?? new List<HistoryItem>();
                        // The URL is compared ignoring case but without trimming, unlike
                        // HashSubUrl.
                        var matching = legacy.Where(h => string.IsNullOrWhiteSpace(h.SubUrl) || string.Equals(h.SubUrl, subUrl, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (matching.Count > 0)
                        {
                            foreach (var m in matching) m.SubUrl = subUrl; // stamp so future loads hit subscription-scoped file
                            // Deduplication runs before the first write, so the new file starts
                            // with one entry per content key.
                            var deduped = DeduplicateHistory(matching);
                            // The shared file is not rewritten, so the claimed entries also stay
                            // in it.
                            File.WriteAllText(path, JsonSerializer.Serialize(deduped, JsonOptions));
                            return deduped;
                        }
                    }
                    catch { }
                }
                // Nothing is written when no entries match, so the migration is tried again on
                // each load until the scoped file exists.
                return new List<HistoryItem>();
            }
            // Every load deduplicates, so a file holding repeats still yields one entry per key,
            // newest first.
            try { return DeduplicateHistory(JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(path)) ?? new List<HistoryItem>()); }
            catch { return new List<HistoryItem>(); }
        }

        public void SaveHistory(List<HistoryItem> history, string subUrl = null)
        {
            // A null list is ignored and nothing is written.
            if (history == null) return;
            string path = this.GetHistoryPath(subUrl);
            // Locks on the list instance itself. AddHistoryItem takes the same lock and calls this
            // method while holding it, which works because Monitor locks are reentrant.
            lock (history)
            {
                // Stamp SubUrl so future loads know which subscription each entry belongs to.
                if (!string.IsNullOrWhiteSpace(subUrl))
                {
                    // Only entries without a SubUrl are stamped; entries that already name a
                    // different subscription keep it.
                    foreach (var h in history) { if (string.IsNullOrWhiteSpace(h.SubUrl)) h.SubUrl = subUrl; }
                }
                // Unlike most saves here, write errors are not caught and reach the caller.
                File.WriteAllText(path, JsonSerializer.Serialize(history, JsonOptions));
            }
        }

        public void AddHistoryItem(HistoryItem item, List<HistoryItem> history, string subUrl = null)
        {
            if (item == null) return;
            // When a subscription is given, it overwrites any SubUrl the item already had.
            if (!string.IsNullOrWhiteSpace(subUrl)) item.SubUrl = subUrl;
            lock (history)
            {
                string newKey = LocalDataStore.GetHistoryKey(item);
                // Any older entry with the same content key, ignoring case, is removed, so
                // re-watching moves the item to the front instead of adding a second copy.
                history.RemoveAll(h => LocalDataStore.GetHistoryKey(h).Equals(newKey, StringComparison.OrdinalIgnoreCase));
                history.Insert(0, item);
                // Caps the list at 200; for example, 201 entries lose the last, oldest-positioned
                // one.
                if (history.Count > 200)
                    history.RemoveRange(200, history.Count - 200);
                this.SaveHistory(history, subUrl);
            }
        }

        public static string GetHistoryKey(HistoryItem h)
        {
            if (h == null) return LocalizedStrings.av();
            // Keys are tried in order: site key with id, site key with name, id, name, then Id.
            // For example, SiteKey "a", blank VodId and VodName "X" give "a" plus the separator
            // plus "X".
            if (!string.IsNullOrWhiteSpace(h.SiteKey) && !string.IsNullOrWhiteSpace(h.VodId))
                return h.SiteKey + LocalizedStrings.iE() + h.VodId;
            if (!string.IsNullOrWhiteSpace(h.SiteKey) && !string.IsNullOrWhiteSpace(h.VodName))
                return h.SiteKey + LocalizedStrings.iE() + h.VodName;
            if (!string.IsNullOrWhiteSpace(h.VodId)) return h.VodId;
            if (!string.IsNullOrWhiteSpace(h.VodName)) return h.VodName;
            return h.Id ?? LocalizedStrings.av();
        }

        /// <summary>Deduplicate history per content identity, keeping the freshest entry.</summary>
        public static List<HistoryItem> DeduplicateHistory(IEnumerable<HistoryItem> items)
        {
            // Ordering by UpdatedAt descending before the HashSet check means the first entry seen
            // for each key, which is kept, is the newest. The result stays in that newest-first
            // order.
            var result = new List<HistoryItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in items.OrderByDescending(x => x.UpdatedAt))
            {
                if (h == null) continue;
                string key = GetHistoryKey(h);
                if (seen.Add(key))
                    result.Add(h);
            }
            return result;
        }

        public string GetAppIconStyle()
        {
            AppSettings s = this.LoadSettings();
            // A null style falls back to a LocalizedStrings default.
            return s.AppIconStyle ?? LocalizedStrings.Qv();
        }

        public void SetAppIconStyle(string iconStyle)
        {
            // Goes through a full settings load and save, so other fields are written back as they
            // were read.
            AppSettings s = this.LoadSettings();
            s.AppIconStyle = iconStyle;
            this.SaveSettings(s);
        }

        public List<VodItem> LoadVods()
        {
            if (!File.Exists(vodsPath)) return new List<VodItem>();
            // Same empty-list fallback as the other loaders.
            try { return JsonSerializer.Deserialize<List<VodItem>>(File.ReadAllText(vodsPath)) ?? new List<VodItem>(); }
            catch { return new List<VodItem>(); }
        }

        public void SaveVods(List<VodItem> favorites)
        {
            // Write errors are not caught here and reach the caller.
            File.WriteAllText(vodsPath, JsonSerializer.Serialize(favorites, JsonOptions));
        }

        public List<string> LoadSearchHistory()
        {
            if (!File.Exists(searchHistoryPath)) return new List<string>();
            try { return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(searchHistoryPath)) ?? new List<string>(); }
            catch { return new List<string>(); }
        }

        public void SaveSearchHistory(List<string> searches)
        {
            File.WriteAllText(searchHistoryPath, JsonSerializer.Serialize(searches, JsonOptions));
        }

        public void AddSearchHistory(string keyword, List<string> searches)
        {
            // Blank keywords are ignored without saving.
            if (string.IsNullOrWhiteSpace(keyword)) return;
            keyword = keyword.Trim();
            // Case-insensitive removal before inserting at the front; for example, adding "Foo "
            // when "foo" is stored leaves "Foo" at index 0 and no "foo".
            searches.RemoveAll(s => s.Equals(keyword, StringComparison.OrdinalIgnoreCase));
            searches.Insert(0, keyword);
            // Keeps at most 30 keywords, dropping from the end.
            if (searches.Count > 30) searches.RemoveRange(30, searches.Count - 30);
            this.SaveSearchHistory(searches);
        }

        public void RemoveSearchHistory(string keyword, List<string> searches)
        {
            // The keyword is not trimmed here, and the file is rewritten even when nothing
            // matched.
            searches.RemoveAll(s => s.Equals(keyword, StringComparison.OrdinalIgnoreCase));
            this.SaveSearchHistory(searches);
        }

        public AppSettings LoadSettings()
        {
            if (!File.Exists(settingsPath)) return new AppSettings();
            try
            {
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(settingsPath)) ?? new AppSettings();
                // A blank base URL, or one containing the LocalizedStrings value, is replaced by
                // another LocalizedStrings value in the returned object only; the file changes
                // only if the caller later saves these settings.
                if (string.IsNullOrWhiteSpace(s.TmdbApiBaseUrl) || s.TmdbApiBaseUrl.Contains(LocalizedStrings.Qw(), StringComparison.OrdinalIgnoreCase))
                    s.TmdbApiBaseUrl = LocalizedStrings.QX();
                return s;
            }
            catch { return new AppSettings(); }
        }

        public void SaveSettings(AppSettings s)
        {
            // Errors are not caught, so a failed write surfaces through every setter below.
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(s, JsonOptions));
        }

        /// <summary>
        /// A null stored value returns the LocalizedStrings default.
        /// </summary>
        public string GetActiveSiteKey() { return this.LoadSettings().ActiveSiteKey ?? LocalizedStrings.av(); }

        public void SetActiveSiteKey(string siteKey)
        {
            // Each setter loads the settings, sets one field and saves, so it rewrites the whole
            // settings file.
            AppSettings s = this.LoadSettings();
            s.ActiveSiteKey = siteKey;
            this.SaveSettings(s);
        }

        public string GetActiveSubUrl() { return this.LoadSettings().ActiveSubUrl ?? LocalizedStrings.av(); }

        public void SetActiveSubUrl(string subUrl)
        {
            AppSettings s = this.LoadSettings();
            s.ActiveSubUrl = subUrl;
            this.SaveSettings(s);
        }

        public string GetActiveLiveSourceId() { return this.LoadSettings().ActiveLiveSourceId ?? LocalizedStrings.av(); }

        public void SetActiveLiveSourceId(string sourceId)
        {
            AppSettings s = this.LoadSettings();
            s.ActiveLiveSourceId = sourceId;
            this.SaveSettings(s);
        }

        public List<SiteSource> LoadSiteSources()
        {
            if (!File.Exists(siteSourcesPath)) return new List<SiteSource>();
            try { return JsonSerializer.Deserialize<List<SiteSource>>(File.ReadAllText(siteSourcesPath)) ?? new List<SiteSource>(); }
            catch { return new List<SiteSource>(); }
        }

        /// <summary>
        /// A null or empty list is ignored, so this method cannot clear an existing file.
        /// </summary>
        public void SaveSiteSources(List<SiteSource> sourcesList)
        {
            if (sourcesList == null || sourcesList.Count == 0) return;
            try { File.WriteAllText(siteSourcesPath, JsonSerializer.Serialize(sourcesList, JsonOptions)); }
            catch { }
        }

        public List<VodItem> LoadCachedVods(string siteKey)
        {
            // A blank key or a missing cache file returns an empty list without reading anything.
            if (string.IsNullOrWhiteSpace(siteKey) || !File.Exists(siteVodCachePath)) return new List<VodItem>();
            try
            {
                // One file holds the cached lists for all sites as a dictionary keyed by site key;
                // lookup uses the default ordinal comparer, so keys are case-sensitive.
                var cache = JsonSerializer.Deserialize<Dictionary<string, List<VodItem>>>(File.ReadAllText(siteVodCachePath));
                if (cache != null && cache.TryGetValue(siteKey, out var items))
                    return items ?? new List<VodItem>();
                return new List<VodItem>();
            }
            catch { return new List<VodItem>(); }
        }

        public void SaveCachedVods(string siteKey, List<VodItem> items)
        {
            // A blank key or a null or empty list leaves the cache unchanged.
            if (string.IsNullOrWhiteSpace(siteKey) || items == null || items.Count == 0) return;
            try
            {
                Dictionary<string, List<VodItem>> cache;
                if (File.Exists(siteVodCachePath))
                {
                    // An unreadable cache file is replaced by a new dictionary, dropping every
                    // other site's entries on this save.
                    try { cache = JsonSerializer.Deserialize<Dictionary<string, List<VodItem>>>(File.ReadAllText(siteVodCachePath)) ?? new Dictionary<string, List<VodItem>>(); }
                    catch { cache = new Dictionary<string, List<VodItem>>(); }
                }
                else
                {
                    cache = new Dictionary<string, List<VodItem>>();
                }
                // Stores at most the first 24 items for each site.
                cache[siteKey] = items.Take(24).ToList();

                // keep most recent 10 sites (dictionary keys in insert order)
                if (cache.Count > 10)
                {
                    // With 12 keys, the first 2 in enumeration order are removed, leaving 10;
                    // ToList takes a snapshot because removing keys while enumerating Keys would
                    // throw.
                    foreach (var k in cache.Keys.Take(cache.Count - 10).ToList()) cache.Remove(k);
                }

                File.WriteAllText(siteVodCachePath, JsonSerializer.Serialize(cache, JsonOptions));
            }
            catch { }
        }
    }
}
