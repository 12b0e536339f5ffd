/*
 * Binds a menu row's expanded flag to SessionStore data. The constructor builds a composite key
 * and reads any saved value. Each real change writes the value back, saves the store and raises
 * change events for IsExpanded and ToolTip.
 */
using System.ComponentModel;
using System.Text.Json;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

/// Persisted expansion state of one menu row. A row without a stored value
/// takes the given default; an existing row takes the stored value.
public sealed class MenuExpansionState : INotifyPropertyChanged
{
    private readonly SessionStore _store;
    private readonly string _key;
    private bool _expanded;

    public MenuExpansionState(
        SessionStore store,
        string bank,
        int practiceType,
        string parent,
        int questionType,
        string id,
        bool defaultValue)
    {
        // Serialized as a JSON array so fields stay distinct even when one contains a separator;
        // ("a+b","c") and ("a","b+c") give different keys.
        _store = store;
        // Keyed by environment+bank+practiceType+parent+questionType+menuId.
        _key = JsonSerializer.Serialize(new[]
        {
            store.CurrentEnvironment,
            bank,
            practiceType.ToString(),
            parent,
            questionType.ToString(),
            id,
        });
        _expanded = store.Data.HomeMenuExpansionStates.TryGetValue(_key, out var persisted)
            ? persisted
            : defaultValue;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            // Returning early on an unchanged value avoids a redundant Save and redundant change
            // events.
            if (_expanded == value) return;
            _expanded = value;
            _store.Data.HomeMenuExpansionStates[_key] = value;
            // Each toggle triggers a full Save of the store.
            _store.Save();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            // ToolTip is derived from IsExpanded, so it must be announced as well or bound
            // tooltips would keep the old text.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolTip)));
        }
    }

    public string ToolTip => IsExpanded ? "收起目录" : "展开目录";

    public string Key => _key;
}
