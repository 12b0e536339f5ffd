// Stand-in for the exam service: a small local server that answers the calls IxmeVel.Windows makes,
// from the sample content in data.json, so the client can be run and tried without the real service.
// State (users, codes, tokens, logs, collections) lives in memory only. Membership is never granted.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
};
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), json)
           ?? throw new InvalidOperationException("data.json is empty");
var questions = data.Questions.ToDictionary(q => q.Id);
var gate = new object();
var codes = new Dictionary<string, string>();      // mobile -> pending verify code
var users = new Dictionary<string, User>();        // mobile -> user
var tokens = new Dictionary<string, User>();       // token -> user
var logs = new List<Log>();
var nextLogId = 1;

var app = WebApplication.Create(args);

void Api(string path, Func<Call, object?> handler, bool open = false) => app.MapPost(path, async (HttpRequest request) =>
{
    JsonObject body;
    try { body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { body = new JsonObject(); }
    lock (gate)
    {
        try
        {
            User? user = null;
            if (!open && !tokens.TryGetValue(request.Headers["X-EM-Token"].ToString(), out user))
                throw new Fail("401", "登录已失效，请重新登录");
            var call = new Call(body, user!, request.Headers["X-ExamBankId"].ToString());
            return Results.Json(new { success = true, code = "0", message = "ok", data = handler(call) }, json);
        }
        catch (Fail fail)
        {
            return Results.Json(new { success = false, code = fail.Code, message = fail.Message }, json);
        }
    }
});

long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
Menu? FindMenu(string id) => data.Menus.FirstOrDefault(m => m.Id == id);
// With freeOnly, submenus that need membership (and what lies below them) are left out.
IEnumerable<Menu> Subtree(Menu menu, bool freeOnly) => data.Menus
    .Where(m => m.ParentId == menu.Id && !(freeOnly && m.NeedVip == 1)).SelectMany(m => Subtree(m, freeOnly)).Prepend(menu);
List<Q> MenuQuestions(Menu menu, bool freeOnly = false)
{
    var ids = Subtree(menu, freeOnly).Select(m => m.Id).ToHashSet();
    return data.Questions.Where(q => q.BankId == menu.BankId && q.MenuIds.Any(ids.Contains)).ToList();
}
List<string> Collected(User user, string bankId) =>
    user.Collections.TryGetValue(bankId, out var list) ? list : user.Collections[bankId] = new List<string>();
List<Material> MaterialsOf(IEnumerable<Q> list) =>
    data.Materials.Where(m => list.Any(q => q.MaterialsId == m.Id)).ToList();
object QuestionOut(Q q, User user, Log? log = null) => new
{
    id = q.Id, context = q.Context, questionOptions = q.QuestionOptions, answer = q.Answer, analysis = q.Analysis,
    questionType = q.QuestionType, materialsId = q.MaterialsId, questionFrom = q.QuestionFrom, examBankId = q.BankId,
    menuId = q.MenuIds.FirstOrDefault() ?? "", examId = log?.ExamId ?? "",
    userAnswer = log?.Answers.GetValueOrDefault(q.Id) ?? "",
    useTime = (log?.UseTimes.GetValueOrDefault(q.Id) ?? 0).ToString(),
    isCollect = Collected(user, q.BankId).Contains(q.Id),
};
object MenuOut(Menu m, int count, int worked, List<object> children) => new
{
    id = m.Id, name = m.Name, cnt = count, userWorkCnt = worked, examBankId = m.BankId, parentId = m.ParentId,
    questionType = m.QuestionType, needVip = m.NeedVip, children,
};
Log StartLog(User user, string bankId, int examType, string examId, string name, List<Q> list, string extraInfo)
{
    var log = new Log(nextLogId++.ToString(), user.Id, bankId, examType, examId, name, Now(), list.Select(q => q.Id).ToList(), extraInfo)
        { Unanswered = list.Count };
    logs.Add(log);
    return log;
}
Log OwnLog(Call call, string name)
{
    var id = call.S(name);
    return logs.FirstOrDefault(l => l.Id == id && l.UserId == call.User.Id) ?? throw new Fail("400", "练习记录不存在");
}
string BankOf(Call call) => call.S("examBankId") is { Length: > 0 } id ? id : call.HeaderBank;
Exception Membership() => new Fail("403", "该内容需要会员");

Api("/user/sendVerifyCode", call =>
{
    var mobile = call.S("mobile").Trim();
    if (mobile.Length == 0) throw new Fail("400", "请输入手机号");
    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    codes[mobile] = code;
    Console.WriteLine($"验证码 {mobile}: {code}");
    return true;
}, open: true);

Api("/user/loginByVerifyCode", call =>
{
    var mobile = call.S("mobile").Trim();
    var code = call.S("verifyCode").Trim();
    if (code.Length == 0 || !codes.TryGetValue(mobile, out var expected) || expected != code)
        throw new Fail("400", "验证码错误");
    codes.Remove(mobile);
    if (!users.TryGetValue(mobile, out var user)) users[mobile] = user = new User((10001 + users.Count).ToString(), mobile);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[token] = user;
    return new { id = user.Id, mobile, token };
}, open: true);

Api("/common/getInitConfig", _ => new { examBankList = data.Banks.Select(b => new { id = b.Id, isShow = 1, name = b.Name }) }, open: true);

Api("/common/getCardMenu", call =>
{
    var bankId = BankOf(call);
    var type = call.I("questionBanksType", 1);
    var answered = logs.Where(l => l.UserId == call.User.Id && l.BankId == bankId)
        .SelectMany(l => l.Answers.Where(a => !string.IsNullOrWhiteSpace(a.Value)).Select(a => a.Key)).ToHashSet();
    object Tree(Menu m)
    {
        var list = MenuQuestions(m);
        var children = data.Menus.Where(c => c.ParentId == m.Id).Select(Tree).ToList();
        return MenuOut(m, list.Count, list.Count(q => answered.Contains(q.Id)), children);
    }
    return data.Menus.Where(m => m.BankId == bankId && m.PracticeType == type && m.ParentId == "0").Select(Tree).ToList();
});

Api("/exam/getRealExamList", call =>
{
    var bankId = BankOf(call);
    int page = Math.Max(call.I("page", 1), 1), size = Math.Max(call.I("pageSize", 10), 1);
    return data.Papers.Where(p => p.BankId == bankId).Skip((page - 1) * size).Take(size)
        .Select(p => new { id = p.Id, name = p.Name, needVip = p.NeedVip }).ToList();
});

Api("/exam/getQuestionByMenuId", call =>
{
    var menu = FindMenu(call.S("menuId")) ?? throw new Fail("400", "目录不存在");
    if (menu.NeedVip == 1) throw Membership();
    var type = call.I("questionType", 0);
    var count = call.I("questionCount", 10);
    var pool = MenuQuestions(menu, freeOnly: true).Where(q => type == 0 || q.QuestionType == type).ToArray();
    Random.Shared.Shuffle(pool);
    var picked = pool.Take(count > 0 ? count : 10).ToList();
    var log = StartLog(call.User, menu.BankId, 1, menu.Id, menu.Name, picked, "");
    return new
    {
        userExamId = log.Id, title = menu.Name, materialsList = MaterialsOf(picked),
        questionList = picked.Select(q => QuestionOut(q, call.User, log)).ToList(),
    };
});

Api("/exam/getRealExamDetailAndJoinExam", call =>
{
    var id = call.S("examId");
    var paper = data.Papers.FirstOrDefault(p => p.Id == id) ?? throw new Fail("400", "试卷不存在");
    if (paper.NeedVip == 1) throw Membership();
    var list = paper.QuestionIds.Select(q => questions[q]).ToList();
    var extraInfo = JsonSerializer.Serialize(paper.Sections, json);
    var log = StartLog(call.User, paper.BankId, 2, paper.Id, paper.Name, list, extraInfo);
    return new
    {
        id = paper.Id, name = paper.Name, remark = paper.Remark, materialsList = MaterialsOf(list),
        questionList = list.Select(q => QuestionOut(q, call.User, log)).ToList(), userExamLogId = log.Id, extraInfo,
    };
});

Api("/exam/commitExam", call =>
{
    var log = OwnLog(call, "userExamId");
    var given = new Dictionary<string, (string Answer, int UseTime)>();
    foreach (var item in (call.Body["userAnswerList"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
    {
        var entry = new Call(item, call.User, "");
        given[entry.S("questionId")] = (entry.S("userAnswer"), Math.Max(entry.I("useTime", 0), 0));
    }
    log.Answers.Clear();
    log.UseTimes.Clear();
    log.Right = log.Wrong = log.Unanswered = 0;
    foreach (var q in log.QuestionIds.Select(id => questions[id]))
    {
        var (answer, useTime) = given.GetValueOrDefault(q.Id, ("", 0));
        log.Answers[q.Id] = answer;
        log.UseTimes[q.Id] = useTime;
        if (string.IsNullOrWhiteSpace(answer)) log.Unanswered++;
        else if (IsCorrect(q, answer)) log.Right++;
        else log.Wrong++;
    }
    log.CostTime = Math.Max(call.I("costTime", 0), 0);
    log.CommitTime = Now();
    log.Status = 2;
    return new { rightNum = log.Right, wrongNum = log.Wrong, unAnswerNum = log.Unanswered, useTime = log.CostTime.ToString() };
});

Api("/userExam/getUserExamLogDetail", call =>
{
    var log = OwnLog(call, "id");
    var list = log.QuestionIds.Select(id => questions[id]).ToList();
    return new
    {
        rightNum = log.Right, wrongNum = log.Wrong, unAnswerNum = log.Unanswered, useTime = log.CostTime.ToString(),
        commitTime = log.CommitTime is { } time ? time.ToString() : "", title = log.Name, examId = log.ExamId,
        logId = log.Id, extraInfo = log.ExtraInfo, materialsList = MaterialsOf(list),
        questionList = list.Select(q => QuestionOut(q, call.User, log)).ToList(),
    };
});

Api("/userExam/getUserExamLogList", call =>
{
    var bankId = BankOf(call);
    var type = call.I("examType", 1);
    int page = Math.Max(call.I("currentPage", 1), 1), size = Math.Max(call.I("pageSize", 10), 1);
    return logs.Where(l => l.UserId == call.User.Id && l.BankId == bankId && l.ExamType == type)
        .OrderByDescending(l => l.BeginTime).ThenByDescending(l => int.Parse(l.Id))
        .Skip((page - 1) * size).Take(size)
        .Select(l => new
        {
            id = l.Id, examBankId = l.BankId, examName = l.Name, examId = l.ExamId, rightNum = l.Right,
            wrongNum = l.Wrong, unAnswerNum = l.Unanswered, examStatus = l.Status, beginTime = l.BeginTime,
        }).ToList();
});

Api("/userExam/delUserExamLog", call =>
{
    var ids = (call.Body["idList"] as JsonArray ?? new JsonArray()).Select(Call.Text).ToHashSet();
    logs.RemoveAll(l => l.UserId == call.User.Id && ids.Contains(l.Id));
    return true;
});

Api("/userExam/manageUserCollect", call =>
{
    var bankId = BankOf(call);
    var id = call.S("questionId");
    if (!questions.TryGetValue(id, out var q) || q.BankId != bankId) throw new Fail("400", "题目不存在");
    var list = Collected(call.User, bankId);
    list.Remove(id);
    if (call.B("target")) list.Add(id);
    return true;
});

Api("/common/getUserCollectCardMenu", call =>
{
    var list = Collected(call.User, BankOf(call)).Select(id => questions[id]).ToList();
    return list.GroupBy(q => q.MenuIds.FirstOrDefault() ?? "").Select(g => (Menu: FindMenu(g.Key), Count: g.Count()))
        .Where(x => x.Menu is not null).Select(x => MenuOut(x.Menu!, x.Count, 0, new List<object>())).ToList();
});

Api("/userExam/getUserCollectList", call =>
{
    var menu = FindMenu(call.S("menuId")) ?? throw new Fail("400", "目录不存在");
    if (menu.NeedVip == 1) throw Membership();
    int page = Math.Max(call.I("pageNum", 1), 1), size = Math.Max(call.I("pageSize", 10), 1);
    var list = Collected(call.User, BankOf(call)).Select(id => questions[id])
        .Where(q => q.MenuIds.FirstOrDefault() == menu.Id).Skip((page - 1) * size).Take(size).ToList();
    return new
    {
        userExamId = "", title = menu.Name, materialsList = MaterialsOf(list),
        questionList = list.Select(q => QuestionOut(q, call.User)).ToList(),
    };
});

// Billing stand-in: always unpaid, on purpose and with no way to change it.
Api("/user/getUserVipExpireTimeList", _ => new { currentTime = Now(), userVipList = Array.Empty<object>() });

app.Run();

// Choice types compare letter sets (a key without letters marks everything wrong); other types need an exact match.
static bool IsCorrect(Q q, string answer)
{
    if (q.QuestionType is not (1 or 2)) return answer == q.Answer;
    static HashSet<char> Letters(string s) => s.Select(char.ToUpperInvariant).Where(c => c is >= 'A' and <= 'Z').ToHashSet();
    var key = Letters(q.Answer);
    return key.Count > 0 && key.SetEquals(Letters(answer));
}

record Bank(string Id, string Name);
record Menu(string Id, string BankId, int PracticeType, string ParentId, string Name, int QuestionType, int NeedVip);
record Material(string Id, string Title, string Context);
record Q(string Id, string BankId, List<string> MenuIds, string? MaterialsId, int QuestionType, string Context,
    List<string> QuestionOptions, string Answer, string Analysis, string QuestionFrom);
record Section(string Title, int RangBegin, int RangEnd, string Des);
record Paper(string Id, string BankId, string Name, string Remark, int NeedVip, List<string> QuestionIds, List<Section> Sections);
record Data(List<Bank> Banks, List<Menu> Menus, List<Material> Materials, List<Q> Questions, List<Paper> Papers);

record User(string Id, string Mobile)
{
    public Dictionary<string, List<string>> Collections { get; } = new();
}

record Log(string Id, string UserId, string BankId, int ExamType, string ExamId, string Name, long BeginTime,
    List<string> QuestionIds, string ExtraInfo)
{
    public int Status { get; set; } = 1;
    public long? CommitTime { get; set; }
    public int CostTime { get; set; }
    public int Right { get; set; }
    public int Wrong { get; set; }
    public int Unanswered { get; set; }
    public Dictionary<string, string> Answers { get; } = new();
    public Dictionary<string, int> UseTimes { get; } = new();
}

sealed class Fail(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

// One request: its JSON body (ids and numbers may arrive as strings or numbers), the caller and the bank header.
record Call(JsonObject Body, User User, string HeaderBank)
{
    public static string Text(JsonNode? node) => node is JsonValue value
        ? value.TryGetValue<string>(out var s) ? s : value.ToJsonString()
        : "";
    public string S(string name) => Text(Body[name]);
    public int I(string name, int fallback) => int.TryParse(S(name), out var n) ? n : fallback;
    public bool B(string name) => S(name) == "true";
}
