using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Modules.Catalog.Sync;

/// <summary>
/// Reads the payload of a pushed upsert. A change without readable <c>data</c> is logged and yields
/// null, so the caller skips it.
/// </summary>
internal static class SyncDto
{
    public static T? TryRead<T>(EntityChange change, ILogger log) where T : class
    {
        // Null, empty or whitespace data is treated as missing rather than passed to the
        // deserializer.
        if (string.IsNullOrWhiteSpace(change.DataJson))
        {
            log.LogWarning("Skipping {Entity} {Id} upsert with no data", change.Entity, change.Id);
            return null;
        }

        try
        {
            return SyncJson.Deserialize<T>(change.DataJson);
        }
        catch (JsonException ex)
        {
            log.LogWarning(ex, "Skipping malformed {Entity} {Id}", change.Entity, change.Id);
            return null;
        }
    }
}
