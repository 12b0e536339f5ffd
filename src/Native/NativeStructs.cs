/*
 * Sequential-layout structs with the field order of the Win32 RECT and MONITORINFO types, for
 * passing to native calls.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using IxmeVel.Windows.Models;
using Forms = System.Windows.Forms;

namespace IxmeVel.Windows.Native;

[StructLayout(LayoutKind.Sequential)]
internal struct NativeRect
{
    internal int Left, Top, Right, Bottom;
    internal readonly int Width => Right - Left;
    internal readonly int Height => Bottom - Top;
    /// <summary>
    /// Left and Top are inclusive and Right and Bottom exclusive, so a point at X == Right is
    /// outside.
    /// </summary>
    internal readonly bool Contains(NativePoint point) => point.X >= Left && point.X < Right && point.Y >= Top && point.Y < Bottom;
    internal readonly NativeRect Inflate(int amount) => new() { Left = Left - amount, Top = Top - amount, Right = Right + amount, Bottom = Bottom + amount };
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeMonitorInfo
{
    internal int Size;
    internal NativeRect Monitor;
    internal NativeRect Work;
    internal uint Flags;
    /// <summary>
    /// Sets the cbSize field that Win32 checks before it fills a MONITORINFO.
    /// </summary>
    internal static NativeMonitorInfo Create() => new() { Size = Marshal.SizeOf<NativeMonitorInfo>() };
}
