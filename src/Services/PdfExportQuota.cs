/*
 * Caps PDF exports at 150 questions per day for each environment and user, keeping a JSON ledger
 * under local application data and reserving the count before QuestionPdfExporter runs. A static
 * semaphore serializes the read-check-write, so concurrent exports in this process cannot both
 * spend the same remaining quota. A failed export restores the previous count and rethrows.
 */
using System.IO;
using System.Text.Json;
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Services;

public static class PdfExportQuota
{
    public const int DailyLimit = 150;
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly string LedgerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxmeVel", "pdf-export-quota.json");
    /// <summary>
    /// A JSON array of the UTC+8 date, the environment, and the user id, or the mobile number when
    /// the id is blank; the day therefore rolls over at 16:00 UTC.
    /// </summary>
    private static string Key(SessionStore store) => JsonSerializer.Serialize(new[] { DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd"), store.CurrentEnvironment, string.IsNullOrWhiteSpace(store.Data.UserId) ? store.Data.Mobile : store.Data.UserId });
    private static Dictionary<string, int> Load() => File.Exists(LedgerPath) ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(LedgerPath)) ?? throw new IOException("无法读取每日导出额度记录。") : [];
    /// <summary>
    /// Writing to a temp file and then moving it over the ledger keeps a partial write from
    /// corrupting the ledger.
    /// </summary>
    private static void Save(Dictionary<string, int> ledger) { Directory.CreateDirectory(Path.GetDirectoryName(LedgerPath)!); var temp = LedgerPath + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(ledger)); File.Move(temp, LedgerPath, true); }
    public static async Task ExportAsync(SessionStore store, QuestionModel model, string title, string path)
    {
        await Gate.WaitAsync();
        try
        {
            // Section intros are not counted: with 140 used and 12 real questions requested,
            // remaining is 10 and the export is rejected.
            var key = Key(store); var ledger = Load(); var used = ledger.GetValueOrDefault(key); var requested = model.QuestionList.Count(question => !question.IsSectionIntro); var remaining = Math.Max(0, DailyLimit - used);
            if (requested > remaining) throw new InvalidOperationException($"每天最多导出 {DailyLimit} 题，今日剩余 {remaining} 题。本次共 {requested} 题，请减少题量后再导出。");
            // Saved before exporting, so the reservation persists even if the export never
            // returns.
            ledger[key] = used + requested; Save(ledger);
            try { await QuestionPdfExporter.ExportAsync(model, title, path); }
            catch { ledger[key] = used; Save(ledger); throw; }
        }
        finally { Gate.Release(); }
    }
}
