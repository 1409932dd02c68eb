/*
 * Attached properties that make an ItemsRepeater reorderable by pointer. Pressing on an element
 * marked as a drag handle records the pressed row. Moving past a small threshold starts a drag,
 * which dims that row, draws a dashed ghost rectangle over the row under the pointer and
 * auto-scrolls the nearest ancestor ScrollViewer. Releasing over a different row sends a
 * RowMoveRequest(dragged, target) to the bound command. Per-repeater state lives in a
 * ConditionalWeakTable keyed by the repeater, and the pointer handlers funnel into BeginPress,
 * ContinueMove and then EndPress or CancelPress, which also accept repeater-relative points
 * directly; both end calls reset the state.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Valdarex.Ui.Core.Controls;

namespace Valdarex.WinUI.Controls;

public static class PointerReorderBehavior
{
    /// <summary>
    /// Both IsEnabled and ReorderCommand route to OnAnyPropertyChanged, so setting either one on a
    /// repeater attaches the pointer handlers. Setting IsEnabled back to false leaves the handlers
    /// attached, but BeginPress and TryReorder check it on each use.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(PointerReorderBehavior),
            new PropertyMetadata(false, OnAnyPropertyChanged));

    public static readonly DependencyProperty ReorderCommandProperty =
        DependencyProperty.RegisterAttached("ReorderCommand", typeof(ICommand), typeof(PointerReorderBehavior),
            new PropertyMetadata(null, OnAnyPropertyChanged));

    /// <summary>
    /// Only the ghost's corner radius depends on this: 12 for Tiles, 6 otherwise.
    /// </summary>
    public static readonly DependencyProperty GhostShapeProperty =
        DependencyProperty.RegisterAttached("GhostShape", typeof(ReorderGhostShape), typeof(PointerReorderBehavior),
            new PropertyMetadata(ReorderGhostShape.Rows));

    /// <summary>
    /// Canvas that receives the ghost rectangle; without it no drop target is drawn, but a drop
    /// still executes the command.
    /// </summary>
    public static readonly DependencyProperty GhostLayerProperty =
        DependencyProperty.RegisterAttached("GhostLayer", typeof(Canvas), typeof(PointerReorderBehavior), new PropertyMetadata(null));

    /// <summary>
    /// A press starts a drag only if the pressed element or one of its visual ancestors carries
    /// this flag and no nearer element carries IsDragExcluded.
    /// </summary>
    public static readonly DependencyProperty IsDragHandleProperty =
        DependencyProperty.RegisterAttached("IsDragHandle", typeof(bool), typeof(PointerReorderBehavior), new PropertyMetadata(false));

    public static readonly DependencyProperty IsDragExcludedProperty =
        DependencyProperty.RegisterAttached("IsDragExcluded", typeof(bool), typeof(PointerReorderBehavior), new PropertyMetadata(false));

    /// <summary>
    /// The weak table does not keep repeaters alive, so a repeater's drag state goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemsRepeater, PointerDragState> States = new();
    private static readonly TimeSpan AutoScrollInterval = TimeSpan.FromMilliseconds(60);
    private static readonly SolidColorBrush FallbackBrush = new(Colors.Black);

    /// <summary>
    /// A press becomes a drag once the pointer moves this far on either axis; a move of 3 right and
    /// 3 down stays a press, while 4 on one axis starts dragging.
    /// </summary>
    internal const double DragThreshold = 4;
    private const double AutoScrollMargin = 40;
    private const double AutoScrollStep = 40;

    private sealed class PointerDragState
    {
        /// <summary>
        /// Set on first hook so repeated property changes never add duplicate handlers.
        /// </summary>
        public bool Hooked;
        /// <summary>
        /// Identifies the pointer that began the press; events from other pointers are ignored, and
        /// null means no press is in progress.
        /// </summary>
        public uint? PointerId;
        public Point DragStart;
        public object? DraggedItem;
        public UIElement? DraggedContainer;
        public bool Dragging;
        public ScrollViewer? ScrollViewer;
        /// <summary>
        /// Marks that the ancestor lookup has run, so a null ScrollViewer result is cached too and
        /// the tree is walked only once per repeater.
        /// </summary>
        public bool ScrollViewerResolved;
        /// <summary>
        /// Container the current ghost covers, letting repeated moves over the same row skip
        /// rebuilding the ghost.
        /// </summary>
        public UIElement? GhostTarget;
        public Rectangle? Ghost;
        /// <summary>
        /// The default value makes the first auto-scroll of a drag fire immediately.
        /// </summary>
        public DateTime LastAutoScrollAt;
    }

    private readonly record struct ResolvedRow(UIElement Container, object Item);

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetReorderCommand(DependencyObject element, ICommand? value) => element.SetValue(ReorderCommandProperty, value);
    public static ICommand? GetReorderCommand(DependencyObject element) => (ICommand?)element.GetValue(ReorderCommandProperty);

    public static void SetGhostShape(DependencyObject element, ReorderGhostShape value) => element.SetValue(GhostShapeProperty, value);
    public static ReorderGhostShape GetGhostShape(DependencyObject element) => (ReorderGhostShape)element.GetValue(GhostShapeProperty);

    public static void SetGhostLayer(DependencyObject element, Canvas? value) => element.SetValue(GhostLayerProperty, value);
    public static Canvas? GetGhostLayer(DependencyObject element) => (Canvas?)element.GetValue(GhostLayerProperty);

    public static void SetIsDragHandle(DependencyObject element, bool value) => element.SetValue(IsDragHandleProperty, value);
    public static bool GetIsDragHandle(DependencyObject element) => (bool)element.GetValue(IsDragHandleProperty);

    public static void SetIsDragExcluded(DependencyObject element, bool value) => element.SetValue(IsDragExcludedProperty, value);
    public static bool GetIsDragExcluded(DependencyObject element) => (bool)element.GetValue(IsDragExcludedProperty);

    private static void OnAnyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On non-repeater elements these properties are stored but have no effect.
        if (d is ItemsRepeater repeater) Hook(repeater);
    }

    private static void Hook(ItemsRepeater repeater)
    {
        var state = States.GetOrCreateValue(repeater);
        if (state.Hooked) return;
        state.Hooked = true;

        // Registered with handledEventsToo set to true so presses and moves still arrive when
        // child controls inside a row mark them handled.
        repeater.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) => OnPointerPressed(repeater, e)), true);
        repeater.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, e) => OnPointerMoved(repeater, e)), true);
        repeater.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, e) => OnPointerReleased(repeater, e)), true);
        repeater.PointerCaptureLost += (_, e) => OnPointerCaptureLost(repeater, e);
    }

    private static void OnPointerPressed(ItemsRepeater repeater, PointerRoutedEventArgs e)
    {
        // OriginalSource is the deepest element hit, which IsOnDragHandle walks upward from.
        if (e.OriginalSource is not DependencyObject source) return;
        BeginPress(repeater, source, e.GetCurrentPoint(repeater).Position, e.Pointer.PointerId);
    }

    private static void OnPointerMoved(ItemsRepeater repeater, PointerRoutedEventArgs e)
    {
        var state = States.GetOrCreateValue(repeater);
        if (state.PointerId != e.Pointer.PointerId) return;

        // Dragging is read before ContinueMove can set it, so the pointer is captured only on the
        // move that turns a press into a drag; capture keeps moves and the release coming when the
        // pointer leaves the repeater.
        var wasDragging = state.Dragging;
        if (ContinueMove(repeater, e.GetCurrentPoint(repeater).Position) && !wasDragging)
            repeater.CapturePointer(e.Pointer);
    }

    private static void OnPointerReleased(ItemsRepeater repeater, PointerRoutedEventArgs e)
    {
        var state = States.GetOrCreateValue(repeater);
        if (state.PointerId != e.Pointer.PointerId) return;
        EndPress(repeater, e.GetCurrentPoint(repeater).Position);
    }

    private static void OnPointerCaptureLost(ItemsRepeater repeater, PointerRoutedEventArgs e)
    {
        var state = States.GetOrCreateValue(repeater);
        // Losing capture ends the drag without running the command.
        if (state.PointerId != e.Pointer.PointerId) return;
        CancelPress(repeater);
    }

    internal static void BeginPress(ItemsRepeater repeater, DependencyObject pressedSource, Point pointRelativeToRepeater, uint pointerId)
    {
        var state = States.GetOrCreateValue(repeater);
        // A second press during an active drag is ignored.
        if (state.Dragging) return;
        if (!GetIsEnabled(repeater) || GetReorderCommand(repeater) is null) return;
        if (!IsOnDragHandle(pressedSource)) return;

        // Resolves the repeater's direct child, i.e. the realized row element, that contains the
        // pressed element.
        var container = RealizedRootOf(repeater, pressedSource);
        if (container is null) return;

        state.PointerId = pointerId;
        state.DragStart = pointRelativeToRepeater;
        state.DraggedContainer = container;
        // If the container has no index, DraggedItem stays null and ContinueMove ignores the
        // moves.
        state.DraggedItem = ItemFor(repeater, container);
    }

    internal static bool ContinueMove(ItemsRepeater repeater, Point pointRelativeToRepeater)
    {
        var state = States.GetOrCreateValue(repeater);
        if (state.DraggedItem is null) return false;

        if (!state.Dragging)
        {
            // Below the threshold on both axes the gesture stays a press and the move is not
            // consumed.
            if (Math.Abs(pointRelativeToRepeater.X - state.DragStart.X) < DragThreshold &&
                Math.Abs(pointRelativeToRepeater.Y - state.DragStart.Y) < DragThreshold)
                return false;

            state.Dragging = true;
            // The 0.4 opacity marks the dragged row and is restored to 1.0 in ResetDrag.
            if (state.DraggedContainer is not null) state.DraggedContainer.Opacity = 0.4;
        }

        // The target row is re-resolved on every move so the ghost follows the pointer.
        var resolved = ResolveRowAt(repeater, pointRelativeToRepeater);
        ShowDropTarget(repeater, state, resolved);
        AutoScroll(repeater, state, pointRelativeToRepeater);
        return true;
    }

    internal static void EndPress(ItemsRepeater repeater, Point pointRelativeToRepeater)
    {
        var state = States.GetOrCreateValue(repeater);
        // A release before the threshold was crossed is a plain press and only resets state.
        if (state.Dragging && state.DraggedItem is { } dragged)
        {
            var resolved = ResolveRowAt(repeater, pointRelativeToRepeater);
            // Dropping on empty space or on the dragged row itself sends no request.
            if (resolved is { Item: var target } && !ReferenceEquals(target, dragged))
                TryReorder(repeater, new RowMoveRequest(dragged, target));
        }

        // State is reset on every release, whether or not a move was requested.
        ResetDrag(repeater, state);
    }

    internal static void CancelPress(ItemsRepeater repeater) => ResetDrag(repeater, States.GetOrCreateValue(repeater));

    private static ResolvedRow? ResolveRowAt(ItemsRepeater repeater, Point pointRelativeToRepeater)
    {
        // FindElementsInHostCoordinates expects window coordinates, so the point is transformed to
        // the root first. The ghost is not hit-test visible, so it never shadows the row beneath
        // it.
        var pointInWindow = repeater.TransformToVisual(null!).TransformPoint(pointRelativeToRepeater);
        var hit = VisualTreeHelper.FindElementsInHostCoordinates(pointInWindow, repeater).FirstOrDefault();
        if (hit is null) return null;

        var container = RealizedRootOf(repeater, hit);
        if (container is null) return null;
        var item = ItemFor(repeater, container);
        return item is null ? null : new ResolvedRow(container, item);
    }

    public static object? ResolveItemAt(ItemsRepeater repeater, Point pointRelativeToRepeater) => ResolveRowAt(repeater, pointRelativeToRepeater)?.Item;

    internal static void ShowDropTargetAt(ItemsRepeater repeater, Point pointRelativeToRepeater)
        => ShowDropTarget(repeater, States.GetOrCreateValue(repeater), ResolveRowAt(repeater, pointRelativeToRepeater));

    internal static void ClearDropTarget(ItemsRepeater repeater) => ClearDropTarget(repeater, States.GetOrCreateValue(repeater));

    internal static UIElement? CurrentGhost(ItemsRepeater repeater) => States.TryGetValue(repeater, out var state) ? state.Ghost : null;

    internal static bool IsDragging(ItemsRepeater repeater) => States.TryGetValue(repeater, out var state) && state.Dragging;

    internal static object? CurrentDraggedItem(ItemsRepeater repeater) => States.TryGetValue(repeater, out var state) ? state.DraggedItem : null;

    /// <summary>
    /// Walks up the visual tree until the current node's parent is the repeater; returns null when
    /// the node is not inside the repeater or is the repeater itself.
    /// </summary>
    private static UIElement? RealizedRootOf(ItemsRepeater repeater, DependencyObject node)
    {
        DependencyObject? current = node;
        while (current is not null)
        {
            if (VisualTreeHelper.GetParent(current) == repeater && current is UIElement root) return root;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private static object? ItemFor(ItemsRepeater repeater, UIElement realizedRoot)
    {
        // GetElementIndex returns a negative index for elements that are not realized items, and a
        // missing ItemsSourceView also yields null.
        var index = repeater.GetElementIndex(realizedRoot);
        return index < 0 ? null : repeater.ItemsSourceView?.GetAt(index);
    }

    /// <summary>
    /// The nearest marker wins: walking up from the pressed element, the first IsDragExcluded or
    /// IsDragHandle met decides. For example, an excluded button inside a handle border returns
    /// false.
    /// </summary>
    internal static bool IsOnDragHandle(DependencyObject source)
    {
        DependencyObject? current = source;
        while (current is not null)
        {
            if (GetIsDragExcluded(current)) return false;
            if (GetIsDragHandle(current)) return true;
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Silently does nothing when reordering is disabled, no command is bound, or CanExecute
    /// rejects the request.
    /// </summary>
    public static void TryReorder(ItemsRepeater repeater, RowMoveRequest request)
    {
        if (!GetIsEnabled(repeater)) return;
        var command = GetReorderCommand(repeater);
        if (command is not null && command.CanExecute(request)) command.Execute(request);
    }

    private static void ResetDrag(ItemsRepeater repeater, PointerDragState state)
    {
        // Opacity is restored before the container reference is dropped.
        if (state.DraggedContainer is not null) state.DraggedContainer.Opacity = 1.0;
        state.DraggedItem = null;
        state.DraggedContainer = null;
        state.Dragging = false;
        state.PointerId = null;
        state.LastAutoScrollAt = default;
        ClearDropTarget(repeater, state);
    }

    private static void ShowDropTarget(ItemsRepeater repeater, PointerDragState state, ResolvedRow? resolved)
    {
        // The ghost is removed when the pointer is over no row or over the dragged row itself.
        if (resolved is not { Item: var target } || ReferenceEquals(target, state.DraggedItem))
        {
            ClearDropTarget(repeater, state);
            return;
        }

        // Same row as the existing ghost: nothing to redraw.
        if (ReferenceEquals(state.GhostTarget, resolved.Value.Container)) return;

        var layer = GetGhostLayer(repeater);
        if (layer is null)
        {
            ClearDropTarget(repeater, state);
            return;
        }

        // The previous ghost is removed before a new one is created, so at most one ghost exists
        // per repeater.
        ClearDropTarget(repeater, state);
        // The row's top-left corner is expressed in the layer's coordinates, so the ghost overlays
        // the row wherever the layer sits in the tree.
        var origin = resolved.Value.Container.TransformToVisual(layer).TransformPoint(new Point(0, 0));
        var isTiles = GetGhostShape(repeater) == ReorderGhostShape.Tiles;
        var radius = isTiles ? 12 : 6;
        var ghost = new Rectangle
        {
            Width = Math.Max(0, resolved.Value.Container.ActualSize.X),
            Height = Math.Max(0, resolved.Value.Container.ActualSize.Y),
            Fill = ThemeBrush("PrimarySoftBrush"),
            Stroke = ThemeBrush("PrimaryBrush"),
            StrokeThickness = 2,
            StrokeDashArray = [4, 3],
            RadiusX = radius,
            RadiusY = radius,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(ghost, origin.X);
        Canvas.SetTop(ghost, origin.Y);
        layer.Children.Add(ghost);
        state.Ghost = ghost;
        state.GhostTarget = resolved.Value.Container;
    }

    private static void ClearDropTarget(ItemsRepeater repeater, PointerDragState state)
    {
        // Removes the ghost from whichever canvas GhostLayer currently returns.
        if (state.Ghost is not null) GetGhostLayer(repeater)?.Children.Remove(state.Ghost);
        state.Ghost = null;
        state.GhostTarget = null;
    }

    private static void AutoScroll(ItemsRepeater repeater, PointerDragState state, Point pointRelativeToRepeater)
    {
        if (!state.ScrollViewerResolved)
        {
            state.ScrollViewer = FindAncestorScrollViewer(repeater);
            state.ScrollViewerResolved = true;
        }
        if (state.ScrollViewer is not { } scrollViewer) return;

        // The point is measured inside the ScrollViewer, with 40-pixel bands at top and bottom.
        // With an ActualHeight of 500, y = 470 exceeds 460 and scrolls down 40; y = 20 scrolls up
        // 40.
        var point = repeater.TransformToVisual(scrollViewer).TransformPoint(pointRelativeToRepeater);
        var nearTop = point.Y < AutoScrollMargin;
        var nearBottom = !nearTop && point.Y > scrollViewer.ActualHeight - AutoScrollMargin;
        if (!nearTop && !nearBottom) return;

        var now = DateTime.UtcNow;
        // Throttles scrolling to at most one step per 60 ms interval while the pointer stays in a
        // band.
        if (!ShouldAutoScrollNow(now, state.LastAutoScrollAt, AutoScrollInterval)) return;
        state.LastAutoScrollAt = now;

        // Null horizontal offset and zoom leave those unchanged; the true argument disables the
        // animation so steps stay quick.
        scrollViewer.ChangeView(null, scrollViewer.VerticalOffset + (nearTop ? -AutoScrollStep : AutoScrollStep), null, true);
    }

    /// <summary>
    /// With the last scroll at t and now at t + 59 ms this is false; at t + 60 ms it is true.
    /// </summary>
    internal static bool ShouldAutoScrollNow(DateTime now, DateTime lastAutoScrollAt, TimeSpan interval)
        => now - lastAutoScrollAt >= interval;

    private static ScrollViewer? FindAncestorScrollViewer(DependencyObject start)
    {
        // Starts at the parent so only ancestors of the repeater are considered.
        DependencyObject? current = VisualTreeHelper.GetParent(start);
        while (current is not null)
        {
            if (current is ScrollViewer found) return found;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private static Brush ThemeBrush(string key)
        => Application.Current?.Resources[key] as Brush ?? FallbackBrush;
}
