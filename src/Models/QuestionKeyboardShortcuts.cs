/*
 * Manages the five question shortcut bindings, stored as a map from action name to a key string
 * such as "Z", "5" or "Enter". TryNormalize checks and canonicalizes stored bindings and falls
 * back to the defaults per entry or as a whole. TryGetPersistentKey turns a pressed key into that
 * string for saving, and TryGetAction maps a pressed key back to its action. The display helpers
 * turn key strings and actions into UI text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace IxmeVel.Windows.Models;

public static class QuestionKeyboardShortcuts
{
    public const int SettingsVersion = 1;

    /// <summary>
    /// The order sets both the match precedence in TryGetAction and the count of five that every
    /// complete binding set must have.
    /// </summary>
    public static readonly QuestionShortcutAction[] Actions =
    [
        QuestionShortcutAction.OptionA,
        QuestionShortcutAction.OptionB,
        QuestionShortcutAction.OptionC,
        QuestionShortcutAction.OptionD,
        QuestionShortcutAction.Confirm
    ];

    /// <summary>
    /// Returns a new dictionary on each call, so callers may change the result without affecting
    /// later defaults.
    /// </summary>
    public static Dictionary<string, string> CreateDefaults()
    {
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [nameof(QuestionShortcutAction.OptionA)] = "Z",
            [nameof(QuestionShortcutAction.OptionB)] = "X",
            [nameof(QuestionShortcutAction.OptionC)] = "C",
            [nameof(QuestionShortcutAction.OptionD)] = "V",
            [nameof(QuestionShortcutAction.Confirm)] = "Enter",
        };
    }

    /// <summary>
    /// Both branches return the normalized map. It is usable even when the input fails, because
    /// TryNormalize always fills it.
    /// </summary>
    public static Dictionary<string, string> CopyOrDefault(IReadOnlyDictionary<string, string>? bindings) =>
        TryNormalize(bindings, out var normalized) ? normalized : normalized;

    public static bool TryNormalize(
        IReadOnlyDictionary<string, string>? bindings,
        out Dictionary<string, string> normalized)
    {
        var defaults = CreateDefaults();
        normalized = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing entry or a wrong entry count only makes the result false and keeps the
        // normalized map. An unparseable value or a duplicate key throws the whole map away for
        // the defaults.
        var valid = bindings is not null;
        foreach (var action in Actions)
        {
            var actionName = action.ToString();
            var rawValue = FindValue(bindings, actionName);
            if (rawValue is null)
            {
                // The missing action gets its default key. With input {OptionA:"q"}, OptionA
                // becomes "Q" and the rest keep their defaults.
                rawValue = defaults[actionName];
                valid = false;
            }

            if (!TryParsePersistentKey(rawValue, out var key))
            {
                normalized = defaults;
                return false;
            }

            normalized[actionName] = ToPersistentString(key);
        }

        // Duplicates are checked after defaults are filled in. With input {OptionA:"x"}, OptionA
        // becomes "X" and clashes with OptionB's default "X", so the full defaults are returned.
        if (normalized.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != Actions.Length)
        {
            normalized = defaults;
            return false;
        }

        // Extra entries, including a second name that differs only in case, change the count and
        // make the result false.
        if (bindings is null || bindings.Count != Actions.Length)
        {
            valid = false;
        }

        return valid;
    }

    public static bool IsCompleteAndUnique(IReadOnlyDictionary<string, string>? bindings) =>
        TryNormalize(bindings, out _) && bindings is not null && bindings.Count == Actions.Length;

    /// <summary>
    /// Normalizes the bindings on every call. On a false return the action is only a placeholder,
    /// OptionA, so callers must check the result.
    /// </summary>
    public static bool TryGetAction(
        IReadOnlyDictionary<string, string>? bindings,
        Key key,
        out QuestionShortcutAction action)
    {
        action = QuestionShortcutAction.OptionA;
        if (!IsSupportedKey(key))
        {
            return false;
        }

        // NumPad digits and top-row digits give the same string, so NumPad1 and D1 both trigger a
        // binding of "1".
        var persistentKey = ToPersistentString(key);
        var normalized = CopyOrDefault(bindings);
        foreach (var candidate in Actions)
        {
            if (string.Equals(normalized[candidate.ToString()], persistentKey, StringComparison.OrdinalIgnoreCase))
            {
                action = candidate;
                return true;
            }
        }

        return false;
    }

    public static bool TryGetPersistentKey(Key key, ModifierKeys modifiers, out string persistentKey)
    {
        persistentKey = "";
        const ModifierKeys blockedModifiers =
            ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows;
        // Any Alt, Ctrl or Win modifier rejects the key, because the stored string has no way to
        // record a modifier.
        if ((modifiers & blockedModifiers) != ModifierKeys.None)
        {
            return false;
        }

        // Shift is allowed only with a letter and is then dropped: Shift+A saves as "A", while
        // Shift+1 is rejected.
        if (modifiers.HasFlag(ModifierKeys.Shift) && !IsLetter(key))
        {
            return false;
        }

        if (!IsSupportedKey(key))
        {
            return false;
        }

        persistentKey = ToPersistentString(key);
        return true;
    }

    public static bool TryParsePersistentKey(string? value, out Key key)
    {
        key = Key.None;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Letters and digits are case-insensitive and rely on Key.A to Key.Z and Key.D0 to Key.D9
        // being contiguous in the WPF Key enum: "c" gives Key.A + 2, which is Key.C.
        var text = value.Trim();
        if (text.Length == 1)
        {
            var c = char.ToUpperInvariant(text[0]);
            if (c is >= 'A' and <= 'Z')
            {
                key = (Key)((int)Key.A + (c - 'A'));
                return true;
            }

            if (c is >= '0' and <= '9')
            {
                key = (Key)((int)Key.D0 + (c - '0'));
                return true;
            }
        }

        key = text.ToUpperInvariant() switch
        {
            "ENTER" or "RETURN" => Key.Enter,
            "SPACE" => Key.Space,
            "UP" => Key.Up,
            "DOWN" => Key.Down,
            "LEFT" => Key.Left,
            "RIGHT" => Key.Right,
            _ => Key.None
        };
        return key != Key.None;
    }

    /// <summary>
    /// Returns "" for any key IsSupportedKey rejects, so callers check support or parse first.
    /// </summary>
    public static string ToPersistentString(Key key)
    {
        if (IsLetter(key))
        {
            return ((char)('A' + ((int)key - (int)Key.A))).ToString();
        }

        if (key is >= Key.D0 and <= Key.D9)
        {
            return ((char)('0' + ((int)key - (int)Key.D0))).ToString();
        }

        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            return ((char)('0' + ((int)key - (int)Key.NumPad0))).ToString();
        }

        return key switch
        {
            Key.Enter => "Enter",
            Key.Space => "Space",
            Key.Up => "Up",
            Key.Down => "Down",
            Key.Left => "Left",
            Key.Right => "Right",
            _ => ""
        };
    }

    /// <summary>
    /// Arrow names show as arrow glyphs and Space as its Chinese label. Other strings are
    /// upper-cased, and "Enter" keeps its mixed case.
    /// </summary>
    public static string DisplayKey(string persistentKey) => persistentKey.ToUpperInvariant() switch
    {
        "ENTER" => "Enter",
        "SPACE" => "空格",
        "UP" => "↑",
        "DOWN" => "↓",
        "LEFT" => "←",
        "RIGHT" => "→",
        _ => persistentKey.ToUpperInvariant()
    };

    public static string DisplayAction(QuestionShortcutAction action) => action switch
    {
        QuestionShortcutAction.OptionA => "选项 A",
        QuestionShortcutAction.OptionB => "选项 B",
        QuestionShortcutAction.OptionC => "选项 C",
        QuestionShortcutAction.OptionD => "选项 D",
        QuestionShortcutAction.Confirm => "确认",
        _ => "快捷键"
    };

    /// <summary>
    /// Only the four option actions have a letter; Confirm and other values give null.
    /// </summary>
    public static string? OptionLetter(QuestionShortcutAction action) => action switch
    {
        QuestionShortcutAction.OptionA => "A",
        QuestionShortcutAction.OptionB => "B",
        QuestionShortcutAction.OptionC => "C",
        QuestionShortcutAction.OptionD => "D",
        _ => null
    };

    /// <summary>
    /// Accepts exactly the keys for which ToPersistentString returns a non-empty string.
    /// </summary>
    private static bool IsSupportedKey(Key key) =>
        IsLetter(key) ||
        key is >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9 ||
        key is Key.Enter or Key.Space or Key.Up or Key.Down or Key.Left or Key.Right;

    private static bool IsLetter(Key key) => key is >= Key.A and <= Key.Z;

    /// <summary>
    /// Matches action names case-insensitively. If two keys differ only in case, the first one
    /// enumerated wins.
    /// </summary>
    private static string? FindValue(IReadOnlyDictionary<string, string>? bindings, string actionName)
    {
        if (bindings is null)
        {
            return null;
        }

        foreach (var binding in bindings)
        {
            if (string.Equals(binding.Key, actionName, StringComparison.OrdinalIgnoreCase))
            {
                return binding.Value;
            }
        }

        return null;
    }
}
