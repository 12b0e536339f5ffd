/*
 * Coordinates navigation and sessions: it builds the session store, API client, history and
 * collection services, then moves the main window between login, home, question, report, analysis,
 * collection, history and purchase views. Question sessions come from server data or a saved
 * history record. They are submitted to the server, or judged locally when no user exam id exists,
 * and in both cases end as a HistoryReport. Membership checks save the server's VIP list as JSON
 * and compare expiry times with the server clock plus locally measured elapsed time. Unauthorized
 * errors log the user out.
 */
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;
using IxmeVel.Windows.Views;
using System.Diagnostics;
using System.Text.Json;

namespace IxmeVel.Windows.AppFlow;

public sealed class AppController
{
    private readonly MainWindow _window;
    /// <summary>
    /// Created on first ShowHome and then reused; login and environment switches clear it so the
    /// next ShowHome builds a fresh view.
    /// </summary>
    private HomeView? _homeView;
    /// <summary>
    /// The report opened from history, or submitted for a history record; back navigation returns
    /// to the history list only for this same instance.
    /// </summary>
    private HistoryReport? _historyReport;
    private ExamBank? _historyBank;
    /// <summary>
    /// Monotonic timestamp of the last successful VIP fetch in this process; HasValidVip prefers it
    /// to wall-clock arithmetic.
    /// </summary>
    private long? _vipCacheStopwatchTimestamp;

    public PracticeHistoryService History { get; }
    public SessionStore SessionStore { get; }
    public ApiClient ApiClient { get; }
    public CollectionService Collections { get; }

    public AppController(MainWindow window)
    {
        _window = window;
        // Construction order matters, since the API client and both services take the store, and
        // the services also take the client.
        SessionStore = new SessionStore();
        ApiClient = new ApiClient(SessionStore);
        History = new PracticeHistoryService(SessionStore, ApiClient);
        Collections = new CollectionService(SessionStore, ApiClient);
    }

    private void ResetHistory()
    {
        History.Reset();
        _historyReport = null;
        _historyBank = null;
    }

    public void ShowHistory(ExamBank bank)
    {
        History.Configure(bank.Id);
        History.Invalidate();
        _window.Navigate(new PracticeHistoryView(this, bank));
    }

    public bool IsHistoryReport(HistoryReport report) => ReferenceEquals(report, _historyReport);

    /// <summary>
    /// Goes back to the history list only when the report is the stored instance and a bank is
    /// remembered, otherwise home.
    /// </summary>
    public void BackFromReport(HistoryReport report)
    {
        if (IsHistoryReport(report) && _historyBank is { } bank)
        {
            ShowHistory(bank);
            return;
        }

        ShowHome();
    }

    /// <summary>
    /// Sessions resumed from a history record carry its id, so leaving them returns to that bank's
    /// history.
    /// </summary>
    public void BackFromQuestions(QuestionSession session)
    {
        if (session.HistoryRecordId is not null)
        {
            ShowHistory(session.Bank);
            return;
        }
        ShowHome();
    }

    public async Task OpenHistoryAsync(PracticeHistoryRecord record, ExamBank bank)
    {
        // The context is captured before the await, so a detail response that arrives after
        // History has moved on is dropped silently.
        var context = History.Capture(bank.Id);
        var report = await History.DetailAsync(record);
        if (report is null || !History.IsCurrent(context)) return;
        if (report.QuestionList.Count == 0)
        {
            ShowToast("该记录暂无题目");
            return;
        }

        // The report field is cleared first and set again only for completed records, so an
        // unfinished record never counts as the history report.
        _historyBank = bank;
        _historyReport = null;
        if (record.IsCompleted)
        {
            _historyReport = report;
            ShowReport(report);
            return;
        }

        // FindIndex returns -1 when every question already has an answer; Math.Max turns that into
        // 0, which starts at the first item. The index covers the full list, section intros
        // included.
        var savedQuestions = report.ToQuestionModel(record.Id);
        var firstUnanswered = savedQuestions.QuestionList.FindIndex(question =>
            !question.IsSectionIntro && string.IsNullOrWhiteSpace(question.UserAnswer));
        var session = new QuestionSession
        {
            Menu = new CardMenu
            {
                Id = record.ExamId,
                ExamBankId = bank.Id,
                Name = report.Title,
                Count = report.QuestionList.Count
            },
            Bank = bank,
            Model = savedQuestions,
            IsReview = SessionStore.Data.ExamMode == 1,
            HistoryRecordId = record.Id,
            PreviousCostTime = int.TryParse(report.UseTime, out var previousTime) ? Math.Max(previousTime, 0) : 0,
            InitialQuestionIndex = Math.Max(firstUnanswered, 0)
        };
        // Section intros get no answer or time entries; unparsable or negative saved times become
        // 0, so "-5" or "abc" both give 0.
        foreach (var question in savedQuestions.QuestionList.Where(question => !question.IsSectionIntro))
        {
            session.Answers[question.Id] = question.UserAnswer;
            session.UseTimes[question.Id] = int.TryParse(question.UseTime, out var seconds) ? Math.Max(seconds, 0) : 0;
        }
        ShowQuestions(session);
    }

