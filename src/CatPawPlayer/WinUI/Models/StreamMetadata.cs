/*
 * Result shapes of a stream probe: StreamMetadata for the whole stream and one StreamQualityTrack
 * per variant, with derived labels for display.
 */
using System.Collections.Generic;
using System.Linq;

namespace CatPawPlayer.WinUI.Models
{
    /// <summary>
    /// 流媒体探测结果，由 StreamProber 填写。
    /// </summary>
    public class StreamMetadata
    {
        public string RawUrl { get; set; }
        public string FinalUrl { get; set; }
        /// <summary>
        /// Text fields start empty rather than null, except RawUrl and FinalUrl, which stay null
        /// until set.
        /// </summary>
        public string StreamFormat { get; set; } = string.Empty;
        public string VideoCodec { get; set; } = string.Empty;
        public string AudioCodec { get; set; } = string.Empty;
        public string PrimaryResolution { get; set; } = string.Empty;
        /// <summary>Starts as "SDR"; the prober replaces it only when it finds an HDR flag.</summary>
        public string DynamicRange { get; set; } = "SDR";
        public string BitrateText { get; set; } = string.Empty;
        public string FrameRateText { get; set; } = string.Empty;
        public bool HasHdr { get; set; }
        public bool HasDolby { get; set; }
        public bool IsMasterPlaylist { get; set; }
        public long ContentSizeBytes { get; set; }
        public long PingLatencyMs { get; set; }
        public List<StreamQualityTrack> Tracks { get; set; } = new List<StreamQualityTrack>();

        /// <summary>分辨率最高的变体，同分辨率取码率最高者；没有变体时为 null。</summary>
        public StreamQualityTrack BestTrack => Tracks.OrderByDescending(t => t.Height).ThenByDescending(t => t.Bandwidth).FirstOrDefault();
    }

    /// <summary>HLS 主播放列表中的一个清晰度变体。</summary>
    public class StreamQualityTrack
    {
        public string Url { get; set; }
        public string Name { get; set; }
        public string Codecs { get; set; }
        public string VideoCodec { get; set; }
        public string AudioCodec { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Bandwidth { get; set; }
        public double FrameRate { get; set; }

        /// <summary>按高度给出清晰度标签，如 1080 → "1080P"、2160 → "4K"；没有分辨率时按码率给出。</summary>
        public string QualityBadge => Height >= 2160 ? "4K"
            : Height >= 1440 ? "2K"
            : Height > 0 ? Height + "P"
            : Bandwidth > 0 ? BitrateLabel : "Auto";

        /// <summary>码率文本：1 Mbps 及以上保留一位小数，以下按 kbps。</summary>
        public string BitrateLabel => Bandwidth >= 1_000_000 ? $"{Bandwidth / 1_000_000.0:0.0} Mbps" : $"{Bandwidth / 1000} kbps";
    }
}
