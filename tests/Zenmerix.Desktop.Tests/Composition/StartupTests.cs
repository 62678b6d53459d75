/*
 * Tests start the till host against a fresh temporary data directory and check startup itself. A
 * first start reports ready, with every mapped table present in a file that plain SQLite cannot
 * read. A second start over the same directory keeps what the first one wrote. A start whose
 * database key was removed from the secret store records a failure. The web host, run as a
 * separate process in smoke-test mode, writes a result file and exits.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.Tests.TestSupport;
using Zenmerix.Desktop.WebHost;

namespace Zenmerix.Desktop.Tests.Composition;

public class StartupTests
{
    [Fact]
    public async Task A_first_start_is_ready_with_the_whole_schema_in_an_encrypted_file_and_a_second_start_keeps_the_data()
    {
        var root = Directory.CreateTempSubdirectory("zenmerix-start-").FullName;
        var first = await TillHost.StartAsync(root);
        // The recorded failure is passed as the assertion message, so a failed start shows its
        // error.
        Assert.True(first.Startup.IsReady, first.Startup.Failure?.ToString());

        var tables = await first.Get<ILocalDatabase>().ReadAsync(db => db.Database
            .SqlQuery<string>($"SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync());
        var expected = first.Get<IDbContextFactory<LocalDbContext>>().CreateDbContext().Model.GetEntityTypes()
            .Select(t => t.GetTableName()!).ToList();
        // Pins the model at nineteen entity types, so adding or removing one changes this count.
        // The subset check then requires every mapped table plus the migrations history table to
        // exist, while the file may hold more tables than that.
        Assert.Equal(19, expected.Count);
        Assert.Subset(tables.ToHashSet(), expected.Append("__EFMigrationsHistory").ToHashSet());
        // The counter is written once before stopping, so the second start can show the data
        // survived when its next call returns 2.
        await first.Get<ILocalDatabase>().WriteAsync(s => s.NextCounterAsync("test.kept"));
        await first.StopAsync();

        var file = Path.Combine(root, "data", LocalDatabaseFile.FileName);
        // A plain SQLite file begins with the 16-byte header "SQLite format 3" and a null byte;
        // this file must not.
        Assert.False(File.ReadAllBytes(file).AsSpan(0, 16).SequenceEqual("SQLite format 3\0"u8));
        await using (var plain = new SqliteConnection($"Data Source={file}"))
        {
            await plain.OpenAsync();
            await using var query = plain.CreateCommand();
            query.CommandText = "SELECT count(*) FROM sqlite_master";
            // Opening without a key succeeds, and the failure only comes on the first read of the
            // schema.
            Assert.Throws<SqliteException>(() => query.ExecuteScalar());
        }

        await using var second = await TillHost.StartAsync(root);
        Assert.True(second.Startup.IsReady, second.Startup.Failure?.ToString());
        Assert.Equal(2, await second.Get<ILocalDatabase>().WriteAsync(s => s.NextCounterAsync("test.kept")));
    }

    [Fact]
    public async Task A_start_whose_database_key_is_gone_fails_with_the_error_recorded()
    {
        var root = Directory.CreateTempSubdirectory("zenmerix-start-").FullName;
        var first = await TillHost.StartAsync(root);
        // The key is removed after a successful start, so the database file stays in place with
        // nothing to open it on the next start.
        await first.Get<ISecretStore>().RemoveAsync(SecretKeys.DatabaseKey);
        await first.StopAsync();

        await using var second = await TillHost.StartAsync(root);

        Assert.False(second.Startup.IsReady);
        Assert.Contains("key", second.Startup.Failure!.Message);
    }

    [Fact]
    public async Task The_host_in_smoke_test_mode_writes_ok_and_exits_with_zero_once_started()
    {
        var root = Directory.CreateTempSubdirectory("zenmerix-smoke-").FullName;
        var result = Path.Combine(root, "result.txt");
        // Runs the web host assembly through dotnet on port 0, so a free port is picked, with a
        // data directory under the temp root.
        var start = new ProcessStartInfo("dotnet", [typeof(WebHostAppPaths).Assembly.Location,
            "--urls", "http://127.0.0.1:0", "--Zenmerix:DataDirectory", Path.Combine(root, "data")])
        {
            Environment = { ["ZENMERIX_SMOKE_TEST_RESULT"] = result },
        };

        using var host = Process.Start(start)!;
        // A one-minute token bounds the wait, so a host that never exits makes the wait throw
        // instead of hanging the run.
        await host.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);

        Assert.Equal((0, "ok"), (host.ExitCode, File.ReadAllText(result)));
        // The temp root is deleted only after the assertion passes, so a failed run leaves the
        // result file behind.
        Directory.Delete(root, recursive: true);
    }
}
