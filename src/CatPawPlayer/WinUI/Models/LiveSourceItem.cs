/*
 * Holds one live source entry for data binding. Every setter except Id's stores a value only when
 * it differs, then raises PropertyChanged for that property and for each computed text or
 * visibility property derived from it, so bound rows refresh without extra calls. The computed
 * properties hold no state and are recalculated on each read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using System;

namespace CatPawPlayer.WinUI.Models
{
    public class LiveSourceItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string; the Id setter overwrites it without raising
        /// any notification.
        /// </summary>
        private string _id = Guid.NewGuid().ToString();
        private string _name = string.Empty;
        private string _url = string.Empty;
        private int _channelCount;
        /// <summary>
        /// Defaults to the local time at construction, so UpdatedAtText has a date even before one
        /// is assigned.
        /// </summary>
        private DateTime _updatedAt = DateTime.Now;
        private bool _isActive;

        /// <summary>直播源唯一标识</summary>
        public string Id
        {
            get => _id;
            set
            {
                _id = value;
            }
        }

        /// <summary>直播源名称</summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged(nameof(Name));
                    // DisplayTitle depends on Name, so it is announced too: a name going between
                    // blank and non-blank switches the title between Url and Name.
                    RaisePropertyChanged(nameof(DisplayTitle));
                }
            }
        }

        /// <summary>直播源链接</summary>
        public string Url
        {
            get => _url;
            set
            {
                if (_url != value)
                {
                    _url = value;
                    RaisePropertyChanged(nameof(Url));
                    // DisplayTitle falls back to Url when Name is null, empty or whitespace, so a
                    // Url change can alter the shown title as well.
                    RaisePropertyChanged(nameof(DisplayTitle));
                }
            }
        }

        /// <summary>识别到的频道数</summary>
        public int ChannelCount
        {
            get => _channelCount;
            set
            {
                if (_channelCount != value)
                {
                    _channelCount = value;
                    RaisePropertyChanged(nameof(ChannelCount));
                    // ChannelCountText is built from the count; for example, 12 gives "共 12 频道".
                    RaisePropertyChanged(nameof(ChannelCountText));
                }
            }
        }

        /// <summary>最近解析时间</summary>
        public DateTime UpdatedAt
        {
            get => _updatedAt;
            set
            {
                if (_updatedAt != value)
                {
                    _updatedAt = value;
                    RaisePropertyChanged(nameof(UpdatedAt));
                    // UpdatedAtText formats with "MMM d" in the current culture, so it shows only
                    // the month and day, without the year.
                    RaisePropertyChanged(nameof(UpdatedAtText));
                }
            }
        }

        /// <summary>列表展示用标题，优先名称，无名称时退回 URL</summary>
        public string DisplayTitle => string.IsNullOrWhiteSpace(Name) ? Url : Name;

        /// <summary>是否当前选中的直播源</summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    RaisePropertyChanged(nameof(IsActive));
                    RaisePropertyChanged(nameof(ActiveDotVisibility));
                    // Both the dot visibility and the badge text read IsActive, so both are
                    // announced on every change.
                    RaisePropertyChanged(nameof(StatusBadgeText));
                }
            }
        }

        /// <summary>格式化后的频道数文本</summary>
        public string ChannelCountText => "共 " + ChannelCount + " 频道";

        /// <summary>格式化后的更新时间文本</summary>
        public string UpdatedAtText => "上次更新于 " + UpdatedAt.ToString("MMM d");

        /// <summary>选中状态小圆点可见性（选中时显示，未选中时隐藏）</summary>
        public Microsoft.UI.Xaml.Visibility ActiveDotVisibility =>
            IsActive ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

        /// <summary>状态徽标文本（选中显示"活跃"，未选中显示"离线"）</summary>
        public string StatusBadgeText => IsActive ? "活跃" : "离线";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers the null-conditional invocation does nothing; handlers run
        /// synchronously inside the setter that raised the event.
        /// </summary>
        protected void RaisePropertyChanged(string name) { PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name)); }
    }
}
