/*
 * Hides a background element wherever a dialog lies over it by cutting a rounded hole into the
 * background's OpacityMask. The element overload converts the dialog's origin into background
 * coordinates. The Rect overload clips those bounds and paints the full rectangle minus the
 * rounded dialog rectangle as a mask. Clear removes the mask.
 */
using System.Windows;
using System.Windows.Media;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Views;

internal static class DialogBackdropMask
{
    public static void Apply(FrameworkElement background, FrameworkElement dialog, double cornerRadius)
    {
        // Before layout, sizes are zero and no mask can be built.
        if (background.ActualWidth <= 0 || background.ActualHeight <= 0 || dialog.ActualWidth <= 0 || dialog.ActualHeight <= 0) return;
        var point = dialog.TranslatePoint(new Point(0, 0), background);
        var bounds = new Rect(point.X, point.Y, dialog.ActualWidth, dialog.ActualHeight);
        Apply(background, bounds, cornerRadius);
    }

    public static void Apply(FrameworkElement background, Rect dialogBounds, double cornerRadius)
    {
        if (background.ActualWidth <= 0 || background.ActualHeight <= 0) return;
        var full = new Rect(0, 0, background.ActualWidth, background.ActualHeight);
        // A dialog at (-10, 0, 100, 50) over a 400×300 background is clipped to (0, 0, 90, 50).
        dialogBounds.Intersect(full);
        if (dialogBounds.IsEmpty) return;
        var visible = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(dialogBounds, cornerRadius, cornerRadius));
        // The absolute Viewbox and Viewport with no stretch map geometry units one-to-one onto the
        // background, so the hole sits exactly at the dialog bounds.
        background.OpacityMask = new DrawingBrush(new GeometryDrawing(Brushes.White, null, visible))
        {
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            Stretch = Stretch.None,
            TileMode = TileMode.None,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = full,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = full
        };
    }

    public static void Clear(FrameworkElement background) => background.OpacityMask = null;
}
