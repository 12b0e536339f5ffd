/*
 * Tracks which questions the user has marked as collected in each bank, with local toggle results
 * layered over the flags the server sends. Capture takes a snapshot of the session identity and
 * clears all cached state when that identity has changed. IsCurrent compares a snapshot against
 * the store, so replies that arrive after the session or bank has changed are dropped. ToggleAsync
 * marks a question as in flight, posts the flipped value and stores the result under a new
 * revision. LoadQuestionsAsync writes server results only where no request is pending and no newer
 * toggle exists, and Changed fires after each of these changes.
 */
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Services;

public sealed record CollectionContext(
    string Environment,
    string Token,
    string UserId,
    string BankId,
    long Version);

public sealed class CollectionService
{
    private SessionStore _store;
    private ApiClient _api;
    /// <summary>
    /// Revision lets a list load skip entries written by toggles that finished after the load
    /// began.
    /// </summary>
    private readonly Dictionary<(string Bank, string Question), (bool Value, long Revision)> _states = new();
    /// <summary>
    /// Each value is a unique token, so a finishing request removes only its own entry.
    /// </summary>
    private readonly Dictionary<(string Bank, string Question), object> _requests = new();
    private (string Environment, string Token, string UserId)? _identity;
    private long _revision;

    public CollectionService(SessionStore store, ApiClient api)
    {
        _store = store;
        _api = api;
    }

    public event EventHandler? Changed;

    public CollectionContext Capture(string bank)
    {
        var identity = (_store.CurrentEnvironment, _store.Data.Token, _store.Data.UserId);
        // Nullable tuple comparison: a changed environment, token or user wipes the cached states
        // before they are used.
        if (_identity != identity)
        {
            Reset();
            _identity = identity;
        }
        return new(identity.CurrentEnvironment, identity.Token, identity.UserId, bank, _store.ContextVersion);
    }

    public bool IsCurrent(CollectionContext context)
        => context.Environment == _store.CurrentEnvironment && context.Token == _store.Data.Token
           && context.UserId == _store.Data.UserId && context.BankId == _store.CurrentExamBankId
           && context.Version == _store.ContextVersion;

    public void Reset()
    {
        _states.Clear();
        _requests.Clear();
        _revision++;
        _identity = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool IsCollected(string bank, Question question)
        => _states.TryGetValue((bank, question.Id), out var value) ? value.Value : question.IsCollect;

    public bool IsPending(string bank, string questionId)
        => _requests.ContainsKey((bank, questionId));

    public async Task<string?> ToggleAsync(string bank, Question question)
    {
        var context = Capture(bank);
        if (!IsCurrent(context) || string.IsNullOrWhiteSpace(question.Id)) return null;
        var key = (bank, question.Id);
        // A second toggle for a question that is already in flight is ignored and returns null.
        if (_requests.ContainsKey(key)) return null;
        var target = !IsCollected(bank, question);
        var request = new object();
        _requests[key] = request;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            var result = await _api.PostAsync<bool>("/userExam/manageUserCollect",
                new { examBankId = bank, questionId = question.Id, target }, bank,
                invalidateSessionOnUnauthorized: false);
            // If the session or bank changed during the await, the server result is discarded.
            if (!IsCurrent(context)) return null;
            if (!result) throw new ApiException("收藏操作失败，请重试", false, false);
            _states[key] = (target, ++_revision);
            return target ? "已收藏" : "已取消收藏";
        }
        catch when (!IsCurrent(context))
        {
            // A failure after the context went stale is swallowed; any other failure propagates,
            // including the ApiException thrown above.
            return null;
        }
        finally
        {
            if (_requests.TryGetValue(key, out var current) && current == request) _requests.Remove(key);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public Task<List<CardMenu>> LoadMenusAsync(string bank)
        => _api.PostAsync<List<CardMenu>>("/common/getUserCollectCardMenu", new { examBankId = bank }, bank,
            invalidateSessionOnUnauthorized: false);

    public async Task<QuestionModel> LoadQuestionsAsync(string bank, CardMenu menu,
        Func<bool>? isPageCurrent = null)
    {
        var context = Capture(bank);
        var revision = _revision;
        // Math.Max keeps the page size at least 1 when the menu count is zero.
        var body = await _api.PostAsync<QuestionModel>("/userExam/getUserCollectList",
            new { examBankId = bank, pageNum = 1, pageSize = Math.Max(menu.Count, 1), menuId = menu.Id },
            bank, invalidateSessionOnUnauthorized: false);
        // Stale replies surface as OperationCanceledException instead of returned data.
        if (!IsCurrent(context) || isPageCurrent?.Invoke() == false) throw new OperationCanceledException();
        foreach (var question in body.QuestionList)
        {
            var key = (bank, question.Id);
            // For example, a load starts at revision 5 and a toggle finishes during the await with
            // revision 6, so the server's true does not overwrite that toggle.
            if (!_requests.ContainsKey(key) &&
                (!_states.TryGetValue(key, out var state) || state.Revision <= revision))
                _states[key] = (true, revision);
            // Each returned question is flagged collected whatever its local entry holds.
            question.IsCollect = true;
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return body;
    }
}
