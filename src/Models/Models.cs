/*
 * Plain data classes that System.Text.Json fills from service responses, plus request records sent
 * to that service. RealExamDetail is the only type with logic. It parses its ExtraInfo JSON into
 * section ranges and builds a QuestionModel in which a section-intro entry sits before the first
 * question of each section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace IxmeVel.Windows.Models;

public sealed class LoginResponse
{
    [JsonConverter(typeof(FlexibleStringConverter))] public string Id { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Token { get; set; } = "";
}

public sealed class InitConfigResponse
{
    [JsonPropertyName("examBankList")] public List<ExamBank> ExamBankList { get; set; } = new();
}

public sealed class RealExamSummary
{
    [JsonConverter(typeof(FlexibleStringConverter))] public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    [JsonConverter(typeof(FlexibleIntConverter))] public int NeedVip { get; set; }
    /// <summary>
    /// True only when NeedVip is exactly 1; 0, 2 or any other value reads as not requiring VIP.
    /// </summary>
    [JsonIgnore] public bool RequiresVip => NeedVip == 1;
}

public sealed class RealExamSection
{
    public string Title { get; set; } = "";
    public int RangBegin { get; set; }
    public int RangEnd { get; set; }
    public string Des { get; set; } = "";
    /// <summary>
    /// The range is inclusive at both ends, so RangBegin 3 and RangEnd 7 give 5. A reversed range
    /// such as 7 to 3 gives 0 rather than a negative count.
    /// </summary>
    [JsonIgnore] public int QuestionCount => Math.Max(RangEnd - RangBegin + 1, 0);
}

public sealed class QuestionSectionIntro
{
    public int QuestionCount { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
}

public sealed class RealExamDetail
{
    [JsonConverter(typeof(FlexibleStringConverter))] public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Remark { get; set; } = "";
    public List<Material> MaterialsList { get; set; } = new();
    public List<Question> QuestionList { get; set; } = new();
    [JsonConverter(typeof(FlexibleStringConverter))] public string UserExamLogId { get; set; } = "";
    public string ExtraInfo { get; set; } = "";

    public List<RealExamSection> Sections()
    {
        // A blank ExtraInfo means no sections, so ToQuestionModel inserts no intros.
        if (string.IsNullOrWhiteSpace(ExtraInfo)) return new List<RealExamSection>();
        // Case-insensitive matching lets camelCase keys such as rangBegin fill RangBegin. A JSON
        // null literal deserializes to null and becomes an empty list, and malformed JSON falls to
        // the catch below. The string is parsed again on every call.
        try { return System.Text.Json.JsonSerializer.Deserialize<List<RealExamSection>>(ExtraInfo, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new(); }
        catch (System.Text.Json.JsonException) { return new(); }
    }

    public QuestionModel ToQuestionModel()
    {
        // ToList makes a new list, so the inserts below leave QuestionList itself unchanged.
        var questions = QuestionList.ToList();
        var sections = Sections();
        for (var i = 0; i < sections.Count; i++)
        {
            // Ranges are 1-based, so a section starting at question n goes before index n - 1.
            // Adding i allows for the i intros already inserted ahead, which shift later positions
            // by one each; clamping keeps out-of-range section starts inside the list.
            var position = Math.Clamp(sections[i].RangBegin - 1 + i, 0, questions.Count);
            // Example: with 5 questions and sections starting at 1 and 4, the first intro goes to
            // index 0. The second goes to 4 - 1 + 1 = 4, which is just before the original fourth
            // question, now shifted to index 4.
            questions.Insert(position, Question.CreateSectionIntro(sections[i], i));
        }
        // MaterialsList is passed as the same list instance, not copied.
        return new QuestionModel { MaterialsList = MaterialsList, QuestionList = questions, UserExamId = UserExamLogId, Title = Name };
    }
}

public sealed class ExamBank
{
    [JsonConverter(typeof(FlexibleStringConverter))] public string Id { get; set; } = "";
    /// <summary>
    /// Defaults to 1 when the response omits the field.
    /// </summary>
    [JsonConverter(typeof(FlexibleIntConverter))] public int IsShow { get; set; } = 1;
    public string Name { get; set; } = "";
}

public sealed class VipStatusResponse
{
    public long CurrentTime { get; set; }
    public List<UserVip> UserVipList { get; set; } = new();
}

public sealed class UserVip
{
    [JsonConverter(typeof(FlexibleStringConverter))] public string ExamBankId { get; set; } = "";
    public long ExpireTime { get; set; }
}

public sealed record GetQuestionsRequest(string ExamBankId, string MenuId, int QuestionCount, int QuestionType);

public sealed record GetRealExamRequest(string ExamBankId, string ExamId);

public sealed record VipListRequest;

public sealed record ExamLogDetailRequest(string Id);
