/*
 * Shows or moves a window by its handle through SetWindowPos and ShowWindow without activating it,
 * keeping its size and z-order and without taking keyboard focus from the foreground window.
 */
using IxmeVel.Windows.Native;

namespace IxmeVel.Windows.Controllers;

internal sealed class FocusPolicyController
{
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;
    private const int SwShowNoActivate = 4;

    private nint _windowHandle;

    public FocusPolicyController(nint windowHandle)
    {
        _windowHandle = windowHandle;
    }

    internal void ShowWithoutActivation(NativeRect targetRect)
    {
        // Only the position comes from targetRect; the size arguments of 0 are ignored because of
        // SwpNoSize, and the window keeps its current size.
        NativeMethods.SetWindowPos(
            _windowHandle,
            0,
            targetRect.Left,
            targetRect.Top,
            0,
            0,
            SwpNoActivate | SwpNoZOrder | SwpNoSize);
        // Runs after the move, so the window appears already at its target position and is not
        // activated.
        NativeMethods.ShowWindow(_windowHandle, SwShowNoActivate);
    }

    internal void MoveOffscreenWithoutActivation()
    {
        // Moves the top-left corner to (-32000, -32000) without hiding or resizing it, so the
        // window leaves view but stays shown.
        NativeMethods.SetWindowPos(
            _windowHandle,
            0,
            -32000,
            -32000,
            0,
            0,
            SwpNoActivate | SwpNoZOrder | SwpNoSize);
    }
}
