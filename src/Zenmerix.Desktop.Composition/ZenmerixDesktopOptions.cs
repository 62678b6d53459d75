namespace Zenmerix.Desktop.Composition;

public sealed class ZenmerixDesktopOptions
{
    public static readonly Uri DefaultServerBaseUrl = new("https://erp.retail.example/");

    public Uri ServerBaseUrl { get; set; } = DefaultServerBaseUrl;

    /// <summary>
    /// Empty by default. AddZenmerixDesktop rejects empty or whitespace values, so callers must set
    /// it.
    /// </summary>
    public string DataDirectory { get; set; } = string.Empty;

    public bool EncryptDatabase { get; set; } = true;

    public bool UseMigrations { get; set; }

    public TimeSpan? HeartbeatIntervalOverride { get; set; }

    public Func<HttpMessageHandler>? PrimaryHttpHandlerFactory { get; set; }

    /// <summary>
    /// The name of the desktop composition assembly, used as the migrations assembly.
    /// </summary>
    public static string? MigrationsAssembly => typeof(ZenmerixDesktopOptions).Assembly.GetName().Name;
}
