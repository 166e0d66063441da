/*
 * Builds and shows a modal dialog where the user picks one icon from the merged catalog of stored
 * icon sources, and returns the chosen item or null. An IconPickerContext holds the controls and
 * the state its event handlers share: search text, selected icon, a confirmation flag and a
 * refresh flag. PickIconSourceAsync creates the controls, attaches the handlers, lays them out,
 * awaits ShowAsync and then reads those flags to decide what to return. When a refresh was
 * requested, LoadIconSourcesAsync re-imports the enabled sources and the method calls itself
 * again, so each refresh opens a new dialog.
 */
#pragma warning disable CS8601, CS8602, CS8604
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CatPawPlayer.WinUI.Models;
using App.Configuration;

namespace CatPawPlayer.WinUI.Pages
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// currentUrl seeds both the search box text and the initial selection. Returns null on an
        /// ordinary cancel.
        /// </summary>
        private async System.Threading.Tasks.Task<IconSourceItem?> PickIconSourceAsync(string currentUrl)
        {
            var picker = new IconPickerContext();
            picker.SearchText = currentUrl;
            var sourceConfigs = App.Settings.LoadIconSources();
            // The merged list is both the grid's ItemsSource and the base for the count text and
            // the filter entries.
            picker.IconItems = IconSourceCatalog.MergeIconSources(sourceConfigs);

            picker.SearchBox = new TextBox
            {
                PlaceholderText = Localization.IsEnglish ? "https://icon-url" : "https://图标地址",
                VerticalContentAlignment = VerticalAlignment.Center
            };

            picker.SourceFilterCombo = new ComboBox { Width = 140, VerticalAlignment = VerticalAlignment.Center };
            // The preselected first entry makes the filter start on it. One entry is then added
            // per distinct source name: items from sources A, A, B add entries A and B.
            picker.SourceFilterCombo.Items.Add(new ComboBoxItem { Content = Localization.IsEnglish ? "User" : "用户", IsSelected = true });
            var groups = picker.IconItems.Select(SelectorCache.Instance.GetIconSourceName).Distinct().ToList();
            foreach (var group in groups)
            {
                picker.SourceFilterCombo.Items.Add(new ComboBoxItem { Content = group });
            }

            picker.CountText = new TextBlock
            {
                Text = Localization.IsEnglish ? $"{picker.IconItems.Count} icons per page" : $"每页{picker.IconItems.Count}个图标",
                Style = Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("CaptionTextBlockStyle", out var capObj) && capObj is Microsoft.UI.Xaml.Style cStyle ? cStyle : null,
                Foreground = Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("TextFillColorSecondaryBrush", out var cfBrush) ? cfBrush as Microsoft.UI.Xaml.Media.Brush : null,
                VerticalAlignment = VerticalAlignment.Center
            };

            var refreshButton = new Button
            {
                Style = Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var rbObj) && rbObj is Microsoft.UI.Xaml.Style rbStyle ? rbStyle : null,
                HorizontalAlignment = HorizontalAlignment.Right,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        new FontIcon { Glyph = "\uE72C", FontSize = 13 },
                        new TextBlock { Text = Localization.IsEnglish ? "Refresh" : "刷新" }
                    }
                }
            };

            picker.IconGrid = new GridView
            {
                SelectionMode = ListViewSelectionMode.Single,
                IsItemClickEnabled = true,
                Height = 360,
                Width = 576,
                HorizontalAlignment = HorizontalAlignment.Center,
                ItemTemplate = Resources.TryGetValue("IconSourceItemTemplate", out var tplObj) ? tplObj as DataTemplate : null,
                ItemsSource = picker.IconItems
            };
            // With horizontal scrolling off, the fixed 576-pixel width makes items wrap into rows,
            // and only vertical scrolling remains.
            ScrollViewer.SetHorizontalScrollBarVisibility(picker.IconGrid, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(picker.IconGrid, ScrollBarVisibility.Auto);

            picker.EmptyText = new TextBlock
            {
                Text = Localization.IsEnglish ? "No icons available" : "暂无可用图标",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 40, 0, 0),
                Foreground = Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ErrorTextBrush", out var etObj) ? etObj as Microsoft.UI.Xaml.Media.Brush : null
            };

            // An icon is preselected only for a non-blank URL. The first item that MatchesIconUrl
            // accepts is selected and scrolled into view. With no match, nothing is selected.
            if (!string.IsNullOrWhiteSpace(picker.SearchText))
            {
                var selected = picker.IconItems.FirstOrDefault(picker.MatchesIconUrl);
                if (selected != null)
                {
                    picker.IconGrid.SelectedItem = selected;
                    picker.IconGrid.ScrollIntoView(selected);
                }
            }

            picker.SearchBox.TextChanged += picker.OnSearchTextChanged;
            picker.SourceFilterCombo.SelectionChanged += picker.OnSourceFilterChanged;
            // The dialog reference stays null until the dialog is built below, which happens
            // before ShowAsync, so the handlers can reach the dialog while it is open.
            picker.PickerDialog = null;
            // SelectedIcon starts as the preselected item, or null when none matched.
            picker.SelectedIcon = picker.IconGrid.SelectedItem as IconSourceItem;
            picker.IsConfirmed = false;
            picker.IconGrid.ItemClick += picker.OnIconClicked;
            picker.IconGrid.DoubleTapped += picker.OnIconDoubleTapped;
            picker.IsRefreshRequested = false;
            // The refresh button's handler sets IsRefreshRequested and hides the dialog; the
            // IsRefreshRequested branch at the end then reloads the sources and reopens the picker.
            refreshButton.Click += picker.OnRefreshClicked;

            // In both header rows the left control fills the star column, and the right control
            // takes only its own width.
            Grid.SetColumn(picker.SearchBox, 0);
            Grid.SetColumn(picker.SourceFilterCombo, 1);
            Grid.SetColumn(picker.CountText, 0);
            Grid.SetColumn(refreshButton, 1);

            var pickerContent = new StackPanel
            {
                Spacing = 12,
                Width = 620,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new Grid
                    {
                        ColumnSpacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                        Children =
                        {
                            picker.SearchBox,
                            picker.SourceFilterCombo
                        }
                    },
                    new Grid
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                        Children =
                        {
                            picker.CountText,
                            refreshButton
                        }
                    },
                    new Grid
                    {
                        Children =
                        {
                            picker.IconGrid,
                            picker.EmptyText
                        }
                    }
                }
            };

            picker.PickerDialog = new ContentDialog
            {
                Title = Localization.IsEnglish ? "Icon Source Selection" : "图标源选择",
                Content = pickerContent,
                PrimaryButtonText = Localization.IsEnglish ? "Confirm" : "确认",
                CloseButtonText = Localization.IsEnglish ? "Cancel" : "取消",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };
            // These resources raise the dialog's size limits so the 620-pixel content fits without
            // clipping.
            picker.PickerDialog.Resources["ContentDialogMaxWidth"] = 760.0;
            picker.PickerDialog.Resources["ContentDialogMaxHeight"] = 660.0;

            var result = await picker.PickerDialog.ShowAsync();
            // Primary means the Confirm button was pressed. IsConfirmed also lets a close started
            // by the context's own handlers count as confirmation.
            if (result == ContentDialogResult.Primary || picker.IsConfirmed)
            {
                // The grid's current selection wins. The icon recorded in the context is the
                // fallback when the grid has none.
                return (picker.IconGrid.SelectedItem as IconSourceItem) ?? picker.SelectedIcon;
            }

            // An ordinary cancel leaves IsRefreshRequested false and returns null; only the refresh
            // path falls through to reload.
            if (!picker.IsRefreshRequested)
            {
                return null;
            }

            await LoadIconSourcesAsync();
            // Passing the context's SearchText keeps what the user typed across the refresh. Each
            // refresh nests one more awaited call, and all of them return the final choice.
            return await PickIconSourceAsync(picker.SearchText);
        }

        /// <summary>
        /// Reads every enabled icon source again from its address or file and stores the icons it
        /// now lists; a source that cannot be read keeps its stored icons. The page's icon-source
        /// list, when one is shown, is then refilled from the stored sources.
        /// </summary>
        private async System.Threading.Tasks.Task LoadIconSourcesAsync()
        {
            // The sources are re-read from settings so each import starts from the stored name,
            // URL and enabled state.
            var sources = App.Settings.LoadIconSources();
            foreach (var source in sources)
            {
                // A disabled source or one without a URL is skipped and keeps its stored icons and
                // timestamp.
                if (!source.IsEnabled || string.IsNullOrWhiteSpace(source.Url)) continue;
                // The third tuple value is discarded, so a failed import gives the user no message
                // here.
                var (success, config, _) = await IconSourceCatalog.ImportIconSourceAsync(source.Name, source.Url);
                if (success && config != null)
                {
                    source.Icons = config.Icons;
                    // The local time is stamped only when an import succeeds, so LastUpdated shows
                    // the last successful refresh.
                    source.LastUpdated = DateTime.Now;
                    App.Settings.UpsertIconSource(source);
                }
            }

            // Clearing and re-adding keeps the same collection instance, so anything bound to it
            // sees the new contents. The list is loaded again after every upsert, so it reflects
            // the stored state.
            if (IconSourceItems != null)
            {
                IconSourceItems.Clear();
                foreach (var source in App.Settings.LoadIconSources())
                    IconSourceItems.Add(source);
            }
        }
    }
}
