/*
 * Menu node read from JSON that forms a tree through Children. Id can arrive as a number or a
 * string, and NeedVip can be a number, a numeric string or anything else, which reads as 0.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

public sealed class CardMenu
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string Id { get; set; } = "";
    /// <summary>
    /// Not part of the JSON and stays null until a caller assigns it.
    /// </summary>
    [JsonIgnore]
    public MenuExpansionState? Expansion { get; set; }
    [JsonPropertyName("cnt")]
    public int Count { get; set; }
    public string ExamBankId { get; set; }
    [JsonPropertyName("userWorkCnt")]
    public int UserWorkCount { get; set; }
    public int? MenuType { get; set; }
    /// <summary>
    /// Shows completed over total; UserWorkCount 3 and Count 10 give "3/10".
    /// </summary>
    [JsonIgnore]
    public string ProgressText => $"{UserWorkCount}/{Count}";
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int NeedVip { get; set; }
    public string ParentId { get; set; }
    public int QuestionType { get; set; } = 1;
    /// <summary>
    /// Only the exact value 1 counts, so 0, 2 or an unparsable value read as 0 does not require
    /// VIP.
    /// </summary>
    [JsonIgnore]
    public bool RequiresVip => NeedVip == 1;
    public string Name { get; set; } = "";
    public List<CardMenu> Children { get; set; } = new();
}
