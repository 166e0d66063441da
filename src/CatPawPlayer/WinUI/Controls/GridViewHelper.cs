/*
 * Sizes GridView items so that whole columns fill the available width. ApplyAdaptiveItemSize first
 * settles on a width: an explicit override, the view itself, its parent, or the window minus an
 * estimated sidebar. It then finds the view's ItemsWrapGrid through GetItemsWrapGrid and
 * FindDescendant. From that width it derives the column count, item width and item height, and
 * writes them to the wrap grid only when they differ from what the grid already holds.
 */
using System;
using App.Configuration;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml.Media.Imaging;

namespace CatPawPlayer.WinUI.Controls
{
    public static class GridViewHelper
    {
        /// <summary>
        /// Depth-first pre-order search: returns the node itself if it matches, otherwise the first
        /// match among children in index order, or null.
        /// </summary>
        public static T? FindDescendant<T>(DependencyObject? o) where T : DependencyObject
        {
            if (o == null) return null;
            if (o is T wanted) return wanted;
            
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var result = FindDescendant<T>(VisualTreeHelper.GetChild(o, i));
                if (result != null) return result;
            }
            return null;
        }
        
        public static ItemsWrapGrid? GetItemsWrapGrid(GridView? gridView)
        {
            if (gridView == null) return null;
            
            // Fast path: ItemsPanelRoot is usually the ItemsWrapGrid
            if (gridView.ItemsPanelRoot is ItemsWrapGrid wrapGrid)
                return wrapGrid;

            // Fallback
            return FindDescendant<ItemsWrapGrid>(gridView);
        }
        
        public static void ApplyAdaptiveItemSize(GridView? gridView, ItemsWrapGrid? knownWrapGrid = null, double minWidth = 165, double aspectRatio = 1.5, bool force = false, double forceWidth = 0)
        {
            if (gridView == null) return;
            
            // A forceWidth of 100 or less, including the default 0, counts as unset, and any width
            // of 100 or less is treated as not yet laid out.
            double width = forceWidth > 100 ? forceWidth : gridView.ActualWidth;
            if (width <= 100) 
            {
                if (gridView.Parent is FrameworkElement parent && parent.ActualWidth > 100)
                {
                    width = parent.ActualWidth;
                }
                else if (gridView.XamlRoot != null)
                {
                    if (gridView.XamlRoot.Size.Width > 100)
                    {
                        double rootWidth = gridView.XamlRoot.Size.Width;
                        double sidebarWidth = 0;
                        
                        if (MainWindow.Instance != null && MainWindow.Instance.IsSidebarActive)
                        {
                            // Example: a 1200-wide root with the pane open gives 1200 − 220 − 48 =
                            // 932.
                            sidebarWidth = MainWindow.Instance.IsSidebarPaneOpen ? 220 : 48;
                        }
                        
                        width = Math.Max(100, rootWidth - sidebarWidth - 48);
                    }
                }
            }
            
            if (width <= 100) return;

            // Grid Search
            ItemsWrapGrid? wrapGrid = knownWrapGrid ?? GetItemsWrapGrid(gridView);

            if (wrapGrid == null) return;

            // Math
            double availableWidth = Math.Max(100, width - 4);
            // At least two columns, even below 2 × minWidth. Example: width 800 gives
            // availableWidth 796, floor(796 / 165) = 4 columns, itemWidth 199.0 and itemHeight
            // floor(298.5) = 298; width 500 gives 3 columns of 165.3 (495.9 total).
            int columns = Math.Max(2, (int)Math.Floor(availableWidth / minWidth));
            double itemWidth = Math.Floor((availableWidth / columns) * 10) / 10.0;
            // Steps down 0.1 at a time while rounding still leaves the row wider than
            // availableWidth, but never below 50.
            for (; (itemWidth * columns) > availableWidth && itemWidth > 50; itemWidth -= 0.1) ;
            double itemHeight = Math.Floor(itemWidth * aspectRatio);

            // Writes only when forced, still unset (NaN), the column count changed, or a size
            // moved by more than 0.2, so repeated calls at an unchanged width cause no extra
            // measure passes.
            if (force || double.IsNaN(wrapGrid.ItemWidth) || double.IsNaN(wrapGrid.ItemHeight) || 
                wrapGrid.MaximumRowsOrColumns != columns || 
                Math.Abs(wrapGrid.ItemWidth - itemWidth) > 0.2 || 
                Math.Abs(wrapGrid.ItemHeight - itemHeight) > 0.2)
            {
                wrapGrid.MaximumRowsOrColumns = columns;
                wrapGrid.ItemWidth = itemWidth;
                wrapGrid.ItemHeight = itemHeight;
                wrapGrid.InvalidateMeasure();
                gridView.InvalidateMeasure();
            }
        }
    }
}