    public void Start()
    {
        if (string.IsNullOrWhiteSpace(SessionStore.Data.Token)) ShowLogin();
        else ShowHome();
    }

    public void ShowLogin()
    {
        ResetHistory();
        _homeView = null;
        Collections.Reset();
        _window.Navigate(new LoginView(this));
    }

    public void ShowCollections(ExamBank bank)
    {
        _window.Navigate(new CollectionsView(this, bank));
    }

    public void ShowCollectionQuestions(ExamBank bank, QuestionModel model, int expectedCount)
    {
        _window.Navigate(new AnalysisView(this, bank, model, expectedCount));
    }

    public void ShowToast(string message, bool isError = false)
    {
        _window.ShowToast(message, isError);
    }

    /// <summary>
    /// Returns an empty message when it has already reacted by logging out or opening the purchase
    /// page, so callers can skip showing an error.
    /// </summary>
    public string CollectionError(Exception error)
    {
        if (HandleUnauthorized(error)) return "";
        if (error is ApiException { IsMembershipDenied: true })
        {
            ShowPurchase();
            return "";
        }

        return error.Message;
    }

    public void ShowHome()
    {
        _historyReport = null;
        _historyBank = null;
        _homeView ??= new HomeView(this);
        _window.Navigate(_homeView);
    }

    /// <summary>
    /// The purchase page opens only when the environment name equals "online" by ordinal
    /// comparison; otherwise a toast is shown instead.
    /// </summary>
    public void ShowPurchase()
    {
        if (!string.Equals(SessionStore.CurrentEnvironment, "online", StringComparison.Ordinal))
        {
            ShowToast("请先切换到正式环境，再打开购买页", isError: true);
            return;
        }
        // The view gets an immediate answer from the stored cache, with no network call.
        _window.Navigate(new PurchaseView(this, HasCachedPurchaseMembership()));
    }

    private bool HasCachedPurchaseMembership()
    {
        var cache = ReadVipCache();
        return cache is not null && HasValidVip(cache, SessionStore.Data.SelectedExamBankId);
    }

