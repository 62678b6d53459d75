using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Infrastructure.ReferenceData;

/// <summary>
/// Mirrors pulled changes of one reference entity into its replica table, in the pattern of the
/// catalog handlers: a change with a bad key or unreadable data is logged and skipped, a delete
/// removes the row, an upsert overwrites it and stamps the pull's generation, and
/// <see cref="PruneAsync"/> drops the rows a complete snapshot did not send.
/// </summary>
internal abstract class ReplicaSyncHandler<TRow, TDto> : ISyncEntityHandler
    where TRow : ReplicaRow
    where TDto : class
{
    private readonly ILogger _log;

    protected ReplicaSyncHandler(string entity, ILogger log)
    {
        Entity = entity;
        _log = log;
    }

    public string Entity { get; }

    /// <summary>The row key for a change id, or null to skip the change.</summary>
    protected abstract object? ParseKey(string id);

    protected abstract TRow Create(object key);

    protected abstract void Apply(TRow row, TDto dto);

    /// <summary>The rows this handler owns in its table (all of them unless shared).</summary>
    protected virtual IQueryable<TRow> Owned(IQueryable<TRow> rows) => rows;

    public async Task ApplyAsync(IReadOnlyList<EntityChange> changes, long generation, IWriteScope scope, CancellationToken ct)
    {
        var set = scope.Db.Set<TRow>();
        foreach (var c in changes)
        {
            if (ParseKey(c.Id) is not { } key)
            {
                _log.LogWarning("Skipping {Entity} change with invalid id {Id}", Entity, c.Id);
                continue;
            }

            // Find sees rows touched earlier in this batch, including ones it deleted.
            var row = await set.FindAsync([key], ct);
            if (c.Op == ChangeOps.Delete)
            {
                if (row is not null && scope.Db.Entry(row).State != EntityState.Deleted) set.Remove(row);
                continue;
            }

            if (Read(c) is not { } dto) continue;

            if (row is null) set.Add(row = Create(key));
            else if (scope.Db.Entry(row).State == EntityState.Deleted) scope.Db.Entry(row).State = EntityState.Modified;
            Apply(row, dto);
            row.SyncGeneration = generation;
            row.SyncedAtUtc = scope.UtcNow;
        }
    }

    /// <summary>Removes rows not stamped by this generation; only valid after a complete snapshot.</summary>
    public async Task PruneAsync(long generation, IWriteScope scope, CancellationToken ct)
    {
        var stale = await Owned(scope.Db.Set<TRow>()).Where(r => r.SyncGeneration < generation).ToListAsync(ct);
        scope.Db.Set<TRow>().RemoveRange(stale);
    }

    private TDto? Read(EntityChange change)
    {
        if (string.IsNullOrWhiteSpace(change.DataJson))
        {
            _log.LogWarning("Skipping {Entity} {Id} upsert with no data", Entity, change.Id);
            return null;
        }

        try
        {
            return SyncJson.Deserialize<TDto>(change.DataJson);
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "Skipping malformed {Entity} {Id}", Entity, change.Id);
            return null;
        }
    }

    /// <summary>Server ids are positive 64-bit integers.</summary>
    protected static object? ParseId(string id) => long.TryParse(id, out var value) && value > 0 ? value : null;

    /// <summary>Optional text is stored as null when blank, trimmed otherwise.</summary>
    protected static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

internal sealed class PaymentTypeSyncHandler(ILogger<PaymentTypeSyncHandler> log)
    : ReplicaSyncHandler<ReplicaPaymentType, PaymentTypeSyncDto>(SyncEntities.PaymentType, log)
{
    protected override object? ParseKey(string id) => ParseId(id);
    protected override ReplicaPaymentType Create(object key) => new() { Id = (long)key };

    protected override void Apply(ReplicaPaymentType row, PaymentTypeSyncDto dto)
    {
        row.Name = dto.Name?.Trim() ?? string.Empty;
        row.Description = Blank(dto.Description);
    }
}

internal sealed class CurrencySyncHandler(ILogger<CurrencySyncHandler> log)
    : ReplicaSyncHandler<ReplicaCurrency, CurrencySyncDto>(SyncEntities.Currency, log)
{
    protected override object? ParseKey(string id) => ParseId(id);
    protected override ReplicaCurrency Create(object key) => new() { Id = (long)key };

    protected override void Apply(ReplicaCurrency row, CurrencySyncDto dto)
    {
        row.Code = dto.Code?.Trim() ?? string.Empty;
        row.Name = Blank(dto.Name);
        row.Symbol = Blank(dto.Symbol);
        row.IsBase = dto.IsBase;
        row.IsDefault = dto.IsDefault;
    }
}

internal sealed class VatRateSyncHandler(ILogger<VatRateSyncHandler> log)
    : ReplicaSyncHandler<ReplicaVatRate, VatRateSyncDto>(SyncEntities.VatRate, log)
{
    protected override object? ParseKey(string id) => ParseId(id);
    protected override ReplicaVatRate Create(object key) => new() { Id = (long)key };

    protected override void Apply(ReplicaVatRate row, VatRateSyncDto dto)
    {
        row.Name = dto.Name?.Trim() ?? string.Empty;
        row.Percentage = dto.Percentage;
        row.IsDefault = dto.IsDefault;
    }
}

/// <summary>Cashiers are keyed by the server user id, the change's id.</summary>
internal sealed class CashierSyncHandler(ILogger<CashierSyncHandler> log)
    : ReplicaSyncHandler<ReplicaCashier, CashierSyncDto>(SyncEntities.Cashier, log)
{
    protected override object? ParseKey(string id) => Blank(id);
    protected override ReplicaCashier Create(object key) => new() { UserId = (string)key };

    protected override void Apply(ReplicaCashier row, CashierSyncDto dto)
    {
        row.DisplayName = dto.DisplayName?.Trim() ?? string.Empty;
        row.Email = Blank(dto.Email);
        row.Initials = Blank(dto.Initials) ?? InitialsOf(row.DisplayName);
        row.HasPin = dto.HasPin;
        row.PermissionsJson = SyncJson.Serialize(dto.Permissions ?? []);
    }

    /// <summary>"Ana Maria Lopez" gives "AL"; a single name gives its first letter.</summary>
    private static string InitialsOf(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..1].ToUpperInvariant(),
            _ => string.Concat(words[0][..1], words[^1][..1]).ToUpperInvariant(),
        };
    }
}

/// <summary>
/// A one-row entity (<c>company</c>, <c>settings</c>) kept as JSON in sys_singletons under the
/// entity name, whatever id the change carries.
/// </summary>
internal sealed class SingletonSyncHandler<TDto>(string entity, ILogger log)
    : ReplicaSyncHandler<ReplicaSingleton, TDto>(entity, log)
    where TDto : class
{
    protected override object? ParseKey(string id) => Entity;
    protected override ReplicaSingleton Create(object key) => new() { Entity = (string)key };
    protected override void Apply(ReplicaSingleton row, TDto dto) => row.DataJson = SyncJson.Serialize(dto);
    protected override IQueryable<ReplicaSingleton> Owned(IQueryable<ReplicaSingleton> rows) => rows.Where(r => r.Entity == Entity);
}
