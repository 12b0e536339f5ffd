/*
 * Turns any JSON scalar into a string so that ids and times can arrive as numbers or strings.
 * Objects and arrays throw JsonException, and writing emits a JSON string or null.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

public sealed class FlexibleStringConverter : JsonConverter<string>
{
    /// <summary>
    /// Integers keep their exact digits through Int64, so 1700000000000 reads as "1700000000000".
    /// Fractions and values outside Int64 go through double with the invariant culture, so 2.5
    /// becomes "2.5".
    /// </summary>
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.String => reader.GetString(),
        JsonTokenType.Number => reader.TryGetInt64(out var longNumber)
            ? longNumber.ToString()
            : reader.GetDouble().ToString(CultureInfo.InvariantCulture),
        JsonTokenType.Null => null,
        JsonTokenType.True => "true",
        JsonTokenType.False => "false",
        _ => throw new JsonException("字段无法转换为字符串")
    };

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        if (value is null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue(value);
    }
}
