/*
 * Translates UI text keys into Chinese or English strings from two in-memory tables, and tracks
 * which of the two languages is active. SetLanguage is the only way to change CurrentLanguage. It
 * normalizes the code it is given and raises LanguageChanged only on a real change, so subscribers
 * know when to re-read their text. T reads CurrentLanguage on every call and picks the matching
 * table. It falls back to the Chinese table for keys the English one lacks, and finally returns
 * the key itself, so a lookup never yields null. All state is static and shared by every caller in
 * the process.
 */
using System;
using System.Collections.Generic;
using Windows.Globalization;

namespace CatPawPlayer.WinUI.Services;

/// <summary>
/// Static, so the language choice and both tables exist once per process and are shared by every
/// page that asks for text.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Language codes accepted by SetLanguage; the Chinese code is also the starting value of
    /// CurrentLanguage and the target for any unrecognized code.
    /// </summary>
    public const string LangZh = "zh-CN";
    /// <summary>
    /// The only code that makes T read the English table and makes IsEnglish return true.
    /// </summary>
    public const string LangEn = "en-US";

    /// <summary>
    /// Raised with no arguments after CurrentLanguage changes, and only then; handlers must call T
    /// again themselves to get the new text. Calling SetLanguage with the language already active
    /// does not raise it.
    /// </summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// Starts as Chinese until SetLanguage is called; the private setter leaves SetLanguage as its
    /// only writer, so it always holds one of the two constants.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = LangZh;

    /// <summary>
    /// Chinese table, which is also the fallback for every key: T consults it whenever the active
    /// table lacks a key. A key placed only here shows in Chinese even while English is active, as
    /// with the disclaimer body, Mpv_AddTrackCommand and Player_ImportAudioSummary. Values holding
    /// {0} or {1} are composite format strings that T fills from its arguments. Keys must be
    /// unique, because a repeated key makes the initializer's Add throw and the class fail to
    /// initialize on first use. The disclaimer entry is built from two DisclaimerService values
    /// joined by a blank line.
    /// </summary>
    private static readonly Dictionary<string, string> _zhStrings = new()
    {
        // Nav
        { "Nav_Home", "首页推荐" },
        { "Nav_Category", "全量分类" },
        { "Nav_Search", "聚合搜索" },
        { "Nav_History", "观看历史" },
        { "Nav_Favorites", "我的收藏" },
        { "Nav_Subscriptions", "订阅管理" },
        { "Nav_Settings", "设置" },

        // Home
        { "Home_Featured", "精选推荐" },
        { "Home_PlayNow", "立即播放" },
        { "Home_Details", "查看详情" },
        { "Home_LatestUpdate", "最新更新" },
        { "Home_Refresh", "刷新" },
        { "Home_NoData", "暂无推荐数据，请检查网络或订阅源" },

        // Categories
        { "Cat_All", "全部" },
        { "Cat_Site", "站点：" },
        { "Cat_Category", "分类：" },
        { "Cat_Prev", "上一页" },
        { "Cat_Next", "下一页" },
        { "Cat_Loading", "正在加载站点与分类..." },
        { "Cat_Empty", "暂无影片数据" },
        { "Cat_PageInfo", "第 {0} 页" },

        // Detail
        { "Detail_Back", "返回" },
        { "Detail_Favorite", "收藏" },
        { "Detail_Unfavorite", "已收藏" },
        { "Detail_Episodes", "选集播放" },
        { "Detail_UseMpv", "使用 Yaozhi-MPV 极速播放" },
        { "Detail_MpvOn", "开 (推荐)" },
        { "Detail_MpvOff", "关 (内置网页播放)" },
        { "Detail_IndexNoticeTitle", "影视榜单/索引源提示" },
        { "Detail_IndexNoticeBody", "该站点为影视榜单与封面索引，暂无内置可直接播放的线路。您可一键通过【聚合搜索】在当前订阅的所有站点中自动搜索并播放本片。" },
        { "Detail_SearchAggregate", "一键全网聚合搜索并播放" },
        { "Detail_Director", "导演：" },
        { "Detail_Actor", "主演：" },
        { "Detail_Year", "年份：" },
        { "Detail_Area", "地区：" },
        { "Detail_Type", "类型：" },
        { "Detail_Parsing", "正在探测解析资源：{0} - {1}..." },
        { "Detail_MpvReady", "已在 Yaozhi-MPV 硬件加速播放器中打开，全量剧集已同步至播放列表" },
        { "Detail_MpvFail", "启动外部 MPV 播放器失败，正在切换至内置原生播放器..." },

        // Player
        { "Player_Back", "返回" },
        { "Player_PlayInMpv", "在 MPV 中播放" },
        { "Player_Quality", "清晰度" },
        { "Player_Loading", "正在解析视频流与真实元数据..." },
        { "Player_Resolving", "正在获取真实播放地址..." },
        { "Player_Error", "流媒体加载失败，请重试或切换播放源" },
        { "Player_Retry", "重新加载" },

        // Search
        { "Search_Placeholder", "搜索全网影视、动漫、综艺或演员..." },
        { "Search_Button", "搜索" },
        { "Search_History", "搜索历史" },
        { "Search_ClearHistory", "清空历史" },
        { "Search_Searching", "正在全网并发检索：" },
        { "Search_NoResults", "未找到与「{0}」相关的影视资源" },
        { "Search_TotalResults", "共检索到 {0} 个站点的相关资源" },

        // History
        { "Hist_Title", "观看历史" },
        { "Hist_Clear", "清空历史" },
        { "Hist_Empty", "暂无观看历史记录" },
        { "Hist_Watched", "观看至 {0}" },
        { "Hist_Progress", "进度：{0}%" },

        // Favorites
        { "Fav_Title", "我的收藏" },
        { "Fav_Clear", "清空收藏" },
        { "Fav_Empty", "暂无收藏内容" },

        // Subscriptions
        { "Sub_Title", "当前订阅源" },
        { "Sub_Add", "添加订阅源" },
        { "Sub_UrlPlaceholder", "请输入猫源/TVBox 订阅地址 (URL)..." },
        { "Sub_SaveAndSwitch", "保存并切换" },
        { "Sub_Active", "使用中" },
        { "Sub_Rename", "重命名" },
        { "Sub_Delete", "删除" },
        { "Sub_Sites", "个站点" },
        { "Sub_Updated", "更新于：" },
        { "Sub_RenameDialogTitle", "重命名订阅源" },
        { "Sub_RenamePlaceholder", "请输入自定义别名" },
        { "Sub_Confirm", "确定" },
        { "Sub_Cancel", "取消" },

        // Settings
        { "Set_Title", "设置" },
        { "Set_Language", "界面语言 / Language" },
        { "Set_Lang_Zh", "简体中文 (默认)" },
        { "Set_Lang_En", "English" },
        { "Set_Appearance", "外观与个性化" },
        { "Set_Theme", "应用主题" },
        { "Set_Theme_Light", "浅色模式 (Light)" },
        { "Set_Theme_Dark", "深色模式 (Dark)" },
        { "Set_Theme_System", "跟随系统 (System)" },
        { "Set_Accent", "预设主题强调色" },
        { "Set_CustomAccent", "自定义强调色" },

        { "Set_AppIcon", "应用图标风格" },
        { "Set_AppIconDesc", "选择您喜爱的应用图标风格，实时生效并同步更换任务栏与标题栏图标" },
        { "Set_Icon_Default", "经典蔚蓝" },
        { "Set_Icon_DefaultDesc", "官方默认 · 科技灵动蔚蓝" },
        { "Set_Icon_Aurora", "幻彩粉紫" },
        { "Set_Icon_AuroraDesc", "炫彩渐变 · 灵感梦幻粉紫" },
        { "Set_Icon_Obsidian", "曜石银黑" },
        { "Set_Icon_ObsidianDesc", "极致极简 · 质感曜石黑银" },
        { "Set_Icon_Neon", "霓虹暗夜" },
        { "Set_Icon_NeonDesc", "赛博潮流 · 霓虹紫蓝暗夜" },

        { "Set_CardDisplay", "卡片展示个性化" },
        { "Set_ShowSubtitle", "显示卡片副标题" },
        { "Set_ShowSubtitleDesc", "在首页和分类页的海报卡片下方显示年份、类型等副标题" },
        { "Set_ShowBadge", "显示卡片右上角角标" },
        { "Set_ShowBadgeDesc", "在海报右上角显示「更新至HD / 4K / 完结」等状态徽章" },

        { "Set_Player", "播放内核设置" },
        { "Set_MpvEnable", "启用外部 MPV 硬件加速播放" },
        { "Set_MpvEnableDesc", "调用 Yaozhi-MPV 极速硬件解码，支持 4K UHD、HEVC/H.265、杜比视界与 120FPS" },
        { "Set_MpvPath", "MPV 执行程序路径" },
        { "Set_Browse", "浏览..." },
        { "Set_TestMpv", "测试启动 MPV" },

        { "Set_Netdisk", "网盘账号与转存授权" },
        { "Set_Metadata", "影视元数据与海报刮削" },
        { "Set_MetadataProvider", "详情页元数据与海报来源" },
        { "Set_MetadataProviderDesc", "自动补全影视高清封面、官方评分、演职员列表与剧情简介" },
        { "Set_Meta_Default", "默认 (使用订阅源自带数据，加载最快)" },
        { "Set_Meta_Douban", "豆瓣 (自动匹配豆瓣高清海报、评分与简介，免配置开箱即用)" },
        { "Set_Meta_Tmdb", "TMDB (TheMovieDb 4K 原版海报与演职员表，需配置 API Key)" },
        { "Set_TmdbApiKey", "TMDB API Key" },
        { "Set_TmdbApiKeyPlaceholder", "请输入您的 TMDB API Key (可在 themoviedb.org 免费申请)" },
        { "Set_TmdbBaseUrl", "TMDB API 代理/镜像地址 (可选，国内直连加速)" },
        { "Set_TmdbBaseUrlPlaceholder", "默认: https://api.themoviedb.org" },
        { "Set_Quark", "夸克网盘 Cookie" },
        { "Set_Baidu", "百度网盘 Cookie" },
        { "Set_115", "115网盘 Cookie" },
        { "Set_SaveCookie", "保存配置" },

        // About & Update
        { "Set_About", "关于" },
        { "Set_AppName", "ObnoVia" },
        { "Set_AppDesc", "基于 WinUI 3 原生打造的高性能跨平台影视聚合流媒体播放器" },
        { "Set_Version", "版本 {0} 正式版 (WinUI 3 原生版)" },
        { "Set_CheckUpdate", "检查更新" },
        { "Set_CheckingUpdate", "正在检查更新..." },
        { "Set_LatestVersion", "当前已是最新版本" },
        { "Set_NewVersionFound", "发现新版本：{0}" },
        { "Set_DownloadUpdate", "立即下载更新" },

        { "Set_Disclaimer", "免责声明" },
        { "Set_ViewDisclaimer", "查看使用声明" },

        // Disclaimer dialog
        { "Site_Settings_Silent_NoResp_Desc", DisclaimerService.HeaderNotice + "\n\n" + DisclaimerService.FullDisclaimerText },
        { "Dialog_Disclaimer_I_Accept", "我已阅读并同意" },
        { "Dialog_Disclaimer_Nope", "不同意并退出" },
        { "Dialog_Disclaimer_Update_Ready", "阅读时间已到，现在可以确认同意" },
        { "Dialog_Disclaimer_Review_Close", "我知道了" },
        { "Dialog_Close", "关闭" },

        // Player
        { "Player_Parsing", "正在解析播放地址…" },
        { "Player_ParseFailed", "解析失败" },
        { "Player_PlayFailed", "播放失败" },
        { "Player_PlayFailedMsg", "未能取得可播放的地址，请检查源配置或换一条线路。" },
        { "Player_ErrorDetailsFormat", "错误详情：" },
        { "Player_GoToConfigCenter", "前往配置中心" },
        { "Player_Toast_MarkPrefix", "已将 " },
        { "Player_Toast_MarkIntroSuffix", " 标记为片头结束" },
        { "Player_Toast_MarkOutroSuffix", " 标记为片尾开始" },
        // mpv's command that adds an external audio track, and its flag that selects the track.
        { "Mpv_AddTrackCommand", "audio-add" },
        { "Player_ImportAudioSummary", "select" },

        { "Set_Sponsor", "支持作者 (微信 / 支付宝赞助)" },
        { "Set_WeChatPay", "微信赞助支持" },
        { "Set_Alipay", "支付宝赞助支持" },
        { "Set_SponsorDesc", "感谢您对 ObnoVia 的喜爱与支持！" },

        { "Set_DeviceId", "客户端标识 (Client ID)" },
        { "Set_DeviceIdDesc", "用于版本服务与售后授权支持。本地匿名生成，不包含任何个人隐私" },
        { "Set_CopyDeviceId", "复制标识码" },
        { "Set_Copied", "已复制" },
    };

    /// <summary>
    /// English table, read only while CurrentLanguage is the English code. It needs no entry for a
    /// key that should stay Chinese, because T falls through to the Chinese table. A key added here
    /// but not to the Chinese table shows as the raw key while Chinese is active. Placeholder
    /// numbering should match the Chinese value for the same key, since T passes the same arguments
    /// to whichever value it finds; a {1} given only one argument makes string.Format throw.
    /// </summary>
    private static readonly Dictionary<string, string> _enStrings = new()
    {
        // Nav
        { "Nav_Home", "Home" },
        { "Nav_Category", "Categories" },
        { "Nav_Search", "Search" },
        { "Nav_History", "History" },
        { "Nav_Favorites", "Favorites" },
        { "Nav_Subscriptions", "Subscriptions" },
        { "Nav_Settings", "Settings" },

        // Home
        { "Home_Featured", "Featured" },
        { "Home_PlayNow", "Play Now" },
        { "Home_Details", "Details" },
        { "Home_LatestUpdate", "Latest Updates" },
        { "Home_Refresh", "Refresh" },
        { "Home_NoData", "No recommendations available. Please check network or active subscriptions." },

        // Categories
        { "Cat_All", "All" },
        { "Cat_Site", "Source:" },
        { "Cat_Category", "Category:" },
        { "Cat_Prev", "Previous" },
        { "Cat_Next", "Next" },
        { "Cat_Loading", "Loading sources and categories..." },
        { "Cat_Empty", "No media items found" },
        { "Cat_PageInfo", "Page {0}" },

        // Detail
        { "Detail_Back", "Back" },
        { "Detail_Favorite", "Favorite" },
        { "Detail_Unfavorite", "Favorited" },
        { "Detail_Episodes", "Episodes" },
        { "Detail_UseMpv", "Use Yaozhi-MPV Player" },
        { "Detail_MpvOn", "On (Recommended)" },
        { "Detail_MpvOff", "Off (Built-in Player)" },
        { "Detail_IndexNoticeTitle", "Index & Catalogue Notice" },
        { "Detail_IndexNoticeBody", "This source is a catalogue index with no direct streams. Click below to search all active sites for playable sources." },
        { "Detail_SearchAggregate", "Search & Play Across All Sites" },
        { "Detail_Director", "Director: " },
        { "Detail_Actor", "Starring: " },
        { "Detail_Year", "Year: " },
        { "Detail_Area", "Region: " },
        { "Detail_Type", "Genre: " },
        { "Detail_Parsing", "Resolving stream for: {0} - {1}..." },
        { "Detail_MpvReady", "Opened in Yaozhi-MPV Hardware-Accelerated Player with full playlist synced" },
        { "Detail_MpvFail", "Failed to launch external MPV player, switching to built-in player..." },

        // Player
        { "Player_Back", "Back" },
        { "Player_PlayInMpv", "Play in MPV" },
        { "Player_Quality", "Quality" },
        { "Player_Loading", "Parsing stream and real decoding metadata..." },
        { "Player_Resolving", "Resolving stream URL..." },
        { "Player_Error", "Stream playback failed. Please retry or switch source." },
        { "Player_Retry", "Reload" },

        // Search
        { "Search_Placeholder", "Search movies, series, anime, or actors across all sites..." },
        { "Search_Button", "Search" },
        { "Search_History", "Search History" },
        { "Search_ClearHistory", "Clear History" },
        { "Search_Searching", "Searching across all sites concurrently: " },
        { "Search_NoResults", "No results found for \"{0}\"" },
        { "Search_TotalResults", "Found results from {0} sites" },

        // History
        { "Hist_Title", "Watch History" },
        { "Hist_Clear", "Clear All" },
        { "Hist_Empty", "No watch history yet" },
        { "Hist_Watched", "Watched {0}" },
        { "Hist_Progress", "Progress: {0}%" },

        // Favorites
        { "Fav_Title", "My Favorites" },
        { "Fav_Clear", "Clear All" },
        { "Fav_Empty", "No favorites yet" },

        // Subscriptions
        { "Sub_Title", "Active Subscriptions" },
        { "Sub_Add", "Add Subscription" },
        { "Sub_UrlPlaceholder", "Enter subscription URL..." },
        { "Sub_SaveAndSwitch", "Save & Switch" },
        { "Sub_Active", "Active" },
        { "Sub_Rename", "Rename" },
        { "Sub_Delete", "Delete" },
        { "Sub_Sites", "sites" },
        { "Sub_Updated", "Updated: " },
        { "Sub_RenameDialogTitle", "Rename Subscription" },
        { "Sub_RenamePlaceholder", "Enter custom alias" },
        { "Sub_Confirm", "OK" },
        { "Sub_Cancel", "Cancel" },

        // Settings
        { "Set_Title", "Settings" },
        { "Set_Language", "Language / 界面语言" },
        { "Set_Lang_Zh", "简体中文 (Chinese)" },
        { "Set_Lang_En", "English (Default)" },
        { "Set_Appearance", "Appearance & Personalization" },
        { "Set_Theme", "Application Theme" },
        { "Set_Theme_Light", "Light Mode" },
        { "Set_Theme_Dark", "Dark Mode" },
        { "Set_Theme_System", "System Default" },
        { "Set_Accent", "Accent Color Presets" },
        { "Set_CustomAccent", "Custom Accent Color" },

        { "Set_AppIcon", "Application Icon Style" },
        { "Set_AppIconDesc", "Select your preferred application icon, applied instantly to taskbar and title bar" },
        { "Set_Icon_Default", "Classic Blue" },
        { "Set_Icon_DefaultDesc", "Official Default · Tech Vibrant Blue" },
        { "Set_Icon_Aurora", "Aurora Pink" },
        { "Set_Icon_AuroraDesc", "Dreamy Gradient · Aurora Pink & Purple" },
        { "Set_Icon_Obsidian", "Obsidian Dark" },
        { "Set_Icon_ObsidianDesc", "Minimalist Metallic · Deep Obsidian Silver" },
        { "Set_Icon_Neon", "Neon Cyber" },
        { "Set_Icon_NeonDesc", "Cyberpunk Night · Neon Purple & Blue" },

        { "Set_CardDisplay", "Card Display Options" },
        { "Set_ShowSubtitle", "Show Card Subtitles" },
        { "Set_ShowSubtitleDesc", "Display year and genre subtitles under media poster cards" },
        { "Set_ShowBadge", "Show Card Top-Right Badges" },
        { "Set_ShowBadgeDesc", "Display status badges like 'HD / 4K / Completed' on poster cards" },

        { "Set_Player", "Playback Engine Settings" },
        { "Set_MpvEnable", "Enable External MPV Hardware Acceleration" },
        { "Set_MpvEnableDesc", "Use Yaozhi-MPV for 4K UHD, HEVC/H.265, Dolby Vision, and 120FPS extreme playback" },
        { "Set_MpvPath", "MPV Executable Path" },
        { "Set_Browse", "Browse..." },
        { "Set_TestMpv", "Test Launch MPV" },

        { "Set_Netdisk", "Cloud Drive & Netdisk Authorization" },
        { "Set_Metadata", "Media Metadata & Scraper" },
        { "Set_MetadataProvider", "Detail Page Metadata & Poster Source" },
        { "Set_MetadataProviderDesc", "Automatically enhance HD covers, official ratings, cast and synopsis" },
        { "Set_Meta_Default", "Default (Use source data, fastest)" },
        { "Set_Meta_Douban", "Douban (Auto-match HD posters, ratings & synopsis, zero config)" },
        { "Set_Meta_Tmdb", "TMDB (TheMovieDb 4K posters & cast, requires API Key)" },
        { "Set_TmdbApiKey", "TMDB API Key" },
        { "Set_TmdbApiKeyPlaceholder", "Enter your TMDB API Key (free at themoviedb.org)" },
        { "Set_TmdbBaseUrl", "TMDB Proxy / Mirror URL (Optional)" },
        { "Set_TmdbBaseUrlPlaceholder", "Default: https://api.themoviedb.org" },
        { "Set_Quark", "Quark Cloud Cookie" },
        { "Set_Baidu", "Baidu Netdisk Cookie" },
        { "Set_115", "115 Cloud Cookie" },
        { "Set_SaveCookie", "Save Config" },

        // About & Update
        { "Set_About", "About" },
        { "Set_AppName", "ObnoVia" },
        { "Set_AppDesc", "Modern Windows 11 Native Streaming Aggregation & Media Player built with WinUI 3" },
        { "Set_Version", "Version {0} Release (Native WinUI 3)" },
        { "Set_CheckUpdate", "Check for Updates" },
        { "Set_CheckingUpdate", "Checking for updates..." },
        { "Set_LatestVersion", "You have the latest version" },
        { "Set_NewVersionFound", "New version available: {0}" },
        { "Set_DownloadUpdate", "Download Update" },

        { "Set_Disclaimer", "Disclaimer" },
        { "Set_ViewDisclaimer", "View Disclaimer" },

        // Disclaimer dialog (the disclaimer text exists only in Chinese, so it comes from that table)
        { "Dialog_Disclaimer_I_Accept", "I Have Read and Agree" },
        { "Dialog_Disclaimer_Nope", "Decline and Exit" },
        { "Dialog_Disclaimer_Update_Ready", "You can now accept the disclaimer" },
        { "Dialog_Disclaimer_Review_Close", "Got It" },
        { "Dialog_Close", "Close" },

        // Player
        { "Player_Parsing", "Resolving the play address…" },
        { "Player_ParseFailed", "Resolve failed" },
        { "Player_PlayFailed", "Playback failed" },
        { "Player_PlayFailedMsg", "No playable address was found. Check the source settings or try another line." },
        { "Player_ErrorDetailsFormat", "Details: " },
        { "Player_GoToConfigCenter", "Open settings" },
        { "Player_Toast_MarkPrefix", "Marked " },
        { "Player_Toast_MarkIntroSuffix", " as the end of the intro" },
        { "Player_Toast_MarkOutroSuffix", " as the start of the outro" },

        { "Set_Sponsor", "Support the Author (WeChat / Alipay)" },
        { "Set_WeChatPay", "WeChat Pay" },
        { "Set_Alipay", "Alipay" },
        { "Set_SponsorDesc", "Thank you for supporting ObnoVia!" },

        { "Set_DeviceId", "Client Identifier (Client ID)" },
        { "Set_DeviceIdDesc", "Used for version service & authorization support. Locally generated anonymous hash with zero personal data." },
        { "Set_CopyDeviceId", "Copy Client ID" },
        { "Set_Copied", "Copied" },
    };

    /// <summary>
    /// Switches the active language and notifies listeners. Comparison is ordinal and
    /// case-sensitive, so any value other than the two exact codes becomes Chinese. That includes
    /// null, a different casing such as "EN-US", and a bare "en".
    /// </summary>
    public static void SetLanguage(string language)
    {
        if (language != LangZh && language != LangEn)
        {
            // Falling back instead of throwing keeps CurrentLanguage within the two supported
            // codes, so T always has a table to choose.
            language = LangZh;
        }

        // Skips both the assignment and the event when nothing changes; for example,
        // SetLanguage("fr-FR") while Chinese is active is normalized to Chinese and does nothing.
        if (CurrentLanguage != language)
        {
            CurrentLanguage = language;
            // Raised after the assignment, so handlers that call T or read IsEnglish already see
            // the new language. The null-conditional call does nothing when there are no
            // subscribers. An exception thrown by a handler reaches the SetLanguage caller after
            // the value has already changed.
            LanguageChanged?.Invoke();
        }
    }

    /// <summary>
    /// Returns display text for a key in the current language, formatted with args when any are
    /// given. For example, with English active T("Cat_PageInfo", 3) returns "Page 3", and the same
    /// call under Chinese returns "第 3 页". T("Cat_PageInfo") with no arguments returns "Page {0}"
    /// unformatted.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // Anything other than the English code selects the Chinese table; when Chinese is active
        // and the key is missing, the second lookup below repeats the same miss and the key is
        // returned.
        var dict = CurrentLanguage == LangEn ? _enStrings : _zhStrings;
        // TryGetValue reports a miss instead of throwing KeyNotFoundException, which lets the
        // fallbacks below handle unknown keys.
        if (dict.TryGetValue(key, out var value))
        {
            // Formatting runs only when arguments are passed, so a value fetched without arguments
            // keeps literal braces untouched. With arguments, a placeholder index beyond the
            // argument count or an unescaped brace makes string.Format throw FormatException.
            // Extra arguments with no matching placeholder are ignored.
            return args.Length > 0 ? string.Format(value, args) : value;
        }
        // Serves keys the English table lacks; for instance, T("Mpv_AddTrackCommand") under
        // English returns "audio-add" from this table.
        if (_zhStrings.TryGetValue(key, out var zhValue))
        {
            // Formatted the same way as an active-language value, so a Chinese fallback still
            // receives the caller's arguments.
            return args.Length > 0 ? string.Format(zhValue, args) : zhValue;
        }
        // Returning the key instead of null or an empty string spares callers null checks and
        // shows a missing entry as its raw name; any arguments are not applied to it.
        return key;
    }

    /// <summary>
    /// Computed from CurrentLanguage on each read, so it follows SetLanguage with no notification
    /// of its own; LanguageChanged is the signal to re-read it.
    /// </summary>
    public static bool IsEnglish => CurrentLanguage == LangEn;
}
