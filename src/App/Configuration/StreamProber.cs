/*
 * Probes a media URL and fills a StreamMetadata with its format, latency, size, resolution,
 * codecs, dynamic range and frame rate. ProbeAsync sends one ranged GET through a shared client
 * and classifies the reply by URL extension and Content-Type. HLS bodies go to
 * ExtractM3u8QualityAndFlags, which reads the variant tags, uses ParseCodecsString for CODECS
 * values and uses ResolveUrl for variant addresses. Other formats, media playlists and failed
 * requests fall back to ExtractProgressiveFlags, which guesses from keywords in the URL and the
 * caller's hint text. Request failures are caught, so a metadata object still comes back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CatPawPlayer.WinUI.Models;

namespace App.Configuration
{
    public static class StreamProber
    {
        /// <summary>
        /// Shared by every probe so connections are reused. It follows up to 5 redirects, and any
        /// send that takes longer than 5 seconds is cancelled, which lands in ProbeAsync's catch.
        /// </summary>
        private static readonly HttpClient _httpClient;

        static StreamProber()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5
            };

            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
        }

        /// <summary>
        /// RawUrl keeps the input and FinalUrl becomes the address after redirects. A blank url
        /// returns at once with only those two set and no request sent. hintText is free text that
        /// is searched for quality keywords when the network result can't supply them.
        /// </summary>
        public static async Task<StreamMetadata> ProbeAsync(string url, Dictionary<string, string>? headers = null, string? hintText = null)
        {
            var metadata = new StreamMetadata { RawUrl = url, FinalUrl = url };
            if (string.IsNullOrWhiteSpace(url)) return metadata;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Range", "bytes=0-4095"); // Fetch first 4KB only for the initial probe

                // Caller headers are copied, but any Range entry is skipped so it can't override
                // the probe's own range. TryAddWithoutValidation accepts values that the typed
                // headers would reject, and a name not allowed on a request just returns false and
                // is dropped.
                if (headers != null)
                {
                    foreach (var kvp in headers)
                    {
                        if (!kvp.Key.Equals("Range", StringComparison.OrdinalIgnoreCase))
                        {
                            request.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value);
                        }
                    }
                }

                // ResponseHeadersRead returns before the body is read, so the latency covers only
                // the time until the headers arrive, including every redirect hop.
                var sw = Stopwatch.StartNew();
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                sw.Stop();
                metadata.PingLatencyMs = sw.ElapsedMilliseconds;
                // HttpClientHandler sets RequestMessage.RequestUri to the last redirect target, so
                // FinalUrl names the server that answered; if that is missing, the input url is
                // kept.
                metadata.FinalUrl = response.RequestMessage?.RequestUri?.ToString() ?? url;

                if (response.Content.Headers.ContentLength.HasValue)
                    metadata.ContentSizeBytes = response.Content.Headers.ContentLength.Value;

                // An absent Content-Type becomes an empty string, so the Contains checks below
                // simply fail instead of throwing.
                string contentType = response.Content.Headers.ContentType?.MediaType ?? "";

                // Determine stream type from URL/Content-Type
                if (url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) || 
                    contentType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) ||
                    contentType.Contains("m3u", StringComparison.OrdinalIgnoreCase))
                {
                    // The branches are tested in order and the first hit wins. The HLS test also
                    // accepts mpegurl and m3u media types, and all the extension tests look at the
                    // original url, not FinalUrl.
                    metadata.StreamFormat = "HLS (.m3u8)";
                    string content;
                    // A server that honours the Range header answers 206, and that body holds only
                    // the first 4096 bytes. A 200 reply means the range was ignored, so the body
                    // already holds the whole playlist.
                    if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                    {
                        // A Range reply holds only part of the playlist, so it is fetched again whole.
                        using var fullRequest = new HttpRequestMessage(HttpMethod.Get, metadata.FinalUrl);
                        if (headers != null)
                        {
                            foreach (var kvp in headers)
                            {
                                if (!kvp.Key.Equals("Range", StringComparison.OrdinalIgnoreCase))
                                    fullRequest.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value);
                            }
                        }
                        // The refetch targets FinalUrl with the caller headers again but no Range.
                        // The default completion option buffers the whole body before returning.
                        using var fullResponse = await _httpClient.SendAsync(fullRequest);
                        content = await fullResponse.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        content = await response.Content.ReadAsStringAsync();
                    }
                    // FinalUrl is passed as the base so that relative variant paths resolve
                    // against the address that actually served the playlist.
                    ExtractM3u8QualityAndFlags(metadata, content, metadata.FinalUrl, hintText);
                }
                else if (url.Contains(".mpd", StringComparison.OrdinalIgnoreCase) || contentType.Contains("dash+xml"))
                {
                    metadata.StreamFormat = "MPEG-DASH (.mpd)";
                    // DASH manifests are not parsed; only the keyword heuristics fill in the rest.
                    ExtractProgressiveFlags(metadata, url, hintText);
                }
                else if (url.Contains(".mp4", StringComparison.OrdinalIgnoreCase) || contentType.Contains("mp4"))
                {
                    metadata.StreamFormat = "MP4 Stream (.mp4)";
                    ExtractProgressiveFlags(metadata, url, hintText);
                }
                else
                {
                    // Anything unmatched, including an empty Content-Type with no known extension,
                    // is treated as a direct stream.
                    metadata.StreamFormat = "Direct Video Stream";
                    ExtractProgressiveFlags(metadata, url, hintText);
                }
            }
            catch (Exception)
            {
                // Fallback to URL and Hint text heuristics if the network check fails
                ExtractProgressiveFlags(metadata, url, hintText);
            }

            // Reached on both paths. After a failure, StreamFormat and PingLatencyMs are never
            // assigned.
            return metadata;
        }

        /// <summary>
        /// A playlist counts as a master when it holds any #EXT-X-STREAM-INF tag, and each such tag
        /// becomes a StreamQualityTrack. The top-level quality fields come from BestTrack, while
        /// the HDR flags are collected from every variant, not only the best one. Empty content
        /// leaves metadata untouched.
        /// </summary>
        private static void ExtractM3u8QualityAndFlags(StreamMetadata metadata, string content, string baseUrl, string? hintText)
        {
            if (string.IsNullOrEmpty(content)) return;

            if (content.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                metadata.IsMasterPlaylist = true;
                // Splitting on newline and then trimming also removes the carriage return of CRLF
                // files. Dropping blank lines lets the look-ahead below find the URI even when a
                // blank line separates it from its tag.
                var lines = content.Split('\n').Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();

                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i];
                    if (line.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
                    {
                        var track = new StreamQualityTrack();

                        // Each attribute is read on its own, and a missing one leaves the track's
                        // default. Example:
                        // BANDWIDTH=5000000,RESOLUTION=1920x1080,FRAME-RATE=29.970 gives Bandwidth
                        // 5000000, Width 1920, Height 1080 and FrameRate 29.97.
                        var bandwidthMatch = Regex.Match(line, @"BANDWIDTH=(\d+)", RegexOptions.IgnoreCase);
                        if (bandwidthMatch.Success && long.TryParse(bandwidthMatch.Groups[1].Value, out long bw))
                            track.Bandwidth = bw;

                        var resMatch = Regex.Match(line, @"RESOLUTION=(\d+)x(\d+)", RegexOptions.IgnoreCase);
                        if (resMatch.Success)
                        {
                            track.Width = int.Parse(resMatch.Groups[1].Value);
                            track.Height = int.Parse(resMatch.Groups[2].Value);
                        }

                        var fpsMatch = Regex.Match(line, @"FRAME-RATE=([\d\.]+)", RegexOptions.IgnoreCase);
                        if (fpsMatch.Success && double.TryParse(fpsMatch.Groups[1].Value, out double fps))
                            track.FrameRate = fps;

                        // The regex captures everything between the quotes, so a list such as
                        // avc1.640028,mp4a.40.2 is kept whole in Codecs and then turned into
                        // separate video and audio labels.
                        var codecMatch = Regex.Match(line, @"CODECS=""([^""]+)""", RegexOptions.IgnoreCase);
                        if (codecMatch.Success)
                        {
                            track.Codecs = codecMatch.Groups[1].Value;
                            ParseCodecsString(track.Codecs, out var vCodec, out var aCodec, out var hdr, out var range);
                            track.VideoCodec = vCodec;
                            track.AudioCodec = aCodec;
                            if (hdr) metadata.HasHdr = true;
                            // A non-SDR range from CODECS overwrites any earlier range, so when
                            // several variants carry HDR the last one parsed wins.
                            if (!string.IsNullOrEmpty(range) && range != "SDR")
                            {
                                metadata.DynamicRange = range;
                                metadata.HasHdr = true;
                            }
                        }

                        // Check for HDR flags in VIDEO-RANGE attribute
                        if (line.Contains("VIDEO-RANGE=PQ", StringComparison.OrdinalIgnoreCase))
                        {
                            metadata.HasHdr = true;
                            // The PQ and HLG labels only replace a range that still reads SDR, so
                            // a range already taken from CODECS is kept; HasHdr is set either way.
                            if (metadata.DynamicRange == "SDR") metadata.DynamicRange = "HDR10";
                        }
                        else if (line.Contains("VIDEO-RANGE=HLG", StringComparison.OrdinalIgnoreCase))
                        {
                            metadata.HasHdr = true;
                            if (metadata.DynamicRange == "SDR") metadata.DynamicRange = "HDR (HLG)";
                        }

                        // Look ahead for video sub-playlist URI
                        if (i + 1 < lines.Count && !lines[i + 1].StartsWith("#"))
                        {
                            // The variant URI is the next non-tag line. If the next line is
                            // another tag, Url stays unset rather than picking up a later line.
                            string subUri = lines[i + 1];
                            track.Url = ResolveUrl(baseUrl, subUri);
                        }

                        track.Name = track.QualityBadge;
                        metadata.Tracks.Add(track);
                    }
                }

                if (metadata.Tracks.Count > 0)
                {
                    // StreamMetadata picks BestTrack from the collected Tracks. Its values replace
                    // the metadata's top-level resolution, codecs, frame rate and bitrate only
                    // where the track has them.
                    var bestTrack = metadata.BestTrack;
                    if (bestTrack != null)
                    {
                        metadata.PrimaryResolution = bestTrack.QualityBadge;
                        
                        if (!string.IsNullOrEmpty(bestTrack.VideoCodec)) metadata.VideoCodec = bestTrack.VideoCodec;
                        if (!string.IsNullOrEmpty(bestTrack.AudioCodec)) metadata.AudioCodec = bestTrack.AudioCodec;
                        // Example: a FrameRate of 29.97 rounds to 30 and shows as 30 FPS, while a
                        // zero rate leaves FrameRateText unchanged.
                        if (bestTrack.FrameRate > 0) metadata.FrameRateText = $"{Math.Round(bestTrack.FrameRate)} FPS";
                        if (bestTrack.Bandwidth > 0) metadata.BitrateText = bestTrack.BitrateLabel;
                    }
                }
            }
            else
            {
                // Media playlist direct
                metadata.IsMasterPlaylist = false;
                // Without variant tags this is a media playlist, so segment details are skipped
                // and the keyword heuristics run on the playlist's final address.
                ExtractProgressiveFlags(metadata, baseUrl, hintText);
            }
        }

        /// <summary>
        /// Starts from SDR, H.264 and stereo AAC, then replaces each label with the first family
        /// found in the lowercased list. The video and audio chains are tested in the order
        /// written, so HEVC tags win over AVC tags in the same string. Example: avc1.640028,ec-3
        /// yields H.264, the ec-3 audio label and SDR.
        /// </summary>
        private static void ParseCodecsString(string codecs, out string videoCodec, out string audioCodec, out bool isHdr, out string dynamicRange)
        {
            videoCodec = "H.264 (AVC)";
            audioCodec = "AAC / Stereo";
            isHdr = false;
            dynamicRange = "SDR";

            string lower = codecs.ToLowerInvariant();
            if (lower.Contains("hvc1") || lower.Contains("hev1") || lower.Contains("h265") || lower.Contains("hevc"))
                videoCodec = "H.265 (HEVC)";
            else if (lower.Contains("av01") || lower.Contains("av1"))
                videoCodec = "AV1";
            else if (lower.Contains("vp09") || lower.Contains("vp9"))
                videoCodec = "VP9";
            else if (lower.Contains("avc1") || lower.Contains("avc"))
                videoCodec = "H.264 (AVC)";

            if (lower.Contains("ec-3") || lower.Contains("eac3"))
                audioCodec = "AC-3 (Dolby Digital+)";
            else if (lower.Contains("ac-3") || lower.Contains("dac3"))
                audioCodec = "AC-3 (Dolby Digital)";
            else if (lower.Contains("mp4a"))
                audioCodec = "AAC (Stereo)";
            else if (lower.Contains("opus"))
                audioCodec = "Opus";
            else if (lower.Contains("aac"))
                audioCodec = "AAC";

            // The dvh1, dvhe, dby1 and dvav entries are checked before the HDR10 markers and
            // return early, so a string carrying both kinds reports the first range.
            if (lower.Contains("dvh1") || lower.Contains("dvhe") || lower.Contains("dby1") || lower.Contains("dvav"))
            {
                isHdr = true;
                dynamicRange = "Dolby Vision";
                return;
            }

            // hvcc.2 and the hdr10, pq and bt2020 substrings count as HDR10 markers. If neither
            // check hits, the SDR default stays.
            if (lower.Contains("hvcc.2") || lower.Contains("hdr10") || lower.Contains("pq") || lower.Contains("bt2020"))
            {
                isHdr = true;
                dynamicRange = "HDR10";
                return;
            }
        }

        /// <summary>
        /// Guesses every display field from keywords in the lowercased url joined with the hint
        /// text; a null hint adds nothing. Each group is a first-match chain, so its order sets
        /// priority. Every chain ends in a default, so PrimaryResolution, VideoCodec, DynamicRange,
        /// AudioCodec and FrameRateText are always overwritten, while HasHdr and HasDolby are only
        /// ever set to true.
        /// </summary>
        private static void ExtractProgressiveFlags(StreamMetadata metadata, string url, string? hintText)
        {
            string combined = (url + " " + hintText).ToLowerInvariant();

            // Resolution tokens are tried from highest down, so a name holding both 2160 and 1080
            // reports UHD. Example: show.2160p.hevc.ddp gives UHD / 2160p, H.265, the Digital Plus
            // audio label with HasDolby, SDR, and the 25 FPS default.
            if (combined.Contains("2160") || combined.Contains("4k") || combined.Contains("uhd") || combined.Contains("3840"))
                metadata.PrimaryResolution = "UHD / 2160p";
            else if (combined.Contains("1440") || combined.Contains("2k") || combined.Contains("qhd"))
                metadata.PrimaryResolution = "QHD / 1440p";
            else if (combined.Contains("1080") || combined.Contains("fhd") || combined.Contains("1920"))
                metadata.PrimaryResolution = "Full HD / 1080p";
            else if (combined.Contains("720") || combined.Contains("hd") || combined.Contains("1280"))
                metadata.PrimaryResolution = "HD / 720p";
            else if (combined.Contains("480"))
                metadata.PrimaryResolution = "SD / 480p";
            else
                metadata.PrimaryResolution = "Dynamic Stream";

            if (combined.Contains("hevc") || combined.Contains("h265") || combined.Contains("hvc1") || combined.Contains("hev1"))
                metadata.VideoCodec = "H.265 (HEVC)";
            else if (combined.Contains("av1") || combined.Contains("av01"))
                metadata.VideoCodec = "AV1";
            else if (combined.Contains("avc") || combined.Contains("h264") || combined.Contains("x264"))
                metadata.VideoCodec = "H.264 (AVC)";
            else
                metadata.VideoCodec = "H.264 (AVC)";

            if (combined.Contains("hdr") || combined.Contains("vision") || combined.Contains("dvh1") || combined.Contains("dvhe") || combined.Contains("Dolby Vision"))
            {
                metadata.DynamicRange = "Dolby Vision";
                metadata.HasHdr = true;
                metadata.HasDolby = true;
            }
            else if (combined.Contains("hdr10") || combined.Contains("hdr"))
            {
                metadata.DynamicRange = "HDR10 (HDR10/PQ)";
                metadata.HasHdr = true;
            }
            else if (combined.Contains("smpte2084"))
            {
                metadata.DynamicRange = "HDR10";
                metadata.HasHdr = true;
            }
            else if (combined.Contains("hlg"))
            {
                metadata.DynamicRange = "HDR (HLG)";
                metadata.HasHdr = true;
            }
            else if (Regex.IsMatch(combined, @"(?:\b|_)pq(?:\b|_|\d)") || combined.Contains("bt2020"))
            {
                // The pattern needs pq as its own token. Underscore is a word character, so \b
                // alone doesn't split at it, which is why _ is listed explicitly; a trailing digit
                // allows forms such as pq10.
                metadata.DynamicRange = "HDR (PQ10)";
                metadata.HasHdr = true;
            }
            else
            {
                metadata.DynamicRange = "SDR";
            }

            if (combined.Contains("eac3") || combined.Contains("atmos") || combined.Contains("ddp") || combined.Contains("ec-3") || combined.Contains("dd+"))
            {
                metadata.HasDolby = true;
                metadata.AudioCodec = "Dolby Digital Plus (AC-3)";
            }
            else
            {
                metadata.AudioCodec = "AAC (Stereo)";
            }

            // Only explicit 60 or 50 frame tokens change the rate; anything else shows the 25 FPS
            // default.
            if (combined.Contains("60fps") || combined.Contains("high60") || combined.Contains("hfr"))
            {
                metadata.FrameRateText = "60.00 FPS";
            }
            else if (combined.Contains("50fps") || combined.Contains("high50"))
            {
                metadata.FrameRateText = "50.00 FPS";
            }
            else
            {
                metadata.FrameRateText = "25.00 FPS (Standard)";
            }
        }

        /// <summary>
        /// An absolute variant URI is returned unchanged, and a relative one is resolved against
        /// the playlist address by standard URI rules. For example, 720p/index.m3u8 under a base
        /// ending /live/master.m3u8 becomes /live/720p/index.m3u8 on the same host. new Uri throws
        /// if baseUrl isn't absolute, which ProbeAsync's catch absorbs.
        /// </summary>
        private static string ResolveUrl(string baseUrl, string playlistUrl)
        {
            if (Uri.TryCreate(playlistUrl, UriKind.Absolute, out var absUri))
                return playlistUrl;

            if (Uri.TryCreate(new Uri(baseUrl), playlistUrl, out var combined))
                return combined.ToString();

            return playlistUrl;
        }
    }
}
