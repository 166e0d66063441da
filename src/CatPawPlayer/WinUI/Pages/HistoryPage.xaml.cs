/*
 * Shows the playback history as a list bound to an observable collection, loading it from the
 * shared App.History list on each navigation to the page and again when the active subscription
 * changes. Loading deduplicates the shared list, writes the result back under a lock, then copies
 * the non-null entries into the bound collection. Clicking an entry or its play button finds the
 * entry's site and opens the detail page. Deleting or clearing edits both collections and saves
 * the shared list for the active subscription, and UpdateState then switches between the empty
 * message and the list.
 */
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CatPawPlayer.WinUI.Pages
{
    public sealed partial class HistoryPage : Page
    {
        /// <summary>
        /// Bound to HistoryList in the constructor, it mirrors App.History, so any edit made here
        /// must also be applied to App.History to be saved.
        /// </summary>
        public ObservableCollection<HistoryItem> HistoryItems { get; set; } = new();

        public HistoryPage()
        {
            InitializeComponent();
            HistoryList.ItemsSource = HistoryItems;
            ApplyLocalization();
            // The handlers for these events queue their work on the page's DispatcherQueue before
            // touching any controls.
            Localization.LanguageChanged += OnLanguageChanged;
            App.ActiveSubscriptionChanged += OnActiveSubscriptionChanged;
        }

        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Reloading on every navigation picks up entries added elsewhere while the page was
            // not shown.
            LoadHistory();
        }

        private void ApplyLocalization()
        {
            ClearButton.Content = Localization.Translate("清空记录", Array.Empty<object>());
            EmptyText.Text = Localization.Translate("这里还没有播放记录", Array.Empty<object>());
        }

        private void LoadHistory()
        {
            try
            {
                HistoryItems.Clear();
                if (App.History != null)
                {
                    ObservableCollection<HistoryItem> historyItems = HistoryItems;
                    // Deduplication reads App.History before the lock is taken, and the lock
                    // guards only the clear-and-refill that swaps in the deduplicated list.
                    List<HistoryItem> list = LocalDataStore.DeduplicateHistory(App.History);
                    lock (App.History)
                    {
                        App.History.Clear();
                        App.History.AddRange(list);
                    }
                    foreach (HistoryItem item in App.History)
                    {
                        if (item != null)
                        {
                            historyItems.Add(item);
                        }
                    }
                }
                // This also runs when App.History is null, so the empty collection shows the empty
                // panel.
                UpdateState();
            }
            catch (Exception)
            {
            }
        }

        private void HistoryList_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            if (!(e.ClickedItem is HistoryItem item))
            {
                return;
            }
            // Falls back to the active site when the entry's SiteKey matches no configured site,
            // and the click does nothing if neither is found.
            SiteSource siteSource = App.Sites.FirstOrDefault((SiteSource x) => x.Key == item.SiteKey) ?? App.ActiveSite;
            if (siteSource != null)
            {
                VodItem vod = new VodItem
                {
                    VodId = item.VodId,
                    VodName = item.VodName,
                    VodPic = item.VodPic,
                    Site = siteSource,
                    SiteKey = siteSource.Key
                };
                // The tuple carries the VOD, its site, a flag and the source name, and the flag is
                // the only difference from PlayButton_Click, which passes true.
                base.Frame.Navigate(typeof(DetailPage), (vod, siteSource, false, item.SourceName));
            }
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the HistoryItem of its row.
            if (!((sender as FrameworkElement)?.Tag is HistoryItem item))
            {
                return;
            }
            SiteSource siteSource = App.Sites.FirstOrDefault((SiteSource x) => x.Key == item.SiteKey) ?? App.ActiveSite;
            if (siteSource != null)
            {
                VodItem vod = new VodItem
                {
                    VodId = item.VodId,
                    VodName = item.VodName,
                    VodPic = item.VodPic,
                    Site = siteSource,
                    SiteKey = siteSource.Key
                };
                base.Frame.Navigate(typeof(DetailPage), (vod, siteSource, true, item.SourceName));
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (((sender as FrameworkElement)?.Tag is HistoryItem item))
            {
                RemoveItem(item);
            }
        }

        private void FlyoutDelete_Click(object sender, RoutedEventArgs e)
        {
            // Does the same as DeleteButton_Click when reached from the context flyout.
            if (((sender as FrameworkElement)?.Tag is HistoryItem item))
            {
                RemoveItem(item);
            }
        }

        private void RemoveItem(HistoryItem item)
        {
            try
            {
                HistoryItems.Remove(item);
                if (App.History != null)
                {
                    lock (App.History)
                    {
                        string id = LocalDataStore.GetHistoryKey(item);
                        // Removes every shared entry whose history key matches ignoring case, or
                        // whose Id equals the item's, so keys "ABC" and "abc" are both removed.
                        App.History.RemoveAll((HistoryItem x) => LocalDataStore.GetHistoryKey(x).Equals(id, StringComparison.OrdinalIgnoreCase) || x.Id == item.Id);
                        // Saving inside the lock writes the list exactly as just edited, under the
                        // active subscription's URL.
                        App.Settings.SaveHistory(App.History, App.ActiveSubUrl);
                    }
                }
                UpdateState();
            }
            catch (Exception)
            {
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            HistoryItems.Clear();
            if (App.History != null)
            {
                lock (App.History)
                {
                    // The cleared list is saved, which replaces the stored history for the active
                    // subscription.
                    App.History.Clear();
                    App.Settings.SaveHistory(App.History, App.ActiveSubUrl);
                }
            }
            UpdateState();
        }

        private void UpdateState()
        {
            if (HistoryItems.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                HistoryList.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                HistoryList.Visibility = Visibility.Visible;
            }
        }

        private void OnLanguageChanged()
        {
            // TryEnqueue runs ApplyLocalization on the page's UI thread, whatever thread raised
            // the event.
            DispatcherQueue.TryEnqueue(ApplyLocalization);
        }

        private void OnActiveSubscriptionChanged()
        {
            // LoadHistory is queued the same way, so the reload reads the history for the newly
            // active subscription.
            DispatcherQueue.TryEnqueue(LoadHistory);
        }
    }
}
