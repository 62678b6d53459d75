using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Persistence;

/// <summary>
/// Reads and writes <see cref="SettingKeys"/> values. Every value is stored as JSON through
/// <see cref="SyncJson"/> (a string cursor as a JSON string, a generation as a number, a
/// timestamp as an ISO string, a snapshot as an object); a missing key reads as default.
/// </summary>
internal static class LocalSettings
{
    public static async Task<T?> GetSettingAsync<T>(this DbContext db, string key, CancellationToken ct = default)
    {
        var json = await db.Set<LocalSetting>().Where(s => s.Key == key).Select(s => s.Value).FirstOrDefaultAsync(ct);
        return json is null ? default : SyncJson.Deserialize<T>(json);
    }

    /// <summary>The stored <see cref="SettingKeys.Policy"/>, or the defaults before the server has sent one.</summary>
    public static async Task<DevicePolicy> GetPolicyAsync(this DbContext db, CancellationToken ct = default) =>
        await db.GetSettingAsync<DevicePolicy>(SettingKeys.Policy, ct) ?? new DevicePolicy();

    public static async Task SetSettingAsync<T>(this IWriteScope scope, string key, T value, CancellationToken ct = default)
    {
        var json = SyncJson.Serialize(value);
        var row = await scope.Db.Set<LocalSetting>().FindAsync([key], ct);
        if (row is null)
        {
            scope.Db.Set<LocalSetting>().Add(new LocalSetting { Key = key, Value = json, UpdatedAtUtc = scope.UtcNow });
            return;
        }

        row.Value = json;
        row.UpdatedAtUtc = scope.UtcNow;
    }

    public static async Task RemoveSettingAsync(this IWriteScope scope, string key, CancellationToken ct = default)
    {
        var row = await scope.Db.Set<LocalSetting>().FindAsync([key], ct);
        if (row is not null) scope.Db.Set<LocalSetting>().Remove(row);
    }
}
