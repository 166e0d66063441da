/*
 * Shapes of one site entry in a subscription and of a saved subscription; CleanName derives a
 * display name by filtering the characters of Name.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace CatPawPlayer.WinUI.Models
{
    /// <summary>
    /// 订阅中的一个站点。JSON names follow the subscription's "sites" entries.
    /// </summary>
    public class SiteSource
    {
        [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        /// <summary>站点类型：0/1 为 JSON 接口，3 为脚本站点（Node 运行时），10 为媒体服务器。</summary>
        [JsonPropertyName("type")] public int Type { get; set; }
        [JsonPropertyName("api")] public string Api { get; set; } = string.Empty;
        /// <summary>站点服务的基础地址（脚本站点为其本地运行时地址）。</summary>
        [JsonPropertyName("apiBase")] public string ApiBase { get; set; }
        [JsonPropertyName("ext")] public string Ext { get; set; }
        [JsonPropertyName("searchable")] public int Searchable { get; set; } = 1;
        [JsonPropertyName("icon")] public string Icon { get; set; }

        /// <summary>去掉名称前后的表情与装饰符号后的名称。</summary>
        [JsonIgnore]
        public string CleanName
        {
            get
            {
                var name = Name ?? string.Empty;
                // Filters every character, not just those at the ends: letters, digits, whitespace
                // and punctuation stay, symbols such as ★ or emoji go, so ★ Movies ★ becomes
                // Movies.
                var kept = name.Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || char.IsPunctuation(c)).ToArray();
                var clean = new string(kept).Trim();
                // A name made only of dropped characters would become empty, so the raw name is
                // returned instead.
                return clean.Length > 0 ? clean : name;
            }
        }
    }

    /// <summary>一条订阅。</summary>
    public class SubscriptionItem
    {
        /// <summary>
        /// Each new instance gets a fresh GUID; deserializing a saved record overwrites it with the
        /// stored Id when present.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString();
        public string Name { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public int SiteCount { get; set; }
    }
}
