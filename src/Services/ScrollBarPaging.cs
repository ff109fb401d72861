using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Alvavan.UI.Services;

/// <summary>
/// Pure paged-jump math and the hit test, testable without an Avalonia runtime.
/// </summary>
public static class ScrollBarPaging
{
    /// <summary>
    /// Slack across the bar for the lane hit test. Across-axis only; along-axis
    /// stays strict so a point beyond the bar's length is not "aimed at" it.
    /// </summary>
    public const double HitSlop = 6;

    /// <summary>
    /// True when a point, in the bar's coordinates, falls on its lane: within
    /// HitSlop across the bar and inside its length along it.
    /// </summary>
    public static bool IsAimedAtLane(double across, double along, double thickness, double length)
        => across >= -HitSlop && across <= thickness + HitSlop
           && along >= 0 && along <= length;

    /// <summary>
    /// One paging step. Paging at the bound is a no-op rather than an error,
    /// which is what lets the repeat loop simply run until the thumb arrives.
    /// </summary>
    public static double PagedOffset(
        double currentOffset, double clickPosition, double thumbStart, double thumbEnd,
        double viewport, double extent)
    {
        // Content that fits (max <= 0) cannot scroll, and a zero viewport would page by nothing.
        var max = extent - viewport;
        if (max <= 0 || viewport <= 0) return currentOffset;

        // A click on the thumb does not page.
        if (clickPosition >= thumbStart && clickPosition <= thumbEnd)
            return currentOffset;

        // E.g. offset 300, viewport 200, extent 1000 (max 800): a click before the thumb gives 100
        // and a click after it gives 500. Paging forward from 700 clamps to 800.
        return Math.Clamp(
            clickPosition < thumbStart ? currentOffset - viewport : currentOffset + viewport,
            0, max);
    }
}

/// <summary>
/// Press-and-hold paging on scroll bar tracks: a left press on a bar's track,
/// outside the thumb, pages the owning ScrollViewer one viewport toward the
/// pointer, then repeats after a delay while the button is held, until the
/// thumb reaches the pointer. The handlers sit on the top-level window.
/// </summary>
public sealed class ScrollBarTrackPaging
{
    // Delay before the first repeat, then the interval between repeats.
    private static readonly TimeSpan RepeatDelay = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(100);

    private readonly TopLevel _top;
    private readonly DispatcherTimer _repeat;

    // Gesture state; cleared by Stop().
    private ScrollBar? _bar;
    private ScrollViewer? _scroll;
    private Thumb? _thumb;
    private IPointer? _pointer;
    private Point _pressPoint;

