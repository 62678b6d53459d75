using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Identity;

/// <summary>
/// The one place a server-side revocation lands, whoever noticed it: a device call answered
/// <c>device_revoked</c> (<see cref="ObserveAsync"/>) or a heartbeat reporting
/// <see cref="DeviceStatuses.Revoked"/> (<see cref="RevokeAsync"/>). The pending outbox operations
/// are exported to <c>exports/unsynced-{timestamp}.json</c> in the data folder, then the device
/// status moves to Revoked with that path and raises Changed. Repeating it does nothing.
/// </summary>
public sealed class DeviceRevoker
{
    private static readonly JsonSerializerOptions ExportJson = new(SyncJson.Options) { WriteIndented = true };

    private readonly ILocalDatabase _db;
    private readonly DeviceContext _device;
    private readonly DeviceStatus _status;
    private readonly TimeProvider _time;
    private readonly string _dataDirectory;
    private readonly ILogger<DeviceRevoker> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DeviceRevoker(ILocalDatabase db, DeviceContext device, DeviceStatus status, TimeProvider time,
        DesktopInfrastructureOptions options, ILogger<DeviceRevoker> log)
    {
        _db = db;
        _device = device;
        _status = status;
        _time = time;
        _dataDirectory = options.DataDirectory;
        _log = log;
    }

    /// <summary>Revokes the device when <paramref name="error"/> says the server revoked it; returns whether it did.</summary>
    public async Task<bool> ObserveAsync(Error? error, CancellationToken ct = default)
    {
        if (error?.Code != SyncErrorCodes.DeviceRevoked) return false;
        await RevokeAsync(ct);
        return true;
    }

    /// <summary>Exports the unsynced operations and marks the device revoked, once.</summary>
    public async Task RevokeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_status.State == DeviceLifecycleState.Revoked) return;
            var now = _time.GetUtcNow().UtcDateTime;
            var path = await ExportPendingAsync(now, ct);
            await _status.MarkRevokedAsync(now, path, ct);
            _log.LogWarning("The server revoked this device; {Path}", path ?? "no unsynced operations");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Writes the pending operations, oldest first; null when none are pending.</summary>
    private async Task<string?> ExportPendingAsync(DateTime now, CancellationToken ct)
    {
        var pending = await _db.ReadAsync(db => db.Set<OutboxOperation>()
            .Where(o => o.State == OutboxState.Pending)
            .OrderBy(o => o.DeviceSeq)
            .ToListAsync(ct), ct);
        if (pending.Count == 0) return null;

        var export = new UnsyncedExport(_device.DeviceId, _device.DeviceCode, _device.TenantId, _device.TenantName, now,
            [.. pending.Select(o => new UnsyncedOperation(o.OpId, o.DeviceSeq, o.Type, o.Hlc, o.OccurredAtUtc,
                o.ActorUserId, JsonDocument.Parse(o.PayloadJson).RootElement, o.DependsOnJson, o.Attempts, o.LastError))]);
        var folder = Path.Combine(_dataDirectory, "exports");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"unsynced-{now:yyyyMMdd-HHmmss}.json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(export, ExportJson), ct);
        return path;
    }

    private sealed record UnsyncedExport(Guid? DeviceId, string? DeviceCode, string? TenantId, string? TenantName,
        DateTime RevokedAtUtc, IReadOnlyList<UnsyncedOperation> Operations);

    private sealed record UnsyncedOperation(Guid OpId, long DeviceSeq, string Type, string Hlc, DateTime OccurredAtUtc,
        string ActorUserId, JsonElement Payload, string? DependsOnJson, int Attempts, string? LastError);
}
