using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure;

/// <summary>
/// <see cref="IOutboxReader"/> over the local outbox: newest operation (highest DeviceSeq) first,
/// each with the status, code, message and warning codes of the server result it holds.
/// </summary>
public sealed class LocalOutboxReader : IOutboxReader
{
    private readonly ILocalDatabase _db;

    public LocalOutboxReader(ILocalDatabase db) => _db = db;

    public Task<IReadOnlyList<OutboxEntry>> ListAsync(OutboxState? state, int take, CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<OutboxEntry>>(async db =>
        {
            var query = db.Set<OutboxOperation>().AsQueryable();
            if (state is { } s) query = query.Where(o => o.State == s);
            var rows = await query.OrderByDescending(o => o.DeviceSeq).Take(take).ToListAsync(ct);
            return rows.Select(ToEntry).ToList();
        }, ct);

    private static OutboxEntry ToEntry(OutboxOperation op)
    {
        var result = ReadResult(op.ResultJson);
        return new OutboxEntry(
            op.ToInfo(),
            result?.Status,
            result?.Code,
            result?.Message,
            result?.Warnings?.Select(w => w.Code).ToList() ?? [],
            op.CompletedAtUtc);
    }

    /// <summary>A missing or unreadable result reads as none.</summary>
    private static OperationResult? ReadResult(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return SyncJson.Deserialize<OperationResult>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
