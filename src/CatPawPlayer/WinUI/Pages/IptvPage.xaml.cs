using App.Configuration;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LocalizedStrings = Resources2.LocalizedStrings;

namespace CatPawPlayer.WinUI.Pages
{
    /// <summary>
    /// 直播页：当前直播源的频道按分类列出，选中的频道交给播放器以直播方式播放。
    /// </summary>
    public sealed partial class IptvPage : Page
    {
        /// <summary>
        /// The page is kept in the frame's cache, so this one instance is the live page for the
        /// session; the settings page reaches it here to reload after a live-source change. Null
        /// until the live tab is first opened.
        /// </summary>
        public static IptvPage? Instance { get; private set; }

        private List<LiveChannelItem> _channels = new List<LiveChannelItem>();
        private bool _isLoaded;
        /// <summary>
        /// Raised by every load; a load that finds a newer one started while it awaited drops its
        /// result.
        /// </summary>
        private int _loadVersion;

        /// <summary>当前分类；没有频道时为 null</summary>
        public string? CurrentCategory { get; private set; }

        /// <summary>最近选中播放的频道</summary>
        public LiveChannelItem? CurrentChannel { get; private set; }

        public IptvPage()
        {
            InitializeComponent();
            NavigationCacheMode = NavigationCacheMode.Required;
            Instance = this;
            EmptyText.Text = LocalizedStrings.NoChannelsText();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Channels are loaded on the first visit only; later visits show the cached page,
            // and source changes reach it through ScheduleRefresh.
            if (!_isLoaded)
            {
                ReloadChannels();
            }
        }

        /// <summary>重新读取当前直播源的频道（直播源变更后由设置页调用）</summary>
        public void ScheduleRefresh()
        {
            DispatcherQueue.TryEnqueue(ReloadChannels);
        }

        /// <summary>当前直播源的分类，按首次出现的顺序</summary>
        public List<string> GetCategories()
        {
            return GroupCategories(_channels);
        }

        /// <summary>当前分类下的频道</summary>
        public List<LiveChannelItem> GetVisibleChannels()
        {
            return ChannelsInCategory(_channels, CurrentCategory);
        }

        public void SetCategory(string? name)
        {
            // CurrentCategory is set first, so the SelectionChanged raised by the list below
            // sees no change and does not call back.
            CurrentCategory = name;
            CategoryList.SelectedItem = name;
            ChannelList.ItemsSource = GetVisibleChannels();
            ChannelList.SelectedItem = CurrentChannel;
        }

        /// <summary>
        /// Selecting a channel plays it: the player is opened on the channel's stream with no site,
        /// which marks it as live.
        /// </summary>
        public void SelectChannel(LiveChannelItem channel)
        {
            CurrentChannel = channel;
            ChannelList.SelectedItem = channel;
            ShowEpg();

            var vod = new VodItem
            {
                VodId = channel.ChannelId,
                VodName = channel.ChannelName,
                VodPic = channel.LogoUrl
            };
            var episode = new EpisodeItem
            {
                Name = channel.ChannelName,
                Url = channel.StreamUrl
            };
            MainWindow.Instance?.NavigateToPlayer(vod, null, CurrentCategory, episode);
        }

        private async void ReloadChannels()
        {
            int version = ++_loadVersion;
            LoadingRing.IsActive = true;
            EmptyText.Visibility = Visibility.Collapsed;

            List<LiveChannelItem> channels = await LoadChannelsAsync();
            if (version != _loadVersion)
            {
                return;
            }

            LoadingRing.IsActive = false;
            _channels = channels;
            _isLoaded = true;

            List<string> categories = GetCategories();
            CategoryList.ItemsSource = categories;
            // The played channel stays current if the new list still has one of its name (the
            // title bar matches channels by name too); the category stays if it still exists,
            // otherwise the first one is shown.
            if (CurrentChannel != null)
            {
                CurrentChannel = _channels.FirstOrDefault(c => c.ChannelName == CurrentChannel.ChannelName);
            }
            SetCategory(categories.Contains(CurrentCategory) ? CurrentCategory : categories.FirstOrDefault());
            ShowEpg();
            EmptyText.Visibility = _channels.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            MainWindow.Instance?.SetIptvTitles(CurrentCategory, CurrentChannel?.ChannelName);
        }

        private void ShowEpg()
        {
            EpgList.ItemsSource = CurrentChannel?.EpgList;
            EpgList.Visibility = CurrentChannel != null && CurrentChannel.EpgList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoryList.SelectedItem is string category && category != CurrentCategory)
            {
                SetCategory(category);
                MainWindow.Instance?.SetIptvTitles(CurrentCategory, CurrentChannel?.ChannelName);
            }
        }

        private void ChannelList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is LiveChannelItem channel)
            {
                SelectChannel(channel);
            }
        }

        /// <summary>
        /// Channels of the active live source: the channel cache the settings page writes for it
        /// when present (with whatever guide items it holds), otherwise the source's playlist read
        /// by PlaylistParser. No active source, or a source that cannot be read, gives an empty
        /// list.
        /// </summary>
        public static async Task<List<LiveChannelItem>> LoadChannelsAsync()
        {
            try
            {
                if (File.Exists(SettingsPage.CustomChannelsCacheFile))
                {
                    return JsonSerializer.Deserialize<List<LiveChannelItem>>(await File.ReadAllTextAsync(SettingsPage.CustomChannelsCacheFile)) ?? new List<LiveChannelItem>();
                }

                List<LiveSourceItem> sources = App.Settings.LoadLiveSources();
                string activeId = App.Settings.GetActiveLiveSourceId();
                // As on the settings page, no saved active id means the first source.
                LiveSourceItem? source = sources.FirstOrDefault(s => s.Id == activeId)
                    ?? (string.IsNullOrEmpty(activeId) ? sources.FirstOrDefault() : null);
                if (source == null)
                {
                    return new List<LiveChannelItem>();
                }
                return PlaylistParser.ParsePlaylist(await SettingsPage.GetSourceTextAsync(source.Url));
            }
            catch (Exception)
            {
                return new List<LiveChannelItem>();
            }
        }

        /// <summary>
        /// A channel's category is its group; a channel without one falls under the default live
        /// category.
        /// </summary>
        public static string CategoryOf(LiveChannelItem channel)
        {
            return string.IsNullOrWhiteSpace(channel.GroupName) ? LocalizedStrings.DefaultLiveCategory() : channel.GroupName;
        }

        /// <summary>Distinct categories in the order their first channel appears.</summary>
        public static List<string> GroupCategories(IEnumerable<LiveChannelItem> channels)
        {
            return channels.Select(CategoryOf).Distinct().ToList();
        }

        public static List<LiveChannelItem> ChannelsInCategory(IEnumerable<LiveChannelItem> channels, string? category)
        {
            return channels.Where(c => CategoryOf(c) == category).ToList();
        }
    }
}
