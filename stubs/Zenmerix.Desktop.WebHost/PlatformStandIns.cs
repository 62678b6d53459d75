// Stand-ins for the four platform services the MAUI host provides (its Services/Maui*.cs), for
// running the till on a machine without MAUI. Not part of the product.
using System.Reflection;
using System.Text.Json;
using Zenmerix.Desktop.Core.Abstractions;

namespace Zenmerix.Desktop.WebHost;

/// <summary>The data folder given by the host's settings, with a logs folder beside it.</summary>
public sealed class WebHostAppPaths : IAppPaths
{
    public WebHostAppPaths(string dataDirectory)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
        LogsDirectory = Path.Combine(DataDirectory, "logs");
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }

    public string DataDirectory { get; }
    public string LogsDirectory { get; }
}

/// <summary>
/// The platform credential store, as one JSON file in a folder of its own, so the database key
/// never sits next to the database.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    private readonly string _file;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileSecretStore(string directory)
    {
        Directory.CreateDirectory(directory);
        _file = Path.Combine(directory, "secrets.json");
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct = default) =>
        (await ReadAsync(ct)).GetValueOrDefault(key);

    public Task SetAsync(string key, string value, CancellationToken ct = default) =>
        ChangeAsync(all => all[key] = value, ct);

    public Task RemoveAsync(string key, CancellationToken ct = default) =>
        ChangeAsync(all => all.Remove(key), ct);

    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try { return Load(); }
        finally { _gate.Release(); }
    }

    private async Task ChangeAsync(Action<Dictionary<string, string>> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var all = Load();
            change(all);
            await File.WriteAllTextAsync(_file, JsonSerializer.Serialize(all), ct);
        }
        finally { _gate.Release(); }
    }

    private Dictionary<string, string> Load() => File.Exists(_file)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file)) ?? []
        : [];
}

/// <summary>Reports the network as available; whether the server answers is the sync engine's probe.</summary>
public sealed class AlwaysOnlineNetworkStatus : INetworkStatus
{
    public bool IsNetworkAvailable => true;

    public event EventHandler<bool>? NetworkAvailabilityChanged { add { } remove { } }
}

/// <summary>Version and host identity taken from the running process.</summary>
public sealed class ProcessAppInfo : IAppInfo
{
    public string AppVersion { get; } =
        typeof(ProcessAppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "0.0.0";
    public string Platform => "WebHost";
    public string OsVersion => Environment.OSVersion.VersionString;
    public string MachineName => Environment.MachineName;
}
