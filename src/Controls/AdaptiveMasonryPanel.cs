/*
 * Lays out children in fixed-width columns, placing each child in order into the currently
 * shortest column. Measure and arrange run the same CalculateLayout pass. Measure sizes each child
 * at ItemWidth with unlimited height and reports the tallest column. Arrange reuses each child's
 * DesiredSize to place it. The column count follows the available width, and changing ItemWidth or
 * either spacing triggers a new measure.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyteVel.Controls;

public sealed class AdaptiveMasonryPanel : Panel
{
    public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register(
        nameof(ItemWidth),
        typeof(double),
        typeof(AdaptiveMasonryPanel),
        new FrameworkPropertyMetadata(248d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty HorizontalSpacingProperty = DependencyProperty.Register(
        nameof(HorizontalSpacing),
        typeof(double),
        typeof(AdaptiveMasonryPanel),
        new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty VerticalSpacingProperty = DependencyProperty.Register(
        nameof(VerticalSpacing),
        typeof(double),
        typeof(AdaptiveMasonryPanel),
        new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    public double HorizontalSpacing
    {
        get => (double)GetValue(HorizontalSpacingProperty);
        set => SetValue(HorizontalSpacingProperty, value);
    }

    public double VerticalSpacing
    {
        get => (double)GetValue(VerticalSpacingProperty);
        set => SetValue(VerticalSpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var panelWidth = ResolvePanelWidth(availableSize.Width);
        var layout = CalculateLayout(panelWidth, measureChildren: true);
        return new Size(panelWidth, layout.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var panelWidth = ResolvePanelWidth(finalSize.Width);
        var layout = CalculateLayout(panelWidth, measureChildren: false);

        foreach (var item in layout.Items)
        {
            // Every child is forced to ItemWidth, whatever width it asked for; its height is its
            // measured height.
            item.Element.Arrange(new Rect(item.X, item.Y, ItemWidth, item.Height));
        }

        return new Size(panelWidth, layout.Height);
    }

    /// <summary>
    /// An infinite, NaN or non-positive width falls back to the larger of ItemWidth and the current
    /// ActualWidth, so at least one column fits.
    /// </summary>
    private double ResolvePanelWidth(double width)
    {
        if (!double.IsNaN(width) && !double.IsInfinity(width) && width > 0)
        {
            return width;
        }

        return Math.Max(ItemWidth, ActualWidth);
    }

    private MasonryLayout CalculateLayout(double panelWidth, bool measureChildren)
    {
        // The column count is how many item-plus-gap slots fit, with no gap after the last item.
        // E.g. width 800, ItemWidth 248 and spacing 16 give floor(816 / 264) = 3 columns.
        var effectiveWidth = Math.Max(panelWidth, ItemWidth);
        var maxColumns = Math.Max(1, (int)Math.Floor((effectiveWidth + HorizontalSpacing) / (ItemWidth + HorizontalSpacing)));
        var columnHeights = new double[maxColumns];
        var items = new List<MasonryItem>(InternalChildren.Count);

        foreach (UIElement child in InternalChildren)
        {
            // Children that are not FrameworkElements are skipped and never measured or arranged.
            if (child is not FrameworkElement element)
            {
                continue;
            }

            if (measureChildren)
            {
                // Infinite height lets each child report its natural height for the fixed column
                // width.
                element.Measure(new Size(ItemWidth, double.PositiveInfinity));
            }

            var desiredHeight = element.DesiredSize.Height;
            // The comparison is strict, so ties go to the leftmost column and the first row fills
            // from left to right.
            var columnIndex = GetShortestColumnIndex(columnHeights);
            var x = columnIndex * (ItemWidth + HorizontalSpacing);
            var y = columnHeights[columnIndex];

            items.Add(new MasonryItem(element, x, y, desiredHeight));
            columnHeights[columnIndex] += desiredHeight + VerticalSpacing;
        }

        // Each column total ends with one extra VerticalSpacing, which is removed once from the
        // tallest. E.g. items of 100 and 50 in one column with spacing 16 give 182 - 16 = 166.
        // With no children, Max clamps the result to 0.
        var totalHeight = columnHeights.Length == 0
            ? 0
            : Math.Max(0, columnHeights.Max() - VerticalSpacing);

        return new MasonryLayout(items, totalHeight);
    }

    /// <summary>
    /// Linear scan for the lowest height. The first read needs at least one column, which
    /// CalculateLayout ensures by using at least one column.
    /// </summary>
    private static int GetShortestColumnIndex(IReadOnlyList<double> columnHeights)
    {
        var index = 0;
        var shortest = columnHeights[0];

        for (var i = 1; i < columnHeights.Count; i++)
        {
            if (columnHeights[i] < shortest)
            {
                shortest = columnHeights[i];
                index = i;
            }
        }

        return index;
    }

    private sealed record MasonryItem(FrameworkElement Element, double X, double Y, double Height);

    private sealed record MasonryLayout(IReadOnlyList<MasonryItem> Items, double Height);
}
