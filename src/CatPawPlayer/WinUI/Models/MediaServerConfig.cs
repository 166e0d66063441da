/*
 * Models one media server entry of type Emby, Jellyfin or CMS, holding its address, login, session
 * values and last test results for display in bindable lists and forms. Raw fields sit behind
 * setters that raise PropertyChanged only when the value changes. Several setters also notify the
 * derived display properties that read their field, such as DisplayName, BadgeText, EffectiveIcon,
 * LatencyText and StatusText. Icon resolution turns a custom IconUrl into a loadable URI, or falls
 * back to a packaged image chosen by ServerType when none is set.
 */
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CatPawPlayer.WinUI.Models;

public class MediaServerConfig : INotifyPropertyChanged
{
    /// <summary>
    /// The three server types the settings form offers, in the order of its type list (item 0,
    /// 1, 2), and the built-in icon of each, as BadgeText and EffectiveIcon use them.
    /// </summary>
    public const string EmbyServerType = "Emby";
    public const string JellyfinServerType = "Jellyfin";
    /// <summary>
    /// BadgeText and EffectiveIcon compare ServerType against the same literal text,
    /// case-sensitively, instead of reading these constants, so a changed value must be changed in
    /// both places.
    /// </summary>
    public const string CmsServerType = "CMS";
    public const string EmbyDefaultIconUrl = "ms-appx:///Images/emby.png";
    public const string JellyfinDefaultIconUrl = "ms-appx:///Images/jellyfin.png";
    public const string CmsDefaultIconUrl = "ms-appx:///Images/cms.png";

    /// <summary>
    /// Stays DateTime.MinValue until a test result is assigned.
    /// </summary>
    private DateTime _lastTestedAt;
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = "";
    /// <summary>
    /// New entries start as CMS. Any ServerType other than exactly Emby or Jellyfin, for example
    /// emby in lower case, is also shown as CMS.
    /// </summary>
    private string _serverType = "CMS";
    private string _url = "";
    private string _username = "";
    private string _password = "";
    private string _accessToken = "";
    private string _userId = "";
    private string _serverVersion = "";
    /// <summary>
    /// The value -1 marks a latency that has not been measured. LatencyText and LatencyVisibility
    /// treat any negative value as absent, while 0 still shows as 0ms.
    /// </summary>
    private int _latencyMs = -1;
    private bool _isEnabled = true;
    private string _iconUrl = "";

