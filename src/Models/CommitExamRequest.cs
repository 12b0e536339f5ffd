/*
 * Records carry a finished exam's answers for submission, and a result class receives the server's
 * tally. The result's UseTime accepts either a number or a string.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

/// <summary>
/// UseTime is an int here, while Question keeps its UseTime as a string.
/// </summary>
public sealed record UserAnswerRequest(string QuestionId, string UserAnswer, int UseTime);

public sealed record CommitExamRequest(
    string UserExamId,
    int CostTime,
    List<UserAnswerRequest> UserAnswerList);

public sealed class CommitResult
{
    public int RightNum { get; set; }
    public int WrongNum { get; set; }
    public int UnAnswerNum { get; set; }
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string UseTime { get; set; } = "0";
}
