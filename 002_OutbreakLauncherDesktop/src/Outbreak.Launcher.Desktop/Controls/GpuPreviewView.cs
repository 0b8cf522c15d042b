/*
 * Displays rendered preview frames and turns pointer input into a view rotation. Present copies a
 * BGRA frame into a bitmap and marks a frame shown, which redraws the control, and Render
 * stretches that bitmap over the control. Drags, wheel steps and double clicks each build a new
 * PreviewRotation and hand it to Turn. Turn stores it and raises RotationChanged only when it
 * differs, so a listener can render the matching frame.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Outbreak.Launcher.Desktop.Controls;

/// <summary>
/// Shows the graphics preview's rendered frames at device-pixel size. Dragging turns the model
/// (yaw and pitch in degrees), the wheel zooms and a double click returns to the front view.
/// </summary>
public sealed class GpuPreviewView : Control
{
    /// <summary>
    /// Zoom is a factor on the view, 1 at the front view; the wheel keeps it between 0.6 and 2.5.
    /// </summary>
    public readonly record struct PreviewRotation(double Yaw, double Pitch, double Zoom);

    private static readonly PreviewRotation Front = new(0, 0, 1);
    private WriteableBitmap? bitmap;
    /// <summary>
    /// Null while no drag is under way; pointer moves are ignored then.
    /// </summary>
    private Point? dragOrigin;
    private PreviewRotation dragStart;

    public PreviewRotation Rotation { get; private set; } = Front;
    public bool HasPresentedFrame
    {
        get;
        set
        {
            // Setting the flag to false hides the last bitmap on the next redraw.
            field = value;
            InvalidateVisual();
        }
    }
    public event EventHandler? RotationChanged;

    /// <summary>The control's size in device pixels: the size a frame must have to show sharply.</summary>
    public (int Width, int Height) PixelSize
    {
        get
        {
            double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            // Bounds are in device-independent units. For example, 300 units at a scaling of 1.5
            // asks for 450 pixels.
            return ((int)Math.Round(Bounds.Width * scale), (int)Math.Round(Bounds.Height * scale));
        }
    }

    internal void Present(PreviewFrame frame)
    {
        // The bitmap is replaced only when the frame size changes, so frames of one size reuse it.
        if (bitmap is null || bitmap.PixelSize.Width != frame.Width || bitmap.PixelSize.Height != frame.Height)
        {
            bitmap?.Dispose();
            bitmap = new WriteableBitmap(new Avalonia.PixelSize(frame.Width, frame.Height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
        }
        // Rows are copied one at a time because the bitmap's RowBytes can be wider than Width * 4
        // bytes.
        using (ILockedFramebuffer target = bitmap.Lock())
            for (int y = 0; y < frame.Height; y++)
                Marshal.Copy(frame.Bgra, y * frame.Width * 4, target.Address + y * target.RowBytes, frame.Width * 4);
        HasPresentedFrame = true;
    }

    public override void Render(DrawingContext context)
    {
        if (bitmap is not null && HasPresentedFrame)
            context.DrawImage(bitmap, new Rect(bitmap.Size), new Rect(Bounds.Size));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        e.Handled = true;
        // A double click cancels any drag and returns to Front, zoom included.
        if (e.ClickCount == 2)
        {
            dragOrigin = null;
            Turn(Front);
            return;
        }
        dragOrigin = e.GetPosition(this);
        dragStart = Rotation;
        // Capturing the pointer keeps move events coming while the pointer leaves the control.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (dragOrigin is not { } origin)
            return;
        Vector drag = e.GetPosition(this) - origin;
        // Each device-independent unit dragged turns yaw by 0.5 degrees, wrapped into 0 to 360.
        // From 350, a drag of 40 units gives 370, stored as 10; a result of -20 becomes 340. Pitch
        // moves 0.3 degrees per unit, clamped to -30..45.
        Turn(dragStart with
        {
            Yaw = ((dragStart.Yaw + drag.X * 0.5) % 360 + 360) % 360,
            Pitch = Math.Clamp(dragStart.Pitch + drag.Y * 0.3, -30, 45)
        });
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        dragOrigin = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        dragOrigin = null;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        e.Handled = true;
        // Each wheel step multiplies zoom by 1.1. For example, three steps up from 1 give 1.331,
        // and the result is held between 0.6 and 2.5.
        Turn(Rotation with { Zoom = Math.Clamp(Rotation.Zoom * Math.Pow(1.1, e.Delta.Y), 0.6, 2.5) });
    }

    private void Turn(PreviewRotation value)
    {
        // Record struct equality compares all three values, so a clamped drag or wheel step that
        // changes nothing raises no event.
        if (value == Rotation)
            return;
        Rotation = value;
        RotationChanged?.Invoke(this, EventArgs.Empty);
    }
}
