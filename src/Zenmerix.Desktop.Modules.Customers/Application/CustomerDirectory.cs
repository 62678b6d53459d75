using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.ReferenceData;
using Zenmerix.Desktop.Modules.Customers.Persistence;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Modules.Customers.Application;

/// <summary>
/// Merges the synced replica with the tenant's local (unsynced) customers into a cashier-facing view.
/// This is a read-only consumer of the local database: it only runs queries and never opens a write transaction.
/// </summary>
internal sealed class CustomerDirectory : ICustomerDirectory
{
  /// <summary>Upper bound on rows returned to the UI so a bare query cannot materialize an entire book.</summary>
  public const int MaxTake = 200;

  private readonly ILocalDatabase _db;
  private readonly IReferenceData _reference;

  public CustomerDirectory(ILocalDatabase db, IReferenceData reference)
  {
    _db = db;
    _reference = reference;
  }

  public async Task<IReadOnlyList<CustomerSummary>> SearchAsync(string text, int take = 30, CancellationToken ct = default)
  {
    // Out-of-range limits are pulled into bounds rather than rejected: 0 becomes 1 and 500 becomes
    // MaxTake.
    take = Math.Clamp(take, 1, MaxTake);

    // The walk-in customer is an ordinary synced row. Hide it from normal search/creation results and
    // surface it only through GetWalkInAsync, so a till cannot offer it up as a named account.
    var settings = await _reference.GetSettingsAsync(ct);
    var walkInId = settings?.WalkInCustomerId;

    var trimmed = text?.Trim() ?? string.Empty;
    // Null, empty or all-whitespace text gives no pattern, so both queries return unfiltered rows.
    // Otherwise the input is escaped and wrapped, so "a_b" becomes "%a\_b%" and matches only a
    // literal underscore.
    string? pattern = trimmed.Length == 0 ? null : "%" + EscapeLike(trimmed) + "%";

    // One connection, this till's own unsynced rows first, then the synced replica. They live in one database
    // but must not double count, so a customer the host has accepted appears only from the replica.
    return await _db.ReadAsync<IReadOnlyList<CustomerSummary>>(async db =>
    {
      var replicas = db.Set<CustomerReplica>();

      // Local rows that the server has not confirmed yet. A rejected attempt stays on file,
      // so it is excluded rather than shown as a phantom account.
      var localQuery = db.Set<LocalCustomer>().Where(l => l.Status != CustomerSyncState.Rejected);
      // Local rows still awaiting acceptance. Once the server confirms one, its replica row exists with the
      // same ServerId and the replica wins the merge below.
      localQuery = localQuery.Where(l => l.ServerId == null || !replicas.Any(r => r.Id == l.ServerId));

      if (pattern is not null)
      {
        localQuery = localQuery.Where(l =>
            EF.Functions.Like(l.Name, pattern, "\\")
            || (l.CompanyName != null && EF.Functions.Like(l.CompanyName, pattern, "\\"))
            || (l.Phone != null && EF.Functions.Like(l.Phone, pattern, "\\"))
            || (l.Email != null && EF.Functions.Like(l.Email, pattern, "\\")));
      }

      // Newest local rows come first, so a customer just created on this till heads the list.
      var localRows = await localQuery.OrderByDescending(l => l.CreatedAtUtc).Take(take).ToListAsync(ct);

      // The walk-in is excluded both by its flag and by the settings id, so it stays hidden
      // whichever of the two has synced.
      var replicaQuery = replicas.Where(r => r.Active && !r.IsWalkIn);
      if (walkInId is not null)
      {
        var w = walkInId.Value;
        replicaQuery = replicaQuery.Where(r => r.Id != w);
      }
      if (pattern is not null)
      {
        replicaQuery = replicaQuery.Where(r =>
            EF.Functions.Like(r.Name, pattern, "\\")
            || (r.CompanyName != null && EF.Functions.Like(r.CompanyName, pattern, "\\"))
            || (r.Phone != null && EF.Functions.Like(r.Phone, pattern, "\\"))
            || (r.Email != null && EF.Functions.Like(r.Email, pattern, "\\")));
      }

      // Local rows take their share of the limit first and replicas fill only the rest. For
      // example, take 30 with 12 local matches leaves 18 replica rows, and 30 local matches skip
      // the replica query entirely.
      var remaining = take - localRows.Count;
      var replicaRows = remaining > 0
          ? await replicaQuery.OrderBy(r => r.Name).ThenBy(r => r.Id).Take(remaining).ToListAsync(ct)
          : [];

      return localRows.Select(l => l.ToSummary()).Concat(replicaRows.Select(r => r.ToSummary())).ToList();
    }, ct);
  }

