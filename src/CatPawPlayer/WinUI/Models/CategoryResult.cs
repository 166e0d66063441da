/*
 * Reply shapes of a site's home, category and search calls, its filters and its play resolution,
 * bound to JSON by the attribute names. Lists and dictionaries start as empty instances and Page
 * and PageCount as 1, so a reply that omits them still gives a usable object; a field sent as JSON
 * null replaces the default with null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CatPawPlayer.WinUI.Models
{
    /// <summary>
    /// 首页 / 分类 / 搜索结果。JSON names follow the VOD site API.
    /// </summary>
    public class CategoryResult
    {
        [JsonPropertyName("class")] public List<CategoryItem> Class { get; set; } = new List<CategoryItem>();
        [JsonPropertyName("filters")] public Dictionary<string, List<FilterGroup>> Filters { get; set; } = new Dictionary<string, List<FilterGroup>>();
        [JsonPropertyName("list")] public List<VodItem> List { get; set; } = new List<VodItem>();
        [JsonPropertyName("page")] public int Page { get; set; } = 1;
        [JsonPropertyName("pagecount")] public int PageCount { get; set; } = 1;
        /// <summary>
        /// Unlike Page and PageCount, Total defaults to 0 when the reply omits it.
        /// </summary>
        [JsonPropertyName("total")] public int Total { get; set; }
    }

    /// <summary>分类。</summary>
    public class CategoryItem
    {
        [JsonPropertyName("type_id")] public string TypeId { get; set; } = string.Empty;
        [JsonPropertyName("type_name")] public string TypeName { get; set; } = string.Empty;
    }

    /// <summary>一组筛选条件（如类型、年份），Key 是提交给站点的筛选键。</summary>
    public class FilterGroup
    {
        [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("value")] public List<FilterValue> Value { get; set; } = new List<FilterValue>();
    }

    /// <summary>筛选项：N 为显示名，V 为取值（空值表示全部）。</summary>
    public class FilterValue
    {
        [JsonPropertyName("n")] public string N { get; set; } = string.Empty;
        [JsonPropertyName("v")] public string V { get; set; } = string.Empty;
    }

    /// <summary>
    /// 播放解析结果。Parse 为 1 时 Url 是需要再解析的网页地址。
    /// </summary>
    public class PlayResult
    {
        [JsonPropertyName("parse")] public int Parse { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
        /// <summary>
        /// Header has no default, so it stays null unless the reply carries one; read it with a
        /// null check.
        /// </summary>
        [JsonPropertyName("header")] public Dictionary<string, string> Header { get; set; }
        [JsonPropertyName("danmaku")] public string DanmakuUrl { get; set; }
        /// <summary>
        /// Never read from or written to JSON; only code that builds the result sets it.
        /// </summary>
        [JsonIgnore] public string ErrorMessage { get; set; }
    }
}
