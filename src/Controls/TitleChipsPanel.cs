/*
 * Lays out a title and a chips element either side by side or one above the other. MeasureOverride
 * chooses the mode by measuring both children at unlimited width and stores the result in
 * IsStacked. ArrangeOverride reads that flag, so it relies on a measure pass having run first.
 * Only the first two children are measured and arranged here; with fewer than two, Panel's default
 * layout applies.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Alvavan.UI.Controls
{
    /// <summary>
    /// Two-child panel: tries a strict row (both at desired width) and falls back to a
    /// vertical stack ONLY when the pair doesn't fit.
    /// `IsStacked` is publicly readable so the view's bindings can stay declarative
    /// instead of recomputing a predicate the panel already knows.
    /// </summary>
    public class TitleChipsPanel : Panel
    {
        public static readonly StyledProperty<double> RowGapProperty =
            AvaloniaProperty.Register<TitleChipsPanel, double>(nameof(RowGap), 6);

        public double RowGap
        {
            get => GetValue(RowGapProperty);
            set => SetValue(RowGapProperty, value);
        }

        public bool IsStacked { get; private set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (Children.Count < 2)
                return base.MeasureOverride(availableSize);
            var title = Children[0];
            var chips = Children[1];
            // Infinite width yields each child's natural one-line width, which the fit test
            // compares. For example, a title of 120 plus chips of 90 gives 210, so with 200
            // available the pair stacks.
            title.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            chips.Measure(new Size(double.PositiveInfinity, availableSize.Height));

            double chipsWidth = chips.DesiredSize.Width;
            IsStacked = title.DesiredSize.Width + chipsWidth > availableSize.Width;
            if (!IsStacked)
                return new Size(title.DesiredSize.Width + chipsWidth,
                    Math.Max(title.DesiredSize.Height, chips.DesiredSize.Height));

            // In stacked mode both children are measured again at the real width so they can wrap
            // or shrink. The reported width is capped at the available width, and the height is
            // the two heights plus RowGap.
            chips.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            title.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            return new Size(Math.Min(availableSize.Width,
                    Math.Max(title.DesiredSize.Width, chips.DesiredSize.Width)),
                title.DesiredSize.Height + RowGap + chips.DesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Children.Count < 2)
                return base.ArrangeOverride(finalSize);
            var title = Children[0];
            var chips = Children[1];
            if (!IsStacked)
            {
                // Both children are centred vertically within the final height, which can be
                // taller than the measured row.
                double rowHeight = finalSize.Height;
                title.Arrange(new Rect(0, (rowHeight - title.DesiredSize.Height) / 2,
                    title.DesiredSize.Width, title.DesiredSize.Height));
                // Chips right-align within whatever width is left beside the title,
                // capped at their own desired width.
                double chipsWidth = Math.Min(chips.DesiredSize.Width,
                    Math.Max(0, finalSize.Width - title.DesiredSize.Width));
                chips.Arrange(new Rect(finalSize.Width - chipsWidth,
                    (rowHeight - chips.DesiredSize.Height) / 2,
                    chipsWidth, chips.DesiredSize.Height));
            }
            else
            {
                // Widths are limited to the final width, so a child wider than the panel gets no
                // more than the panel's width.
                title.Arrange(new Rect(0, 0,
                    Math.Min(finalSize.Width, title.DesiredSize.Width),
                    title.DesiredSize.Height));
                // The chips start below the title's measured height, with RowGap between them.
                double y = title.DesiredSize.Height + RowGap;
                chips.Arrange(new Rect(0, y,
                    Math.Min(finalSize.Width, chips.DesiredSize.Width),
                    chips.DesiredSize.Height));
            }
            return finalSize;
        }
    }
}
