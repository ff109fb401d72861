/*
 * Draws a row of evenly spaced, rounded segments, one for each ChunkViewModel in the bound Chunks
 * collection. Setting Chunks, or a change notification from that collection, turns the items into
 * a cached list of brushes. Render reads only that cache, so drawing never walks the live
 * collection.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alvavan.UI.ViewModels;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Alvavan.UI.Controls
{
    public sealed class ChunkBar : Control
    {
        /// <summary>
        /// Each segment starts this far past the left edge of its slot. Because a segment is Radius
        /// narrower than its slot, this centres a 1.5-wide gap between neighbouring segments.
        /// </summary>
        private const double Inset = 0.75;
        private const double Radius = 1.5;

        public static readonly StyledProperty<IEnumerable?> ChunksProperty =
            AvaloniaProperty.Register<ChunkBar, IEnumerable?>(nameof(Chunks));

        public IEnumerable? Chunks
        {
            get => GetValue(ChunksProperty);
            set => SetValue(ChunksProperty, value);
        }

        static ChunkBar()
            => AffectsRender<ChunkBar>(ChunksProperty);

        // Watches the bound collection so the bar rebuilds when chunks change,
        // not only when ChunksProperty itself is set again.
        private void Rebind(IEnumerable? chunks)
        {
            // The previous collection is unhooked first, so a replaced collection stops triggering
            // rebuilds and redraws of this bar.
            if (_watched is not null)
            {
                _watched.CollectionChanged -= OnChunksChanged;
                _watched = null;
            }
            if (chunks is INotifyCollectionChanged incc)
            {
                _watched = incc;
                incc.CollectionChanged += OnChunksChanged;
            }
            Flatten(chunks);
        }
        private INotifyCollectionChanged? _watched;

        private void OnChunksChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Every kind of change rebuilds the whole cache from the current Chunks rather than
            // patching it. InvalidateVisual is needed here because AffectsRender only reacts when
            // the property itself is set.
            Flatten(Chunks);
            InvalidateVisual();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ChunksProperty)
                Rebind(change.GetNewValue<IEnumerable?>());
        }

        // Copy each cell's brush/opacity before drawing.
        private readonly List<ImmutableSolidColorBrush> _brushes = new();

        private void Flatten(IEnumerable? chunks)
        {
            _brushes.Clear();
            if (chunks is null)
                return;
            foreach (var item in chunks)
            {
                // Items that are not ChunkViewModel are skipped, so there can be fewer segments
                // than collection items. A Fill that is not a solid brush becomes transparent, and
                // opacity is clamped into 0..1.
                if (item is not ChunkViewModel cell)
                    continue;
                var color = (cell.Fill as ISolidColorBrush)?.Color ?? Colors.Transparent;
                _brushes.Add(new ImmutableSolidColorBrush(
                    color, Math.Clamp(cell.FillOpacity, 0d, 1d)));
            }
        }

        public override void Render(DrawingContext context)
        {
            int count = _brushes.Count;
            double width = Bounds.Width, height = Bounds.Height;
            if (count == 0 || width <= 0 || height <= 0)
                return;

            // Evenly divided segments with small gaps and rounded ends,
            // not a continuous bar that fills.
            double step = width / count;
            // For width 100 and 4 chunks, step is 25 and each segment is 23.5 wide, starting at x
            // 0.75, 25.75, 50.75 and 75.75. When step is 1.5 or less, nothing is drawn.
            double segment = step - Radius;
            if (segment <= 0)
                return;
            // The corner radius is capped at half the smaller of segment width and height. For
            // example, height 2 gives radius 1, so the rounded corners never exceed the segment.
            double radius = Math.Min(Radius, Math.Min(segment, height) / 2);

            for (int i = 0; i < count; i++)
            {
                var segmentRect = new Rect(i * step + Inset, 0, segment, height);
                context.DrawRectangle(_brushes[i], null,
                    new RoundedRect(segmentRect, radius));
            }
        }
    }
}
