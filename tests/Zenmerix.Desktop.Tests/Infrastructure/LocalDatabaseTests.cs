using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Core.Time;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.Infrastructure.Time;
using Zenmerix.Sync.Contracts;
using Zenmerix.Desktop.Tests.Identity;
using Zenmerix.Desktop.Tests.TestSupport;

namespace Zenmerix.Desktop.Tests.Infrastructure;

public sealed class LocalDatabaseTests
{
    /// <summary>
    /// Serialized as an outbox payload; "first" is stored as {"Name":"first"}, as the assertion on
    /// op.PayloadJson expects.
    /// </summary>
    private sealed record Payload(string Name);

    /// <summary>
    /// Counts every row of entity T in a read, so a caller can see how many rows are committed at
    /// that moment.
    /// </summary>
    private static Task<int> CountAsync<T>(ILocalDatabase db) where T : class =>
        db.ReadAsync(d => d.Set<T>().CountAsync());

    [Fact]
    public async Task A_write_commits_rows_operation_and_counter_together_and_keeps_none_when_the_work_throws()
    {
        await using var host = await TillHost.EnrolledAsync();
        host.Server!.Offline = true;
        var db = host.Get<ILocalDatabase>();
        var committedOps = new List<int>();
        // The handler blocks on a fresh read and records the outbox count when the event fires. A
        // single entry of 1 after both writes shows that the first commit was already visible to
        // the handler and that the failed write raised no event.
        host.Get<IOutboxSignal>().OperationsCommitted += (_, _) => committedOps.Add(Task.Run(() => CountAsync<OutboxOperation>(db)).Result);

        // One scope adds a setting, enqueues an operation and draws a receipt number, and returns
        // that number as the write's result.
        await db.WriteAsync(async scope =>
        {
            scope.Db.Set<LocalSetting>().Add(new LocalSetting { Key = "a", Value = "1", UpdatedAtUtc = scope.UtcNow });
            await scope.Outbox.EnqueueAsync("test.v1", new Payload("first"));
            return await scope.NextCounterAsync(Counters.ReceiptNo);
        });

        // The same three steps are followed by a throw. The exception must reach the caller, and
        // none of the steps may persist.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.WriteAsync<long>(async scope =>
        {
            scope.Db.Set<LocalSetting>().Add(new LocalSetting { Key = "b", Value = "2", UpdatedAtUtc = scope.UtcNow });
            await scope.Outbox.EnqueueAsync("test.v1", new Payload("second"));
            await scope.NextCounterAsync(Counters.ReceiptNo);
            throw new InvalidOperationException("boom");
        }));

        Assert.Equal([1], committedOps);
        var (settings, op, counters) = await db.ReadAsync(async d => (
            await d.Set<LocalSetting>().Select(s => s.Key).ToListAsync(),
            await d.Set<OutboxOperation>().SingleAsync(),
            await d.Set<LocalCounter>().OrderBy(c => c.Name).Select(c => c.Name + "=" + c.Value).ToListAsync()));
        Assert.Contains("a", settings);
        Assert.DoesNotContain("b", settings);
        // Enqueueing also advances sync.device_seq. Both counters stay at 1, not 2, so the counter
        // increments made in the failed write were rolled back together with its rows.
        Assert.Equal(["pos.receipt_no=1", "sync.device_seq=1"], counters);
        // The actor is u-amina because EnrolledAsync signs that cashier in by default, and
        // DeviceSeq 1 matches the device_seq counter above.
        Assert.Equal((1L, "test.v1", "u-amina", OutboxState.Pending, """{"Name":"first"}"""),
            (op.DeviceSeq, op.Type, op.ActorUserId, op.State, op.PayloadJson));
        // DeviceId formatted with "N" is 32 hex digits without hyphens, and the stamp must end
        // with a hyphen followed by those digits.
        Assert.EndsWith("-" + host.Get<IDeviceContext>().DeviceId!.Value.ToString("N"), op.Hlc);
    }

    [Fact]
    public async Task Counters_start_at_one_and_never_repeat()
    {
        // The till is started without enrolling, so counters must work before any enrollment.
        await using var host = await TillHost.StartAsync();
        var db = host.Get<ILocalDatabase>();

        // Twenty writes run at once on pool threads. Each takes two values from the same counter
        // inside its own scope.
        var pairs = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => Task.Run(() => db.WriteAsync(async scope =>
            (await scope.NextCounterAsync("test.seq"), await scope.NextCounterAsync("test.seq"))))));

        // Each write's pair must be consecutive, for example (7, 8), so no other write drew a
        // value between them.
        Assert.All(pairs, p => Assert.Equal(p.Item1 + 1, p.Item2));
        // Taken together, the 40 values are exactly 1 to 40, with no gap and no repeat.
        Assert.Equal(Enumerable.Range(1, 40).Select(i => (long)i), pairs.SelectMany(p => new[] { p.Item1, p.Item2 }).Order());
    }

    [Fact]
    public async Task The_outbox_reader_lists_what_the_writer_enqueued_newest_first()
    {
        await using var host = await TillHost.EnrolledAsync();
        host.Server!.Offline = true;
        var db = host.Get<ILocalDatabase>();
        // WriteAsync returns what the work returns; here that is the operation id produced by
        // EnqueueAsync.
        var first = await db.WriteAsync(scope => scope.Outbox.EnqueueAsync("test.v1", new Payload("first")));
        await db.WriteAsync(scope => scope.Outbox.EnqueueAsync("test.v1", new Payload("second"), [first]));
        // What the sync engine records when the server rejects the first operation.
        await db.WriteAsync(async scope =>
        {
            // The first operation is marked Rejected and given a result JSON holding both a reject
            // code and a warning, so the reader's parsing of each can be checked.
            var op = await scope.Db.Set<OutboxOperation>().SingleAsync(o => o.OpId == first);
            op.State = OutboxState.Rejected;
            op.ResultJson = SyncJson.Serialize(new OperationResult
            {
                OpId = first, Status = OperationStatus.Rejected, Code = RejectCodes.UnknownItem, Message = "No such item",
                Warnings = [new OperationWarning { Code = WarningCodes.Oversold, Message = "Oversold" }],
            });
            return true;
        });

        var reader = host.Get<IOutboxReader>();
        // A null state lists operations in every state; 10 is the most entries to return.
        var all = await reader.ListAsync(null, 10);
        var rejected = Assert.Single(await reader.ListAsync(OutboxState.Rejected, 10));

        // Newest first means the higher DeviceSeq comes first: 2 for "second", then 1 for "first".
        Assert.Equal([2L, 1L], all.Select(e => e.Operation.DeviceSeq));
        Assert.Equal("""{"Name":"second"}""", all[0].Operation.PayloadJson);
        // The second operation has no result JSON, so it yields no warnings rather than failing.
        Assert.Empty(all[0].Warnings);
        Assert.Equal((first, OperationStatus.Rejected, RejectCodes.UnknownItem, "No such item"),
            (rejected.Operation.OpId, rejected.ResultStatus, rejected.ResultCode, rejected.ResultMessage));
        // The warning codes are read back out of the stored ResultJson.
        Assert.Equal([WarningCodes.Oversold], rejected.Warnings);
    }

    [Fact]
    public async Task A_restart_restores_the_enrollment_and_resumes_the_clock_above_its_last_stamp()
    {
        // A shifted system clock lets the restarted run read an hour earlier without advancing a
        // fake clock.
        var time = new ShiftedClock();
        await using var server = new StandInServer();
        var host = await TillHost.StartAsync(server: server, configure: s => s.AddSingleton<TimeProvider>(time));
        await TillScreens.EnrollAndSignInAsync(host);
        var enrolled = host.Get<IDeviceContext>().DeviceId;
        await host.Get<ILocalDatabase>().WriteAsync(scope => scope.Outbox.EnqueueAsync("test.v1", new Payload("x")));
        var stamped = await host.Get<ILocalDatabase>().ReadAsync(d => d.Set<OutboxOperation>().Select(o => o.Hlc).SingleAsync());
        // The first host is stopped explicitly rather than disposed, because its Root is reused
        // for the next run.
        await host.StopAsync();

        // The next run's clock reads an hour earlier than the stamp.
        time.Offset = TimeSpan.FromHours(-1);
        // The second run reuses the same root, server and clock object, so only the clock's offset
        // differs.
        await using var next = await TillHost.StartAsync(host.Root, server, s => s.AddSingleton<TimeProvider>(time));

        var device = next.Get<IDeviceContext>();
        // The restored state must match what the first run enrolled: enrolled, code T01, and the
        // same device id.
        Assert.Equal((true, "T01", enrolled), (device.IsEnrolled, device.DeviceCode, device.DeviceId));
        // The clock's time reads an hour behind the persisted stamp, yet Now() must still order
        // after it.
        Assert.True(next.Get<HlcProvider>().Clock.Now() > HlcTimestamp.Parse(stamped));
    }
}
