/*
 * Shared JSON settings for sync data: names are kept exactly as declared, matched
 * case-insensitively on read, and written compactly with nulls included.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmerix.Desktop.Application.Sync;

public static class SyncJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            WriteIndented = false,
        };
        // Passing true also fills in a default type resolver, then freezes the options so later
        // changes throw.
        options.MakeReadOnly(true);
        return options;
    }

    public static string Serialize<T>(T value) =>
        JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// A literal JSON null becomes a JsonException naming the type, so callers never receive null.
    /// </summary>
    public static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options)
        ?? throw new JsonException($"JSON did not contain a {typeof(T).Name}.");
}
