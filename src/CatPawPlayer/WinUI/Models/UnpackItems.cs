/*
 * Defines the data models that carry search, playback and live TV data to the WinUI views. Only
 * SearchSourceTabItem implements change notification, and only its Count property raises it; the
 * other classes are plain holders whose computed properties recompute on each read. Nullable
 * annotations are disabled, so backing fields without initializers start as null. In
 * AggregateSearchResult an unset SiteOrder stays int.MaxValue, so in an ascending sort that site
 * comes after every site with an assigned order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#nullable disable
namespace CatPawPlayer.WinUI.Models
{
    /// <summary>聚合搜索单站结果</summary>
    public class AggregateSearchResult
    {
        /// <summary>站点 Key</summary>
        public string SiteKey { get; set; } = string.Empty;

        /// <summary>站点名称</summary>
        public string SiteName { get; set; } = string.Empty;

        /// <summary>在多站聚合排序中的站点顺位</summary>
        public int SiteOrder { get; set; } = int.MaxValue;

        /// <summary>该站点返回的影片列表</summary>
        public List<VodItem> List { get; set; } = new List<VodItem>();
    }

    /// <summary>
    /// Tab entry for one search source. Key, Name and Icon are plain settable values that raise no
    /// notification, so a binding picks up their changes only when it reads them again; Count is
    /// the only value that announces its own updates.
    /// </summary>
    public class SearchSourceTabItem : System.ComponentModel.INotifyPropertyChanged
    {
        private int _count;
        private string _icon;

        /// <summary>数据源唯一标识</summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>数据源名称</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>图标（emoji 或图片 URL）</summary>
        public string Icon
        {
            // IconVisibility is derived from this value: null or empty gives Collapsed, and any
            // other string, even whitespace, gives Visible.
            get => _icon;
            set
            {
                _icon = value;
            }
        }

        /// <summary>图标是否可见（icon为空时隐藏图标区域）</summary>
        public Microsoft.UI.Xaml.Visibility IconVisibility => string.IsNullOrEmpty(Icon) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

        /// <summary>结果数量</summary>
        public int Count
        {
            get => _count;
            set
            {
                // Assigning the current count raises nothing; a real change announces Count
                // together with CountText and CountVisibility, which both derive from it.
                if (_count != value)
                {
                    _count = value;
                    RaisePropertyChanged(nameof(Count));
                    RaisePropertyChanged(nameof(CountText));
                    // For a count of 0 or below, CountText is empty and CountVisibility is
                    // Collapsed; for 7, the text is "7" and the count is Visible.
                    RaisePropertyChanged(nameof(CountVisibility));
                }
            }
        }

        /// <summary>数量文本</summary>
        public string CountText => Count > 0 ? Count.ToString() : string.Empty;

        /// <summary>是否显示数量</summary>
        public Microsoft.UI.Xaml.Visibility CountVisibility => Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : 
            Microsoft.UI.Xaml.Visibility.Collapsed;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string name) => 
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>选集项模型</summary>
    public class EpisodeItem
    {
        /// <summary>
        /// These fields start as null; while DisplayName stays null, empty or whitespace,
        /// DisplayTitle returns Name instead.
        /// </summary>
        private string _sizeTag;
        private bool _isSpecial;
        private string _displayName;
        private string _overview;

        /// <summary>集数名称（如"第1集"、"HD"等）</summary>
        public string Name { get; set; } = string.Empty;
        
        /// <summary>播放 URL</summary>
        public string Url { get; set; } = string.Empty;
        
        /// <summary>提取的集数编号（如 1、2 等）</summary>
        public int EpisodeNumber { get; set; } = -1;
        
        /// <summary>标注（如"240P", "480P", "720P", "1080P" 等），为空则不显示</summary>
        public string SizeTag
        {
            get => _sizeTag;
            set
            {
                _sizeTag = value;
            }
        }

        /// <summary>原始集数名称（用于标签计算，如"第01集"不带标注）</summary>
        public string RawName { get; set; } = string.Empty;

        /// <summary>是否为特殊剧集（如 OVA、SP、花絮等）</summary>
        public bool IsSpecial
        {
            get => _isSpecial;
            set
            {
                _isSpecial = value;
            }
        }

        /// <summary>刮削后的剧集显示名</summary>
        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
            }
        }

        /// <summary>刮削后的单集简介</summary>
        public string Overview
        {
            get => _overview;
            set
            {
                _overview = value;
            }
        }

        /// <summary>优先返回刮削后的剧集名称，不可用时回退原始剧集名称。</summary>
        public string DisplayTitle => string.IsNullOrWhiteSpace(DisplayName) ? Name : DisplayName;
    }

    /// <summary>播放源项模型（一个播放源包含多个集数）</summary>
    public class PlaySource
    {
        /// <summary>
        /// The list starts empty rather than null. EpisodeCount and EpisodeCountText read whichever
        /// list is currently assigned, so a list of 24 episodes yields "24集", and replacing or
        /// changing the list affects both on the next read.
        /// </summary>
        private System.Collections.Generic.List<EpisodeItem> _episodes = new System.Collections.Generic.List<EpisodeItem>();

        /// <summary>播放源名称（如"播放源1"、"播放源2"）</summary>
        public string SourceName { get; set; } = string.Empty;
        
        /// <summary>该播放源下的集数列表</summary>
        public System.Collections.Generic.List<EpisodeItem> Episodes
        {
            get => _episodes;
            set
            {
                _episodes = value;
            }
        }
        
        /// <summary>集数总数</summary>
        public int EpisodeCount => Episodes.Count;

        /// <summary>格式化集数文本（如"XX集"）</summary>
        public string EpisodeCountText => $"{EpisodeCount}集";
    }

    /// <summary>
    /// Live channel data with no change notification. Until assigned, CurrentProgram and Resolution
    /// hold "-", NextProgram is empty, LogoUrl is null and Progress is 50.
    /// </summary>
    public class LiveChannelItem
    {
        private string _logoUrl;
        private string _currentProgram = "-";
        private string _nextProgram = string.Empty;
        private string _resolution = "-";
        private int _progress = 50;

        /// <summary>频道唯一标识</summary>
        public string ChannelId { get; set; } = string.Empty;

        /// <summary>频道序号（如"1"、"101"）</summary>
        public string ChannelNo { get; set; } = string.Empty;

        /// <summary>频道名称（如"CCTV-1 综合"）</summary>
        public string ChannelName { get; set; } = string.Empty;

        /// <summary>频道分组（如"央视"、"卫视"）</summary>
        public string GroupName { get; set; } = string.Empty;

        /// <summary>台标图片 URL</summary>
        public string LogoUrl
        {
            get => _logoUrl;
            set
            {
                _logoUrl = value;
            }
        }

        /// <summary>直播流 URL</summary>
        public string StreamUrl { get; set; } = string.Empty;

        /// <summary>备用 URL 列表</summary>
        public System.Collections.Generic.List<string> BackupUrls { get; set; } = new System.Collections.Generic.List<string>();

        /// <summary>当前节目名称</summary>
        public string CurrentProgram
        {
            get => _currentProgram;
            set
            {
                _currentProgram = value;
            }
        }

        /// <summary>下一节目</summary>
        public string NextProgram
        {
            get => _nextProgram;
            set
            {
                _nextProgram = value;
            }
        }

        /// <summary>清晰度/分辨率</summary>
        public string Resolution
        {
            get => _resolution;
            set
            {
                _resolution = value;
            }
        }

        /// <summary>进度百分比</summary>
        public int Progress
        {
            // The value is stored as given; the setter does not clamp it to any range.
            get => _progress;
            set
            {
                _progress = value;
            }
        }

        /// <summary>EPG 节目表</summary>
        public System.Collections.Generic.List<EpgProgramItem> EpgList { get; set; } = new System.Collections.Generic.List<EpgProgramItem>();
    }

    /// <summary>
    /// One EPG entry. TimeRange and Title start empty, and Status starts as "预约" until it is
    /// assigned.
    /// </summary>
    public class EpgProgramItem
    {
        /// <summary>时间范围（如"02:00-03:00"）</summary>
        public string TimeRange { get; set; } = string.Empty;
        
        /// <summary>节目标题</summary>
        public string Title { get; set; } = string.Empty;
        
        /// <summary>状态（"直播中"、"预约"、"回看"）</summary>
        public string Status { get; set; } = "预约";
    }
}
