/*
 * Builds, imports, merges and filters the lists of named icon URLs that the app offers as icon
 * sources, and finds icons for configured media servers. Remote sources are fetched through one
 * shared HttpClient, and local ones are read from disk. Both kinds of text go through
 * ParseIconSourceContent, which tries several JSON layouts and then a line-based "name,url"
 * format. The built-in set from CreateDefaultIconSource is rebuilt on each MergeIconSources call
 * and always comes before the enabled custom sources. ApplyIconsToServers and ProbeServerIconAsync
 * write or return icon URLs for server entries, and this class keeps no state between calls apart
 * from the static lists and the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CatPawPlayer.WinUI.Models;

namespace App.Configuration
{
    public static class IconSourceCatalog
    {
        /// <summary>
        /// Same text as the Name of the first DefaultIconSources entry.
        /// </summary>
        public const string OfficialSourceName = "官方精选图标源";

        /// <summary>
        /// Shared by ImportIconSourceAsync and ProbeServerIconAsync, so each request in both has
        /// the same 6-second limit; a request that runs longer throws and is handled as a failure
        /// by the caller's catch.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

        /// <summary>
        /// Nine built-in entries, each copied by CreateDefaultIconSource into an IconSourceItem
        /// where Path becomes Url.
        /// </summary>
        public static readonly List<MediaEntry> DefaultIconSources = new()
        {
            new MediaEntry { Name = "官方精选图标源", Path = "https://icons-mirror.example/official/icons.json", Category = "官方精选" },
            new MediaEntry { Name = "Pl-TVbox图标-B包", Path = "https://icons.example/official/icons.json", Category = "官方精选" },
            new MediaEntry { Name = "Pl-TVbox图标-新TVBOX包", Path = "https://icons.example/official/tvbox-icons.json", Category = "官方精选" },
            new MediaEntry { Name = "小米3全局合集", Path = "https://mirror.example/icons/collection.json", Category = "项目镜像" },
            new MediaEntry { Name = "快手少女", Path = "http://mirror.example/icons/set-a.json", Category = "项目镜像" },
            new MediaEntry { Name = "直播右二列图标", Path = "https://mirror.example/icons/live-right.json", Category = "项目镜像" },
            new MediaEntry { Name = "直播左侧图标", Path = "http://mirror.example/icons/live-left.json", Category = "项目镜像" },
            new MediaEntry { Name = "影视精选图标库", Path = "https://media-icons.example/icon.json", Category = "其他图标" },
            new MediaEntry { Name = Resources2.LocalizedStrings.Nv(), Path = Resources2.LocalizedStrings.NW(), Category = Resources2.LocalizedStrings.Nw() },
        };

        /// <summary>
        /// Returns a config of 13 icons: the nine DefaultIconSources entries plus the four added
        /// below, all tagged with the same SourceName as the config's Name. A new object with a
        /// fresh LastUpdated comes back on every call.
        /// </summary>
        public static IconSourceConfig CreateDefaultIconSource()
        {
            var icons = new List<IconSourceItem>();
            foreach (var entry in DefaultIconSources)
            {
                icons.Add(new IconSourceItem
                {
                    Name = entry.Name,
                    Url = entry.Path,
                    Category = entry.Category,
                    SourceName = Resources2.LocalizedStrings.mT()
                });
            }

            // These four extra items share one Category value and are not in DefaultIconSources,
            // so they show up only in the config built here.
            icons.Add(new IconSourceItem { Name = Resources2.LocalizedStrings.mt(), Url = Resources2.LocalizedStrings.mU(), Category = Resources2.LocalizedStrings.mu(), SourceName = Resources2.LocalizedStrings.mT() });
            icons.Add(new IconSourceItem { Name = Resources2.LocalizedStrings.mV(), Url = Resources2.LocalizedStrings.mv(), Category = Resources2.LocalizedStrings.mu(), SourceName = Resources2.LocalizedStrings.mT() });
            icons.Add(new IconSourceItem { Name = Resources2.LocalizedStrings.mW(), Url = Resources2.LocalizedStrings.mw(), Category = Resources2.LocalizedStrings.mu(), SourceName = Resources2.LocalizedStrings.mT() });
            icons.Add(new IconSourceItem { Name = Resources2.LocalizedStrings.mX(), Url = Resources2.LocalizedStrings.mx(), Category = Resources2.LocalizedStrings.mu(), SourceName = Resources2.LocalizedStrings.mT() });

            // The Id is a fixed resource value, unlike imported sources, which get a new GUID each
            // time.
            return new IconSourceConfig
            {
                Id = Resources2.LocalizedStrings.mY(),
                Name = Resources2.LocalizedStrings.mT(),
                Url = Resources2.LocalizedStrings.my(),
                IsEnabled = true,
                Icons = icons,
                IconCount = icons.Count,
                LastUpdated = DateTime.Now
            };
        }

        /// <summary>
        /// Returns a tuple rather than throwing: success is false with a null config and a message
        /// for an empty URL, an unreadable source, a fetch or read exception, or content with no
        /// usable icons.
        /// </summary>
        public static async Task<(bool success, IconSourceConfig? config, string message)> ImportIconSourceAsync(string? sourceName, string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return (false, null, "URL不能为空");
            }

            string content = "";
            string trimmedUrl = url.Trim();

            try
            {
                // Only an http or https prefix, ignoring case, triggers a download; anything else
                // must be an existing file path, or the import fails without an exception.
                if (trimmedUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || 
                    trimmedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    content = await _httpClient.GetStringAsync(trimmedUrl);
                }
                else if (File.Exists(trimmedUrl))
                {
                    content = await File.ReadAllTextAsync(trimmedUrl);
                }
                else
                {
                    return (false, null, "无效的URL或文件路径" + trimmedUrl);
                }
            }
            catch (Exception ex)
            {
                // Catches timeouts from the shared client, HTTP errors and file read errors, and
                // puts the exception text into the message.
                return (false, null, $"解析失败: {ex.Message}");
            }

            var fallbackName = !string.IsNullOrWhiteSpace(sourceName) ? sourceName : Path.GetFileNameWithoutExtension(trimmedUrl);
            if (string.IsNullOrWhiteSpace(fallbackName))
            {
                fallbackName = Resources2.LocalizedStrings.ze();
            }

            var parseResult = ParseIconSourceContent(content, fallbackName);
            var icons = parseResult.Icons;
            var jsonName = parseResult.SourceName;

            // Content that parses but yields no icon with both a name and a valid URL counts as a
            // failed import.
            if (icons.Count == 0)
            {
                return (false, null, "未找到有效的图标配置");
            }

            // Name precedence is caller name, then the JSON "name"/"title", then the fallback. For
            // example, a blank caller name, a JSON name of "Movies" and the URL above give
            // "Movies"; without the JSON name the result is "tv".
            var displayName = !string.IsNullOrWhiteSpace(sourceName) ? sourceName
                : (!string.IsNullOrWhiteSpace(jsonName) ? jsonName : fallbackName);
            // Overwrites the SourceName the parser set, so every icon in the new config carries
            // the chosen display name.
            foreach (var icon in icons)
            {
                icon.SourceName = displayName;
            }

            // Url keeps the trimmed input, which lets the source be fetched again later from the
            // same place.
            var config = new IconSourceConfig
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = displayName,
                Url = trimmedUrl,
                IsEnabled = true,
                Icons = icons,
                IconCount = icons.Count,
                LastUpdated = DateTime.Now
            };

            // The message is built from three resource strings around the display name and the
            // icon count.
            return (true, config, $"{Resources2.LocalizedStrings.zf()}{displayName}{Resources2.LocalizedStrings.zG()}{icons.Count}{Resources2.LocalizedStrings.zg()}");
        }

        /// <summary>
        /// Shortcut for callers that don't need the name found inside JSON content.
        /// </summary>
        public static List<IconSourceItem> ParseIconItems(string content, string sourceName)
        {
            return ParseIconSourceContent(content, sourceName).Icons;
        }

        /// <summary>
        /// Returns the icons and any "name"/"title" read from a JSON object root; the name is null
        /// for array roots, non-JSON text and empty content. It tries, in order: a root array, the
        /// known array keys, any other array property, a flat object of name-to-URL pairs, and
        /// finally line parsing.
        /// </summary>
        public static (List<IconSourceItem> Icons, string? SourceName) ParseIconSourceContent(string content, string sourceName)
        {
            var icons = new List<IconSourceItem>();
            if (string.IsNullOrWhiteSpace(content))
                return (icons, null);

            string trimmed = content.Trim();
            string? jsonName = null;

            // Only text starting with "{" or "[" is tried as JSON; any other text goes straight to
            // line parsing.
            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
            {
                // Any exception in the JSON branch, whether malformed JSON or a non-string value
                // read with GetString, is swallowed and parsing goes on with the line format.
                // Icons added before the exception stay in the list.
                try
                {
                    using var doc = JsonDocument.Parse(trimmed);
                    var root = doc.RootElement;

                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        ParseJsonArray(root, sourceName, icons);
                        // A root array that gives no valid items does not end parsing: the JSON
                        // text then goes through line parsing, which usually finds nothing.
                        if (icons.Count > 0)
                            return (icons, null);
                    }
                    else if (root.ValueKind == JsonValueKind.Object)
                    {
                        // "name" wins over "title". Either one is used only if it holds a string,
                        // and it becomes the icon SourceName for every JSON path below.
                        if (root.TryGetProperty("name", out var nameElem) && nameElem.ValueKind == JsonValueKind.String)
                        {
                            jsonName = nameElem.GetString()?.Trim();
                        }
                        else if (root.TryGetProperty("title", out var titleElem) && titleElem.ValueKind == JsonValueKind.String)
                        {
                            jsonName = titleElem.GetString()?.Trim();
                        }

                        string iconSource = !string.IsNullOrWhiteSpace(jsonName) ? jsonName : sourceName;

                        // Keys are checked in this fixed order, and the first array that adds at
                        // least one icon stops the search. An array under "data" that yields
                        // nothing lets "list" be tried next.
                        var arrayProps = new[] { "icons", "data", "list", "items", "recommends", "sites", "sources", "sourceList", "logos" };
                        bool arrayFound = false;
                        foreach (var prop in arrayProps)
                        {
                            if (root.TryGetProperty(prop, out var arr) && arr.ValueKind == JsonValueKind.Array)
                            {
                                ParseJsonArray(arr, iconSource, icons);
                                if (icons.Count > 0)
                                {
                                    arrayFound = true;
                                    break;
                                }
                            }
                        }

                        // Falls back to any array property, in document order, with the same
                        // stop-on-first-hit rule.
                        if (!arrayFound)
                        {
                            foreach (var prop in root.EnumerateObject())
                            {
                                if (prop.Value.ValueKind == JsonValueKind.Array)
                                {
                                    ParseJsonArray(prop.Value, iconSource, icons);
                                    if (icons.Count > 0)
                                    {
                                        arrayFound = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (arrayFound && icons.Count > 0)
                        {
                            return (icons, jsonName);
                        }

                        foreach (var prop in root.EnumerateObject())
                        {
                            var propKey = prop.Name.Trim();
                            // These keys are treated as metadata and are never turned into icons,
                            // whatever their values.
                            if (propKey.Equals("name", StringComparison.OrdinalIgnoreCase) ||
                                propKey.Equals("title", StringComparison.OrdinalIgnoreCase) ||
                                propKey.Equals("version", StringComparison.OrdinalIgnoreCase) ||
                                propKey.Equals("api", StringComparison.OrdinalIgnoreCase) ||
                                propKey.Equals("ids", StringComparison.OrdinalIgnoreCase) ||
                                propKey.Equals("beauty", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // Array values and other non-string, non-object values leave the URL
                            // empty, so IsValidIconUrl rejects them.
                            string iconUrl = "";
                            if (prop.Value.ValueKind == JsonValueKind.String)
                            {
                                iconUrl = prop.Value.GetString() ?? "";
                            }
                            else if (prop.Value.ValueKind == JsonValueKind.Object)
                            {
                                // Only the first of logo, url and icon that is present is read,
                                // even if it turns out empty.
                                if (prop.Value.TryGetProperty("logo", out var logoElem))
                                {
                                    iconUrl = logoElem.GetString() ?? "";
                                }
                                else if (prop.Value.TryGetProperty("url", out var urlElem))
                                {
                                    iconUrl = urlElem.GetString() ?? "";
                                }
                                else if (prop.Value.TryGetProperty("icon", out var iconElem))
                                {
                                    iconUrl = iconElem.GetString() ?? "";
                                }
                            }

                            // Unlike array items, map entries get no Category.
                            if (!string.IsNullOrWhiteSpace(propKey) && IsValidIconUrl(iconUrl))
                            {
                                icons.Add(new IconSourceItem
                                {
                                    Name = propKey,
                                    Url = iconUrl.Trim(),
                                    SourceName = iconSource
                                });
                            }
                        }

                        if (icons.Count > 0)
                        {
                            return (icons, jsonName);
                        }
                    }
                }
                catch { }
            }

            // Line format, which is also reached by JSON that produced no icons. Blank lines and
            // lines starting with "#" or "//" are skipped.
            var lines = trimmed.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmedLine) ||
                    trimmedLine.StartsWith("#") ||
                    trimmedLine.StartsWith("//"))
                    continue;

                var parts = trimmedLine.Split(new[] { ',', '\t', '#', '|' }, 2);
                if (parts.Length == 2)
                {
                    // Strips surrounding single or double quotes, so a quoted CSV-style line still
                    // parses.
                    var name = parts[0].Trim().Trim('"', '\'');
                    var url = parts[1].Trim().Trim('"', '\'');
                    if (!string.IsNullOrWhiteSpace(name) && IsValidIconUrl(url))
                    {
                        icons.Add(new IconSourceItem { Name = name, Url = url, SourceName = sourceName });
                    }
                }
            }

            return (icons, jsonName);
        }

        /// <summary>
        /// Appends valid items to the caller's list rather than returning a new one, which is why
        /// the callers check icons.Count after each call to tell whether this array added anything.
        /// Non-object elements are skipped.
        /// </summary>
        private static void ParseJsonArray(JsonElement arr, string sourceName, List<IconSourceItem> icons)
        {
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    string name = "";
                    string url = "";
                    string category = "";

                    // Each group of keys is tried in order and only the first present key is read.
                    // For name and url, a present but non-string value throws out of the whole
                    // array parse; a non-string category leaves the category empty.
                    if (item.TryGetProperty("name", out var nameElem))
                    {
                        name = nameElem.GetString() ?? "";
                    }
                    else if (item.TryGetProperty("title", out var titleElem))
                    {
                        name = titleElem.GetString() ?? "";
                    }
                    else if (item.TryGetProperty("label", out var labelElem))
                    {
                        name = labelElem.GetString() ?? "";
                    }
                    else if (item.TryGetProperty("key", out var keyElem))
                    {
                        name = keyElem.GetString() ?? "";
                    }

                    if (item.TryGetProperty("url", out var urlElem))
                    {
                        url = urlElem.GetString() ?? "";
                    }
                    else if (item.TryGetProperty("logo", out var logoElem))
                    {
                        url = logoElem.GetString() ?? "";
                    }
                    else if (item.TryGetProperty("icon", out var iconElem))
                    {
                        url = iconElem.GetString() ?? "";
                    }
                    else if (item.TryGetProperty("image", out var imgElem))
                    {
                        url = imgElem.GetString() ?? "";
                    }
                    else if (item.TryGetProperty("src", out var srcElem))
                    {
                        url = srcElem.GetString() ?? "";
                    }

                    // Category lookups check the value kind first, so unlike name and url they
                    // never throw.
                    if (item.TryGetProperty("category", out var catElem))
                    {
                        category = catElem.ValueKind == JsonValueKind.String ? catElem.GetString() ?? "" : "";
                    }
                    else if (item.TryGetProperty("group", out var groupElem))
                    {
                        category = groupElem.ValueKind == JsonValueKind.String ? groupElem.GetString() ?? "" : "";
                    }
                    else if (item.TryGetProperty("type", out var typeElem))
                    {
                        category = typeElem.ValueKind == JsonValueKind.String ? typeElem.GetString() ?? "" : "";
                    }

                    // An item needs a non-blank name and an accepted URL; the category may be
                    // empty.
                    if (!string.IsNullOrWhiteSpace(name) && IsValidIconUrl(url))
                    {
                        icons.Add(new IconSourceItem
                        {
                            Name = name.Trim(),
                            Url = url.Trim(),
                            Category = category.Trim(),
                            SourceName = sourceName
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Accepts absolute http or https URLs, protocol-relative "//" and rooted "/" paths, and
        /// drive-letter paths such as "C:\icons\a.png", where ':' is at index 1. A relative path
        /// like "icons/a.png" is rejected.
        /// </summary>
        private static bool IsValidIconUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            var trimmed = url.Trim();
            return trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith("//", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith("/") ||
                   (trimmed.Length >= 2 && trimmed[1] == ':');
        }

        /// <summary>
        /// Built-in icons always come first, followed by enabled custom sources in the order given.
        /// A null sequence, a disabled source or a source with null Icons adds nothing.
        /// </summary>
        public static List<IconSourceItem> MergeIconSources(IEnumerable<IconSourceConfig> customSources)
        {
            var allIcons = new List<IconSourceItem>();
            var builtinConfig = CreateDefaultIconSource();
            allIcons.AddRange(builtinConfig.Icons);

            if (customSources != null)
            {
                foreach (var source in customSources)
                {
                    if (source.IsEnabled && source.Icons != null)
                    {
                        foreach (var icon in source.Icons)
                        {
                            // Sets each icon's SourceName to its source's current Name before
                            // adding it, so filtering by source name matches the name stored in
                            // the config.
                            icon.SourceName = source.Name;
                            allIcons.Add(icon);
                        }
                    }
                }
            }

            return allIcons;
        }

        /// <summary>
        /// Applies the source filter first, then the text query, and returns a new list; a null
        /// input gives an empty list.
        /// </summary>
        public static List<IconSourceItem> FilterIconItems(IEnumerable<IconSourceItem> icons, string sourceFilter, string? query)
        {
            if (icons == null) return new List<IconSourceItem>();

            var result = icons.AsEnumerable();

            // A blank filter, or either of the two literal values checked here, turns off source
            // filtering; any other value must equal SourceName, ignoring case.
            if (!string.IsNullOrWhiteSpace(sourceFilter) && sourceFilter != "全部图标" && sourceFilter != "全部")
            {
                result = result.Where(i => i.SourceName.Equals(sourceFilter, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                // The query is trimmed and matched as a substring of Name, Category or SourceName
                // with invariant lowercase. For example, " Sports " becomes "sports" and matches a
                // Category of "SPORTS".
                var lowerQuery = query.Trim().ToLowerInvariant();
                result = result.Where(i =>
                    (i.Name?.ToLowerInvariant().Contains(lowerQuery) == true) ||
                    (i.Category?.ToLowerInvariant().Contains(lowerQuery) == true) ||
                    (i.SourceName?.ToLowerInvariant().Contains(lowerQuery) == true));
            }

            return result.ToList();
        }

        /// <summary>
        /// Copies a local image into a per-user icons folder under the roaming application data
        /// folder and returns the new path. It returns sourcePath unchanged when the file is
        /// missing or any step throws.
        /// </summary>
        public static string CacheIconFile(string sourcePath, string targetName)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                return sourcePath;

            try
            {
                var userIconsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CatPawPlayer", "icons");
                Directory.CreateDirectory(userIconsDir);

                var ext = Path.GetExtension(sourcePath);
                if (string.IsNullOrEmpty(ext))
                    ext = ".png";

                // The tick suffix gives each copy its own file name, so caching the same name
                // again never replaces an earlier copy. For example, targetName "logo" and "a.jpg"
                // give "logo_<ticks>.jpg", and a source with no extension gets ".png".
                var targetFileName = $"{targetName}_{DateTime.Now.Ticks}{ext}";
                var targetPath = Path.Combine(userIconsDir, targetFileName);

                File.Copy(sourcePath, targetPath, true);
                return targetPath;
            }
            catch
            {
                return sourcePath;
            }
        }

        /// <summary>
        /// Tries candidate icon URLs on the server one by one and returns the first that answers
        /// with a success status and looks like an image. On failure, iconUrl is an empty string,
        /// not null.
        /// </summary>
        public static async Task<(bool success, string? iconUrl, string message)> ProbeServerIconAsync(MediaServerConfig server)
        {
            if (string.IsNullOrWhiteSpace(server.Url))
                return (false, "", "服务端URL为空");

            // Trailing slashes are removed so each candidate path below joins with exactly one
            // "/".
            var baseUrl = server.Url.Trim().TrimEnd('/');
            var possibleIconUrls = new List<string>();

            // The "Plex" server type gets two candidate paths; every other type gets three, plus a
            // profile-image URL first when both UserId and AccessToken are set.
            if (server.ServerType == "Plex")
            {
                possibleIconUrls.Add($"{baseUrl}/web/images/128x128.png");
                possibleIconUrls.Add($"{baseUrl}/web/favicon.png");
            }
            else
            {
                if (!string.IsNullOrEmpty(server.UserId) && !string.IsNullOrEmpty(server.AccessToken))
                {
                    possibleIconUrls.Add($"{baseUrl}/Users/{server.UserId}/Images/Profile?tag={server.AccessToken}");
                }
                possibleIconUrls.Add($"{baseUrl}/web/favicon.ico");
                possibleIconUrls.Add($"{baseUrl}/web/apple-touch-icon.png");
                possibleIconUrls.Add($"{baseUrl}/web/favicon.png");
            }

            foreach (var iconUrl in possibleIconUrls)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, iconUrl);
                    // The token goes in the header that matches the server type, and no header is
                    // sent when the token is empty.
                    if (!string.IsNullOrEmpty(server.AccessToken))
                    {
                        if (server.ServerType == "Plex")
                        {
                            request.Headers.TryAddWithoutValidation("X-Plex-Token", server.AccessToken);
                        }
                        else
                        {
                            request.Headers.TryAddWithoutValidation("X-Emby-Token", server.AccessToken);
                        }
                    }

                    // ResponseHeadersRead returns once the headers arrive, so the image body is
                    // not downloaded just to check the type. With the 6-second client limit per
                    // attempt, a server that never answers can take up to four attempts times 6
                    // seconds before this method gives up.
                    using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    if (response.IsSuccessStatusCode)
                    {
                        var contentType = response.Content.Headers.ContentType?.MediaType?.ToLower() ?? "";
                        // A success response on a candidate ending in ".png" or ".ico" is accepted
                        // whatever its content type. Otherwise the media type must start with
                        // "image/" or contain "ico" or "icon".
                        if (contentType.StartsWith("image/") || contentType.Contains("ico") || contentType.Contains("icon") || iconUrl.EndsWith(".ico") || iconUrl.EndsWith(".png"))
                        {
                            return (true, iconUrl, $"找到图标: {iconUrl}");
                        }
                    }
                }
                catch { }
            }

            // Reached when every candidate failed, threw, or returned a non-image type; exceptions
            // from single attempts are ignored so the next candidate is still tried.
            return (false, "", "未找到服务端图标");
        }

        /// <summary>
        /// Returns the number of icon-to-server matches, not the number of distinct servers. A
        /// server matched by two icons is counted twice, and it keeps the URL of the later icon.
        /// </summary>
        public static int ApplyIconsToServers(string content, List<MediaServerConfig> servers)
        {
            if (string.IsNullOrWhiteSpace(content) || servers == null || servers.Count == 0)
                return 0;

            var matchedCount = 0;
            try
            {
                // Uses the same parser as imports, so any supported content format works here.
                var icons = ParseIconItems(content, "自动匹配");
                if (icons == null || icons.Count == 0)
                    return 0;

                foreach (var icon in icons)
                {
                    foreach (var server in servers)
                    {
                        // An icon matches when its name equals the server's Name, ServerType or
                        // DisplayName, ignoring case. For example, an icon named "emby" matches
                        // every server whose ServerType is "Emby".
                        if (server.Name.Equals(icon.Name, StringComparison.OrdinalIgnoreCase) ||
                            server.ServerType.Equals(icon.Name, StringComparison.OrdinalIgnoreCase) ||
                            server.DisplayName.Equals(icon.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            server.IconUrl = icon.Url;
                            matchedCount++;
                        }
                    }
                }
            }
            catch { }

            return matchedCount;
        }
    }
}
