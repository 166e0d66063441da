/*
 * Plain data holder for one title's descriptive fields, an episode list, a provider label and a
 * creation timestamp, with no behavior of its own.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CatPawPlayer.WinUI.Models;

namespace CatPawPlayer.WinUI.Services;

public class ScrapedMetadata
{
    public string Title { get; set; } = "";
    public string? PosterUrl { get; set; }
    public string? BackdropUrl { get; set; }
    public string? Rating { get; set; }
    public string? Year { get; set; }
    public string? Area { get; set; }
    public string? Director { get; set; }
    public string? Actor { get; set; }
    public string? Overview { get; set; }
    public string? TypeName { get; set; }
    public string Provider { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, never null, so callers can enumerate or add at once.
    /// </summary>
    public List<TmdbEpisodeInfo> Episodes { get; set; } = new();
    /// <summary>
    /// Stamped in UTC at construction unless later assigned.
    /// </summary>
    public DateTime CachedAt { get; set; } = DateTime.UtcNow;
}
