/*
 * Report of a finished practice session, with totals and a correct rate derived from the right,
 * wrong and unanswered counts. The report converts to a QuestionModel by building a
 * RealExamDetail.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

public sealed class HistoryReport
{
    public int RightNum { get; set; }
    public int WrongNum { get; set; }
    public int UnAnswerNum { get; set; }
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string UseTime { get; set; } = "0";
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string CommitTime { get; set; } = "";
    public string Title { get; set; } = "练习报告";
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string ExamId { get; set; } = "";
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string LogId { get; set; } = "";
    public string ExtraInfo { get; set; }
    public List<Material> MaterialsList { get; set; } = new();
    [JsonIgnore]
    public int TotalCount => RightNum + WrongNum + UnAnswerNum;
    [JsonIgnore]
    public int RightRate => TotalCount == 0 ? 0 : (int)(RightNum * 100.0 / TotalCount);
    public List<Question> QuestionList { get; set; } = new();

    /// <summary>
    /// LogId is used when it has non-whitespace text; otherwise the caller's recordId is used. A
    /// null ExtraInfo becomes empty before the conversion.
    /// </summary>
    public QuestionModel ToQuestionModel(string recordId) => new RealExamDetail
    {
        MaterialsList = MaterialsList,
        QuestionList = QuestionList,
        UserExamLogId = string.IsNullOrWhiteSpace(LogId) ? recordId : LogId,
        Name = Title,
        ExtraInfo = ExtraInfo ?? "",
    }.ToQuestionModel();
}
