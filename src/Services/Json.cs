/*
 * Shared serializer settings: snake_case names, case-insensitive reads, numbers accepted from
 * strings, and nulls left out when writing.
 */
using System.Text.Json.Serialization;

namespace SPlug.Desktop.Services;

internal static class Json
{
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy         = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive  = true,
        NumberHandling               = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition       = JsonIgnoreCondition.WhenWritingNull,
    };
}
