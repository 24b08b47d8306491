/*
 * Lays out its children in one row with 12 between them, or stacks them with 4 between when more
 * than one visible child exists and the row is wider than the available width or any child is
 * taller than 1.5 line heights. Children with zero width or height take no space or spacing.
 * MeasureOverride decides the mode and stores it for ArrangeOverride, so arrange relies on a prior
 * measure.
 */
namespace Qualarix.Design.Controls;

public class BannerTextPanel : Panel
{
    /// <summary>
    /// Inherited, default 20; only used as the height threshold for the stacked decision.
    /// </summary>
    public static readonly DependencyProperty LineHeightProperty = DependencyProperty.Register(
        nameof(LineHeight), typeof(double), typeof(BannerTextPanel),
        new FrameworkPropertyMetadata(20d, FrameworkPropertyMetadataOptions.Inherits));

    public double LineHeight
    {
        get => (double)GetValue(LineHeightProperty);
        set => SetValue(LineHeightProperty, value);
    }

    private const double InlineSpacing = 12;
    private const double StackedSpacing = 4;
    private const double MultilineBottom = 4;

    /// <summary>
    /// Written by MeasureOverride and read by ArrangeOverride.
    /// </summary>
    private bool _stacked;

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0, maxWidth = 0, maxHeight = 0;
        int count = 0;

        foreach (UIElement child in InternalChildren)
        {
            child.Measure(availableSize);

            var desired = child.DesiredSize;
            if (desired.Width == 0 || desired.Height == 0) continue;

            // Both layouts are summed in one pass so either size can be returned once the mode is
            // chosen.
            width += desired.Width + (count > 0 ? InlineSpacing : 0);
            height += desired.Height + (count > 0 ? StackedSpacing : 0);
            maxWidth = Math.Max(maxWidth, desired.Width);
            maxHeight = Math.Max(maxHeight, desired.Height);
            count++;
        }

        // With LineHeight 20 the threshold is 30, so a 36-high child is tall.
        bool tall = maxHeight > LineHeight * 1.5;
        // A single child never stacks; with infinite available width only tallness can trigger
        // stacking.
        _stacked = count > 1 && (width > availableSize.Width || tall);

        // The 4 bottom padding also applies to a lone tall child that is not stacked.
        double tallPadding = _stacked || tall ? MultilineBottom : 0;

        // Example: children 100×20 and 80×20 in 150 wide give a row of 192, so they stack at 100 ×
        // (20+4+20+4) = 48.
        return _stacked ? new Size(maxWidth, height + tallPadding) : new Size(width, maxHeight + tallPadding);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double offset = 0;
        bool first = true;

        foreach (UIElement child in InternalChildren)
        {
            var desired = child.DesiredSize;
            if (desired.Width == 0 || desired.Height == 0)
            {
                // Hidden children still get an empty arrange rectangle.
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }

            if (_stacked)
            {
                offset += first ? 0 : StackedSpacing;
                // Stacked children are stretched to the full final width.
                child.Arrange(new Rect(0, offset, finalSize.Width, desired.Height));
                offset += desired.Height;
            }
            else
            {
                offset += first ? 0 : InlineSpacing;
                child.Arrange(new Rect(offset, 0, desired.Width, desired.Height));
                offset += desired.Width;
            }

            first = false;
        }

        return finalSize;
    }
}
