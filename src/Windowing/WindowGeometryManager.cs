using IxmeVel.Windows.Native;

namespace IxmeVel.Windows.Windowing;

/// <summary>
/// Keeps the window's on-screen rectangle, captured while the window is shown, so hover checks
/// still know where it belongs once it has been moved off-screen.
/// </summary>
internal sealed class WindowGeometryManager
{
    private readonly nint _handle;
    private readonly int _exitTolerance;

    public WindowGeometryManager(nint handle, int exitTolerance)
    {
        _handle = handle;
        _exitTolerance = exitTolerance;
    }

    public NativeRect TargetRect { get; private set; }

    /// <summary>
    /// The target rectangle widened by the exit tolerance, so the pointer may stray a little past
    /// the edge before the window hides.
    /// </summary>
    public NativeRect EffectiveRect => TargetRect.Inflate(_exitTolerance);

    public void RefreshWindowRegion()
    {
        // A hidden, minimized or off-screen window sits at -32000 or is invisible; its rectangle
        // is not where the window belongs, so the last on-screen one is kept.
        if (NativeMethods.IsWindowVisible(_handle) && NativeMethods.GetWindowRect(_handle, out var rect) &&
            rect.Left > -32000 && rect.Top > -32000)
        {
            TargetRect = rect;
        }
    }
}
