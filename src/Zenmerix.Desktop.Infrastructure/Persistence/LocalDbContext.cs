using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Infrastructure.Agent;
using Zenmerix.Desktop.Infrastructure.Identity;
using Zenmerix.Desktop.Infrastructure.ReferenceData;

namespace Zenmerix.Desktop.Infrastructure.Persistence;

/// <summary>
/// The local database. Its model is the Infrastructure tables, then every registered module's
/// <see cref="IDesktopModule.ConfigureModel"/>, then every <see cref="ILocalModelContributor"/>,
/// and must match the schema of Composition's InitialLocal migration. Created through
/// <c>IDbContextFactory&lt;LocalDbContext&gt;</c>; business code reaches it only through
/// <c>ILocalDatabase</c>.
/// </summary>
public sealed class LocalDbContext : DbContext
{
    private readonly IReadOnlyList<IDesktopModule> _modules;
    private readonly IReadOnlyList<ILocalModelContributor> _contributors;
    private readonly LocalDatabaseFile _file;

    public LocalDbContext(
        DbContextOptions<LocalDbContext> options,
        IEnumerable<IDesktopModule> modules,
        IEnumerable<ILocalModelContributor> contributors,
        LocalDatabaseFile file)
        : base(options)
    {
        _modules = modules.ToList();
        _contributors = contributors.ToList();
        _file = file;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The connection string is read per context, so the key loaded at start-up is picked up by
        // every context made after it; an encrypted database without its key throws here.
        optionsBuilder.UseSqlite(_file.ConnectionString, sqlite =>
        {
            if (_file.MigrationsAssembly is { } assembly) sqlite.MigrationsAssembly(assembly);
        });
    }

    /// <summary>
    /// SQLite hands DateTime back as Unspecified; every column here holds UTC, so reads are marked
    /// UTC and keep their "Z" on the wire.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        configurationBuilder.Properties<DateTime?>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        ConfigureInfrastructure(modelBuilder);
        foreach (var module in _modules) module.ConfigureModel(modelBuilder);
        foreach (var contributor in _contributors) contributor.ConfigureModel(modelBuilder);
    }

    private static void ConfigureInfrastructure(ModelBuilder b)
    {
        b.Entity<OutboxOperation>(e =>
        {
            e.ToTable("sync_outbox");
            e.HasKey(o => o.OpId);
            e.Property(o => o.ActorUserId).HasMaxLength(255);
            e.Property(o => o.Hlc).HasMaxLength(64);
            e.Property(o => o.Type).HasMaxLength(64);
            e.HasIndex(o => o.DeviceSeq).IsUnique();
            e.HasIndex(o => new { o.State, o.DeviceSeq });
        });

        b.Entity<LocalCounter>(e =>
        {
            e.ToTable("sys_counters");
            e.HasKey(c => c.Name);
            e.Property(c => c.Name).HasMaxLength(64);
        });

        b.Entity<LocalSetting>(e =>
        {
            e.ToTable("sys_settings");
            e.HasKey(s => s.Key);
            e.Property(s => s.Key).HasMaxLength(128);
        });

        b.Entity<AppSessionRow>(e =>
        {
            e.ToTable("sys_app_sessions");
            e.Property(s => s.AppVersion).HasMaxLength(64);
            e.Property(s => s.EndKind).HasMaxLength(16);
            e.HasIndex(s => s.ReportedAtUtc);
        });

        b.Entity<ConnectivityIntervalRow>(e =>
        {
            e.ToTable("sys_connectivity_intervals");
            e.Property(i => i.Kind).HasMaxLength(32);
            e.HasIndex(i => i.ReportedAtUtc);
        });

        b.Entity<LocalCredential>(e =>
        {
            e.ToTable("sys_credentials");
            e.HasKey(c => c.UserId);
            e.Property(c => c.UserId).HasMaxLength(255);
            e.Property(c => c.NormalizedEmail).HasMaxLength(320);
            e.HasIndex(c => c.NormalizedEmail).IsUnique();
        });

        b.Entity<ReplicaCashier>(e =>
        {
            e.ToTable("sys_cashiers");
            e.HasKey(c => c.UserId);
            e.Property(c => c.UserId).HasMaxLength(255);
        });

        // Replica keys are the server's ids, never generated here.
        b.Entity<ReplicaCurrency>(e =>
        {
            e.ToTable("sys_currencies");
            e.Property(c => c.Id).ValueGeneratedNever();
        });

        b.Entity<ReplicaPaymentType>(e =>
        {
            e.ToTable("sys_payment_types");
            e.Property(p => p.Id).ValueGeneratedNever();
        });

        b.Entity<ReplicaVatRate>(e =>
        {
            e.ToTable("sys_vat_rates");
            e.Property(v => v.Id).ValueGeneratedNever();
        });

        b.Entity<ReplicaSingleton>(e =>
        {
            e.ToTable("sys_singletons");
            e.HasKey(s => s.Entity);
            e.Property(s => s.Entity).HasMaxLength(64);
        });
    }

    private sealed class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(
        v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
}
