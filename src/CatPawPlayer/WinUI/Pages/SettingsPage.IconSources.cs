/*
 * Builds the icon-source dialog in code and handles switching the active subscription and live
 * source on the settings page. ShowIconSourceDialogAsync loads the saved icon sources into one
 * observable collection that the AddIconSourceHandler, the page's IconSourceItems and the dialog's
 * ListView all share. It then assembles a header row, a card for the default icon source and the
 * list, and shows a ContentDialog that it stores on the handler. The two subscription handlers
 * ignore clicks on the active subscription or during a switch before calling
 * SwitchSubscriptionAsync. SelectLiveSourceAsync marks the chosen live source active before it
 * downloads and parses that source's playlist, then either saves the result or restores the
 * previously active id.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CatPawPlayer.WinUI.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Helpers;
using CatPawPlayer.WinUI.Langs;
using App.Configuration;

namespace CatPawPlayer.WinUI.Pages;


public sealed partial class SettingsPage : Page
{
    private async void ShowIconSourceDialogAsync(object sender, RoutedEventArgs e)
    {
        // A new handler and collection are created on every call, so each opening of the dialog
        // starts from the sources saved in settings at that moment.
        var handler = new AddIconSourceHandler();
        handler.Owner = this;
        // The list is wrapped in an ObservableCollection so a source that the add button imports
        // into the handler's collection shows up in the ListView at once.
        handler.IconConfigs = new ObservableCollection<IconSourceConfig>(App.Settings.LoadIconSources());
        // The page keeps a reference to the same collection as the handler, so removing or
        // reloading icon sources on the page also updates the list shown here.
        IconSourceItems = handler.IconConfigs;


        // The 620-pixel content width only fits because the dialog's maximum width is raised to
        // 760 further down.
        var content          = new StackPanel { Spacing = 14, Width = 620, HorizontalAlignment = HorizontalAlignment.Center };
        var descRow          = new Grid { ColumnSpacing = 16, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The star column takes whatever width the auto column leaves, so the description wraps
        // while the button keeps its natural size.
        descRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        descRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Each resource lookup falls back to null when the key is missing or holds another type,
        // and the control then keeps its default style or brush.
        var description = new TextBlock { Text     = Localization.IsEnglish ? Lang.Settings.icon_config_english_desc : Lang.Settings.icon_config_desc,
                                          Style    = Application.Current.Resources.TryGetValue(ResKeys.BodyTextStyle, out var s1) ? s1 as Style : null,
                                          Foreground = Application.Current.Resources.TryGetValue(ResKeys.TextSecondaryBrush, out var fg1) ? fg1 as Brush : null,
                                          TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(description, 0);
        descRow.Children.Add(description);
        // The button only gets its Click handler after the dialog content is built, just before
        // the dialog is created.
        var addIconSourceButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing     = 6,
                Children    =
                {
                    new FontIcon { Glyph = Lang.Auxx.mdi_reorder_horizontal, FontSize = 13 },
                    new TextBlock { Text = Localization.IsEnglish ? Lang.Settings.icon_config_english_drap_tip : Lang.Settings.icon_config_drap_tip }
                }
            },
            Style               = Application.Current.Resources.TryGetValue(ResKeys.AccentButtonStyle, out var rst) ? rst as Style : null,
            VerticalAlignment   = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding             = new Thickness(14, 6, 14, 6)
        };
        Grid.SetColumn(addIconSourceButton, 1);
        descRow.Children.Add(addIconSourceButton);
        content.Children.Add(descRow);


        // The default icon source is created fresh for the card and is not added to the shared
        // collection, so the ListView never shows it as a row.
        var defaultIconSource = IconSourceCatalog.CreateDefaultIconSource();
        // The primary brush on the border marks this card as the current gallery and sets it apart
        // from the list rows below.
        var currentBorder = new Border
        {
            Background   = Application.Current.Resources.TryGetValue(ResKeys.CardBackgroundBrush, out var s2) ? s2 as Brush : null,
            BorderBrush  = Application.Current.Resources.TryGetValue(ResKeys.PrimaryBrush, out var vb) ? vb as Brush : null,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding      = new Thickness(12, 10, 12, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // There are three columns: the icon at auto width, the name and caption stretching in the
        // middle, and the drag hint at auto width on the right.
        var currentGrid = new Grid { ColumnSpacing = 14 };
        currentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        currentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        currentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var currentIconIcon = new FontIcon { Glyph = Lang.Auxx.mdi_domain, FontSize = 20, Foreground = Application.Current.Resources.TryGetValue(ResKeys.AccentTitleBrush, out var fg2) ? fg2 as Brush : null, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(currentIconIcon, 0);
        currentGrid.Children.Add(currentIconIcon);

        var currentInfoStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var currentNameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        currentNameRow.Children.Add(new TextBlock { Text = defaultIconSource.Name,
                                                     Style = Application.Current.Resources.TryGetValue(ResKeys.NavigationItemTextStyle, out var s3) ? s3 as Style : null });
        var badge = new Border { Background = Application.Current.Resources.TryGetValue(ResKeys.AccentSubtleBrush, out var abg) ? abg as Brush : null,
                                  CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center };
        // The badge text is the icon count followed directly by a localized suffix, so a count of
        // 120 shows as "120" with that suffix appended and no separator.
        badge.Child = new TextBlock { Text = $"{defaultIconSource.IconCount}{Lang.Auxx.mdi_station_two_tv}",
                                       FontSize = 11, Foreground = Application.Current.Resources.TryGetValue(ResKeys.TextSecondaryBrush, out var badgeFg) ? badgeFg as Brush : null };
        currentNameRow.Children.Add(badge);
        currentInfoStack.Children.Add(currentNameRow);
        currentInfoStack.Children.Add(new TextBlock { Text = Lang.Auxx.mdi_current_gallery, Style = Application.Current.Resources.TryGetValue(ResKeys.BodyTextStyle, out var s4) ? s4 as Style : null,
                                                        Foreground = Application.Current.Resources.TryGetValue(ResKeys.TextSecondaryBrush, out var fg3) ? fg3 as Brush : null });
        Grid.SetColumn(currentInfoStack, 1);
        currentGrid.Children.Add(currentInfoStack);

        // The hint text is always taken from the Chinese resource, even when the other labels use
        // their English variants.
        var currentDragHint = new TextBlock { Text = Lang.Settings.icon_config_drag_hint, FontSize = 12,
                                               Foreground = Application.Current.Resources.TryGetValue(ResKeys.AccentTitleBrush, out var fg4) ? fg4 as Brush : null,
                                               VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 0, 4, 0) };
        Grid.SetColumn(currentDragHint, 2);
        currentGrid.Children.Add(currentDragHint);

        currentBorder.Child = currentGrid;
        content.Children.Add(currentBorder);


        // The template and item style come from the page's own Resources rather than the
        // application's. The 280-pixel maximum height makes a long list scroll inside the dialog
        // instead of stretching it.
        var iconList = new ListView
        {
            ItemsSource       = handler.IconConfigs,
            ItemTemplate      = Resources.TryGetValue(ResKeys.IconConfigItemTemplateKey, out var tpl) ? tpl as DataTemplate : null,
            ItemContainerStyle = Resources.TryGetValue(ResKeys.AccentListViewItemStyle, out var listViewStyle) ? listViewStyle as Style : null,
            SelectionMode      = ListViewSelectionMode.None,
            Padding            = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxHeight           = 280
        };
        content.Children.Add(iconList);

        // The header button opens the add-icon-source dialog; the dialog's own close button only
        // dismisses it.
        addIconSourceButton.Click += handler.OnAddIconSourceClicked;

        // A ContentDialog in WinUI 3 needs a XamlRoot to be shown, so it takes the page's root; it
        // is stored on the handler before it opens.
        handler.Dialog = new ContentDialog
        {
            Title           = Localization.IsEnglish ? Lang.Settings.icon_config_english_dialog_title : Lang.Settings.icon_config_dialog_title,
            Content         = content,
            CloseButtonText = Localization.IsEnglish ? Lang.Settings.icon_config_english_close : Lang.Settings.icon_config_close,
            XamlRoot        = XamlRoot
        };
        // The values are double literals, so the overriding resources are stored as doubles for
        // the dialog template's size limits.
        handler.Dialog.Resources[ResKeys.ContentDialogMaxWidth] = 760d;
        handler.Dialog.Resources[ResKeys.ContentDialogMaxHeight] = 660d;
        // The await ends when the dialog closes, and the dialog result is not read.
        await handler.Dialog.ShowAsync();
    }


    /// <summary>
    /// Only a RadioButton whose Tag is a SubscriptionItem is handled; any other sender does
    /// nothing.
    /// </summary>
    public async void OnSubscriptionRadioClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.RadioButton rb && rb.Tag is SubscriptionItem sub)
        {
            // Clicking the subscription that is already active leaves it checked and starts no
            // switch.
            if (sub.Url == App.ActiveSubUrl) { rb.IsChecked = true; return; }
            // While a switch is running, the check mark is reset to the item's real state, so the
            // UI never shows a subscription as chosen when its switch was ignored.
            if (IsSwitchingSubscription) { rb.IsChecked = sub.IsActive; return; }
            await SwitchSubscriptionAsync(sub.Url, sub.Name);
        }
    }

    private async void OnSubscriptionItemClickedAsync(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is SubscriptionItem sub)
        {
            // The list path skips the same cases as the radio path: re-selecting the active
            // subscription or clicking while a switch is in progress does nothing.
            if (sub.Url == App.ActiveSubUrl || IsSwitchingSubscription) return;
            await SwitchSubscriptionAsync(sub.Url, sub.Name);
        }
    }


    /// <summary>
    /// Requests made while a switch is running are ignored, and the info bar from any earlier
    /// switch is closed before the new one starts.
    /// </summary>
    private async Task SelectLiveSourceAsync(LiveSourceItem source)
    {
        // IsSwitchingLiveSource acts as a re-entrancy guard: a second switch requested while one is
        // in flight is dropped rather than queued, so two downloads never race to write the cache.
        if (IsSwitchingLiveSource) return;
        IsSwitchingLiveSource = true;
        LiveSourceInfoBar.IsOpen = false;

        // The id that was active beforehand is saved first, so both failure paths can put the
        // check marks back.
        var previousActiveId = App.Settings.GetActiveLiveSourceId();
        // The chosen source is marked active before anything is downloaded. For items A, B and C
        // with B chosen, only B ends up with IsActive set to true.
        foreach (var src in liveSourceItems)
            src.IsActive = src.Id == source.Id;

        ShowLiveInfoBar(
            Localization.IsEnglish ? Lang.Settings.live_source_switching_english_title : Lang.Settings.live_source_switching_title,
            Localization.IsEnglish
                ? Lang.Settings.live_source_switching_english_prefix + source.DisplayTitle + Lang.Settings.live_source_switching_english_suffix
                : Lang.Settings.live_source_switching_prefix + source.DisplayTitle + Lang.Settings.live_source_switching_suffix,
            InfoBarSeverity.Informational);

        // The outer try exists only for its finally, so IsSwitchingLiveSource is cleared on every
        // path, including the early return for an empty playlist and any exception raised inside
        // the catch.
        try
        {
            try
            {
                // The source text is fetched and parsed inside the inner try, so a download or
                // parse error reaches the catch below and triggers the rollback.
                var content = await GetSourceTextAsync(source.Url);
                var channels = PlaylistParser.ParsePlaylist(content);
                // An empty playlist counts as a failure: the check marks are restored and a
                // warning is shown, while the settings and the channel cache stay unchanged.
                if (channels.Count == 0)
                {
                    foreach (var src in liveSourceItems)
                        src.IsActive = src.Id == previousActiveId;
                    RefreshLiveSources();
                    ShowLiveInfoBar(
                        Localization.IsEnglish ? Lang.Settings.live_source_empty_english_title : Lang.Settings.live_source_empty_title,
                        Localization.IsEnglish
                            ? Lang.Settings.live_source_empty_english_prefix + source.DisplayTitle + Lang.Settings.live_source_empty_english_suffix
                            : Lang.Settings.live_source_empty_prefix + source.DisplayTitle + Lang.Settings.live_source_empty_suffix,
                        InfoBarSeverity.Warning);
                    return;
                }

                // Once the playlist has channels, the in-memory item gets the new count and the
                // local time of this update.
                source.ChannelCount = channels.Count;
                source.UpdatedAt = DateTime.Now;

                // The saved list is reloaded and matched by Id. If no saved entry has that Id, the
                // count and time are not saved, but the source still becomes the active one below.
                var savedSources = App.Settings.LoadLiveSources();
                var saved = savedSources.FirstOrDefault(s => s.Id == source.Id);
                if (saved != null)
                {
                    saved.ChannelCount = channels.Count;
                    saved.UpdatedAt = source.UpdatedAt;
                    App.Settings.SaveLiveSources(savedSources);
                }
                App.Settings.SetActiveLiveSourceId(source.Id);

                // The data directory is created if needed, because the cache write that follows
                // fails when the directory does not exist.
                if (!Directory.Exists(LocalDataStore.DataDirectory))
                    Directory.CreateDirectory(LocalDataStore.DataDirectory);
                // The parsed channels are written to the cache file as indented JSON, replacing
                // whatever the file held before.
                var json = JsonSerializer.Serialize(channels, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(CustomChannelsCacheFile, json);

                // The IPTV page is only asked to refresh when an instance exists; otherwise the
                // new cache is simply left on disk.
                IptvPage.Instance?.ScheduleRefresh();
                RefreshLiveSources();
                ShowLiveInfoBar(
                    Localization.IsEnglish ? Lang.Settings.live_source_loaded_english_title : Lang.Settings.live_source_loaded_title,
                    Localization.IsEnglish
                        ? $"{Lang.Settings.live_source_loaded_english_prefix}{source.DisplayTitle}{Lang.Settings.live_source_loaded_english_middle}{channels.Count}{Lang.Settings.live_source_loaded_english_suffix}"
                        : $"{Lang.Settings.live_source_loaded_prefix}{source.DisplayTitle}{Lang.Settings.live_source_loaded_middle}{channels.Count}{Lang.Settings.live_source_loaded_suffix}",
                    InfoBarSeverity.Success);
            }
            catch (Exception ex)
            {
                // Any exception from fetching, parsing, saving or writing ends here. The check
                // marks go back to the saved id, and the exception message is shown in an error
                // info bar.
                foreach (var src in liveSourceItems)
                    src.IsActive = src.Id == previousActiveId;
                RefreshLiveSources();
                ShowLiveInfoBar(
                    Localization.IsEnglish ? Lang.Settings.live_source_failed_english_title : Lang.Settings.live_source_failed_title,
                    Localization.IsEnglish
                        ? Lang.Settings.live_source_failed_english_prefix + ex.Message
                        : Lang.Settings.live_source_failed_prefix + ex.Message + Lang.Settings.live_source_failed_suffix,
                    InfoBarSeverity.Error);
            }
        }
        finally
        {
            // The guard is cleared here, so the next live source request is accepted after
            // success, an empty playlist or an error.
            IsSwitchingLiveSource = false;
        }
    }
}
