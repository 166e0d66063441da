/*
 * Holds bindable models for icon sources. IconSourceConfig describes one source by name, URL and
 * enabled flag, and carries a list of IconSourceItem entries whose count it copies into IconCount
 * and the CountText label. Each IconSourceItem turns its raw Url into a loadable EffectiveUrl and
 * builds a tooltip from its name, source name and category. Most setters raise PropertyChanged
 * only when the value differs. They also raise it for derived properties that read the changed
 * field, so bound views re-read them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CatPawPlayer.WinUI.Models;

public class IconSourceItem : INotifyPropertyChanged
{
    private string _name = "";
    private string _url = "";
    private string _sourceName = "";
    private string _category = "";

    public string Name { get => _name; set { if (_name != value) { _name = value; RaisePropertyChanged(nameof(Name)); } } }
    public string Url { get => _url; set { if (_url != value) { _url = value; RaisePropertyChanged(nameof(Url)); RaisePropertyChanged(nameof(EffectiveUrl)); } } }
    public string SourceName { get => _sourceName; set { if (_sourceName != value) { _sourceName = value; RaisePropertyChanged(nameof(SourceName)); } } }
    public string Category { get => _category; set { if (_category != value) { _category = value; RaisePropertyChanged(nameof(Category)); } } }
    public string EffectiveUrl
    {
        get
        {
            // A null, empty or whitespace-only Url yields an empty string rather than a path.
            if (string.IsNullOrWhiteSpace(Url)) return "";
            var icon = Url.Trim();
            // Values that already start with one of these schemes, matched case-insensitively, are
            // passed through after trimming.
            if (icon.StartsWith("ms-appx:", StringComparison.OrdinalIgnoreCase)
                || icon.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || icon.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || icon.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                return icon;
            if (icon.Length >= 2 && icon[1] == ':')
                return "file:///" + icon.Replace('\\', '/');
            return icon;
        }
    }
    public string TooltipText => string.IsNullOrWhiteSpace(Category)
        ? $"{Name} ({SourceName})"
        : $"{Name} ({SourceName} · {Category})";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public class IconSourceConfig : INotifyPropertyChanged
{
    /// <summary>
    /// Format N gives 32 hex digits without hyphens. Setting Id raises no change event.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = "";
    private string _url = "";
    private bool _isEnabled = true;
    private int _iconCount;
    private DateTime _lastUpdated = DateTime.Now;
    private List<IconSourceItem> _icons = new();

    public string Id { get => _id; set => _id = value; }
    public string Name { get => _name; set { if (_name != value) { _name = value; RaisePropertyChanged(nameof(Name)); } } }
    public string Url { get => _url; set { if (_url != value) { _url = value; RaisePropertyChanged(nameof(Url)); } } }
    public bool IsEnabled { get => _isEnabled; set { if (_isEnabled != value) { _isEnabled = value; RaisePropertyChanged(nameof(IsEnabled)); } } }
    public int IconCount { get => _iconCount; set { if (_iconCount != value) { _iconCount = value; RaisePropertyChanged(nameof(IconCount)); RaisePropertyChanged(nameof(CountText)); } } }
    public DateTime LastUpdated { get => _lastUpdated; set { if (_lastUpdated != value) { _lastUpdated = value; RaisePropertyChanged(nameof(LastUpdated)); } } }
    /// <summary>
    /// Assigning null stores an empty list. IconCount is taken from the assigned list, so items
    /// added to that list in place leave IconCount unchanged until a list is assigned again. Unlike
    /// the other setters, this one raises Icons even when the same list is assigned.
    /// </summary>
    public List<IconSourceItem> Icons { get => _icons; set { _icons = value ?? new(); IconCount = _icons.Count; RaisePropertyChanged(nameof(Icons)); } }

    public string CountText => $"{IconCount} 个图标";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
