using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Tests;

public class ResponseReadingTests
{
    // The same options ApiClient builds for reading the service's data.
    private static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };
        // The id cases rely on this converter: numbers and booleans are expected back as their
        // JSON text, so 3.5 reads as "3.5".
        options.Converters.Add(new FlexibleStringConverter());
        return options;
    }

    [Theory]
    [InlineData("12", "12")]
    [InlineData("\"a-1\"", "a-1")]
    [InlineData("3.5", "3.5")]
    [InlineData("true", "true")]
    public void IdsReadFromNumbersOrStrings(string json, string expected)
    {
        var record = JsonSerializer.Deserialize<PracticeHistoryRecord>($$"""{"id":{{json}}}""", Options)!;

        Assert.Equal(expected, record.Id);
    }

    [Theory]
    [InlineData("7", 7)]
    [InlineData("\"7\"", 7)]
    [InlineData("1.5", 0)]
    [InlineData("{\"n\":[1]}", 0)]
    [InlineData("null", 0)]
    public void CountsReadFromNumbersOrStringsElseZero(string json, int expected)
    {
        // wrongNum is always a valid 4, so each case also shows that a bad rightNum leaves the
        // rest of the record readable.
        var record = JsonSerializer.Deserialize<PracticeHistoryRecord>($$"""{"rightNum":{{json}},"wrongNum":4}""", Options)!;

        Assert.Equal(expected, record.RightNum);
        Assert.Equal(4, record.WrongNum);
    }
}
