/*
 * Titled passage read from JSON whose Id accepts numbers or strings. Lists of these travel
 * alongside question lists in QuestionModel and HistoryReport.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

public sealed class Material
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Context { get; set; } = "";
}
