/*
 * Plain data classes for an app update: ReleaseInfo and its ReleaseAsset list read a release from
 * JSON through snake_case names, UpdateInfo2 carries the check's outcome, and DownloadProgress
 * reports a running download.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace App.Configuration
{
    /// <summary>
    /// Nothing here derives one field from another: ProgressPercentage is not computed from the
    /// byte counts, so whoever fills this sets each one.
    /// </summary>
    public class DownloadProgress
    {
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        public double ProgressPercentage { get; set; }
        public string DownloadSpeedText { get; set; } = "";
    }

    public class UpdateInfo2
    {
        public bool HasUpdate { get; set; }
        /// <summary>
        /// The default is a literal, so a result made without setting it reports that fixed
        /// version.
        /// </summary>
        public string CurrentVersion { get; set; } = "4.2.6";
        public string LatestVersion { get; set; } = "";
        public string ReleaseTitle { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string FileName { get; set; } = "";
        public long FileSizeBytes { get; set; } = 0;
        /// <summary>
        /// Nullable, so a missing date stays null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? PublishedAt { get; set; }
        /// <summary>
        /// True once the check has read the latest release's version, so a result without an
        /// update tells an up-to-date answer apart from a failed check.
        /// </summary>
        public bool Success { get; set; }
    }

    public class ReleaseInfo
    {
        /// <summary>
        /// JsonPropertyName takes precedence over any naming policy in the serializer options, so
        /// these names match whatever options are used.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("tag_name")]
        public string TagName { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("body")]
        public string Body { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("published_at")]
        public DateTime? PublishedAt { get; set; }

        /// <summary>
        /// Starts empty, so a release without an "assets" member still enumerates; an explicit null
        /// in the JSON leaves it null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("assets")]
        public List<ReleaseAsset> Assets { get; set; } = new List<ReleaseAsset>();
    }

    public class ReleaseAsset
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// A long, so assets over 2 GB fit.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("size")]
        public long Size { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("browser_download_url")]
        public string BrowserDownloadUrl { get; set; } = "";
    }
}
