/*
 * Keeps paged practice-history lists per tab for one environment, token and bank context, and
 * loads, details, deletes and updates records through ApiClient. Configure sets that context, and
 * each async method captures it and drops its result if the environment, token or current bank has
 * since changed. Reset and Invalidate bump a generation counter and clear the pages, so an earlier
 * load's response cannot write into the new pages.
 */
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Services;

public sealed class PracticeHistoryService(SessionStore sessions, ApiClient api)
{
    /// <summary>
    /// Record equality compares all three fields, which Configure and IsCurrent rely on.
    /// </summary>
    public sealed record Context(string Environment, string Token, string Bank);
    public sealed class Page
    {
        public List<PracticeHistoryRecord> Records { get; set; } = [];
        public int NextPage { get; set; } = 1;
        public bool HasMore { get; set; } = true;
        public bool HasLoaded { get; set; }
        public bool IsLoading { get; set; }
        public string? Error { get; set; }
    }
    private readonly Dictionary<PracticeHistoryTab, Page> _pages = [];
    private Context? _context;
    private int _generation;
    public PracticeHistoryTab SelectedTab { get; set; } = PracticeHistoryTab.Practice;
    public bool IsLoading => _pages.Values.Any(page => page.IsLoading);
    public Context Capture(string bank) => new(sessions.CurrentEnvironment, sessions.Data.Token, bank);
    /// <summary>
    /// Both the live session and the configured context must match; the bank is compared against
    /// CurrentExamBankId, not against the Configure argument.
    /// </summary>
    public bool IsCurrent(Context context) => context == Capture(sessions.CurrentExamBankId) && context == _context;
    public bool Configure(string bank)
    {
        var candidate = Capture(bank);
        // An unchanged context returns false and keeps the loaded pages; a changed one clears them
        // and resets the tab.
        if (_context == candidate) return false;
        Reset(); _context = candidate; return true;
    }
    public void Reset() { Invalidate(); _context = null; SelectedTab = PracticeHistoryTab.Practice; }
    public void Invalidate() { _generation++; _pages.Clear(); }
    /// <summary>
    /// Creates and stores an empty page on first access.
    /// </summary>
    public Page GetPage(PracticeHistoryTab tab) => _pages.TryGetValue(tab, out var page) ? page : _pages[tab] = new();
    public async Task LoadAsync(PracticeHistoryTab tab, bool refresh = false, bool nextPage = false)
    {
        if (_context is not { } context || !IsCurrent(context)) return;
        var page = GetPage(tab);
        // Skips while loading. A next-page load stops once HasMore is false, and a plain load runs
        // only once.
        if (page.IsLoading || (!refresh && (nextPage ? !page.HasMore : page.HasLoaded))) return;
        // A refresh always requests page 1.
        var generation = _generation; var current = refresh ? 1 : page.NextPage;
        if (refresh) { page.Records.Clear(); page.NextPage = 1; page.HasLoaded = false; page.HasMore = true; }
        page.IsLoading = true; page.Error = null;
        // On failure, Error is set only if the context is still current, and the exception is
        // rethrown to the caller.
        try
        {
            var result = await api.PostAsync<List<PracticeHistoryRecord>>("/userExam/getUserExamLogList", new { examBankId = context.Bank, currentPage = current, pageSize = 10, examType = (int)tab }, context.Bank, true, true);
            // If the context changed while awaiting, the results are dropped.
            if (generation != _generation || !IsCurrent(context)) return;
            var merged = refresh ? [] : page.Records.ToList();
            // Records with a blank Id are skipped, and a repeated Id replaces the earlier entry,
            // so overlapping pages do not duplicate records.
            foreach (var item in result.Where(item => !string.IsNullOrWhiteSpace(item.Id))) { var existingIndex = merged.FindIndex(existing => existing.Id == item.Id); if (existingIndex >= 0) merged[existingIndex] = item; else merged.Add(item); }
            page.Records = merged.OrderByDescending(item => item.BeginTimestamp).ToList();
            // HasMore stays true until a page comes back empty, so one extra request follows the
            // last short page.
            page.NextPage = current + 1; page.HasLoaded = true; page.HasMore = result.Count > 0;
        }
        catch (Exception ex) { if (generation == _generation && IsCurrent(context)) page.Error = ex.Message; throw; }
        finally { page.IsLoading = false; }
    }
    public async Task<HistoryReport?> DetailAsync(PracticeHistoryRecord record)
    {
        if (_context is not { } context || !IsCurrent(context)) return null;
        var report = await api.PostAsync<HistoryReport>("/userExam/getUserExamLogDetail", new { id = record.Id }, context.Bank, true, true);
        return IsCurrent(context) ? report : null;
    }
    public async Task<bool> DeleteAsync(IEnumerable<string> selected)
    {
        // Refuses while any tab is loading.
        if (_context is not { } context || !IsCurrent(context) || IsLoading) return false;
        string[] ids = selected.Distinct().ToArray();
        if (ids.Length == 0) return false;
        var deleted = await api.PostAsync<bool>("/userExam/delUserExamLog", new { idList = ids }, context.Bank, true, true);
        if (!IsCurrent(context)) return false;
        if (!deleted) throw new ApiException("删除失败，请重试", false, false);
        // Deleted ids are removed from every tab, and each page is marked unloaded so the next
        // LoadAsync starts again from page 1.
        foreach (var page in _pages.Values) { page.Records.RemoveAll(record => ids.Contains(record.Id)); page.HasLoaded = false; page.NextPage = 1; page.HasMore = true; }
        return true;
    }
    /// <summary>
    /// Updates every tab's record with this id: ExamStatus becomes 2 and the counts are copied from
    /// the report.
    /// </summary>
    public void MarkCompleted(string id, HistoryReport report)
    {
        foreach (var page in _pages.Values)
        {
            var record = page.Records.FirstOrDefault(record => record.Id == id);
            if (record is not null) { record.ExamStatus = 2; record.RightNum = report.RightNum; record.WrongNum = report.WrongNum; record.UnAnswerNum = report.UnAnswerNum; }
        }
    }
}
