namespace App.Configuration;

// Values of the AppSettings options: each is the value the code that reads the setting compares it
// with, or its fallback when the setting is missing.

/// <summary>播放器类型。</summary>
public static class PlayerType
{
    public static readonly string MpvYaozhi = Resources2.LocalizedStrings.OV();
    public static readonly string PotPlayer = Resources2.LocalizedStrings.Pc();
    public static readonly string MpvStandard = Resources2.LocalizedStrings.Qx();
    public static readonly string Vlc = Resources2.LocalizedStrings.Pd();
}

/// <summary>主题模式。</summary>
public static class ThemeModeOption
{
    public const string System = "Default";
}

/// <summary>强调色。</summary>
public static class AccentColorOption
{
    public static readonly string FluentBlue = Resources2.LocalizedStrings.DefaultAccentColor();
}

/// <summary>界面语言。</summary>
public static class AppLanguage
{
    public static readonly string ChineseSimplified = Resources2.LocalizedStrings.aX();
}

/// <summary>内置播放器缓存大小。</summary>
public static class CacheSizeOption
{
    public static readonly string Default = Resources2.LocalizedStrings.OZ();
}

/// <summary>弹幕显示区域。</summary>
public static class DanmakuAreaOption
{
    public static readonly string Auto = Resources2.LocalizedStrings.hS();
}

/// <summary>跳过片头片尾的规则来源。</summary>
public static class RemoteUrls
{
    public const string DefaultIntroDb = "auto";
}

/// <summary>应用图标样式。</summary>
public static class RowLabelStyle
{
    public static readonly string Full = Resources2.LocalizedStrings.Qv();
}

/// <summary>字幕颜色。</summary>
public static class SubtitleColorOption
{
    public static readonly string White = Resources2.LocalizedStrings.HZ();
}

/// <summary>标题栏导航显示模式。</summary>
public static class TitleBarDisplayMode
{
    public const string Windowed = "Windowed";
}
