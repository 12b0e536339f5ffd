using IxmeVel.Windows.Models;
using IxmeVel.Windows.Native;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Windowing;

/// <summary>
/// Registers the stored show/hide shortcut as a global hotkey for the window and calls the toggle
/// when it is pressed, unless a new shortcut is being recorded.
/// </summary>
public sealed class WindowShortcutController : IDisposable
{
    private const int HotKeyId = 1;
    private const uint ModifierNoRepeat = 0x4000;
    private const string TakenError = "该组合键已被其他程序占用，请换一个";
    private readonly nint _handle;
    private readonly SessionStore _store;
    private readonly Action _toggle;
    private bool _registered;

    public WindowShortcutController(nint handle, SessionStore store, Action toggle)
    {
        _handle = handle;
        _store = store;
        _toggle = toggle;
        _registered = Register(Current);
        if (!_registered) Error = TakenError;
    }

    public bool IsRecording { get; set; }

    public WindowShortcut Current => _store.Data.WindowToggleShortcut;

    public string? Error { get; private set; }

    /// <summary>
    /// A refused shortcut leaves the old one registered and stored.
    /// </summary>
    public bool TrySet(WindowShortcut shortcut)
    {
        if (!shortcut.IsValid)
        {
            Error = "快捷键需包含 Ctrl、Alt 或 Win，并搭配字母、数字或功能键";
            return false;
        }

        Unregister();
        if (!Register(shortcut))
        {
            _registered = Register(Current);
            Error = TakenError;
            return false;
        }

        _registered = true;
        _store.Data.WindowToggleShortcut = shortcut;
        _store.Save();
        Error = null;
        return true;
    }

    public bool HandleMessage(int message, nint wParam)
    {
        if (message != NativeMethods.WmHotKey || wParam != HotKeyId) return false;
        if (!IsRecording) _toggle();
        return true;
    }

    public void Dispose() => Unregister();

    private bool Register(WindowShortcut shortcut) =>
        NativeMethods.RegisterHotKey(_handle, HotKeyId, shortcut.Modifiers | ModifierNoRepeat, (uint)shortcut.VirtualKey);

    private void Unregister()
    {
        if (_registered) NativeMethods.UnregisterHotKey(_handle, HotKeyId);
        _registered = false;
    }
}
