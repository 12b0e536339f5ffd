/*
 * Win32 interop constants and a point struct; the values follow the Windows API's show-window,
 * message, hit-test, system-command, SetWindowPos and monitor-lookup numbers.
 */
using System.Runtime.InteropServices;

namespace IxmeVel.Windows.Native;

internal static class NativeConstants
{
    internal const int SwShowNoActivate = 4;
    internal const int SwRestore = 9;
    internal const int WmEnterSizeMove = 0x0231;
    internal const int WmExitSizeMove = 0x0232;
    internal const int WmNcLeftButtonDown = 0x00A1;
    internal const int WmSystemCommand = 0x0112;
    internal const int HitTestBottomRight = 17;
    /// <summary>
    /// System-command wParam is masked with 0xFFF0 because Windows uses the low four bits
    /// internally.
    /// </summary>
    internal const int SystemCommandMask = 0xFFF0;
    internal const int SystemCommandMinimize = 0xF020;
    internal const int SystemCommandRestore = 0xF120;
    internal const uint SwpNoSize = 0x0001;
    internal const uint SwpNoZOrder = 0x0004;
    internal const uint SwpNoActivate = 0x0010;
    internal const uint MonitorDefaultToNearest = 2;
}

/// <summary>
/// Sequential layout keeps X then Y as two 32-bit ints, matching native POINT.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePoint
{
    internal int X;
    internal int Y;
}
