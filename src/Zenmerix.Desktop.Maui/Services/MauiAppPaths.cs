/*
 * Resolves the platform app-data root once, when the object is built, and derives fixed data and
 * logs subfolders under it. It creates both folders so callers can write to them at once.
 */
using Microsoft.Maui.Storage;
using Zenmerix.Desktop.Core.Abstractions;

namespace Zenmerix.Desktop.Maui.Services;

/// <summary>Root under the platform application-data directory, with its data and logs folders.</summary>
public sealed class MauiAppPaths : IAppPaths
{
    public MauiAppPaths()
    {
        var root = RootDirectory();
        DataDirectory = Path.Combine(root, "data");
        LogsDirectory = Path.Combine(root, "logs");
        // CreateDirectory does nothing when the folder already exists, so building another
        // instance is harmless.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }

    private static string RootDirectory() => FileSystem.AppDataDirectory;

    public string DataDirectory { get; }
    public string LogsDirectory { get; }
}
