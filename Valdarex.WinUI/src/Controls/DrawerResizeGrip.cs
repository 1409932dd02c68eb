using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The drawer's left edge, dragged to resize it. It turns the pointer (or Left/Right keys, or a double tap) into the
/// events DrawerHost follows: <see cref="DragStarted"/>, <see cref="Dragged"/> (the pointer's move since the start),
/// <see cref="DragCompleted"/>, <see cref="Nudged"/> (+1 wider, -1 narrower) and <see cref="ResetRequested"/>.
/// </summary>
public sealed class DrawerResizeGrip : Grid
{
    private double _startX;
    private bool _dragging;

    public DrawerResizeGrip()
    {
        Width = 8;
        IsTabStop = true;
        Background = new SolidColorBrush(Colors.Transparent);
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        PointerPressed += (_, e) =>
        {
            if (CapturePointer(e.Pointer)) Begin(e.GetCurrentPoint(null).Position.X);
            e.Handled = true;
        };
        PointerMoved += (_, e) =>
        {
            if (_dragging) Drag(e.GetCurrentPoint(null).Position.X);
        };
        PointerReleased += (_, e) =>
        {
            ReleasePointerCapture(e.Pointer);
            End();
        };
        PointerCaptureLost += (_, _) => End();
        DoubleTapped += (_, _) => Reset();
        KeyDown += (_, e) =>
        {
            if (Nudge(e.Key)) e.Handled = true;
        };
    }

    public event Action? DragStarted;

    public event Action<double>? Dragged;

    public event Action? DragCompleted;

    public event Action<int>? Nudged;

    public event Action? ResetRequested;

    /// <summary>Starts a drag with the pointer at <paramref name="x"/>.</summary>
    public void Begin(double x)
    {
        _startX = x;
        _dragging = true;
        DragStarted?.Invoke();
    }

    /// <summary>The pointer is at <paramref name="x"/>: reports how far it moved since <see cref="Begin"/>.</summary>
    public void Drag(double x)
    {
        if (_dragging) Dragged?.Invoke(x - _startX);
    }

    public void End()
    {
        if (!_dragging) return;
        _dragging = false;
        DragCompleted?.Invoke();
    }

    public void Reset() => ResetRequested?.Invoke();

    /// <summary>A key press on the grip: Left or Right nudges the edge; false for any other key.</summary>
    public bool Nudge(VirtualKey key)
    {
        // The drawer opens from the right: Left moves its edge toward the page and widens it.
        if (key == VirtualKey.Left) Nudged?.Invoke(1);
        else if (key == VirtualKey.Right) Nudged?.Invoke(-1);
        else return false;
        return true;
    }
}
