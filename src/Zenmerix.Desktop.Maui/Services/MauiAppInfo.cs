/*
 * Reads the app version, platform, OS version and machine name live from MAUI and .NET on each
 * property access.
 */
using Microsoft.Maui.Devices;
using Zenmerix.Desktop.Core.Abstractions;

namespace Zenmerix.Desktop.Maui.Services;

/// <summary>Version plus host identity for the log header.</summary>
public sealed class MauiAppInfo : IAppInfo
{
    public string AppVersion => BuildInfo.Current.Version;
    /// <summary>
    /// Any platform other than WinUI is reported as MacCatalyst.
    /// </summary>
    public string Platform => DeviceInfo.Current.Platform == DevicePlatform.WinUI ? "Windows" : "MacCatalyst";
    public string OsVersion => DeviceInfo.Current.VersionString;
    public string MachineName => Environment.MachineName;
}
