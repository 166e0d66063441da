/*
 * Shows the items from App.Favorites in an adaptive grid and opens a detail page for the one the
 * user clicks. RefreshFavorites copies App.Favorites into the bound FavoritesItems collection,
 * updates the count text, and switches between the empty-state panel and the grid. Page, grid and
 * wrap-grid size and load events all go through GridViewHelper.ApplyAdaptiveItemSize with the same
 * size constants. A click resolves a site for the item through a chain of lookups before
 * navigating.
 */
using CatPawPlayer.WinUI.Controls;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using App.Configuration;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class FavoritesPage : Page
{
    /// <summary>
    /// Set only when the wrap grid's Loaded event fires; until then null is passed to
    /// GridViewHelper.
    /// </summary>
    private ItemsWrapGrid? FavoritesItemsWrapGrid;

    /// <summary>
    /// Rebuilt from App.Favorites on each refresh and assigned as the grid's ItemsSource.
    /// </summary>
    public ObservableCollection<VodItem> FavoritesItems { get; set; } = [];

    public FavoritesPage()
    {
        InitializeComponent();
        Loaded += FavoritesPage_Loaded;
        SizeChanged += OnPageSizeChanged;
        UpdateLocalizedUI();
        Localization.LanguageChanged += OnLanguageChanged;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        RefreshFavorites();
        ReapplyAllGridResize();
    }

    // Обновление локализованных текстов заголовков
    private void OnLanguageChanged()
    {
        // Queues the text update on the page's dispatcher queue instead of setting the text blocks
        // inside the event handler.
        DispatcherQueue.TryEnqueue(UpdateLocalizedUI);
    }

    // Обновление текстов в зависимости от языка
    private void UpdateLocalizedUI()
    {
        FavoritesTitleTextBlock.Text = Localization.Translate("Favorites");
        // The subtitle is chosen between two literals by IsEnglish rather than passed through
        // Translate.
        FavoritesSubtitleTextBlock.Text = Localization.IsEnglish ? "Collected titles" : "已收藏的影视剧";
    }

    private void FavoritesPage_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshFavorites();
        ReapplyAllGridResize(recalculateItemSize: false);
    }

    private void RefreshFavorites()
    {
        // Clearing before re-adding makes the collection mirror App.Favorites; if that is null the
        // list stays empty and UpdateState shows the empty-state panel.
        FavoritesItems.Clear();
        if (App.Favorites != null)
        {
            foreach (var fav in App.Favorites)
            {
                FavoritesItems.Add(fav);
            }
        }
        
        FavoritesGridView.ItemsSource = FavoritesItems;
        FavoritesCountTextBlock.Text = $"共收藏 {FavoritesItems.Count} 部影视剧";
        
        UpdateState();
        ReapplyAllGridResize(recalculateItemSize: false);
    }

    private void FavoritesGridView_ItemClick(object? sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Models.VodItem vod)
        {
            // Site lookup order: attached Site, SiteKey match, history match, id pattern, then
            // ActiveSite. For example, an item with no Site, an unmatched SiteKey, VodId "ynck_12"
            // and no history entry resolves to the first site whose key contains "ynck" or whose
            // name contains the given text.
            var site = vod.Site ?? App.Sites.FirstOrDefault(s => s.Key == vod.SiteKey);
            if (site == null)
            {
                // Пытаемся сопоставить с SiteKey из истории просмотров по ID или названию
                var historyItem = App.History.FirstOrDefault(h =>
                    (!string.IsNullOrEmpty(vod.VodId) && h.VodId == vod.VodId) ||
                    (!string.IsNullOrEmpty(vod.VodName) && h.VodName == vod.VodName));

                if (historyItem != null && !string.IsNullOrEmpty(historyItem.SiteKey))
                {
                    site = App.Sites.FirstOrDefault(s => s.Key == historyItem.SiteKey);
                }
            }

            // Сопоставление через id patterns (например, ynck_ = 硬核资源网)
            if (site == null && !string.IsNullOrEmpty(vod.VodId) && vod.VodId.Contains("ynck_"))
            {
                site = App.Sites.FirstOrDefault(s => s.Key.Contains("ynck") || s.Name.Contains("硬核"));
            }

            // Fallback: активный сайт из настроек (общий fallback)
            if (site == null)
            {
                site = App.ActiveSite;
            }

            // When even ActiveSite is null, the click does nothing.
            if (site != null)
            {
                // Writing the site back onto the item lets later clicks skip the lookup.
                vod.Site = site;
                vod.SiteKey = site.Key;
                Frame.Navigate(typeof(DetailPage), (vod, site));
            }
        }
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ReapplyAllGridResize();
    }

    private void FavoritesItemsWrapGrid_Loaded(object sender, RoutedEventArgs e)
    {
        FavoritesItemsWrapGrid = sender as ItemsWrapGrid;
        ReapplyAllGridResize(recalculateItemSize: true);
    }

    private void FavoritesGridView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // At widths of 100 or less, the general resize path runs instead, which passes 0 as the
        // width.
        if (e.NewSize.Width > 100)
        {
            GridViewHelper.ApplyAdaptiveItemSize(FavoritesGridView, FavoritesItemsWrapGrid, 165, 1.5, true, e.NewSize.Width);
        }
        else
        {
            ReapplyAllGridResize(recalculateItemSize: true);
        }
    }

    public void ReapplyAllGridResize()
    {
        ReapplyAllGridResize(recalculateItemSize: true);
    }

    private void ReapplyAllGridResize(bool recalculateItemSize)
    {
        // The public overload differs only by always recalculating the item size.
        GridViewHelper.ApplyAdaptiveItemSize(FavoritesGridView, FavoritesItemsWrapGrid, 165, 1.5, recalculateItemSize, 0);
    }

    private void UpdateState()
    {
        if (FavoritesItems.Count == 0)
        {
            EmptyStateStackPanel.Visibility = Visibility.Visible;
            FavoritesGridView.Visibility = Visibility.Collapsed;
        }
        else
        {
            EmptyStateStackPanel.Visibility = Visibility.Collapsed;
            FavoritesGridView.Visibility = Visibility.Visible;
        }
    }
}
