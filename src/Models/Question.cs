/*
 * A question read from JSON, with answer checking, a copy that records a submitted answer, and a
 * factory for placeholder entries that introduce real exam sections. Types 1 and 2 compare sets of
 * letters, while other types compare exact text. Section intros carry a QuestionSectionIntro and
 * are recognized by IsSectionIntro.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

public sealed class Question
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string Id { get; set; } = "";
    public string Analysis { get; set; } = "";
    public string Answer { get; set; } = "";
    public string Context { get; set; } = "";
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string ExamBankId { get; set; } = "";
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string ExamId { get; set; } = "";
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string MenuId { get; set; } = "";
    public string Note { get; set; } = "";
    public string QuestionFrom { get; set; } = "";
    public List<string> QuestionOptions { get; set; } = new();
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string MaterialsId { get; set; }
    public int QuestionType { get; set; } = 1;
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string UseTime { get; set; } = "0";
    public string UserAnswer { get; set; } = "";
    public bool IsCollect { get; set; }
    [JsonIgnore]
    public QuestionSectionIntro? SectionIntro { get; set; }
    [JsonIgnore]
    public bool IsSectionIntro => SectionIntro is not null;
    [JsonIgnore]
    public string TypeTitle => QuestionType switch { 2 => "多选题", 3 => "简答题", _ => "单选题" };

    public bool IsCorrect(string candidate)
    {
        // Blank or whitespace-only candidates are never correct, even when Answer is blank too.
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        if (QuestionType is 1 or 2)
        {
            // For choice types, letter order, case and non-letters are ignored, so Answer "A,C"
            // matches "ca". An Answer with no letters makes every candidate wrong.
            var expected = AnswerSet(Answer);
            return expected.Count > 0 && expected.SetEquals(AnswerSet(candidate));
        }
        // Other types need an exact, case-sensitive match.
        return candidate == Answer;
    }

    public static HashSet<string> AnswerSet(string value)
    {
        // Letters are uppercased first so lower case counts, and characters outside A to Z are
        // dropped. Duplicates collapse, so "AAB" gives {A, B}.
        return value.Select(char.ToUpperInvariant)
            .Where(character => character is >= 'A' and <= 'Z')
            .Select(character => character.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a new Question holding the given answer and time and leaves this one unchanged.
    /// QuestionOptions and SectionIntro are the same instances, so changes to them show in both.
    /// </summary>
    public Question Submitted(string answer, int useTime) => new()
    {
        Id = Id,
        Analysis = Analysis,
        Answer = Answer,
        Context = Context,
        ExamBankId = ExamBankId,
        ExamId = ExamId,
        MaterialsId = MaterialsId,
        MenuId = MenuId,
        Note = Note,
        QuestionFrom = QuestionFrom,
        QuestionOptions = QuestionOptions,
        QuestionType = QuestionType,
        UseTime = useTime.ToString(),
        UserAnswer = answer,
        IsCollect = IsCollect,
        SectionIntro = SectionIntro,
    };

    /// <summary>
    /// The id combines the index and the range, so index 0 with range 1 to 10 gives
    /// real-exam-section-0-1-10. QuestionType keeps its default of 1.
    /// </summary>
    public static Question CreateSectionIntro(RealExamSection section, int index) => new()
    {
        Id = $"real-exam-section-{index}-{section.RangBegin}-{section.RangEnd}",
        Context = section.Title,
        Analysis = section.Des,
        SectionIntro = new QuestionSectionIntro
        {
            Title = section.Title,
            Description = section.Des,
            QuestionCount = section.QuestionCount,
        },
    };
}
