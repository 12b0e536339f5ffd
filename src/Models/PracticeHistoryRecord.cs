/*
 * History list entry read from JSON, where ids, counts and status tolerate string or numeric
 * input. Derived members give the total count, the completion flag and a local date string built
 * from a millisecond Unix timestamp.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

public sealed class PracticeHistoryRecord
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string Id { get; set; } = "";
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string ExamBankId { get; set; } = "";
    public string ExamName { get; set; } = "";
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string ExamId { get; set; } = "";
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int RightNum { get; set; }
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int WrongNum { get; set; }
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int UnAnswerNum { get; set; }
    [JsonIgnore]
    public int TotalCount => RightNum + WrongNum + UnAnswerNum;
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int ExamStatus { get; set; } = 1;
    [JsonIgnore]
    public bool IsCompleted => ExamStatus == 2;
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string BeginTime { get; set; } = "";
    [JsonIgnore]
    public long BeginTimestamp => long.TryParse(BeginTime, out var value) ? value : 0;
    [JsonIgnore]
    public string FormattedDate
    {
        get
        {
            try
            {
                // BeginTime is read as Unix milliseconds and shown in local time as yyyy-MM-dd
                // HH:mm. A zero or negative value shows the unknown text.
                return BeginTimestamp <= 0
                    ? "时间未知"
                    : DateTimeOffset.FromUnixTimeMilliseconds(BeginTimestamp)
                        .ToLocalTime()
                        .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Timestamps beyond the range FromUnixTimeMilliseconds accepts throw, so very
                // large values also fall back to the unknown text.
                return "时间未知";
            }
        }
    }
}
