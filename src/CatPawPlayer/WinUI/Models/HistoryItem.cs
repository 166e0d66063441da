/*
 * A stored watch record plus display values derived from it; the derived properties are
 * JsonIgnore, so only the plain fields are saved.
 */
using System;

namespace CatPawPlayer.WinUI.Models
{
    /// <summary>
    /// 播放记录。Progress and Duration are seconds; UpdatedAt is Unix milliseconds.
    /// </summary>
    public class HistoryItem
    {
        public string Id { get; set; }
        public string VodId { get; set; }
        public string VodName { get; set; }
        public string VodPic { get; set; }
        public string SiteKey { get; set; }
        public string SiteName { get; set; }
        public string SourceName { get; set; }
        public string EpName { get; set; }
        public string Url { get; set; }
        public string SubUrl { get; set; }
        public double Progress { get; set; }
        public double Duration { get; set; }
        public long UpdatedAt { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public string CoverSource => string.IsNullOrWhiteSpace(VodPic) ? "ms-appx:///Assets/no_pic.png" : VodPic;

        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplaySourceText => string.IsNullOrWhiteSpace(SourceName) ? SiteName ?? string.Empty : $"{SiteName} · {SourceName}";

        /// <summary>
        /// Progress 1800 of Duration 3600 gives 50; a Duration of 0 gives 0 instead of dividing by
        /// zero, and progress past the end is clamped to 100.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public double ProgressPercent => Duration > 0 ? Math.Clamp(Progress / Duration * 100, 0, 100) : 0;

        /// <summary>
        /// Progress 125 of 3600 gives 00:02:05 / 01:00:00; hh is the hours part of the span, so 25
        /// hours shows as 01.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string ProgressText => Duration > 0
            ? $"{TimeSpan.FromSeconds(Progress):hh\\:mm\\:ss} / {TimeSpan.FromSeconds(Duration):hh\\:mm\\:ss}"
            : TimeSpan.FromSeconds(Progress).ToString("hh\\:mm\\:ss");
    }
}
