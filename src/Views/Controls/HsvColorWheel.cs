/*
 * Draws a hue/saturation wheel and turns pointer positions into a color at full brightness. Input
 * takes this path: the mouse handlers call UpdateFromPoint, which writes SelectedColor. The
 * property-changed callback then re-derives _hue and _saturation, requests a repaint and raises
 * SelectedColorChanged. OnRender scales the cached wheel bitmap into a centered square and draws
 * the indicator at the hue angle and saturation distance. The hue and saturation fields are shared
 * by rendering and input and stay in sync with SelectedColor through the callback.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxmeVel.Windows.Styling;

namespace IxmeVel.Windows.Views.Controls;

/// <summary>
/// A fast, crisp HSV picker. The full-resolution HSV bitmap is generated once per
/// bitmap size; dragging only redraws the indicator and fires the color event.
/// </summary>
public sealed class HsvColorWheel : FrameworkElement
{
    /// <summary>
    /// The default is AppPalette.Title, and the property binds two-way unless told otherwise.
    /// </summary>
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(
            nameof(SelectedColor),
            typeof(Color),
            typeof(HsvColorWheel),
            new FrameworkPropertyMetadata(
                AppPalette.Title,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedColorChanged));

    WriteableBitmap? _wheelBitmap;
    int _bitmapSize;
    /// <summary>
    /// The hue is kept in the range 0 up to (but not including) 1, and it maps to the angle around
    /// the wheel. The saturation is kept between 0 and 1 and maps to the distance from the center
    /// as a fraction of the radius.
    /// </summary>
    double _hue;
    double _saturation;
    bool _dragging;

    public event RoutedPropertyChangedEventHandler<Color>? SelectedColorChanged;

    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public HsvColorWheel()
    {
        MinWidth = 180;
        MinHeight = 180;
        Cursor = System.Windows.Input.Cursors.Cross;
        Focusable = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        // A default value never runs the changed callback, so the indicator position has to be
        // seeded here from the initial color.
        ToHsv(SelectedColor, out _hue, out _saturation, out _);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? MinWidth : availableSize.Width;
        var height = double.IsInfinity(availableSize.Height) ? MinHeight : availableSize.Height;
        // An infinite constraint falls back to the minimum size, and the result is always a square
        // no smaller than the larger minimum. For example, 300×240 available gives 240×240, and
        // 100×100 still gives 180×180.
        var side = Math.Max(Math.Min(width, height), Math.Max(MinWidth, MinHeight));
        return new Size(side, side);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var side = Math.Max(Math.Min(ActualWidth, ActualHeight), 1);
        // The bitmap is built at three times the on-screen side so that it stays sharp when scaled
        // down. A side of 200 gives 600 px, and a side of 500 would give 1500, which is capped at
        // 1260.
        EnsureWheelBitmap((int)Math.Clamp(Math.Round(side * 3), 3, 1260));
        if (_wheelBitmap is null)
        {
            return;
        }

        var left = (ActualWidth - side) / 2;
        var top = (ActualHeight - side) / 2;
        drawingContext.DrawImage(_wheelBitmap, new Rect(left, top, side, side));

        var radius = side / 2;
        // Screen Y grows downward, so rising hue moves clockwise. This matches the angle that
        // UpdateFromPoint computes with Atan2.
        var angle = _hue * Math.PI * 2;
        var distance = radius * _saturation;
        var indicator = new Point(
            left + radius + Math.Cos(angle) * distance,
            top + radius + Math.Sin(angle) * distance);
        // A thick black ring sits under a thinner white one, which keeps the indicator visible
        // over both light and dark hues.
        drawingContext.DrawEllipse(null, new Pen(Brushes.Black, 3), indicator, 6, 6);
        drawingContext.DrawEllipse(null, new Pen(Brushes.White, 2), indicator, 5, 5);
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs eventArgs)
    {
        base.OnMouseLeftButtonDown(eventArgs);
        Focus();
        _dragging = true;
        // Capturing the mouse keeps moves and the release routed here even after the pointer
        // leaves the control, so a drag can continue past the rim.
        CaptureMouse();
        UpdateFromPoint(eventArgs.GetPosition(this));
        eventArgs.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);
        // Checking the button state as well stops a move from updating the color if the button was
        // released without this control seeing the up event.
        if (!_dragging || eventArgs.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }
        UpdateFromPoint(eventArgs.GetPosition(this));
        eventArgs.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs eventArgs)
    {
        base.OnMouseLeftButtonUp(eventArgs);
        if (!_dragging)
        {
            return;
        }
        UpdateFromPoint(eventArgs.GetPosition(this));
        _dragging = false;
        ReleaseMouseCapture();
        eventArgs.Handled = true;
    }

    static void OnSelectedColorChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
    {
        var wheel = (HsvColorWheel)dependencyObject;
        var oldColor = (Color)eventArgs.OldValue;
        var newColor = (Color)eventArgs.NewValue;
        // Brightness is discarded because the wheel shows only hue and saturation. When the change
        // came from UpdateFromPoint, this overwrites the exact pointer values with ones recomputed
        // from the rounded byte color.
        ToHsv(newColor, out wheel._hue, out wheel._saturation, out _);
        wheel.InvalidateVisual();
        wheel.SelectedColorChanged?.Invoke(
            wheel,
            new RoutedPropertyChangedEventArgs<Color>(oldColor, newColor));
    }

    void UpdateFromPoint(Point point)
    {
        var side = Math.Max(Math.Min(ActualWidth, ActualHeight), 1);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var deltaX = point.X - center.X;
        var deltaY = point.Y - center.Y;
        var radius = side / 2;
        var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        // Saturation is capped at 1, so a drag outside the circle snaps to the rim in the
        // pointer's direction.
        _saturation = Math.Clamp(distance / radius, 0, 1);
        // Atan2 returns values in (−π, π], which divides down to (−0.5, 0.5]; negative results are
        // then wrapped by adding 1. A point straight below the center gives π/2, so the hue is
        // 0.25 and FromHsv yields RGB (128, 255, 0).
        _hue = Math.Atan2(deltaY, deltaX) / (Math.PI * 2);
        if (_hue < 0)
        {
            _hue += 1;
        }
        SelectedColor = FromHsv(_hue, _saturation, 1);
    }

    void EnsureWheelBitmap(int size)
    {
        if (_wheelBitmap is not null && _bitmapSize == size)
        {
            return;
        }

        _bitmapSize = size;
        var pixels = new byte[size * size * 4];
        // The center sits between pixel centers, for example 299.5 for a 600 px bitmap. This keeps
        // the wheel symmetric.
        var center = (size - 1) / 2.0;
        var radius = Math.Max(size / 2.0, 1);

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = x - center;
                var dy = y - center;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                var saturation = distance / radius;
                // This gives a one-pixel anti-aliased rim: alpha is 1 inside the circle, fades to
                // 0 across the edge, and pixels outside are skipped, so they stay zero and fully
                // transparent. Saturation can slightly exceed 1 at the rim, and FromHsv clamps it.
                var alpha = Math.Clamp(radius + 0.5 - distance, 0, 1);
                if (alpha <= 0)
                {
                    continue;
                }

                var hue = Math.Atan2(dy, dx) / (Math.PI * 2);
                if (hue < 0)
                {
                    hue += 1;
                }
                var color = FromHsv(hue, saturation, 1);
                var index = (y * size + x) * 4;
                // Bgra32 stores bytes in blue, green, red, alpha order. This matches the stride of
                // size × 4 passed to WritePixels.
                pixels[index] = color.B;
                pixels[index + 1] = color.G;
                pixels[index + 2] = color.R;
                pixels[index + 3] = (byte)Math.Round(alpha * 255);
            }
        }

        _wheelBitmap = new WriteableBitmap(size, size, 96, 96, PixelFormats.Bgra32, null);
        _wheelBitmap.WritePixels(new Int32Rect(0, 0, size, size), pixels, size * 4, 0);
    }

    public static void ToHsv(Color color, out double hue, out double saturation, out double value)
    {
        var red = color.R / 255.0;
        var green = color.G / 255.0;
        var blue = color.B / 255.0;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var delta = max - min;
        value = max;
        // A gray or black color has no chroma (delta 0). It reports hue 0, and black also reports
        // saturation 0.
        saturation = max <= 0 ? 0 : delta / max;
        if (delta <= 0)
        {
            hue = 0;
            return;
        }
        // The tolerance compare picks which channel is the maximum. The red branch can produce a
        // negative value, such as magenta-ish colors where blue exceeds green; adding 1 after
        // dividing by 6 wraps it into range.
        if (Math.Abs(max - red) < 0.0001)
        {
            hue = ((green - blue) / delta) % 6;
        }
        else if (Math.Abs(max - green) < 0.0001)
        {
            hue = (blue - red) / delta + 2;
        }
        else
        {
            hue = (red - green) / delta + 4;
        }
        hue /= 6;
        if (hue < 0)
        {
            hue += 1;
        }
    }

    public static Color FromHsv(double hue, double saturation, double value)
    {
        // Subtracting the floor wraps any hue into [0, 1): 1.25 becomes 0.25 and −0.25 becomes
        // 0.75. This makes sector always 0–5.
        hue -= Math.Floor(hue);
        saturation = Math.Clamp(saturation, 0, 1);
        value = Math.Clamp(value, 0, 1);
        var scaled = hue * 6;
        var sector = (int)Math.Floor(scaled);
        var fraction = scaled - sector;
        var p = value * (1 - saturation);
        var q = value * (1 - fraction * saturation);
        var t = value * (1 - (1 - fraction) * saturation);
        var (red, green, blue) = (sector % 6) switch
        {
            0 => (value, t, p),
            1 => (q, value, p),
            2 => (p, value, t),
            3 => (p, q, value),
            4 => (t, p, value),
            _ => (value, p, q)
        };
        return Color.FromRgb(
            (byte)Math.Round(red * 255),
            (byte)Math.Round(green * 255),
            (byte)Math.Round(blue * 255));
    }
}