    /// <summary>
    /// Setting Id raises no change event, so bound views do not refresh when it changes.
    /// </summary>
    public string Id { get => _id; set => _id = value; }
    /// <summary>节点名称</summary>
    public string Name
    {
        get => _name;
        set { if (_name != value) { _name = value; RaisePropertyChanged(nameof(Name)); RaisePropertyChanged(nameof(DisplayName)); } }
    }
    /// <summary>CMS、Emby或者Jellyfin</summary>
    public string ServerType
    {
        get => _serverType;
        set { if (_serverType != value) { _serverType = value; RaisePropertyChanged(nameof(ServerType)); RaisePropertyChanged(nameof(BadgeText)); RaisePropertyChanged(nameof(EffectiveIcon)); } }
    }
    /// <summary>服务器URL</summary>
    public string Url
    {
        get => _url;
        set { if (_url != value) { _url = value; RaisePropertyChanged(nameof(Url)); RaisePropertyChanged(nameof(DisplayName)); } }
    }
    /// <summary>用户名</summary>
    public string Username
    {
        get => _username;
        set { if (_username != value) { _username = value; RaisePropertyChanged(nameof(Username)); RaisePropertyChanged(nameof(InfoText)); } }
    }
    /// <summary>密码</summary>
    public string Password
    {
        get => _password;
        set { if (_password != value) { _password = value; RaisePropertyChanged(nameof(Password)); } }
    }
    /// <summary>token，仅适用于EmbyJellyfin</summary>
    public string AccessToken
    {
        get => _accessToken;
        set { if (_accessToken != value) { _accessToken = value; RaisePropertyChanged(nameof(AccessToken)); } }
    }
    /// <summary>用户ID，仅适用于EmbyJellyfin</summary>
    public string UserId
    {
        get => _userId;
        set { if (_userId != value) { _userId = value; RaisePropertyChanged(nameof(UserId)); } }
    }
    /// <summary>服务器版本</summary>
    public string ServerVersion
    {
        get => _serverVersion;
        set { if (_serverVersion != value) { _serverVersion = value; RaisePropertyChanged(nameof(ServerVersion)); RaisePropertyChanged(nameof(InfoText)); } }
    }
    /// <summary>延迟ms</summary>
    public int LatencyMs
    {
        get => _latencyMs;
        set { if (_latencyMs != value) { _latencyMs = value; RaisePropertyChanged(nameof(LatencyMs)); RaisePropertyChanged(nameof(LatencyText)); RaisePropertyChanged(nameof(LatencyVisibility)); } }
    }
    /// <summary>是否启用这个节点</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set { if (_isEnabled != value) { _isEnabled = value; RaisePropertyChanged(nameof(IsEnabled)); RaisePropertyChanged(nameof(StatusText)); } }
    }
    /// <summary>最后一次检测服务器是否可访问</summary>
    public DateTime LastTestedAt
    {
        get => _lastTestedAt;
        set { if (_lastTestedAt != value) { _lastTestedAt = value; RaisePropertyChanged(nameof(LastTestedAt)); } }
    }

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? (string.IsNullOrWhiteSpace(Url) ? "未命名" : Url) : Name;
    /// <summary>
    /// An exact, case-sensitive match is required; unknown or differently cased types show CMS.
    /// </summary>
    public string BadgeText => ServerType == "Emby" ? "Emby" : ServerType == "Jellyfin" ? "Jellyfin" : "CMS";
    public bool HasCustomIcon => !string.IsNullOrWhiteSpace(IconUrl);
    public string EffectiveIcon
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(IconUrl))
            {
                var icon = IconUrl.Trim();
                if (icon.StartsWith("ms-appx:", StringComparison.OrdinalIgnoreCase)
                    || icon.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || icon.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    || icon.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                    return icon;
                if (icon.Length >= 2 && icon[1] == ':')
                    return "file:///" + icon.Replace('\\', '/');
                return icon;
            }
            // With no custom icon, the packaged image is chosen by type, using the CMS image for
            // anything unrecognised.
            return ServerType == "Emby" ? "ms-appx:///Images/emby.png" : ServerType == "Jellyfin" ? "ms-appx:///Images/jellyfin.png" : "ms-appx:///Images/cms.png";
        }
    }
    public string InfoText
    {
        get
        {
            var parts = new List<string>();
            // With Username bob and ServerVersion 4.8 this yields 账号: bob · 版本: 4.8. Either part
            // is left out when empty.
            if (!string.IsNullOrEmpty(Username))
                parts.Add("账号: " + Username);
            if (!string.IsNullOrEmpty(ServerVersion))
                parts.Add("版本: " + ServerVersion);
            // With neither username nor version set, the server URL is shown instead.
            return parts.Count > 0 ? string.Join(" · ", parts) : Url;
        }
    }
    /// <summary>
    /// For example, 120 gives 120ms, while -1 gives an empty string and a collapsed element.
    /// </summary>
    public string LatencyText => LatencyMs >= 0 ? $"{LatencyMs}ms" : "";
    public Visibility LatencyVisibility => LatencyMs >= 0 ? Visibility.Visible : Visibility.Collapsed;
    public string StatusText => IsEnabled ? "● 启用" : "● 禁用";
    /// <summary>自定义图标路径，用于存储用户选择的自定义图标位置</summary>
    public string IconUrl
    {
        get => _iconUrl;
        // HasCustomIcon and EffectiveIcon both read IconUrl, so both are notified whenever it
        // changes.
        set { if (_iconUrl != value) { _iconUrl = value; RaisePropertyChanged(nameof(IconUrl)); RaisePropertyChanged(nameof(HasCustomIcon)); RaisePropertyChanged(nameof(EffectiveIcon)); } }
    }
    
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
