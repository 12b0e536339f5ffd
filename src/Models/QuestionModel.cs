/*
 * Question set for display or answering that groups an exam id and title with its materials and
 * questions. HistoryReport.ToQuestionModel returns one.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

public sealed class QuestionModel
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string UserExamId { get; set; }
    public string Title { get; set; }
    public List<Material> MaterialsList { get; set; } = new();
    public List<Question> QuestionList { get; set; } = new();
}
