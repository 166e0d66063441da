/*
 * Holds only compile-time string constants in nested static classes, so nothing here is loaded at
 * run time and no text can come back null. The Settings group keeps each message's Chinese
 * constant next to its English one, with titles apart from bodies; the Auxx group holds two
 * icon-font glyph codes and two Chinese texts.
 */
namespace CatPawPlayer.WinUI.Langs
{
    /// <summary>
    /// Texts of the settings views that are built in code (the icon-source dialog and the
    /// live-source switch messages). Each text has a Chinese and an "english" form where the
    /// caller picks by Localization.IsEnglish; prefix, middle and suffix parts are joined around
    /// the source name, channel count or error message.
    /// </summary>
    public static class Lang
    {
        public static class Settings
        {
            // 图标源配置对话框
            public const string icon_config_desc = "管理自定义图标源：可开关、刷新或移除，拖动条目可调整顺序。";
            public const string icon_config_english_desc = "Manage custom icon sources: switch, refresh or remove them, and drag an entry to reorder.";
            /// <summary>
            /// Holds the label for adding a source, not a drag instruction; the drag instruction is
            /// icon_config_drag_hint, which has no English form in this class.
            /// </summary>
            public const string icon_config_drap_tip = "添加图标源";
            public const string icon_config_english_drap_tip = "Add icon source";
            public const string icon_config_drag_hint = "拖动下方条目调整顺序";
            public const string icon_config_dialog_title = "图标源设置";
            public const string icon_config_english_dialog_title = "Icon sources";
            public const string icon_config_close = "关闭";
            public const string icon_config_english_close = "Close";

            // 直播源切换
            public const string live_source_switching_title = "正在切换直播源";
            public const string live_source_switching_english_title = "Switching live source";
            /// <summary>
            /// Chinese wraps the source name in corner brackets and the English form does not: a
            /// source named Home gives 正在加载「Home」… or Loading Home….
            /// </summary>
            public const string live_source_switching_prefix = "正在加载「";
            public const string live_source_switching_suffix = "」…";
            public const string live_source_switching_english_prefix = "Loading ";
            public const string live_source_switching_english_suffix = "…";

            public const string live_source_empty_title = "没有可用频道";
            public const string live_source_empty_english_title = "No channels";
            public const string live_source_empty_prefix = "「";
            public const string live_source_empty_suffix = "」中没有可用频道，已保留原来的直播源。";
            public const string live_source_empty_english_prefix = "No channels were found in ";
            public const string live_source_empty_english_suffix = "; the previous source is kept.";

            public const string live_source_loaded_title = "切换成功";
            public const string live_source_loaded_english_title = "Switched";
            /// <summary>
            /// Three parts surround two values, the name and then the count: Home with 42 channels
            /// gives 已切换到「Home」，共 42 个频道 or Switched to Home, 42 channels.
            /// </summary>
            public const string live_source_loaded_prefix = "已切换到「";
            public const string live_source_loaded_middle = "」，共 ";
            public const string live_source_loaded_suffix = " 个频道";
            public const string live_source_loaded_english_prefix = "Switched to ";
            public const string live_source_loaded_english_middle = ", ";
            public const string live_source_loaded_english_suffix = " channels";

            public const string live_source_failed_title = "切换失败";
            public const string live_source_failed_english_title = "Switch failed";
            /// <summary>
            /// There is no English suffix, so the English text ends with the error message itself,
            /// while the Chinese one closes it in a full-width bracket.
            /// </summary>
            public const string live_source_failed_prefix = "加载直播源失败（";
            public const string live_source_failed_suffix = "）";
            public const string live_source_failed_english_prefix = "Failed to load the live source: ";
        }

        public static class Auxx
        {
            // Segoe Fluent Icons 字形
            public const string mdi_reorder_horizontal = "\uE710";
            public const string mdi_domain = "\uE774";
            // 与 IconSourceConfig.CountText 相同的数量后缀
            public const string mdi_station_two_tv = " 个图标";
            public const string mdi_current_gallery = "内置图标源";
        }
    }
}
