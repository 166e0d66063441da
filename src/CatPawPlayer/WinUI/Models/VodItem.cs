/*
 * The item shape shared by site replies, favourites and cached listings, plus runtime-only links
 * and display values. Fields under vod_* names round-trip through JSON; properties marked
 * JsonIgnore are neither saved nor read, so Site, SiteOrder, the actor, similar and episode lists
 * and all derived text must be set again after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CatPawPlayer.WinUI.Models
{
    /// <summary>
    /// 影视条目。JSON names follow the VOD site API (vod_*), so site replies, favourites and the
    /// cached listings all read and write the same shape.
    /// </summary>
    public class VodItem
    {
        /// <summary>
        /// Only VodId and VodName default to empty strings; every other text field is null when the
        /// source omits it.
        /// </summary>
        [JsonPropertyName("vod_id")] public string VodId { get; set; } = string.Empty;
        [JsonPropertyName("vod_name")] public string VodName { get; set; } = string.Empty;
        [JsonPropertyName("vod_pic")] public string VodPic { get; set; }
        [JsonPropertyName("vod_remarks")] public string VodRemarks { get; set; }
        [JsonPropertyName("vod_actor")] public string VodActor { get; set; }
        [JsonPropertyName("vod_director")] public string VodDirector { get; set; }
        [JsonPropertyName("vod_content")] public string VodContent { get; set; }
        /// <summary>线路名，以 "$$$" 分隔。</summary>
        [JsonPropertyName("vod_play_from")] public string VodPlayFrom { get; set; }
        /// <summary>每条线路的剧集（"名称$地址#…"），线路之间以 "$$$" 分隔。</summary>
        [JsonPropertyName("vod_play_url")] public string VodPlayUrl { get; set; }
        [JsonPropertyName("vod_year")] public string VodYear { get; set; }
        [JsonPropertyName("vod_area")] public string VodArea { get; set; }
        /// <summary>
        /// The JSON key vod_douban_score binds here; SubText prefers it and falls back to VodScore
        /// when it is blank: a blank rate, score 7.9, area US and no year give 7.9 · US.
        /// </summary>
        [JsonPropertyName("vod_douban_score")] public string VodDoubanRate { get; set; }
        [JsonPropertyName("vod_score")] public string VodScore { get; set; }
        [JsonPropertyName("vod_class")] public string VodClass { get; set; }
        [JsonPropertyName("vod_tag")] public string VodTag { get; set; }
        [JsonPropertyName("type_name")] public string TypeName { get; set; }
        /// <summary>
        /// These three carry no JsonPropertyName, so their JSON name comes from the serializer's
        /// options rather than the vod_* scheme.
        /// </summary>
        public string VodBackdrop { get; set; }
        public string VodLogo { get; set; }
        public string SiteKey { get; set; }

        /// <summary>加载该条目的站点；只在运行时绑定，保存时以 SiteKey 代替。</summary>
        [JsonIgnore] public SiteSource Site { get; set; }
        [JsonIgnore] public int SiteOrder { get; set; }
        [JsonIgnore] public List<ActorItem> ActorList { get; set; }
        [JsonIgnore] public List<VodItem> SimilarList { get; set; }
        [JsonIgnore] public List<TmdbEpisodeInfo> TmdbEpisodes { get; set; }

        /// <summary>目录条目（vod_tag 为 folder）由分类页逐级打开，而不是进入详情。</summary>
        [JsonIgnore] public bool IsFolder => string.Equals(VodTag, "folder", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null name gives an empty string, so bindings never see null.
        /// </summary>
        [JsonIgnore] public string DisplayName => VodName?.Trim() ?? string.Empty;

        /// <summary>卡片副标题：评分 · 地区 · 年份，缺项跳过。</summary>
        [JsonIgnore]
        public string SubText => string.Join(" · ", new[] { string.IsNullOrWhiteSpace(VodDoubanRate) ? VodScore : VodDoubanRate, VodArea, VodYear }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

        /// <summary>卡片角标显示备注（如更新进度）。</summary>
        [JsonIgnore] public string BadgeText => VodRemarks?.Trim() ?? string.Empty;
        /// <summary>
        /// Whitespace-only remarks give false here and an empty BadgeText, so the badge hides
        /// exactly when it would show nothing.
        /// </summary>
        [JsonIgnore] public bool HasBadge => !string.IsNullOrWhiteSpace(VodRemarks);
    }

    /// <summary>演职人员。</summary>
    public class ActorItem
    {
        public string Name { get; set; }
        public string Role { get; set; }
        public string ProfileUrl { get; set; }
    }

    /// <summary>TMDB 单集信息。</summary>
    public class TmdbEpisodeInfo
    {
        public int EpisodeNumber { get; set; }
        public string Name { get; set; }
        public string Overview { get; set; }
        public string StillUrl { get; set; }
        public double VoteAverage { get; set; }
    }
}
