/*
 * Keeps visible scrollbar tracks off a viewer's content. A class handler on every ScrollViewer's
 * ScrollChanged queues one Update per viewer when extent or viewport size changes, and the Pending
 * flag merges repeats until that Update runs. Update measures how far each visible track overlaps
 * the content presenter and sets the presenter's right and bottom margins to that overlap plus
 * Gap, first removing the amount stored in Added. For standalone viewers, the content's margin is
 * also raised to FocusRoom on each side, and its own margin is kept in OwnMargin. A second class
 * handler grows a control's own bring-into-view request by FocusRoom, and Start installs both
 * handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BelsaRel.Foundation;

/// <summary>
/// Keeps scrollbar tracks from covering their viewer's content by adding room
/// to the content presenter's right and bottom margins.
/// </summary>
public static class ScrollRoom
{
    public const double Gap = 8;
    public const double FocusRoom = 4;
    static readonly DependencyProperty PendingProperty =
        DependencyProperty.RegisterAttached(
            "Pending",
            typeof(bool),
            typeof(ScrollRoom),
            new PropertyMetadata(false));
    static readonly DependencyProperty OwnMarginProperty =
        DependencyProperty.RegisterAttached(
            "OwnMargin",
            typeof(Thickness),
            typeof(ScrollRoom));
    static readonly DependencyProperty AddedProperty =
        DependencyProperty.RegisterAttached(
            "Added",
            typeof(Thickness),
            typeof(ScrollRoom),
            new PropertyMetadata(new Thickness()));
    /// <summary>
    /// Set by the first Start call, so later calls return before registering any handler again.
    /// </summary>
    static bool s_started;

    /// <summary>Latest extra inset added for visible V/H scrollbar tracks.</summary>
    public static Thickness Added(ScrollViewer viewer) =>
        (Thickness)viewer.GetValue(AddedProperty);

    /// <summary>
    /// Registers the class handlers for the complete application.
    /// Calling it more than once is harmless.
    /// </summary>
    public static void Start()
    {
        if (s_started) return;
        s_started = true;

        // Because the final argument is true, viewers still get updated when another handler has
        // already marked ScrollChanged handled.
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, e) =>
            {
                // A change in scroll offset alone does not alter the tracks or the viewport, so no
                // update is queued for it.
                if (e.ExtentWidthChange == 0
                    && e.ExtentHeightChange == 0
                    && e.ViewportWidthChange == 0
                    && e.ViewportHeightChange == 0)
                    return;
                // ScrollChanged bubbles out of nested viewers, so OriginalSource picks the viewer
                // that actually changed. Pending skips the viewer when an update is already
                // queued.
                if (e.OriginalSource is ScrollViewer viewer
                    && !(bool)viewer.GetValue(PendingProperty))
                {
                    viewer.SetValue(PendingProperty, true);
                    // Loaded priority runs after layout, so sizes and transforms already show the
                    // new state.
                    viewer.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                        new Action(() =>
                        {
                            // The flag is cleared before Update, so a size change caused by
                            // Update's own margin edit can queue another pass.
                            viewer.SetValue(PendingProperty, false);
                            Update(viewer);
                        }));
                }
            }),
            true);
        // Scroll a focused control fully into view, with focus room around it.
        EventManager.RegisterClassHandler(typeof(Control),
            FrameworkElement.RequestBringIntoViewEvent,
            new RequestBringIntoViewEventHandler((sender, e) =>
            {
                // Only handles a request a control raised for itself with an empty rect. The
                // rebuilt request below has a rect, so this handler skips it.
                if (sender != e.TargetObject
                    || !e.TargetRect.IsEmpty
                    || sender is ScrollViewer
                    || sender is not Control el
                    || !el.IsVisible)
                    return;
                if (el.ActualWidth <= 0 || el.ActualHeight <= 0)
                    return;
                e.Handled = true;
                // For example, a 100×20 control asks for the rect (-4,-4,108,28).
                el.BringIntoView(new Rect(-FocusRoom, -FocusRoom,
                    el.ActualWidth + FocusRoom * 2,
                    el.ActualHeight + FocusRoom * 2));
            }));
    }

    /// <summary>
    /// Adds room to the content presenter's right and bottom margins for the
    /// visible scrollbar tracks, replacing the amount added before.
    /// </summary>
    public static void Update(ScrollViewer viewer)
    {
        // Without the template's presenter there is nothing to pad.
        if (viewer.Template?.FindName(
            "PART_ScrollContentPresenter", viewer) is not FrameworkElement presenter)
            return;
        Thickness added = Added(viewer);
        Thickness margin = new();
        if (viewer.Content is FrameworkElement content)
        {
            // Viewers outside a control template that may show a scrollbar give
            // their content at least the focus room on every side.
            bool standalone = viewer.TemplatedParent is null;
            bool managedLane = standalone
                && (viewer.VerticalScrollBarVisibility == ScrollBarVisibility.Auto
                || viewer.VerticalScrollBarVisibility == ScrollBarVisibility.Visible
                || viewer.HorizontalScrollBarVisibility == ScrollBarVisibility.Auto
                || viewer.HorizontalScrollBarVisibility == ScrollBarVisibility.Visible);

            // The content's margin is stored on its first pass. Later passes then start from that
            // value and not from the margin already raised.
            object ownValue = content.ReadLocalValue(OwnMarginProperty);
            Thickness own = ownValue is Thickness stored ? stored : content.Margin;
            if (ownValue is not Thickness) content.SetValue(OwnMarginProperty, own);
            margin = own;

            // Use the larger of the focus room and the content's own margin.
            if (managedLane)
            {
                // For example, an own margin of (0,10,2,0) becomes (4,10,4,4).
                margin = new(
                    Math.Max(own.Left, FocusRoom),
                    Math.Max(own.Top, FocusRoom),
                    Math.Max(own.Right, FocusRoom),
                    Math.Max(own.Bottom, FocusRoom));
                if (content.Margin != margin) content.Margin = margin;
            }
        }
        // Content that is not a FrameworkElement leaves margin at zero, so Needed subtracts
        // nothing for it.
        double neededRight = Needed(viewer, presenter,
            viewer.Template.FindName("PART_VerticalScrollBar", viewer) as System.Windows.Controls.Primitives.ScrollBar,
            viewer.ComputedVerticalScrollBarVisibility, vertical: true,
            added.Right, margin.Right);
        double neededBottom = Needed(viewer, presenter,
            viewer.Template.FindName("PART_HorizontalScrollBar", viewer) as System.Windows.Controls.Primitives.ScrollBar,
            viewer.ComputedHorizontalScrollBarVisibility, vertical: false,
            added.Bottom, margin.Bottom);
        // Nothing changed, so the margin is not written and no new layout pass is triggered.
        if (neededRight == added.Right && neededBottom == added.Bottom)
            return;
        Thickness current = presenter.Margin;
        // Swaps the old added amount for the new one and keeps the rest of the margin. For
        // example, right 12 with added 8 and needed 10 becomes 14.
        presenter.Margin = new Thickness(
            current.Left, current.Top,
            current.Right - added.Right + neededRight,
            current.Bottom - added.Bottom + neededBottom);
        viewer.SetValue(AddedProperty, new Thickness(0, 0, neededRight, neededBottom));
    }

    static double Needed(
        ScrollViewer viewer,
        FrameworkElement presenter,
        System.Windows.Controls.Primitives.ScrollBar? bar,
        Visibility shown,
        bool vertical,
        double added,
        double contentMargin)
    {
        // A missing, hidden or collapsed track needs no room.
        if (bar is null || shown != Visibility.Visible || !bar.IsVisible)
            return 0;
        double width = vertical ? bar.ActualWidth : bar.ActualHeight;
        // A track that has not been measured yet keeps the previous amount.
        if (width <= 0) return added;
        Rect trackRect = bar.TransformToAncestor(viewer)
            .TransformBounds(new Rect(bar.RenderSize));
        Rect viewport = presenter.TransformToAncestor(viewer)
            .TransformBounds(new Rect(presenter.RenderSize));
        // The viewport is already shrunk by the added amount, so adding it back measures against
        // the unpadded edge. For example, a viewport right of 292 with 8 added and a track left of
        // 290 gives an overlap of 10. With a content margin of 4, the result is 10+8-4=14.
        double overlap = vertical
            ? viewport.Right + added - trackRect.Left
            : viewport.Bottom + added - trackRect.Top;
        // Keep the gap beyond any overlap, less the room the content's margin already gives.
        double value = Math.Max(0, overlap) + Gap - Math.Max(0, contentMargin);
        // Rounded to two decimals, so the equality test in Update compares stable values.
        return Math.Round(Math.Max(0, value), 2);
    }
}
