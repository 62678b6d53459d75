/*
 * Each read runs in its own context from ILocalDatabase.ReadAsync and maps replica rows to the
 * sync DTOs. The DTOs are the same shapes the pull handlers stored. List reads are ordered by
 * server id, except cashiers, which are ordered by display name. Company and settings are stored
 * as JSON blobs in sys_singletons and deserialized on read.
 */
using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.ReferenceData;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Infrastructure.ReferenceData;

/// <summary><see cref="IReferenceData"/> over the reference replica tables.</summary>
internal sealed class ReferenceDataService : IReferenceData
{
    private readonly ILocalDatabase _db;

    public ReferenceDataService(ILocalDatabase db) => _db = db;

    public Task<CompanySyncDto?> GetCompanyAsync(CancellationToken ct = default) =>
        GetSingletonAsync<CompanySyncDto>(SyncEntities.Company, ct);

    public Task<TenantSettingsSyncDto?> GetSettingsAsync(CancellationToken ct = default) =>
        GetSingletonAsync<TenantSettingsSyncDto>(SyncEntities.Settings, ct);

    /// <summary>
    /// The Select is part of the query, so only the DTO's columns are read. Ordering by Id keeps
    /// the list in a stable order between calls.
    /// </summary>
    public Task<IReadOnlyList<PaymentTypeSyncDto>> GetPaymentTypesAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<PaymentTypeSyncDto>>(async db =>
            await db.Set<ReplicaPaymentType>().OrderBy(p => p.Id)
                .Select(p => new PaymentTypeSyncDto { Id = p.Id, Name = p.Name, Description = p.Description })
                .ToListAsync(ct), ct);

    public Task<IReadOnlyList<CurrencySyncDto>> GetCurrenciesAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<CurrencySyncDto>>(async db =>
            await db.Set<ReplicaCurrency>().OrderBy(c => c.Id)
                .Select(c => new CurrencySyncDto
                {
                    Id = c.Id, Code = c.Code, Name = c.Name, Symbol = c.Symbol, IsBase = c.IsBase, IsDefault = c.IsDefault,
                })
                .ToListAsync(ct), ct);

    public Task<IReadOnlyList<VatRateSyncDto>> GetVatRatesAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<VatRateSyncDto>>(async db =>
            await db.Set<ReplicaVatRate>().OrderBy(v => v.Id)
                .Select(v => new VatRateSyncDto { Id = v.Id, Name = v.Name, Percentage = v.Percentage, IsDefault = v.IsDefault })
                .ToListAsync(ct), ct);

    /// <summary>
    /// Rows are loaded first and mapped in memory because PermissionsJson must go through SyncJson,
    /// which the database cannot run. Only the ordering by DisplayName happens in the query.
    /// </summary>
    public Task<IReadOnlyList<CashierSyncDto>> GetCashiersAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<CashierSyncDto>>(async db =>
            (await db.Set<ReplicaCashier>().OrderBy(c => c.DisplayName).ToListAsync(ct))
                .Select(c => new CashierSyncDto
                {
                    UserId = c.UserId,
                    DisplayName = c.DisplayName,
                    Email = c.Email,
                    Initials = c.Initials,
                    HasPin = c.HasPin,
                    Permissions = SyncJson.Deserialize<List<string>>(c.PermissionsJson),
                })
                .ToList(), ct);

    /// <summary>
    /// Serves both the company and the settings entities. It returns null when sys_singletons has
    /// no row for the entity, so callers must handle that case.
    /// </summary>
    private Task<T?> GetSingletonAsync<T>(string entity, CancellationToken ct) where T : class =>
        _db.ReadAsync(async db =>
        {
            // The row key is the entity name, not any id from a change, so at most one row
            // matches.
            var json = await db.Set<ReplicaSingleton>().Where(s => s.Entity == entity).Select(s => s.DataJson).FirstOrDefaultAsync(ct);
            return json is null ? null : SyncJson.Deserialize<T>(json);
        }, ct);
}
