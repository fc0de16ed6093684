/*
 * Turns any value into JSON text through one options instance that every call shares, so enum
 * values always come out as camelCase strings rather than numbers.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RunThat.Engine;

/// <summary>The JSON the command line's <c>--json</c> outputs are written in: camelCase, indented.</summary>
public static class PackageJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
