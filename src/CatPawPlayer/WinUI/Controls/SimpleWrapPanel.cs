using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace CatPawPlayer.WinUI.Controls
{
    /// <summary>
    /// Lays its children out left to right and starts a new row when the next child no longer fits
    /// the available width. Used for the filter chips of the category page.
    /// </summary>
    public class SimpleWrapPanel : Panel
    {
        private double _horizontalSpacing;
        private double _verticalSpacing;

        public double HorizontalSpacing
        {
            get => _horizontalSpacing;
            set { _horizontalSpacing = value; InvalidateMeasure(); }
        }

        public double VerticalSpacing
        {
            get => _verticalSpacing;
            set { _verticalSpacing = value; InvalidateMeasure(); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var child in Children)
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            return Layout(availableSize.Width, false);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Layout(finalSize.Width, true);
            return finalSize;
        }

        /// <summary>Places (or only measures) the rows and returns the size they take.</summary>
        private Size Layout(double maxWidth, bool arrange)
        {
            double x = 0, y = 0, rowHeight = 0, width = 0;
            foreach (var child in Children)
            {
                var size = child.DesiredSize;
                // A child wider than the row still gets a row of its own.
                if (x > 0 && x + size.Width > maxWidth)
                {
                    x = 0;
                    y += rowHeight + VerticalSpacing;
                    rowHeight = 0;
                }
                if (arrange) child.Arrange(new Rect(x, y, size.Width, size.Height));
                x += size.Width + HorizontalSpacing;
                width = Math.Max(width, x - HorizontalSpacing);
                rowHeight = Math.Max(rowHeight, size.Height);
            }
            return new Size(width, y + rowHeight);
        }
    }
}