  public Task<CustomerSummary?> GetAsync(CustomerRef customer, CancellationToken ct = default)
  {
    // An invalid reference yields null without opening a database read.
    if (!customer.IsValid)
    {
      return Task.FromResult<CustomerSummary?>(null);
    }

    return _db.ReadAsync<CustomerSummary?>(async db =>
    {
      if (customer.ServerId is { } serverId)
      {
        var replica = await db.Set<CustomerReplica>().FirstOrDefaultAsync(r => r.Id == serverId, ct);
        if (replica is not null)
        {
          return replica.ToSummary();
        }

        // Without a replica for the server id yet, the local row carrying that id is the only
        // source left.
        return (await db.Set<LocalCustomer>().FirstOrDefaultAsync(l => l.ServerId == serverId, ct))?.ToSummary();
      }

      var local = await db.Set<LocalCustomer>().FirstOrDefaultAsync(l => l.ClientId == customer.ClientId, ct);
      if (local is null)
      {
        return null;
      }

      // An accepted local customer resolves to its replica, matching what SearchAsync shows for
      // the same customer.
      if (local.ServerId is { } id)
      {
        var replica = await db.Set<CustomerReplica>().FirstOrDefaultAsync(r => r.Id == id, ct);
        if (replica is not null)
        {
          return replica.ToSummary();
        }
      }

      return local.ToSummary();
    }, ct);
  }

  public async Task<CustomerSummary?> GetWalkInAsync(CancellationToken ct = default)
  {
    var settings = await _reference.GetSettingsAsync(ct);
    var walkInId = settings?.WalkInCustomerId;

    return await _db.ReadAsync<CustomerSummary?>(async db =>
    {
      CustomerReplica? walkIn = null;
      if (walkInId is not null)
      {
        var id = walkInId.Value;
        walkIn = await db.Set<CustomerReplica>().FirstOrDefaultAsync(r => r.Id == id, ct);
      }

      // Fall back to the flag for a deployment whose settings have not synced the pointer yet.
      walkIn ??= await db.Set<CustomerReplica>().Where(r => r.IsWalkIn).OrderBy(r => r.Id).FirstOrDefaultAsync(ct);

      // The walk-in is always marked as such and never allowed credit, whatever its stored row
      // says.
      return walkIn?.ToSummary() is { } summary
          ? summary with { IsWalkIn = true, CreditAllowed = false }
          : null;
    }, ct);
  }

  /// <summary>
  /// Returns null when the customer is unknown or no longer Pending, so accepted and rejected
  /// creations report no pending operation.
  /// </summary>
  public Task<Guid?> GetPendingCreateOpIdAsync(Guid clientId, CancellationToken ct = default)
    => _db.ReadAsync<Guid?>(async db =>
      await db.Set<LocalCustomer>()
          .Where(l => l.ClientId == clientId && l.Status == CustomerSyncState.Pending)
          .Select(l => (Guid?)l.CreateOpId)
          .FirstOrDefaultAsync(ct), ct);

  public Task<IReadOnlyList<CustomerSummary>> ListCreatedOnThisTillAsync(int take = 100, CancellationToken ct = default)
  {
    take = Math.Clamp(take, 1, MaxTake);

    return _db.ReadAsync<IReadOnlyList<CustomerSummary>>(async db =>
    {
      // Unlike SearchAsync, this lists every local row, rejected and already-synced ones included.
      var rows = await db.Set<LocalCustomer>().OrderByDescending(l => l.CreatedAtUtc).Take(take).ToListAsync(ct);
      return rows.Select(l => l.ToSummary()).ToList();
    }, ct);
  }

  /// <summary>
  /// Escapes a LIKE pattern so user input is matched literally; <c>\</c> is the escape character.
  /// </summary>
  internal static string EscapeLike(string text)
    => text
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("%", "\\%", StringComparison.Ordinal)
        .Replace("_", "\\_", StringComparison.Ordinal);
}
