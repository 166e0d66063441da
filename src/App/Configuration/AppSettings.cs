/*
 * Holds the application's user-adjustable options as one plain mutable object. Each property
 * starts from a default, so a freshly constructed instance is usable before any stored values are
 * applied. The options cover the interface, theme, cloud-drive cookies, external and internal
 * players, TMDB metadata, detail-page display, danmaku, subtitles and intro/outro skipping. Player
 * executable paths are the only options with logic: GetPlayerPath and SetPlayerPath map a player
 * type string to its own path property, and the mpv variants share MpvPath as a fallback. Theme is
 * an alias that reads and writes ThemeMode.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Configuration;

/// <summary>
/// 应用配置。
/// </summary>
public class AppSettings
{
    /// <summary>默认 TMDB API Key。</summary>
    public const string DefaultTmdbApiKey = "<TMDB_API_KEY>";

    /// <summary>默认 TMDB API 地址。</summary>
    public const string DefaultTmdbBaseUrl = "https://api.tmdb.org";

    /// <summary>界面语言。</summary>
    public string Language { get; set; } = AppLanguage.ChineseSimplified;

    /// <summary>行标签 / 图标样式。</summary>
    public string AppIconStyle { get; set; } = RowLabelStyle.Full;

    /// <summary>标题栏导航显示模式。</summary>
    public string NavigationDisplayMode { get; set; } = TitleBarDisplayMode.Windowed;

    /// <summary>当前激活站点 key（对应 sites.json 的 key）。</summary>
    public string ActiveSiteKey { get; set; }

    /// <summary>当前订阅地址。</summary>
    public string ActiveSubUrl { get; set; }

    /// <summary>记忆当前选中的直播源卡片 ID。</summary>
    public string ActiveLiveSourceId { get; set; }

    /// <summary>主题模式：跟随系统 / 浅色 / 深色。</summary>
    public string ThemeMode { get; set; } = ThemeModeOption.System;

    /// <summary>主题模式（Theme 字段别名，兼容旧配置）。</summary>
    public string Theme
    {
        // Theme stores nothing itself. Reading it returns whatever ThemeMode currently holds, so
        // the two names always agree.
        get => ThemeMode;
        // A null assigned through the alias becomes the System option, so data that sets Theme to
        // null still leaves ThemeMode valid. Assigning ThemeMode directly has no such guard.
        set => ThemeMode = value ?? ThemeModeOption.System;
    }

    /// <summary>强调色。</summary>
    public string AccentColor { get; set; } = AccentColorOption.FluentBlue;

    /// <summary>夸克网盘登录 Cookie（持久化）。</summary>
    public string QuarkCookie { get; set; }

    /// <summary>百度网盘登录 Cookie（持久化）。</summary>
    public string BaiduCookie { get; set; }

    /// <summary>115 网盘 Cookie（持久化）。</summary>
    public string Cookie115 { get; set; }

    /// <summary>外部播放器：妖纸 mpv / PotPlayer / 普通 mpv / VLC。</summary>
    public string ExternalPlayerType { get; set; } = PlayerType.MpvYaozhi;

    /// <summary>内置播放器引擎。</summary>
    public string InternalPlayerEngine { get; set; } = PlayerType.MpvStandard;

    /// <summary>内置 MPV 点播边下边播开关。默认开启。</summary>
    public bool EnablePlayerCache { get; set; } = true;

    /// <summary>内置 MPV 点播缓存大小。</summary>
    public string PlayerCacheSize { get; set; } = CacheSizeOption.Default;

    /// <summary>当前剧集播放到该进度后预载下一集，范围 0-1，默认 90%。</summary>
    public double PreloadNextEpisodePercent { get; set; } = 0.9;

    /// <summary>妖纸 mpv 可执行文件路径。</summary>
    public string MpvYaozhiPath { get; set; } = string.Empty;

    /// <summary>PotPlayer 可执行文件路径。</summary>
    public string PotPlayerPath { get; set; } = string.Empty;

    /// <summary>普通 mpv 可执行文件路径。</summary>
    public string StandardMpvPath { get; set; } = string.Empty;

    /// <summary>VLC 可执行文件路径。</summary>
    public string VlcPath { get; set; } = string.Empty;

    /// <summary>记录最近一次选择的 MPV 路径（通用回退字段）。</summary>
    public string MpvPath { get; set; } = string.Empty;

    /// <summary>内置播放器是否使用外部 mpv 内核。</summary>
    public bool UseExternalMpv { get; set; } = false;

    /// <summary>按播放器类型读取保存的绝对路径。</summary>
    public string GetPlayerPath(string playerType)
    {
        // Types are compared with ordinal string equality against the PlayerType constants. A type
        // that differs only in letter case therefore skips every named branch and falls through to
        // the final default return.
        if (playerType == PlayerType.MpvYaozhi)
        {
            // Yaozhi mpv prefers its own path and falls back to the shared MpvPath, which may
            // itself be empty or null. For example, MpvYaozhiPath "" and MpvPath "a.exe" returns
            // "a.exe".
            return !string.IsNullOrEmpty(MpvYaozhiPath) ? MpvYaozhiPath : MpvPath;
        }
        if (playerType == PlayerType.PotPlayer)
        {
            // PotPlayer has no fallback and returns only its own stored value, which is empty by
            // default.
            return PotPlayerPath;
        }
        if (playerType == PlayerType.MpvStandard)
        {
            // Standard mpv tries StandardMpvPath, then MpvPath, then an explicit empty string. The
            // last step turns a null or empty MpvPath into "", so this branch never returns null.
            return !string.IsNullOrEmpty(StandardMpvPath) ? StandardMpvPath : !string.IsNullOrEmpty(MpvPath) ? MpvPath : string.Empty;
        }
        if (playerType == PlayerType.Vlc)
        {
            // Like PotPlayer, VLC reads only its own field, with no shared fallback.
            return VlcPath;
        }

        // Any other type, including null, is read like Yaozhi mpv. This branch can return null if
        // both MpvYaozhiPath is empty and MpvPath is null.
        return !string.IsNullOrEmpty(MpvYaozhiPath) ? MpvYaozhiPath : MpvPath;
    }

    /// <summary>按播放器类型写入绝对路径。</summary>
    public void SetPlayerPath(string playerType, string path)
    {
        // Writes mirror the read rules of GetPlayerPath, so a path set for a known type is what
        // that type reads back. The mpv writes also refresh the shared fallback field.
        if (playerType == PlayerType.MpvYaozhi)
        {
            MpvYaozhiPath = path;
            // Also recording the path in MpvPath keeps it as the most recent mpv choice, so the
            // other mpv variant can fall back to it when its own field is empty. For example,
            // setting Yaozhi to "a.exe" while StandardMpvPath is empty makes the standard type
            // also read "a.exe".
            MpvPath = path;
        }
        else if (playerType == PlayerType.PotPlayer)
        {
            // PotPlayer and VLC writes touch only their own field and leave MpvPath unchanged, so
            // they never affect what the mpv variants fall back to.
            PotPlayerPath = path;
        }
        else if (playerType == PlayerType.MpvStandard)
        {
            StandardMpvPath = path;
            // This makes the same shared-fallback update as the Yaozhi branch. A later Yaozhi read
            // with an empty MpvYaozhiPath will therefore return this standard mpv path.
            MpvPath = path;
        }
        else if (playerType == PlayerType.Vlc)
        {
            // VLC keeps its path isolated, matching the read side, which consults no other field
            // for this type.
            VlcPath = path;
        }
        else
        {
            // An unknown type writes only MpvPath. GetPlayerPath for that same type returns it
            // only while MpvYaozhiPath is empty, because the default read branch prefers
            // MpvYaozhiPath.
            MpvPath = path;
        }
    }

    /// <summary>是否显示影视卡片副标题（评分 + 地区 + 年份）。</summary>
    public bool ShowCardSubtitle { get; set; } = true;

    /// <summary>是否显示影视卡片角标。</summary>
    public bool ShowCardBadge { get; set; } = true;

    /// <summary>已同意的免责声明版本号。</summary>
    public string AgreedDisclaimerVersion { get; set; }

    /// <summary>用户录入的访问密钥。</summary>
    public string AuthorizedKey { get; set; }

    /// <summary>设备唯一标识。</summary>
    public string DeviceId { get; set; }

    /// <summary>用户忽略的更新版本。</summary>
    public string DismissedUpdateVersion { get; set; }

    /// <summary>是否被远程指令禁用。</summary>
    public bool IsRemotelyDisabled { get; set; }

    /// <summary>远程禁用提示文本。</summary>
    public string RemoteDisabledMessage { get; set; }

    /// <summary>远程禁用弹窗标题。</summary>
    public string RemoteDisabledTitle { get; set; }

    /// <summary>远程禁用按钮文字。</summary>
    public string RemoteDisabledAction { get; set; }

    // =====================================================================
    // TMDB 元数据
    // =====================================================================

    /// <summary>元数据提供商。</summary>
    public string MetadataProvider { get; set; } = "TMDB";

    // TMDB API Key.
    public string TmdbApiKey { get; set; }

    // TMDB API base URL, supports custom proxy.
    public string TmdbApiBaseUrl { get; set; } = "https://api.tmdb.org";

    // =====================================================================
    // 头图展示设置
    // =====================================================================

    /// <summary>详情页顶部是否显示海报头图。</summary>
    public bool ShowHeroBanner { get; set; } = true;

    /// <summary>头图图片来源。</summary>
    public string HeroBannerSource { get; set; } = "MovieDB";

    /// <summary>是否显示单集简介分区。</summary>
    public bool ShowEpisodeOverview { get; set; } = true;

    /// <summary>详情页顶部是否使用 TMDB logo。</summary>
    public bool UseTmdbLogo { get; set; } = true;

    // =====================================================================
    // Danmaku
    // =====================================================================

    /// <summary>弹幕总开关。</summary>
    public bool EnableDanmaku { get; set; } = true;

    /// <summary>弹幕源偏好。</summary>
    public string DanmakuSourcePreference { get; set; } = "Bilibili";

    /// <summary>首选弹幕 API 名称。</summary>
    public string DanmakuApiName { get; set; } = string.Empty;

    /// <summary>首选弹幕 API URL。</summary>
    public string DanmakuApiUrl { get; set; } = string.Empty;

    /// <summary>备用弹幕 API 名称。</summary>
    public string DanmakuApiName2 { get; set; } = string.Empty;

    /// <summary>备用弹幕 API URL。</summary>
    public string DanmakuApiUrl2 { get; set; } = string.Empty;

    /// <summary>弹幕字号。</summary>
    public int DanmakuFontSize { get; set; } = 22;

    /// <summary>弹幕不透明度 0.0-1.0。</summary>
    public double DanmakuOpacity { get; set; } = 0.85;

    /// <summary>弹幕显示区域。</summary>
    public string DanmakuArea { get; set; } = DanmakuAreaOption.Auto;

    /// <summary>弹幕速度倍率。</summary>
    public double DanmakuSpeed { get; set; } = 1.0;

    /// <summary>播放时顶部（标题栏）区域不显示弹幕。</summary>
    public bool DanmakuAvoidTopBar { get; set; } = true;

    /// <summary>过滤顶部弹幕。</summary>
    public bool DanmakuFilterTop { get; set; }

    /// <summary>过滤底部弹幕。</summary>
    public bool DanmakuFilterBottom { get; set; }

    /// <summary>过滤彩色弹幕。</summary>
    public bool DanmakuFilterColor { get; set; }

    // =====================================================================
    // Subtitle
    // =====================================================================

    /// <summary>字幕总开关。</summary>
    public bool EnableSubtitles { get; set; } = true;

    /// <summary>字幕字号（px）。</summary>
    public int SubtitleFontSize { get; set; } = 24;

    /// <summary>字幕颜色。</summary>
    public string SubtitleColor { get; set; } = SubtitleColorOption.White;

    /// <summary>字幕延迟（秒）。</summary>
    public double SubtitleDelay { get; set; } = 0;

    // =====================================================================
    // Intro/Outro Skip
    // =====================================================================

    /// <summary>自动跳过片头。</summary>
    public bool AutoSkipIntro { get; set; }

    /// <summary>自动跳过片尾。</summary>
    public bool AutoSkipOutro { get; set; }

    /// <summary>跳过规则数据库 URL。</summary>
    public string IntroOutroDatabase { get; set; } = RemoteUrls.DefaultIntroDb;

    // =====================================================================
    // Manual Skip Defaults
    // =====================================================================

    /// <summary>默认跳过片头时长（秒）。</summary>
    public int DefaultSkipIntroSec { get; set; }

    /// <summary>默认跳过片尾时长（秒）。</summary>
    public int DefaultSkipOutroSec { get; set; }
}
