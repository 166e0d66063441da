/*
 * Turns the text of a channel list into LiveChannelItem objects, choosing one of two line formats
 * by searching the whole content for either of two marker strings. In the tagged format, a marker
 * line opens a channel and supplies its group, logo, name and resolution. The URL lines that
 * follow give that channel's primary and backup streams. In the plain format, each line carries a
 * name and one or more URLs, and header lines switch the current group. Channels without an
 * acceptable primary URL are dropped, and the result keeps input order.
 */
using System;
using System.Collections.Generic;
using CatPawPlayer.WinUI.Models;

namespace App.Configuration
{
    public static class PlaylistParser
    {
        public static List<LiveChannelItem> ParsePlaylist(string content)
        {
            var channels = new List<LiveChannelItem>();
            // Null, empty or whitespace-only content returns an empty list rather than throwing.
            if (string.IsNullOrWhiteSpace(content)) return channels;

            // StringSplitOptions.None keeps empty lines, which both loops skip after trimming.
            // Where two separators could match at the same position, the one earlier in the array
            // wins.
            string[] lines = content.Split(new[] { Resources2.LocalizedStrings.iF(), Resources2.LocalizedStrings.HQ(), Resources2.LocalizedStrings.au() }, StringSplitOptions.None);
            // The format is chosen by a match anywhere in the content, not only on the first line.
            if (content.Contains(Resources2.LocalizedStrings.@if()) || content.Contains(Resources2.LocalizedStrings.iG()))
            {
                LiveChannelItem? current = null;
                // Counts marker lines, not added channels, so ChannelNo can skip values. For
                // example, markers A, B, C where only B lacks a URL give ChannelNo 1 and 3, but
                // ChannelId suffixes 1 and 2.
                int channelNumber = 1;
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;
                    
                    if (trimmed.StartsWith(Resources2.LocalizedStrings.iG(), StringComparison.OrdinalIgnoreCase))
                    {
                        current = new LiveChannelItem {
                            ChannelNo = (channelNumber++).ToString(Resources2.LocalizedStrings.hZ()),
                            GroupName = Resources2.LocalizedStrings.ig(),
                            Resolution = Resources2.LocalizedStrings.iH(),
                        };
                        
                        var groupMatch = System.Text.RegularExpressions.Regex.Match(trimmed, Resources2.LocalizedStrings.ih());
                        // Group 1 of the pattern becomes the value; without a match, the default
                        // group set above stays.
                        if (groupMatch.Success) current.GroupName = groupMatch.Groups[1].Value.Trim();

                        var logoMatch = System.Text.RegularExpressions.Regex.Match(trimmed, Resources2.LocalizedStrings.iI());
                        if (logoMatch.Success) current.LogoUrl = logoMatch.Groups[1].Value.Trim();

                        // The last comma is used, so a name that itself contains a comma keeps
                        // only the text after its final comma. A line with no comma, or one ending
                        // in a comma, gets a name generated from ChannelNo.
                        int commaIndex = trimmed.LastIndexOf(',');
                        if (commaIndex >= 0 && commaIndex < trimmed.Length - 1)
                            current.ChannelName = trimmed.Substring(commaIndex + 1).Trim();
                        else
                            current.ChannelName = Resources2.LocalizedStrings.ii() + current.ChannelNo;

                        // The first matching check wins, so a name containing both substrings gets
                        // the first resolution.
                        if (current.ChannelName.Contains(Resources2.LocalizedStrings.iJ(), StringComparison.OrdinalIgnoreCase))
                            current.Resolution = Resources2.LocalizedStrings.ij();
                        else if (current.ChannelName.Contains(Resources2.LocalizedStrings.iK(), StringComparison.OrdinalIgnoreCase))
                            current.Resolution = Resources2.LocalizedStrings.ik();
                    }
                    else if (!trimmed.StartsWith(Resources2.LocalizedStrings.hB()) && current != null)
                    {
                        if (trimmed.StartsWith(Resources2.LocalizedStrings.gL(), StringComparison.OrdinalIgnoreCase) || 
                            trimmed.StartsWith(Resources2.LocalizedStrings.gl(), StringComparison.OrdinalIgnoreCase) ||
                            trimmed.StartsWith(Resources2.LocalizedStrings.iL(), StringComparison.OrdinalIgnoreCase) ||
                            trimmed.StartsWith(Resources2.LocalizedStrings.il(), StringComparison.OrdinalIgnoreCase))
                        {
                            // The channel is added when its first URL arrives, so a marker with no
                            // URL never reaches the list. Later URLs before the next marker become
                            // backups on the object already in the list.
                            if (string.IsNullOrEmpty(current.StreamUrl))
                            {
                                current.StreamUrl = trimmed;
                                current.ChannelId = $"{Resources2.LocalizedStrings.iM()}{channels.Count + 1}";
                                channels.Add(current);
                            }
                            else
                            {
                                current.BackupUrls.Add(trimmed);
                            }
                        }
                    }
                }
            }
            else
            {
                string groupName = Resources2.LocalizedStrings.ig();
                int number = 1;
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(Resources2.LocalizedStrings.hB())) continue;
                    