    /// <summary>
    /// Any failure, including unauthorized, yields false here rather than logging out.
    /// </summary>
    public async Task<bool> CheckPurchaseMembershipAsync()
    {
        try
        {
            var examBankId = SessionStore.Data.SelectedExamBankId;
            var cache = await FetchVipCacheAsync(examBankId);
            return HasValidVip(cache, examBankId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Home is shown before the refresh, so the caller gets true only if the VIP list was fetched
    /// and saved again; an unauthorized error logs out instead of showing a toast.
    /// </summary>
    public async Task<bool> ReturnFromPurchaseAsync(bool paymentConfirmed)
    {
        ShowHome();
        try
        {
            await FetchVipCacheAsync(SessionStore.Data.SelectedExamBankId);
            return true;
        }
        catch (Exception error)
        {
            if (HandleUnauthorized(error)) return false;
            ShowToast("会员状态刷新失败：" + error.Message, isError: true);
            return false;
        }
    }

    public void ShowQuestions(QuestionSession session)
    {
        _window.Navigate(new QuestionView(this, session));
    }

    public void ShowReport(HistoryReport report)
    {
        _window.Navigate(new ReportView(this, report));
    }

    public void ShowAnalysis(HistoryReport report, bool wrongOnly, int initialIndex = 0)
    {
        _window.Navigate(new AnalysisView(this, report, wrongOnly, initialIndex));
    }

    public void RefreshStudyTheme()
    {
        _window.RefreshStudyTheme();
    }

    private async Task<QuestionSession> LoadQuestionsAsync(CardMenu menu, ExamBank bank)
    {
        // Type 0 is requested when the practice type is 2 or the bank name contains either of two
        // fixed substrings; otherwise the menu's own question type is used.
        var requestedType = SessionStore.Data.PracticeType == 2 ||
            bank.Name.Contains("行测", StringComparison.Ordinal) ||
            bank.Name.Contains("行政职业能力", StringComparison.Ordinal)
            ? 0
            : menu.QuestionType;
        var model = await ApiClient.PostAsync<QuestionModel>("/exam/getQuestionByMenuId",
            new GetQuestionsRequest(bank.Id, menu.Id, Math.Clamp(SessionStore.Data.QuestionCount, 5, 40), requestedType), bank.Id);
        var session = new QuestionSession { Menu = menu, Bank = bank, Model = model, IsReview = SessionStore.Data.ExamMode == 1 };
        History.Invalidate();
        // Unlike the other loaders, every listed question is prefilled here, with no section-intro
        // filter.
        foreach (var question in model.QuestionList) session.Answers[question.Id] = question.UserAnswer;
        return session;
    }

    public async Task<QuestionSession> OpenQuestionsAsync(CardMenu menu, ExamBank bank)
    {
        // A missing token clears the login and throws instead of calling the server; the caller
        // decides how to react.
        if (string.IsNullOrWhiteSpace(SessionStore.Data.Token))
        {
            SessionStore.ClearLogin();
            throw new ApiException("请先登录", true, false);
        }
        // Gated content is checked against a fresh VIP fetch first, and a server refusal during
        // loading is rethrown as the same membership error.
        if (menu.RequiresVip && !await HasCurrentVipAsync(bank.Id)) throw MembershipRequired();

        try
        {
            return await LoadQuestionsAsync(menu, bank);
        }
        catch (ApiException error) when (error.IsMembershipDenied)
        {
            throw MembershipRequired();
        }
    }

    public async Task<QuestionSession> OpenRealExamAsync(RealExamSummary exam, ExamBank bank)
    {
        if (string.IsNullOrWhiteSpace(SessionStore.Data.Token))
        {
            SessionStore.ClearLogin();
            throw new ApiException("请先登录", true, false);
        }
        if (exam.RequiresVip && !await HasCurrentVipAsync(bank.Id)) throw MembershipRequired();

        try
        {
            var detail = await ApiClient.PostAsync<RealExamDetail>(
                "/exam/getRealExamDetailAndJoinExam",
                new GetRealExamRequest(bank.Id, exam.Id),
                bank.Id);
            var model = detail.ToQuestionModel();
            History.Invalidate();
            var session = new QuestionSession
            {
                Menu = new CardMenu
                {
                    Id = exam.Id,
                    ExamBankId = bank.Id,
                    Name = detail.Name,
                    Count = model.QuestionList.Count(question => !question.IsSectionIntro),
                    NeedVip = exam.NeedVip
                },
                Bank = bank,
                Model = model,
                IsReview = SessionStore.Data.ExamMode == 1
            };
            foreach (var question in model.QuestionList.Where(question => !question.IsSectionIntro))
                session.Answers[question.Id] = question.UserAnswer;
            return session;
        }
        catch (ApiException error) when (error.IsMembershipDenied)
        {
            throw MembershipRequired();
        }
    }

    private static ApiException MembershipRequired() =>
        new("该内容需要会员，请前往购买页开通后再试", false, true);

    /// <summary>
    /// A fetch that succeeds but shows no valid VIP returns false with no fallback. Unauthorized
    /// errors propagate, and only other failures fall back to the stored cache, which must still be
    /// valid or the method throws.
    /// </summary>
    public async Task<bool> HasCurrentVipAsync(string examBankId)
    {
        try
        {
            var freshCache = await FetchVipCacheAsync(examBankId);
            return HasValidVip(freshCache, examBankId);
        }
        catch (ApiException error) when (error.IsUnauthorized)
        {
            throw;
        }
        catch
        {
            var cache = ReadVipCache() ?? throw new ApiException("会员状态验证失败，请检查网络后重试", false, false);
            if (HasValidVip(cache, examBankId)) return true;
            throw new ApiException("会员状态验证失败，请检查网络后重试", false, false);
        }
    }

    private async Task<VipStatusCache> FetchVipCacheAsync(string examBankId)
    {
        // The server list is stored as serialized JSON and saved immediately, and the monotonic
        // timestamp is recorded only after saving; a null list becomes empty.
        var response = await ApiClient.PostAsync<VipStatusResponse>("/user/getUserVipExpireTimeList", new VipListRequest(), examBankId);
        var cache = new VipStatusCache
        {
            ServerCurrentTime = response.CurrentTime,
            LocalFetchedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            UserVipList = response.UserVipList ?? []
        };
        SessionStore.Data.VipCache = JsonSerializer.Serialize(cache);
        SessionStore.Save();
        _vipCacheStopwatchTimestamp = Stopwatch.GetTimestamp();
        return cache;
    }

    /// <summary>
    /// Returns null when nothing is stored; malformed JSON clears the stored cache so later reads
    /// stop failing.
    /// </summary>
    private VipStatusCache? ReadVipCache()
    {
        if (string.IsNullOrWhiteSpace(SessionStore.Data.VipCache)) return null;
        try
        {
            return JsonSerializer.Deserialize<VipStatusCache>(SessionStore.Data.VipCache);
        }
        catch
        {
            SessionStore.ClearVipCache();
            return null;
        }
    }

    private bool HasValidVip(VipStatusCache cache, string examBankId)
    {
        // Uses the monotonic stopwatch when this process fetched the cache, otherwise wall-clock
        // time since LocalFetchedAt, floored at 0. Example: server time 1,000,000 plus 5,000
        // elapsed gives 1,005,000, so an entry expiring at 1,004,000 fails.
        var localElapsed = _vipCacheStopwatchTimestamp is { } timestamp
            ? (long)Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds
            : Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - cache.LocalFetchedAt, 0);
        var serverNow = cache.ServerCurrentTime + localElapsed;
        // Only an entry for the requested bank whose expiry is later than the estimated server
        // time counts.
        return cache.UserVipList.Any(vip => vip.ExamBankId == examBankId && vip.ExpireTime > serverNow);
    }

    public async Task<HistoryReport> SubmitAsync(QuestionSession session)
    {
        // Earlier time from a resumed record is added to whole seconds since StartedAt, floored at
        // 0: 120 previous plus 30 now gives 150.
        var elapsed = session.PreviousCostTime + Math.Max((int)(DateTime.UtcNow - session.StartedAt).TotalSeconds, 0);
        session.RecordCurrentQuestionTime();
        var questions = session.Model.QuestionList.Where(question => !question.IsSectionIntro).ToList();
        var answers = questions.Select(question => new UserAnswerRequest(
            question.Id,
            session.Answers.GetValueOrDefault(question.Id, ""),
            session.UseTimes.GetValueOrDefault(question.Id))).ToList();
        // With a user exam id the answers are committed and the server's report is fetched;
        // resumed history records are also marked completed and remembered for back navigation.
        if (!string.IsNullOrWhiteSpace(session.Model.UserExamId))
        {
            await ApiClient.PostAsync<CommitResult>("/exam/commitExam",
                new CommitExamRequest(session.Model.UserExamId, elapsed, answers), session.Bank.Id);
            var submittedReport = await ApiClient.PostAsync<HistoryReport>("/userExam/getUserExamLogDetail",
                new ExamLogDetailRequest(session.Model.UserExamId), session.Bank.Id);
            if (session.HistoryRecordId is string recordId)
            {
                _historyReport = submittedReport;
                _historyBank = session.Bank;
                History.MarkCompleted(recordId, submittedReport);
            }
            return submittedReport;
        }
        // Without a user exam id, answers are judged locally. Example: 10 questions, 6 right and 1
        // blank give 3 wrong.
        var judged = questions.Select(question => question.Submitted(
            session.Answers.GetValueOrDefault(question.Id, ""),
            session.UseTimes.GetValueOrDefault(question.Id))).ToList();
        var unanswered = judged.Count(question => string.IsNullOrWhiteSpace(question.UserAnswer));
        var right = judged.Count(question => question.IsCorrect(question.UserAnswer));
        return new HistoryReport
        {
            RightNum = right,
            WrongNum = judged.Count - right - unanswered,
            UnAnswerNum = unanswered,
            UseTime = elapsed.ToString(),
            CommitTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
            Title = session.Model.Title ?? session.Menu.Name,
            ExamId = "local",
            LogId = $"local-{Guid.NewGuid()}",
            MaterialsList = session.Model.MaterialsList,
            QuestionList = judged
        };
    }

    public void Logout()
    {
        SessionStore.ClearLogin();
        ShowLogin();
    }

    /// <summary>
    /// When the store rejects the switch, nothing is reset and false is returned. Otherwise the
    /// history, home view and collections are cleared before routing by token.
    /// </summary>
    public bool SwitchEnvironment(string environment)
    {
        if (!SessionStore.TrySwitchEnvironment(environment)) return false;
        ResetHistory();
        _homeView = null;
        Collections.Reset();
        if (string.IsNullOrWhiteSpace(SessionStore.Data.Token)) ShowLogin();
        else ShowHome();
        return true;
    }

    /// <summary>
    /// Only an ApiException marked unauthorized triggers logout; any other error returns false
    /// untouched.
    /// </summary>
    public bool HandleUnauthorized(Exception error)
    {
        if (error is not ApiException { IsUnauthorized: true }) return false;
        Logout();
        return true;
    }
}