    private ScrollBarTrackPaging(TopLevel top)
    {
        _top = top;
        // The first tick waits the longer delay, and OnRepeat shortens the interval afterwards.
        _repeat = new DispatcherTimer { Interval = RepeatDelay };
        _repeat.Tick += OnRepeat;
        // Tunnel, so the press is seen before controls inside the template
        // can handle it.
        top.AddHandler(InputElement.PointerPressedEvent, OnPressed,
            RoutingStrategies.Tunnel);
        // Releases are caught on both routes, even when handled, so no release can leave the timer
        // running.
        top.AddHandler(InputElement.PointerReleasedEvent, OnReleased,
            RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        // handledEventsToo, so a handled release or capture loss still ends the repeat.
        top.AddHandler(InputElement.PointerCaptureLostEvent, OnCaptureLost,
            RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// The registered handlers keep the instance reachable from the top level, so it lives as long
    /// as the window. It is never detached.
    /// </summary>
    public static void Attach(TopLevel top) => _ = new ScrollBarTrackPaging(top);

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press landing while a repeat runs must not leave that repeat live.
        Stop();
        // A null relative-to means top-level coordinates. Only a left press starts paging.
        if (e.Source is not Visual source
            || !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            return;
        // Presses on a thumb are left to its drag.
        if (source.FindAncestorOfType<Thumb>(true) is not null)
            return;

        var bar = ResolveBar(source, e);
        var scroll = bar?.FindAncestorOfType<ScrollViewer>();
        // Paging needs the bar's ScrollViewer and its thumb.
        if (bar is null || scroll is null
            || bar.GetVisualDescendants().OfType<Thumb>().FirstOrDefault() is not { } thumb)
            return;

        _bar = bar;
        _scroll = scroll;
        _thumb = thumb;
        // The press point stays fixed for the whole gesture, so later pages aim at it even if the
        // pointer moves.
        _pressPoint = e.GetPosition(bar);
        if (PageOnce())
        {
            // The press is marked handled only when it paged, so presses that do nothing still
            // reach other handlers.
            e.Handled = true;
            // Always the initial delay after a press that pages.
            _pointer = e.Pointer;
            // Capture keeps release and capture-loss events coming to this gesture after the
            // pointer leaves the bar.
            _pointer.Capture(bar);
            _repeat.Interval = RepeatDelay;
            _repeat.Start();
        }
        else
        {
            // The press landed on the thumb, or the range is already at its
            // end: nothing here belongs to this handler.
            Stop();
        }
    }

    private ScrollBar? ResolveBar(Visual source, PointerPressedEventArgs e)
    {
        if (source.FindAncestorOfType<ScrollBar>(true) is { } ancestor)
            return ancestor;

        // A restyled bar may not be an ancestor of the pressed visual; fall
        // back to hit-testing the visible bars in the window.
        foreach (var candidate in _top.GetVisualDescendants().OfType<ScrollBar>())
        {
            // Hidden or zero-size bars are skipped so a collapsed bar cannot claim the press.
            if (!candidate.IsEffectivelyVisible
                || candidate.Bounds.Width <= 0 || candidate.Bounds.Height <= 0)
            {
                continue;
            }
            var point = e.GetPosition(candidate);
            var vertical = candidate.Orientation == Orientation.Vertical;
            // Axes are swapped for horizontal bars. The first matching bar in visual-tree order
            // wins.
            if (ScrollBarPaging.IsAimedAtLane(
                    vertical ? point.X : point.Y, vertical ? point.Y : point.X,
                    vertical ? candidate.Bounds.Width : candidate.Bounds.Height,
                    vertical ? candidate.Bounds.Height : candidate.Bounds.Width))
            {
                return candidate;
            }
        }
        return null;
    }

    private void OnRepeat(object? sender, EventArgs e)
    {
        // After the first tick the repeat runs at the shorter interval.
        _repeat.Interval = RepeatInterval;
        // A tick that no longer moves the offset ends the gesture.
        if (!PageOnce())
            Stop();
    }

    /// <summary>False once the thumb reaches the pointer, which is what ends the repeat.</summary>
    private bool PageOnce()
    {
        if (_bar is not { } bar || _scroll is not { } scroll || _thumb is not { } thumb)
            return false;
        // This is null when the thumb and bar no longer share a visual tree, and paging then
        // stops.
        if (thumb.TranslatePoint(default, bar) is not { } thumbLocal) return false;

        var vertical = bar.Orientation == Orientation.Vertical;
        var offset = scroll.Offset;
        var current = vertical ? offset.Y : offset.X;
        // The thumb position is in bar coordinates, the same space as the saved press point.
        var thumbStart = vertical ? thumbLocal.Y : thumbLocal.X;
        var thumbLength = vertical ? thumb.Bounds.Height : thumb.Bounds.Width;

        var next = ScrollBarPaging.PagedOffset(
            current,
            vertical ? _pressPoint.Y : _pressPoint.X,
            thumbStart, thumbStart + thumbLength,
            vertical ? scroll.Viewport.Height : scroll.Viewport.Width,
            vertical ? scroll.Extent.Height : scroll.Extent.Width);
        // A move under half a unit counts as none. Reaching the bound, or the thumb covering the
        // press point, therefore ends the repeat instead of ticking forever.
        if (Math.Abs(next - current) < 0.5)
            return false;

        // The other axis keeps its offset.
        scroll.Offset = vertical
            ? new Vector(offset.X, next)
            : new Vector(next, offset.Y);
        return true;
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        Stop();
    }

    /// <summary>
    /// A repeat must never outlive its capture.
    /// </summary>
    private void OnCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        Stop();
    }

    /// <summary>
    /// The single exit path: stops the repeat, releases the pointer when one
    /// was captured and clears the gesture state.
    /// </summary>
    private void Stop()
    {
        _repeat.Stop();
        var pointer = _pointer;
        // Cleared before releasing capture, since Capture(null) can raise capture loss and
        // re-enter Stop. The nested call then finds no pointer.
        _pointer = null;
        pointer?.Capture(null);
        _bar = null;
        _scroll = null;
        _thumb = null;
    }
}
