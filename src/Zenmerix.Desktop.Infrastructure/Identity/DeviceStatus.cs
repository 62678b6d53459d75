using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Infrastructure.Persistence;

namespace Zenmerix.Desktop.Infrastructure.Identity;

/// <summary>
/// The device lifecycle: Revoked while a <see cref="SettingKeys.Revocation"/> is stored, else
/// NotEnrolled without an enrollment, else ModuleDisabled while the server pauses the module
/// (<see cref="SettingKeys.ModuleDisabled"/>), else Active. <see cref="Changed"/> fires on every
/// change, including enrollment changes.
/// </summary>
public sealed class DeviceStatus : IDeviceStatus
{
    private readonly ILocalDatabase _db;
    private readonly DeviceContext _device;
    private volatile DeviceRevocation? _revocation;
    private volatile DeviceModuleDisabled? _moduleDisabled;

    internal DeviceStatus(ILocalDatabase db, DeviceContext device)
    {
        _db = db;
        _device = device;
        _device.Changed += (_, _) => Raise();
    }

    public DeviceLifecycleState State =>
        _revocation is not null ? DeviceLifecycleState.Revoked
        : !_device.IsEnrolled ? DeviceLifecycleState.NotEnrolled
        : _moduleDisabled is not null ? DeviceLifecycleState.ModuleDisabled
        : DeviceLifecycleState.Active;

    public DateTime? RevokedAtUtc => _revocation?.RevokedAtUtc;

    public string? UnsyncedExportPath => _revocation?.ExportPath;

    public event EventHandler? Changed;

    /// <summary>Restores the revocation and module-disabled records at start-up.</summary>
    internal async Task LoadAsync(CancellationToken ct = default)
    {
        (_revocation, _moduleDisabled) = await _db.ReadAsync(async db => (
            await db.GetSettingAsync<DeviceRevocation>(SettingKeys.Revocation, ct),
            await db.GetSettingAsync<DeviceModuleDisabled>(SettingKeys.ModuleDisabled, ct)), ct);
        Raise();
    }

    /// <summary>The server revoked this till; <paramref name="exportPath"/> is where its unsynced operations were saved.</summary>
    internal async Task MarkRevokedAsync(DateTime revokedAtUtc, string? exportPath, CancellationToken ct = default)
    {
        var revocation = new DeviceRevocation(revokedAtUtc, exportPath);
        await _db.WriteAsync(async scope =>
        {
            await scope.SetSettingAsync(SettingKeys.Revocation, revocation, ct);
            return true;
        }, ct);
        _revocation = revocation;
        Raise();
    }

    /// <summary>The server paused (true) or resumed (false) this till's module.</summary>
    internal async Task SetModuleDisabledAsync(bool disabled, CancellationToken ct = default)
    {
        if (disabled == (_moduleDisabled is not null)) return;
        _moduleDisabled = await _db.WriteAsync<DeviceModuleDisabled?>(async scope =>
        {
            if (!disabled)
            {
                await scope.RemoveSettingAsync(SettingKeys.ModuleDisabled, ct);
                return null;
            }

            var record = new DeviceModuleDisabled(scope.UtcNow);
            await scope.SetSettingAsync(SettingKeys.ModuleDisabled, record, ct);
            return record;
        }, ct);
        Raise();
    }

    /// <summary>Forgets revocation and module pause (after a device reset or a fresh enrollment).</summary>
    internal async Task ClearAsync(CancellationToken ct = default)
    {
        await _db.WriteAsync(async scope =>
        {
            await scope.RemoveSettingAsync(SettingKeys.Revocation, ct);
            await scope.RemoveSettingAsync(SettingKeys.ModuleDisabled, ct);
            return true;
        }, ct);
        _revocation = null;
        _moduleDisabled = null;
        Raise();
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
