using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Time.Testing;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Core.Time;
using Zenmerix.Desktop.Infrastructure;
using Zenmerix.Desktop.Infrastructure.Identity;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.Infrastructure.Time;
using Zenmerix.Sync.Contracts;

using Zenmerix.Desktop.Tests.TestSupport;

namespace Zenmerix.Desktop.Tests.Infrastructure;

public sealed class LocalDatabaseTests
{
    private sealed record Payload(string Name);

    private static Task<int> CountAsync<T>(ILocalDatabase db) where T : class =>
        db.ReadAsync(d => d.Set<T>().CountAsync());

    [Fact]
    public async Task A_write_commits_rows_operation_and_counter_together_and_keeps_none_when_the_work_throws()
    {
        await using var host = await LocalDbHost.StartAsync();
        await host.EnrollAndSignInAsync();
        var db = host.Get<ILocalDatabase>();
        var committedOps = new List<int>();
        host.Get<IOutboxSignal>().OperationsCommitted += (_, _) => committedOps.Add(Task.Run(() => CountAsync<OutboxOperation>(db)).Result);

        await db.WriteAsync(async scope =>
        {
            scope.Db.Set<LocalSetting>().Add(new LocalSetting { Key = "a", Value = "1", UpdatedAtUtc = scope.UtcNow });
            await scope.Outbox.EnqueueAsync("test.v1", new Payload("first"));
            return await scope.NextCounterAsync(Counters.ReceiptNo);
        });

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
        Assert.Equal(["pos.receipt_no=1", "sync.device_seq=1"], counters);
        Assert.Equal((1L, "test.v1", "user-1", OutboxState.Pending, """{"Name":"first"}"""),
            (op.DeviceSeq, op.Type, op.ActorUserId, op.State, op.PayloadJson));
        Assert.Equal(7, op.OpId.Version);
        Assert.EndsWith("-" + LocalDbHost.DeviceId.ToString("N"), op.Hlc);
    }

    [Fact]
    public async Task Counters_start_at_one_and_never_repeat()
    {
        await using var host = await LocalDbHost.StartAsync();
        var db = host.Get<ILocalDatabase>();

        var pairs = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => Task.Run(() => db.WriteAsync(async scope =>
            (await scope.NextCounterAsync("test.seq"), await scope.NextCounterAsync("test.seq"))))));

        Assert.All(pairs, p => Assert.Equal(p.Item1 + 1, p.Item2));
        Assert.Equal(Enumerable.Range(1, 40).Select(i => (long)i), pairs.SelectMany(p => new[] { p.Item1, p.Item2 }).Order());
    }

    [Fact]
    public async Task The_encrypted_file_opens_only_with_its_key()
    {
        await using var host = await LocalDbHost.StartAsync(encrypt: true);
        await host.Get<ILocalDatabase>().WriteAsync(async scope =>
        {
            await scope.SetSettingAsync("probe", 42L);
            return true;
        });
        var secrets = host.Get<ISecretStore>();
        var key = await secrets.GetAsync(SecretKeys.DatabaseKey);
        var path = host.Get<LocalDatabaseFile>().Path;
        SqliteConnection.ClearAllPools();

        Assert.False(string.IsNullOrEmpty(key));
        Assert.DoesNotContain(key, Directory.EnumerateFiles(host.DataDirectory).Select(File.ReadAllText));
        using (var plain = new SqliteConnection($"Data Source={path}"))
        {
            plain.Open();
            Assert.Throws<SqliteException>(() => Scalar(plain, "SELECT count(*) FROM sys_settings"));
        }

        using (var keyed = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Password = key }.ToString()))
        {
            keyed.Open();
            Assert.Equal("42", Scalar(keyed, "SELECT Value FROM sys_settings WHERE Key = 'probe'"));
        }

        // A key gone while its database exists must stop the start, not start an empty database.
        await secrets.RemoveAsync(SecretKeys.DatabaseKey);
        var again = new LocalDatabaseFile(host.Get<DesktopInfrastructureOptions>(), secrets);
        await Assert.ThrowsAsync<InvalidOperationException>(() => again.LoadKeyAsync());
    }

    private static string? Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar()?.ToString();
    }

    [Fact]
    public async Task The_outbox_reader_lists_what_the_writer_enqueued_newest_first()
    {
        await using var host = await LocalDbHost.StartAsync();
        await host.EnrollAndSignInAsync();
        var db = host.Get<ILocalDatabase>();
        var first = await db.WriteAsync(scope => scope.Outbox.EnqueueAsync("test.v1", new Payload("first")));
        await db.WriteAsync(scope => scope.Outbox.EnqueueAsync("test.v1", new Payload("second"), [first]));
        // What the sync engine records when the server rejects the first operation.
        await db.WriteAsync(async scope =>
        {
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
        var all = await reader.ListAsync(null, 10);
        var rejected = Assert.Single(await reader.ListAsync(OutboxState.Rejected, 10));

        Assert.Equal([2L, 1L], all.Select(e => e.Operation.DeviceSeq));
        Assert.Equal("""{"Name":"second"}""", all[0].Operation.PayloadJson);
        Assert.Empty(all[0].Warnings);
        Assert.Equal((first, OperationStatus.Rejected, RejectCodes.UnknownItem, "No such item"),
            (rejected.Operation.OpId, rejected.ResultStatus, rejected.ResultCode, rejected.ResultMessage));
        Assert.Equal([WarningCodes.Oversold], rejected.Warnings);
    }

    [Fact]
    public async Task A_restart_restores_the_enrollment_and_resumes_the_clock_above_its_last_stamp()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var host = await LocalDbHost.StartAsync(time: time);
        await host.EnrollAndSignInAsync();
        await host.Get<ILocalDatabase>().WriteAsync(scope => scope.Outbox.EnqueueAsync("test.v1", new Payload("x")));
        var stamped = await host.Get<ILocalDatabase>().ReadAsync(d => d.Set<OutboxOperation>().Select(o => o.Hlc).SingleAsync());

        // The next run's clock reads an hour earlier than the stamp.
        await using var next = await host.RestartAsync(new FakeTimeProvider(time.GetUtcNow().AddHours(-1)));

        var device = next.Get<DeviceContext>();
        Assert.Equal((true, "T02", LocalDbHost.DeviceId), (device.IsEnrolled, device.DeviceCode, device.DeviceId!.Value));
        Assert.True(next.Get<HlcProvider>().Clock.Now() > HlcTimestamp.Parse(stamped));
    }
}
