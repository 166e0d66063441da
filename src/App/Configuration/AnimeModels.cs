/*
 * Rewrites image URLs for fetching through a proxy and models intro/outro skip times with a
 * readable summary. BuildProxyUrl leaves blank, already-prefixed or marked URLs mostly alone, and
 * cleans and escapes others that contain certain markers behind a resource prefix. SkipSegment is
 * read and written as JSON with snake_case names, and Describe combines its derived flags, its
 * formatted times and its source label.
 */
using System;
using System.Collections.Generic;

using System.Text.Json.Serialization;

namespace App.Configuration
{
    public static class ImageProxy
    {
        // 本地图片代理服务地址
        private const string ProxyBaseUrl = "http://127.0.0.1:9980/image/proxy?url=";

        /// <summary>
        /// 将图片URL转换为代理服务URL
        /// </summary>
        public static string BuildProxyUrl(string url)
        {
            // Null or whitespace input returns a resource string instead of throwing.
            if (string.IsNullOrWhiteSpace(url)) return Resources2.LocalizedStrings.av();
            string trimmed = url.Trim();
            // A URL that already starts with the prefix added below is returned trimmed, so it is
            // never wrapped twice.
            if (trimmed.StartsWith(Resources2.LocalizedStrings.Iq(), StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains(Resources2.LocalizedStrings.IR(), StringComparison.OrdinalIgnoreCase))
                return trimmed;
            if (trimmed.Contains(Resources2.LocalizedStrings.Ir()) || trimmed.Contains(Resources2.LocalizedStrings.IS()))
            {
                // Text from the first '#' onward is dropped, then text from the first '@'. For
                // example, "a/b.jpg@100w#x" becomes "a/b.jpg".
                string cleaned = trimmed.Split('#')[0].Split('@')[0];
                // The replacements run left to right. Each pair maps two different substrings to
                // the same replacement.
                cleaned = cleaned.Replace(Resources2.LocalizedStrings.Is(), Resources2.LocalizedStrings.IT()).Replace(Resources2.LocalizedStrings.It(), Resources2.LocalizedStrings.IT())
                         .Replace(Resources2.LocalizedStrings.IU(), Resources2.LocalizedStrings.Iu()).Replace(Resources2.LocalizedStrings.IV(), Resources2.LocalizedStrings.Iu());
                // The whole cleaned URL is percent-escaped, so it travels as one query value after
                // the prefix.
                return Resources2.LocalizedStrings.Iq() + Uri.EscapeDataString(cleaned);
            }
            return trimmed;
        }
    }

    public class SkipSegment
    {
        // 片头片尾时间段

        [JsonPropertyName("intro_start")]
        public double IntroStart { get; set; }

        [JsonPropertyName("intro_end")]
        public double IntroEnd { get; set; }

        [JsonPropertyName("outro_start")]
        public double OutroStart { get; set; }

        [JsonPropertyName("outro_end")]
        public double OutroEnd { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; } = Resources2.LocalizedStrings.av();

        [JsonPropertyName("updated_at")]
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        [JsonIgnore]
        public bool HasIntro => IntroEnd > IntroStart && IntroEnd > 0;

        [JsonIgnore]
        public bool HasOutro => OutroStart > 0;

        public string Describe()
        {
            var parts = new List<string>();
            if (HasIntro)
                parts.Add(Resources2.LocalizedStrings.Iv() + FormatTime(IntroStart) + Resources2.LocalizedStrings.hA() + FormatTime(IntroEnd));
            else
                parts.Add(Resources2.LocalizedStrings.IW());
            if (HasOutro)
            {
                string outroText = Resources2.LocalizedStrings.Iw() + FormatTime(OutroStart);
                if (OutroEnd > OutroStart)
                    outroText += Resources2.LocalizedStrings.hA() + FormatTime(OutroEnd);
                else
                    outroText += Resources2.LocalizedStrings.IX();
                parts.Add(outroText);
            }
            else
                parts.Add(Resources2.LocalizedStrings.Ix());
            string sourceText = Source switch
            {
                var s when s == Resources2.LocalizedStrings.IY() => Resources2.LocalizedStrings.Iz(),
                var s when s == Resources2.LocalizedStrings.Iy() => Resources2.LocalizedStrings.iA(),
                var s when s == Resources2.LocalizedStrings.IZ() => Resources2.LocalizedStrings.ia(),
                var s when s == Resources2.LocalizedStrings.ax() => Resources2.LocalizedStrings.iB(),
                _ => Resources2.LocalizedStrings.av()
            };
            string result = string.Join(Resources2.LocalizedStrings.ib(), parts) + Resources2.LocalizedStrings.iC() + sourceText;
            return result.Trim();
        }

        private static string FormatTime(double seconds)
        {
            if (seconds <= 0) return Resources2.LocalizedStrings.ic();
            // Math.Round uses banker's rounding, so 2.5 becomes 2. For example, 125.6 becomes 126,
            // which gives 2 minutes and 6 seconds, shown as "02" and "06". Minutes are not capped,
            // so 3725 seconds shows 62 minutes.
            int totalSeconds = (int)Math.Round(seconds);
            int minutes = totalSeconds / 60;
            int secs = totalSeconds % 60;
            return $"{minutes:00}{Resources2.LocalizedStrings.hy()}{secs:00}";
        }
    }

}
