/*
 * Runs the search page: a query is stored in history, each searchable site becomes a source tab,
 * and an aggregate search returns per-site result batches through a callback. Each batch is posted
 * to the UI dispatcher. There it is stored per site, merged into a master list ordered by site
 * position, and added to the visible collection if the selected tab wants it. Switching tabs
 * rebuilds the visible collection from the master list or the per-site store. Every search
 * replaces the cancellation source, so batches from an older query are dropped.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.UI;

namespace CatPawPlayer.WinUI.Pages;

public sealed partial class SearchPage : Page
{
    /// <summary>
    /// In-memory search history, reloaded from settings on every Loaded event and handed to the
    /// settings add and remove calls.
    /// </summary>
    private readonly List<string> _history = [];
    /// <summary>
    /// Bound to ResultsList in OnLoaded; holds the items of the selected tab only.
    /// </summary>
    private readonly ObservableCollection<VodItem> _results = [];
    private readonly ObservableCollection<SearchSourceTabItem> _sources = [];
    /// <summary>
    /// Every result of the current query, kept grouped by ascending SiteOrder through InsertSorted;
    /// the all tab reads from here.
    /// </summary>
    private readonly List<VodItem> _all = [];
    /// <summary>
    /// Results per site key, appended in arrival order, which OnSourceChanged reads when a single
    /// site's tab is selected.
    /// </summary>
    private readonly Dictionary<string, List<VodItem>> _siteResults = new();
    /// <summary>
    /// Compared in OnNavigatedTo to skip repeat searches, and reused in the empty-state text built
    /// by OnSourceChanged.
    /// </summary>
    private string _lastQuery;
    /// <summary>
    /// Replaced on each search; cancelling the old one makes its pending callbacks return without
    /// touching the collections.
    /// </summary>
    private CancellationTokenSource _cts;

    public SearchPage()
    {
        InitializeComponent();
        // A required cache mode keeps this instance across navigation, so the early return for
        // back navigation in OnNavigatedTo still finds the earlier results.
        NavigationCacheMode = NavigationCacheMode.Required;
        Localization.LanguageChanged += OnLanguageChanged;
        ApplyTexts();
        Loaded += OnLoaded;
    }

    private void OnLanguageChanged()
    {
        // The texts are updated through the page's dispatcher queue rather than directly in the
        // event handler.
        DispatcherQueue.TryEnqueue(ApplyTexts);
    }

    private void ApplyTexts()
    {
        SearchBox.PlaceholderText = Localization.Translate(Resources2.LocalizedStrings.je());
        HistoryTitle.Text = Localization.Translate(Resources2.LocalizedStrings.jg());
        ClearHistoryText.Text = Localization.IsEnglish ? Resources2.LocalizedStrings.uM() : Resources2.LocalizedStrings.ul();
        EmptyText.Text = Localization.IsEnglish ? Resources2.LocalizedStrings.uN() : Resources2.LocalizedStrings.um();
        SourcesTitle.Text = Localization.IsEnglish ? Resources2.LocalizedStrings.uO() : Resources2.LocalizedStrings.un();
        EmptyHint.Text = Localization.IsEnglish ? Resources2.LocalizedStrings.uP() : Resources2.LocalizedStrings.uo();
        // The all tab gets its name once, when SearchAsync creates it, so a language switch has to
        // rename it here; it is found by the key SearchAsync gives it.
        var current = _sources.FirstOrDefault(x => x.Key == Resources2.LocalizedStrings.Nj());
        if (current != null)
        {
            current.Name = Localization.IsEnglish ? Resources2.LocalizedStrings.lH() : Resources2.LocalizedStrings.bg();
        }
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Going back returns to the cached page, and returning here leaves its existing results
        // untouched instead of searching again.
        if (e.NavigationMode == NavigationMode.Back)
        {
            return;
        }

        // Runs again only for a new query or when nothing is stored; passing the same query after
        // a search with no results runs it again.
        if (e.Parameter is string query && !string.IsNullOrWhiteSpace(query) && (query != _lastQuery || _all.Count == 0))
        {
            SearchBox.Text = query;
            await SearchAsync(query);
        }
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _history.Clear();
        _history.AddRange(App.Settings.LoadSearchHistory());
        RenderHistory();
        // The ItemsSource is set only on the first load, so reloading the cached page does not
        // rebind the lists.
        if (ResultsList.ItemsSource == null)
        {
            ResultsList.ItemsSource = _results;
        }

        if (SourceTabs.ItemsSource == null)
        {
            SourceTabs.ItemsSource = _sources;
        }

        UpdateResultsLayout();
    }

    /// <summary>
    /// Rebuilds every chip from scratch and shows at most the first 15 history entries; the grid is
    /// collapsed when the history is empty.
    /// </summary>
    private void RenderHistory()
    {
        HistoryPanel.Children.Clear();
        if (_history.Count == 0)
        {
            HistoryGrid.Visibility = Visibility.Collapsed;
            return;
        }

        HistoryGrid.Visibility = Visibility.Visible;
        foreach (var word in _history.Take(15))
        {
            var chip = new Border
            {
                Background = (Brush)Application.Current.Resources[Resources2.LocalizedStrings.up()],
                BorderBrush = (Brush)Application.Current.Resources[Resources2.LocalizedStrings.SV()],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center
            };

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };

            var use = new Button
            {
                Content = word,
                Style = (Style)Application.Current.Resources[Resources2.LocalizedStrings.rE()],
                Padding = new Thickness(0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The C# foreach variable is new on each pass, so each chip's handler searches for its
            // own word.
            use.Click += async (_, _) => await UseHistoryAsync(word);
            row.Children.Add(use);

            var remove = new Button
            {
                Content = new FontIcon { Glyph = Resources2.LocalizedStrings.uQ(), FontSize = 10, Foreground = (Brush)Application.Current.Resources[Resources2.LocalizedStrings.uq()] },
                Style = (Style)Application.Current.Resources[Resources2.LocalizedStrings.rE()],
                Padding = new Thickness(2),
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTipService.SetToolTip(remove, Resources2.LocalizedStrings.uR());
            remove.Click += (_, _) =>
            {
                // Passes the in-memory list together with the word, then redraws so the panel
                // matches the list.
                App.Settings.RemoveSearchHistory(word, _history);
                RenderHistory();
            };
            row.Children.Add(remove);

            chip.Child = row;
            HistoryPanel.Children.Add(chip);
        }
    }

    private void OnSuggestionsChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing refreshes the suggestions; setting SearchBox.Text from code, as
        // SearchAsync's callers do, does not.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }

        var query = sender.Text.Trim();
        if (string.IsNullOrEmpty(query))
        {
            // An empty box offers the first eight history entries.
            sender.ItemsSource = _history.Take(8).ToList();
            return;
        }

        // Matches by case-insensitive substring, so "man" suggests "Batman"; the list is capped at
        // eight.
        var items = _history
            .Where(x => x.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .ToList();
        sender.ItemsSource = items;
    }

    private async void OnQuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // QueryText may be null, so the trim is null-conditional and the whitespace check also
        // rejects null.
        var query = args.QueryText?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            return;
        }

        await SearchAsync(query);
    }

    private async void OnSuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is string query)
        {
            sender.Text = query;
            await SearchAsync(query);
        }
    }

    private async Task UseHistoryAsync(string word)
    {
        SearchBox.Text = word;
        await SearchAsync(word);
    }

    private async Task SearchAsync(string query)
    {
        try
        {
            _lastQuery = query;
            // Cancel the previous search before its batches can mix into the cleared collections.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            // The token is captured locally so that each callback checks its own search's token,
            // not whichever source _cts holds later.
            var cancellationToken = _cts.Token;
            App.Settings.AddSearchHistory(query, _history);
            RenderHistory();

            LoadingRing.Visibility = Visibility.Visible;
            LoadingPanel.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;
            ResultsBorder.Visibility = Visibility.Visible;
            // All four stores are cleared before the all tab is added, so that tab is always first
            // in _sources.
            _all.Clear();
            _siteResults.Clear();
            _results.Clear();
            _sources.Clear();
            var allTab = new SearchSourceTabItem { Key = Resources2.LocalizedStrings.Nj(), Name = Localization.IsEnglish ? Resources2.LocalizedStrings.lH() : Resources2.LocalizedStrings.bg(), Count = 0 };
            _sources.Add(allTab);
            // Selecting the all tab makes incoming batches take the sorted-insert path into
            // _results.
            SourceTabs.SelectedItem = allTab;
            // Keys are compared case-insensitively against these excluded site keys.
            var skipSites = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Resources2.LocalizedStrings.xg(), Resources2.LocalizedStrings.xH(), Resources2.LocalizedStrings.xh(), Resources2.LocalizedStrings.xI(), Resources2.LocalizedStrings.xi(), Resources2.LocalizedStrings.xJ(), Resources2.LocalizedStrings.ar(), Resources2.LocalizedStrings.rI(), Resources2.LocalizedStrings.rH(), Resources2.LocalizedStrings.xj(), Resources2.LocalizedStrings.xK() };
            var searchSites = App.Sites.Where(site => !skipSites.Contains(site.Key) && site.Searchable != 0 && !site.Key.Contains(Resources2.LocalizedStrings.ar()) && !site.Name.Contains(Resources2.LocalizedStrings.aS())).ToList();
            foreach (var site in searchSites)
            {
                _sources.Add(new SearchSourceTabItem
                {
                    Key = site.Key,
                    Name = site.CleanName,
                    Icon = site.Icon,
                    Count = 0
                });
            }
            // When there is nothing to search, the page shows an empty state at once; the finally
            // block still runs and hides the loading indicators.
            if (App.Sites.Count == 0 || searchSites.Count == 0)
            {
                LoadingRing.Visibility = Visibility.Collapsed;
                LoadingPanel.Visibility = Visibility.Collapsed;
                ResultsBorder.Visibility = Visibility.Collapsed;
                EmptyText.Text = Resources2.LocalizedStrings.acb();
                EmptyState.Visibility = Visibility.Visible;
                return;
            }
            // Maps each site key to its position in searchSites, e.g. the third site maps to 2.
            // This is the fallback order when a result has no order of its own.
            var siteOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < searchSites.Count; i++)
            {
                siteOrder[searchSites[i].Key] = i;
            }
            // Counts the items placed on the page; only the dispatched callbacks change it.
            var total = 0;

            await App.CatVod.SearchAggregateAsync(App.Sites, query, result =>
            {
                // Cancelled or empty batches are dropped before anything is posted to the UI
                // thread.
                if (cancellationToken.IsCancellationRequested || result.List.Count == 0)
                {
                    return;
                }

                DispatcherQueue.TryEnqueue(() =>
                {
                    // Checked again because a newer search may start between queuing this work and
                    // running it.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // A SiteOrder of int.MaxValue means none was given. For example, with key "b"
                    // at index 2 in searchSites the batch gets order 2, and an unknown key keeps
                    // int.MaxValue, sorting after every known site.
                    var siteOrderIndex = result.SiteOrder != int.MaxValue
                        ? result.SiteOrder
                        : siteOrder.TryGetValue(result.SiteKey, out var index) ? index : int.MaxValue;
                    foreach (var item in result.List)
                    {
                        item.SiteOrder = siteOrderIndex;
                        // Keeps any Site an item already has and fills in only missing ones from
                        // the filtered site list.
                        item.Site ??= searchSites.FirstOrDefault(s => s.Key == result.SiteKey);
                    }

                    if (_siteResults.TryGetValue(result.SiteKey, out var sourceItems))
                    {
                        sourceItems.AddRange(result.List);
                    }
                    else
                    {
                        _siteResults[result.SiteKey] = new List<VodItem>(result.List);
                    }
                    // The master list is always kept sorted, whatever tab is selected, so
                    // switching to the all tab later shows ordered results.
                    InsertSorted(_all, result.List, siteOrderIndex);
                    allTab.Count = _all.Count;
                    // A batch from a site with no tab gets a new tab appended, named from the
                    // result and starting at the batch's size.
                    var tab = _sources.FirstOrDefault(x => x.Key == result.SiteKey);
                    if (tab != null)
                    {
                        tab.Count += result.List.Count;
                    }
                    else
                    {
                        tab = new SearchSourceTabItem
                        {
                            Key = result.SiteKey,
                            Name = result.SiteName,
                            Count = result.List.Count
                        };
                        _sources.Add(tab);
                    }

                    var selectedTab = SourceTabs.SelectedItem as SearchSourceTabItem;
                    // With no selection or the all tab, the batch is merged in order. The matching
                    // site's tab gets it appended at the end. Any other tab's view is left alone.
                    if (selectedTab == null || selectedTab.Key == Resources2.LocalizedStrings.Nj())
                    {
                        InsertSorted(_results, result.List, siteOrderIndex);
                    }
                    else if (selectedTab.Key == result.SiteKey)
                    {
                        foreach (var item in result.List)
                        {
                            _results.Add(item);
                        }
                    }
                    total += result.List.Count;
                    // The loading panel hides as soon as anything arrives, while the ring stays
                    // visible until the finally block.
                    if (total > 0)
                    {
                        LoadingPanel.Visibility = Visibility.Collapsed;
                        EmptyState.Visibility = Visibility.Collapsed;
                    }
                });
            }, cancellationToken);
            // Checked after the aggregate search completes; the text embeds the query.
            if (total == 0 && _all.Count == 0)
            {
                EmptyText.Text = Localization.IsEnglish
                    ? Resources2.LocalizedStrings.uT() + query + Resources2.LocalizedStrings.If()
                    : Resources2.LocalizedStrings.uU() + query + Resources2.LocalizedStrings.us();
                EmptyState.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // An error message replaces the results only when none were shown, so a late failure
            // keeps the items already found.
            if (_all.Count == 0)
            {
                EmptyText.Text = Resources2.LocalizedStrings.aCW() + ex.Message;
                EmptyState.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // Hiding the ring here also tells OnSourceChanged that no search is running anymore.
            LoadingRing.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void OnSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SourceTabs.SelectedItem is not SearchSourceTabItem selected)
        {
            return;
        }

        // The visible collection is rebuilt in full from the master list or the site's stored
        // batches; a tab with no stored results ends up empty.
        _results.Clear();
        if (selected.Key == Resources2.LocalizedStrings.Nj())
        {
            foreach (var item in _all)
            {
                _results.Add(item);
            }
        }
        else if (_siteResults.TryGetValue(selected.Key, out var sourceItems))
        {
            foreach (var item in sourceItems)
            {
                _results.Add(item);
            }
        }

        if (_results.Count > 0)
        {
            EmptyState.Visibility = Visibility.Collapsed;
            // Scrolls back to the top so a new tab does not open at the previous scroll position.
            ResultsList.ScrollIntoView(_results[0]);
        }
        else if (LoadingRing.Visibility != Visibility.Visible)
        {
            // The all tab's message names only the query; a site tab's message also names the
            // site.
            var query = selected.Key == Resources2.LocalizedStrings.Nj()
                ? (Localization.IsEnglish
                    ? Resources2.LocalizedStrings.uT() + _lastQuery + Resources2.LocalizedStrings.If()
                    : Resources2.LocalizedStrings.uU() + _lastQuery + Resources2.LocalizedStrings.us())
                : (Localization.IsEnglish
                    ? Resources2.LocalizedStrings.uT() + _lastQuery + Resources2.LocalizedStrings.ut() + selected.Name
                    : $"{Resources2.LocalizedStrings.ur()}{selected.Name}{Resources2.LocalizedStrings.uS()}{_lastQuery}{Resources2.LocalizedStrings.us()}");
            EmptyText.Text = query;
            EmptyState.Visibility = Visibility.Visible;
        }
        else
        {
            EmptyState.Visibility = Visibility.Collapsed;
        }
    }

    private void OnResultsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResultsLayout();
    }

    private void UpdateResultsLayout()
    {
        // ItemsPanelRoot exists only after the list is laid out, which is why this runs both on
        // load and on size changes.
        if (ResultsList is not null && ResultsList.ItemsPanelRoot is ItemsWrapGrid grid)
        {
            // Every result card gets a fixed cell size of 144 by 228.
            grid.ItemWidth = 144;
            grid.ItemHeight = 228;
        }
    }

    private void OnClearHistory(object sender, RoutedEventArgs e)
    {
        _history.Clear();
        // Saving the emptied list clears the stored history too, not just the chips.
        App.Settings.SaveSearchHistory(_history);
        RenderHistory();
    }

    private void OnResultClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is VodItem item)
        {
            OpenDetail(item);
        }
    }

    private void OnDetailClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: VodItem item })
        {
            OpenDetail(item);
        }
    }

    private void OpenDetail(VodItem item)
    {
        // Uses the site attached during the search, then a lookup by the item's site key, and
        // finally the active site. Navigation is skipped only if all three are null.
        var site = item.Site ?? App.Sites.FirstOrDefault(x => x.Key == item.SiteKey) ?? App.ActiveSite;
        if (site != null)
        {
            // The item and its site are passed to DetailPage together as one tuple parameter.
            Frame.Navigate(typeof(DetailPage), (item, site));
        }
    }

    /// <summary>
    /// Inserts the batch as one block before the first item with a greater SiteOrder, or at the
    /// end. With orders [0,0,2] and siteOrder 1 the block goes in at index 2, giving [0,0,1…,2].
    /// Equal orders land after the existing ones.
    /// </summary>
    private static void InsertSorted(List<VodItem> target, List<VodItem> source, int siteOrder)
    {
        var index = target.Count;
        for (var i = 0; i < target.Count; i++)
        {
            if (target[i].SiteOrder > siteOrder)
            {
                index = i;
                break;
            }
        }

        target.InsertRange(index, source);
    }

    /// <summary>
    /// Same search for the insert point as the list overload. Items are inserted one at a time at
    /// index + i, which keeps the batch's own order, and each insert raises its own change
    /// notification for the bound list.
    /// </summary>
    private static void InsertSorted(ObservableCollection<VodItem> target, List<VodItem> source, int siteOrder)
    {
        var index = target.Count;
        for (var i = 0; i < target.Count; i++)
        {
            if (target[i].SiteOrder > siteOrder)
            {
                index = i;
                break;
            }
        }

        for (var i = 0; i < source.Count; i++)
        {
            target.Insert(index + i, source[i]);
        }
    }
}
