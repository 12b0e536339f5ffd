/*
 * Keeps the app's settings and login in one SessionData object, stored as indented JSON in a
 * per-user local folder. The constructor loads the file, repairs null or invalid members, and
 * normalizes scale, ink and keyboard settings. It saves only when one of those steps changed
 * something. Login and exam-bank selection are kept per environment, keyed by CurrentEnvironment,
 * while flat fields in Data mirror the current entry. Save copies the flat login back into the map
 * first, and every mutator ends in Save. ContextVersion rises when the login is cleared or the
 * selected bank changes, so callers can tell their context has gone stale.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Styling;

namespace IxmeVel.Windows.Services;

/// <summary>
/// A per-environment snapshot of the flat login fields.
/// </summary>
public sealed class LoginSessionData
{
    public string Token { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string UserId { get; set; } = "";
}

/// <summary>
/// The initializers supply defaults when the file is missing or a property is absent from it; a
/// JSON null still overrides them.
/// </summary>
public sealed class SessionData
{
    public int ExamMode { get; set; }
    public bool StudyTransparencyEnabled { get; set; }
    public bool HoverAutoHideEnabled { get; set; }
    public int KeyboardAnswerSettingsVersion { get; set; }
    public string Token { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string LastSuccessfulLoginMobile { get; set; } = "";
    public string UserId { get; set; } = "";
    public string VipCache { get; set; } = "";
    public string ApiEnvironment { get; set; } = "test";
    public string LastActiveEnvironment { get; set; } = "";
    public Dictionary<string, LoginSessionData> LoginSessions { get; set; } = new();
    public string SelectedExamBankId { get; set; } = "301";
    public Dictionary<string, string> SelectedExamBankIds { get; set; } = new();
    public Dictionary<string, List<ExamBank>> ExamBankLists { get; set; } = new();
    public int PracticeType { get; set; } = 1;
    public int QuestionCount { get; set; } = 5;
    public string TransparentInkColor { get; set; } = AppTheme.DefaultTransparentInkColor;
    public double TransparentInkOpacity { get; set; } = 1.0;
    public bool AnswerCardCollapsed { get; set; } = true;
    public bool KeyboardAnswerEnabled { get; set; } = true;
    public Dictionary<string, string> QuestionShortcutBindings { get; set; } = QuestionKeyboardShortcuts.CreateDefaults();
    public Dictionary<string, bool> HomeMenuExpansionStates { get; set; } = new();
    public WindowShortcut WindowToggleShortcut { get; set; } = new();
    public double UiScale { get; set; } = SessionStore.NeutralUiScale;
    public double WindowWidth { get; set; } = 1060;
    public double WindowHeight { get; set; } = 740;
    /// <summary>
    /// A fresh GUID is made each time SessionData is constructed; the stored value replaces it when
    /// the file supplies one.
    /// </summary>
    public string DeviceId { get; set; } = System.Guid.NewGuid().ToString();
}

public sealed class SessionStore
{
    public const double MinimumUiScale = 0.50;
    public const double NeutralUiScale = 1.00;
    public const double MaximumUiScale = 1.50;

    private readonly string _settingsPath;
    public SessionData Data { get; private set; }
    /// <summary>
    /// Lives only in memory on the store, so it starts at 0 every run.
    /// </summary>
    public long ContextVersion { get; private set; }
    /// <summary>
    /// Rounds to the nearest 0.05 and clamps to the range 0.5 to 1.5. For example, 1.23 becomes
    /// 1.25 and 2.0 becomes 1.5. NaN, infinities, zero and negatives all give 1.0.
    /// </summary>
    public static double NormalizeUiScale(double value)
    {
        if (!double.IsFinite(value) || value <= 0) return NeutralUiScale;
        return System.Math.Clamp(System.Math.Round(value / 0.05) * 0.05, MinimumUiScale, MaximumUiScale);
    }
    /// <summary>
    /// IXMEVEL_API_BASE_URL, when set, points the app at another service, such as the stand-in in
    /// stubs/ApiServer.
    /// </summary>
    public string ApiBaseUrl => System.Environment.GetEnvironmentVariable("IXMEVEL_API_BASE_URL") is { Length: > 0 } url
        ? url
        : CurrentEnvironment == "test" ? "https://apitest.service.example" : "https://api.service.example";
    /// <summary>
    /// Fixed at "online", so without the variable ApiBaseUrl resolves to the non-test host.
    /// </summary>
    public string CurrentEnvironment => "online";
    public bool CanSwitchEnvironment => false;

    public SessionStore()
    {
        var root = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "IxmeVel");
        Directory.CreateDirectory(root);
        _settingsPath = Path.Combine(root, "session.json");
        Data = Load();
        // These repairs handle null collections or an invalid shortcut written into the file,
        // since a JSON null replaces the initializer.
        Data.HomeMenuExpansionStates ??= new Dictionary<string, bool>();
        if (Data.WindowToggleShortcut?.IsValid != true) Data.WindowToggleShortcut = new WindowShortcut();
        Data.LoginSessions ??= new Dictionary<string, LoginSessionData>();
        Data.SelectedExamBankIds ??= new Dictionary<string, string>();
        Data.ExamBankLists ??= new Dictionary<string, List<ExamBank>>();
        var colorChanged = NormalizeTransparentInkColor();
        var inkOpacityChanged = NormalizeTransparentInkOpacity();
        var uiScaleChanged = NormalizeStoredUiScale();
        var examBankChanged = EnsureExamBankSettings(allowLegacyMigration: true);
        var keyboardSettingsChanged = NormalizeKeyboardAnswerSettings();
        // A fresh file has no LastActiveEnvironment, so it never counts as an environment change.
        var environmentChanged = !string.IsNullOrWhiteSpace(Data.LastActiveEnvironment)
            && Data.LastActiveEnvironment != CurrentEnvironment;
        var migratedLegacyLogin = RestoreLoginForCurrentEnvironment(allowLegacyMigration: true);
        // The cached VIP state belonged to another environment, so it is discarded.
        if (environmentChanged) Data.VipCache = "";
        Data.LastActiveEnvironment = CurrentEnvironment;
        var deviceChanged = false;
        if (string.IsNullOrWhiteSpace(Data.DeviceId))
        {
            Data.DeviceId = System.Guid.NewGuid().ToString();
            deviceChanged = true;
        }
        // When nothing changed, the file is left as it was read.
        if (migratedLegacyLogin || environmentChanged || deviceChanged || colorChanged || inkOpacityChanged || uiScaleChanged || examBankChanged || keyboardSettingsChanged) Save();
    }

    public void Save()
    {
        // The flat Token, Mobile and UserId always overwrite the current environment's stored
        // entry here.
        CaptureCurrentLogin();
        Data.LastActiveEnvironment = CurrentEnvironment;
        // Null properties are omitted from the written JSON.
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }));
    }

    public void ClearLogin()
    {
        ContextVersion++;
        // Runs before Mobile is cleared, so a valid number survives logout in
        // LastSuccessfulLoginMobile.
        RememberSuccessfulLoginMobile();
        Data.Token = "";
        Data.Mobile = "";
        Data.UserId = "";
        Data.VipCache = "";
        Data.LoginSessions[CurrentEnvironment] = new LoginSessionData();
        Save();
    }

    public void ClearVipCache()
    {
        Data.VipCache = "";
        Save();
    }

    /// <summary>
    /// These getters may add missing entries to Data but do not save.
    /// </summary>
    public string CurrentExamBankId { get { EnsureExamBankSettings(allowLegacyMigration: false); return Data.SelectedExamBankIds[CurrentEnvironment]; } }
    public IReadOnlyList<ExamBank> CurrentExamBankList { get { EnsureExamBankSettings(allowLegacyMigration: false); return Data.ExamBankLists[CurrentEnvironment]; } }

    public void SaveExamBankSelection(string examBankId)
    {
        var normalized = string.IsNullOrWhiteSpace(examBankId) ? "301" : examBankId;
        EnsureExamBankSettings(allowLegacyMigration: false);
        // The comparison happens before the write, so ContextVersion rises only on an actual
        // change.
        if (CurrentExamBankId != normalized) ContextVersion++;
        Data.SelectedExamBankIds[CurrentEnvironment] = normalized;
        Data.SelectedExamBankId = normalized;
        Save();
    }

    public void SaveExamBankConfiguration(IEnumerable<ExamBank> examBanks, string selectedExamBankId)
    {
        // Each bank is copied into a new instance, so later edits to the caller's objects do not
        // reach Data.
        var sanitized = examBanks.Select(bank => new ExamBank { Id = bank.Id, IsShow = bank.IsShow, Name = bank.Name }).ToList();
        // A blank selection falls back to the first bank's Id, or to "301" when the list is empty.
        var normalized = string.IsNullOrWhiteSpace(selectedExamBankId) ? sanitized.FirstOrDefault()?.Id ?? "301" : selectedExamBankId;
        if (CurrentExamBankId != normalized) ContextVersion++;
        Data.ExamBankLists[CurrentEnvironment] = sanitized;
        Data.SelectedExamBankIds[CurrentEnvironment] = normalized;
        Data.SelectedExamBankId = normalized;
        Save();
    }

    /// <summary>
    /// Always refuses.
    /// </summary>
    public bool TrySwitchEnvironment(string environment)
    {
        return false;
    }

    /// <summary>
    /// HomeMenuExpansionStates and WindowToggleShortcut are test-deserialized first, and either is
    /// removed if it fails, so the rest of the file still loads. Any other failure returns all
    /// defaults: an unreadable or malformed file, a non-object root, or a wrong type elsewhere.
    /// </summary>
    private SessionData Load()
    {
        try
        {
            if (!File.Exists(_settingsPath)) return new SessionData();
            var root = JsonNode.Parse(File.ReadAllText(_settingsPath));
            foreach (var member in new[] { "HomeMenuExpansionStates", "WindowToggleShortcut" })
            {
                var value = root?[member];
                if (value is null) continue;
                try
                {
                    if (member == "HomeMenuExpansionStates") JsonSerializer.Deserialize<Dictionary<string, bool>>(value);
                    else JsonSerializer.Deserialize<WindowShortcut>(value);
                }
                catch (JsonException)
                {
                    root!.AsObject().Remove(member);
                }
            }
            return JsonSerializer.Deserialize<SessionData>(root) ?? new SessionData();
        }
        catch { return new SessionData(); }
    }

    /// <summary>
    /// There are three cases. A stored entry for this environment is applied. With no entries at
    /// all but a flat token present, that token is adopted into the map and true asks for a save.
    /// Otherwise the flat login is blanked.
    /// </summary>
    private bool RestoreLoginForCurrentEnvironment(bool allowLegacyMigration = true)
    {
        if (Data.LoginSessions.TryGetValue(CurrentEnvironment, out var session))
        {
            ApplyLogin(session);
            return false;
        }
        if (allowLegacyMigration && Data.LoginSessions.Count == 0 && !string.IsNullOrWhiteSpace(Data.Token))
        {
            CaptureCurrentLogin();
            return true;
        }
        ApplyLogin(new LoginSessionData());
        return false;
    }

    private void CaptureCurrentLogin()
    {
        RememberSuccessfulLoginMobile();
        Data.LoginSessions[CurrentEnvironment] = new LoginSessionData
        {
            Token = Data.Token,
            Mobile = Data.Mobile,
            UserId = Data.UserId
        };
    }

    private void RememberSuccessfulLoginMobile()
    {
        // Only an 11-character value whose characters all pass char.IsDigit is remembered;
        // anything else leaves the previous value.
        if (Data.Mobile is { Length: 11 } mobile && mobile.All(char.IsDigit))
            Data.LastSuccessfulLoginMobile = mobile;
    }

    private void ApplyLogin(LoginSessionData login)
    {
        Data.Token = login.Token;
        Data.Mobile = login.Mobile;
        Data.UserId = login.UserId;
    }

    /// <summary>
    /// Example with a fresh SessionData: SelectedExamBankIds is empty, so the selection becomes
    /// "301", and an empty bank list is created. The method returns true. The legacy flat
    /// SelectedExamBankId is used only when allowLegacyMigration is set.
    /// </summary>
    private bool EnsureExamBankSettings(bool allowLegacyMigration)
    {
        var changed = false;
        if (!Data.SelectedExamBankIds.TryGetValue(CurrentEnvironment, out var selected) ||
            string.IsNullOrWhiteSpace(selected))
        {
            selected = allowLegacyMigration && !string.IsNullOrWhiteSpace(Data.SelectedExamBankId)
                ? Data.SelectedExamBankId
                : "301";
            Data.SelectedExamBankIds[CurrentEnvironment] = selected;
            changed = true;
        }
        if (!Data.ExamBankLists.ContainsKey(CurrentEnvironment))
        {
            Data.ExamBankLists[CurrentEnvironment] = new List<ExamBank>();
            changed = true;
        }
        // Keeps the flat SelectedExamBankId mirroring the current environment's choice.
        if (Data.SelectedExamBankId != selected)
        {
            Data.SelectedExamBankId = selected;
            changed = true;
        }
        return changed;
    }

    private bool NormalizeStoredUiScale()
    {
        var value = Data.UiScale;
        Data.UiScale = NormalizeUiScale(value);
        // Differences within 0.0001 count as unchanged, so floating-point noise does not trigger a
        // save.
        return System.Math.Abs(value - Data.UiScale) is > 0.0001;
    }

    private bool NormalizeTransparentInkColor()
    {
        var original = Data.TransparentInkColor;
        Data.TransparentInkColor = IxmeVel.Windows.Styling.AppTheme.NormalizeTransparentInkColor(original);
        // An ordinal comparison detects any change made by normalization, including case.
        return !string.Equals(original, Data.TransparentInkColor, System.StringComparison.Ordinal);
    }

    private bool NormalizeTransparentInkOpacity()
    {
        var original = Data.TransparentInkOpacity;
        Data.TransparentInkOpacity = IxmeVel.Windows.Styling.AppTheme.NormalizeTransparentInkOpacity(original);
        return System.Math.Abs(original - Data.TransparentInkOpacity) > 0.0001;
    }

    private bool NormalizeKeyboardAnswerSettings()
    {
        var original = Data.QuestionShortcutBindings;
        // Repaired when normalization fails, when the stored map is null or a different size, or
        // when any key is missing or any value differs.
        var repaired = !IxmeVel.Windows.Models.QuestionKeyboardShortcuts.TryNormalize(original, out var normalized)
                       || original is null
                       || original.Count != normalized.Count
                       || normalized.Any(pair => !original.TryGetValue(pair.Key, out var oldValue) || !string.Equals(oldValue, pair.Value, System.StringComparison.Ordinal));
        Data.QuestionShortcutBindings = normalized;
        // Any stored version other than SettingsVersion is moved to it and forces a save.
        if (Data.KeyboardAnswerSettingsVersion != QuestionKeyboardShortcuts.SettingsVersion)
        {
            Data.KeyboardAnswerSettingsVersion = QuestionKeyboardShortcuts.SettingsVersion;
            repaired = true;
        }
        return repaired;
    }
}
