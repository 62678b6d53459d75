using System.Reflection;

namespace Zenmerix.Desktop.Maui;

/// <summary>This build's identity, read once from the app assembly: the version the log header,
/// the diagnostics page and the updater show.</summary>
public sealed class BuildInfo
{
    private BuildInfo(string version) => Version = version;

    public static BuildInfo Current { get; } = new(ReadVersion());

    /// <summary>The product version, e.g. "1.4.2", without the source revision the SDK appends
    /// after a '+'.</summary>
    public string Version { get; }

    private static string ReadVersion()
    {
        var assembly = typeof(BuildInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            return plus < 0 ? informational : informational[..plus];
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
