using System.Runtime.InteropServices;

namespace IxmeVel.Windows.Native;

/// <summary>
/// The user32 calls the window code makes, with the message and command values its callers read.
/// </summary>
internal static class NativeMethods
{
    internal const int SwRestore = NativeConstants.SwRestore;
    internal const int WmGetMinMaxInfo = 0x0024;
    internal const int WmSysCommand = NativeConstants.WmSystemCommand;
    internal const int WmNcLButtonDown = NativeConstants.WmNcLeftButtonDown;
    internal const int WmEnterSizeMove = NativeConstants.WmEnterSizeMove;
    internal const int WmExitSizeMove = NativeConstants.WmExitSizeMove;
    internal const int WmHotKey = 0x0312;
    internal const int ScMinimize = NativeConstants.SystemCommandMinimize;
    internal const int ScRestore = NativeConstants.SystemCommandRestore;
    internal const uint MonitorDefaultToNearest = NativeConstants.MonitorDefaultToNearest;

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(nint hWnd, int command);

    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    internal static extern bool GetWindowRect(nint hWnd, out NativeRect rect);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    internal static extern nint MonitorFromWindow(nint hWnd, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool GetMonitorInfo(nint monitor, ref NativeMonitorInfo info);

    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    internal static extern nint SendMessage(nint hWnd, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    internal static extern bool FlashWindow(nint hWnd, bool invert);

    [DllImport("user32.dll")]
    internal static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    internal static extern bool UnregisterHotKey(nint hWnd, int id);
}
