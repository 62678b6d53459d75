namespace Zenmerix.Desktop.Infrastructure;

/// <summary>What the host tells Infrastructure (set from <c>ZenmerixDesktopOptions</c>).</summary>
public sealed class DesktopInfrastructureOptions
{
    /// <summary>The configured server, used until the device is enrolled against one.</summary>
    public required Uri ServerBaseUrl { get; set; }

    /// <summary>Folder of the local database.</summary>
    public required string DataDirectory { get; set; }

    /// <summary>Open the database through SQLite3MC with the key from the secret store.</summary>
    public bool EncryptDatabase { get; set; }

    /// <summary>Apply migrations at start-up; otherwise the schema is created from the model.</summary>
    public bool UseMigrations { get; set; }

    /// <summary>Assembly holding the migrations.</summary>
    public string? MigrationsAssembly { get; set; }

    /// <summary>Heartbeat interval in place of the policy's.</summary>
    public TimeSpan? HeartbeatIntervalOverride { get; set; }

    /// <summary>Primary handler of the API client (tests hand in the in-process server's).</summary>
    public Func<HttpMessageHandler>? PrimaryHttpHandlerFactory { get; set; }
}
