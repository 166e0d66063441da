/*
 * Maps a JSON reply onto typed properties through System.Text.Json, using the snake_case names in
 * the JsonPropertyName attributes. The reply carries a status, action and message, key and device
 * lists, a per-device key map and an optional nested update record. Any property the JSON omits
 * keeps its initializer value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Configuration
{
    public class DeviceResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = Resources2.LocalizedStrings.QH();

        [JsonPropertyName("action")]
        public string Action { get; set; } = Resources2.LocalizedStrings.Qh();

        [JsonPropertyName("message")]
        public string Message { get; set; } = Resources2.LocalizedStrings.QI();

        /// <summary>
        /// The lists and the dictionary start empty, so they are not null after deserialization
        /// when the JSON leaves these fields out.
        /// </summary>
        [JsonPropertyName("valid_keys")]
        public List<string> ValidKeys { get; set; } = new();

        [JsonPropertyName("blocked_devices")]
        public List<string> BlockedDevices { get; set; } = new();

        [JsonPropertyName("allowed_devices")]
        public List<string> AllowedDevices { get; set; } = new();

        [JsonPropertyName("device_keys")]
        public Dictionary<string, string> DeviceKeys { get; set; } = new();

        /// <summary>
        /// This property has no initializer, so it stays null when the reply has no update object,
        /// and readers must check for null.
        /// </summary>
        [JsonPropertyName("update")]
        public UpdateInfo Update { get; set; }
    }

    public class UpdateInfo
    {
        [JsonPropertyName("latest_version")]
        public string LatestVersion { get; set; } = Resources2.LocalizedStrings.av();

        [JsonPropertyName("title")]
        public string Title { get; set; } = Resources2.LocalizedStrings.Qi();

        [JsonPropertyName("changelog")]
        public string Changelog { get; set; } = Resources2.LocalizedStrings.av();

        [JsonPropertyName("download_url")]
        public string DownloadUrl { get; set; } = Resources2.LocalizedStrings.av();

        /// <summary>
        /// This stays false when the JSON has no force_update field.
        /// </summary>
        [JsonPropertyName("force_update")]
        public bool ForceUpdate { get; set; } = false;
    }
}
