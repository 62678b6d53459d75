using Microsoft.EntityFrameworkCore;

namespace Zenmerix.Desktop.Modules.Catalog.Sync;

// Upserts and deletes replica rows within one batch. Instances touched earlier in the batch are
// remembered, so a later revision of the same key reuses that instance instead of looking it up again.
internal sealed class ReplicaBatch<T> where T : class, new()
{
    private readonly DbContext _db;
    private readonly Dictionary<long, T> _touched = new();

    public ReplicaBatch(DbContext db) => _db = db;

    public async Task<T> UpsertAsync(long id, Action<T> setKey, CancellationToken ct)
    {
        var e = await FindAsync(id, ct);
        if (e is null)
        {
            e = new T();
            setKey(e);
            _db.Set<T>().Add(e);
        }
        else
        {
            var entry = _db.Entry(e);
            // A row deleted earlier in this batch and upserted again is revived as Modified on the
            // same tracked instance, instead of adding a second instance with the same key.
            if (entry.State == EntityState.Deleted) entry.State = EntityState.Modified;
            else if (entry.State == EntityState.Detached) _db.Set<T>().Add(e);
        }
        // Remembered so a later revision of this key in the batch gets this same instance.
        _touched[id] = e;
        return e;
    }

    // Rows that are detached or already deleted are left as they are; unknown keys are ignored.
    public async Task DeleteAsync(long id, CancellationToken ct)
    {
        var e = await FindAsync(id, ct);
        if (e is null) return;
        var state = _db.Entry(e).State;
        if (state != EntityState.Detached && state != EntityState.Deleted) _db.Set<T>().Remove(e);
        // Remembered even when nothing was removed, so a later upsert of this key reuses this
        // instance instead of looking it up again.
        _touched[id] = e;
    }

    /// <summary>
    /// The batch cache is checked before the context, so keys touched earlier in the batch are
    /// never looked up again.
    /// </summary>
    private async Task<T?> FindAsync(long id, CancellationToken ct) =>
        _touched.TryGetValue(id, out var touched) ? touched : await _db.Set<T>().FindAsync(new object[] { id }, ct);
}
