/*
 * Stores a window shortcut as a virtual-key code and a bit mask of modifiers. Label and FromKey
 * both map the bits as 0x1 Alt, 0x2 Ctrl, 0x4 Shift and 0x8 Win. IsValid and Label are computed
 * and marked JsonIgnore, so only the two numbers are serialized.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Windows.Input;

namespace IxmeVel.Windows.Models;

public sealed record WindowShortcut
{
    public int VirtualKey { get; init; } = 0x5A;
    /// <summary>
    /// Defaults to the Alt bit alone.
    /// </summary>
    public uint Modifiers { get; init; } = 0x0001;

    [JsonIgnore]
    public bool IsValid =>
        (Modifiers & 0xFFFFFFF0u) == 0 &&
        (Modifiers & 0x000Bu) != 0 &&
        (VirtualKey is >= 0x30 and <= 0x5A or >= 0x21 and <= 0x28 or 13 or 32 or >= 0x60 and <= 0x87 or >= 0xBA and <= 0xC0 or >= 0xDB and <= 0xDE) &&
        VirtualKey is not (>= 0x3A and <= 0x40);

    [JsonIgnore]
    public string Label
    {
        get
        {
            var parts = new List<string>();
            // Parts are always ordered Ctrl, Alt, Shift, Win whatever the bit order, so Modifiers
            // 0x0003 gives "Ctrl + Alt + " and then the key.
            if ((Modifiers & 0x0002) != 0) parts.Add("Ctrl");
            if ((Modifiers & 0x0001) != 0) parts.Add("Alt");
            if ((Modifiers & 0x0004) != 0) parts.Add("Shift");
            if ((Modifiers & 0x0008) != 0) parts.Add("Win");
            // Codes 0x30–0x39 are shown as their own character and 13 as "Enter"; any other code
            // uses the name of the WPF Key from KeyInterop.
            parts.Add(VirtualKey is >= 0x30 and <= 0x39
                ? ((char)VirtualKey).ToString()
                : VirtualKey == 13
                    ? "Enter"
                    : KeyInterop.KeyFromVirtualKey(VirtualKey).ToString());
            return string.Join(" + ", parts);
        }
    }

    /// <summary>
    /// Builds the shortcut without checking it, so callers should test IsValid before using it.
    /// </summary>
    public static WindowShortcut FromKey(Key key, ModifierKeys modifiers) => new()
    {
        VirtualKey = KeyInterop.VirtualKeyFromKey(key),
        Modifiers =
            ((modifiers & ModifierKeys.Alt) != 0 ? 0x0001u : 0u) |
            ((modifiers & ModifierKeys.Control) != 0 ? 0x0002u : 0u) |
            ((modifiers & ModifierKeys.Shift) != 0 ? 0x0004u : 0u) |
            ((modifiers & ModifierKeys.Windows) != 0 ? 0x0008u : 0u)
    };
}
