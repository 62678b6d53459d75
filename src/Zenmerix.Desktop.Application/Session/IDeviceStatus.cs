namespace Zenmerix.Desktop.Application.Session;

/// <summary>Device lifecycle as seen by the desktop.</summary>
public enum DeviceLifecycleState
{
    /// <summary>
    /// NotEnrolled is the first member, so it is the enum's default value.
    /// </summary>
    NotEnrolled,
    Active,
    Revoked,
    ModuleDisabled,
}

/// <summary>
/// Device lifecycle status; <see cref="Changed"/> fires on every transition.
/// </summary>
public interface IDeviceStatus
{
    DeviceLifecycleState State { get; }

    /// <summary>
    /// UTC time of revocation; nullable, so expect null.
    /// </summary>
    DateTime? RevokedAtUtc { get; }

    /// <summary>Where unsynced operations were exported; null while none exist.</summary>
    string? UnsyncedExportPath { get; }

    event EventHandler Changed;
}