                    if (trimmed.Contains(Resources2.LocalizedStrings.im()))
                    {
                        // The text before the first comma names the group. Header lines never
                        // create channels, and an empty first part keeps the previous group.
                        string[] groupParts = trimmed.Split(',');
                        if (groupParts.Length > 0 && !string.IsNullOrWhiteSpace(groupParts[0])) groupName = groupParts[0].Trim();
                        continue;
                    }

                    // Splits at the first ASCII or full-width comma into at most two parts, so the
                    // name cannot contain a comma but the URL part can. Lines without a comma are
                    // skipped.
                    string[] parts = trimmed.Split(new[] { ',', '，' }, 2);
                    if (parts.Length != 2) continue;

                    string name = parts[0].Trim();
                    // Example: "News,<url1>#<url2>" yields urls [url1, url2]; url1 becomes the
                    // stream, and url2 becomes a backup if its prefix is accepted.
                    string[] urls = parts[1].Trim().Split(new[] { '$', '#' }, StringSplitOptions.RemoveEmptyEntries);
                    if (urls.Length == 0) continue;

                    if (urls[0].StartsWith(Resources2.LocalizedStrings.gL(), StringComparison.OrdinalIgnoreCase) || 
                        urls[0].StartsWith(Resources2.LocalizedStrings.gl(), StringComparison.OrdinalIgnoreCase) ||
                        urls[0].StartsWith(Resources2.LocalizedStrings.iL(), StringComparison.OrdinalIgnoreCase) ||
                        urls[0].StartsWith(Resources2.LocalizedStrings.il(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Here ChannelNo and ChannelId advance together, since number only
                        // increments when a channel is added. Only the first resolution substring
                        // is checked.
                        var channel = new LiveChannelItem {
                            ChannelId = $"{Resources2.LocalizedStrings.iM()}{channels.Count + 1}",
                            ChannelNo = (number++).ToString(Resources2.LocalizedStrings.hZ()),
                            ChannelName = name,
                            GroupName = groupName,
                            StreamUrl = urls[0].Trim(),
                            Resolution = name.Contains(Resources2.LocalizedStrings.iJ(), StringComparison.OrdinalIgnoreCase) ? Resources2.LocalizedStrings.ij() : Resources2.LocalizedStrings.iH()
                        };

                        for (int i = 1; i < urls.Length; i++)
                        {
                            // Backups are tested against three of the four prefixes accepted for
                            // the primary URL, and pieces that fail are dropped without notice.
                            if (urls[i].StartsWith(Resources2.LocalizedStrings.gL(), StringComparison.OrdinalIgnoreCase) || 
                                urls[i].StartsWith(Resources2.LocalizedStrings.gl(), StringComparison.OrdinalIgnoreCase) ||
                                urls[i].StartsWith(Resources2.LocalizedStrings.iL(), StringComparison.OrdinalIgnoreCase))
                            {
                                channel.BackupUrls.Add(urls[i].Trim());
                            }
                        }
                        channels.Add(channel);
                    }
                }
            }
            return channels;
        }
    }
}
