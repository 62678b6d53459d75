using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.Infrastructure.Time;

namespace Zenmerix.Desktop.Infrastructure.Identity;

/// <summary>
/// The enrolled device, cached from the <see cref="SettingKeys.Enrollment"/> setting. While not
/// enrolled the server address is the configured one, so the enrollment wizard opens with it.
/// Knowing the device starts the HLC.
/// </summary>
public sealed class DeviceContext : IDeviceContext
{
    private readonly ILocalDatabase _db;
    private readonly ISecretStore _secrets;
    private readonly HlcProvider _hlc;
    private readonly Uri _configuredServer;
    private volatile DeviceEnrollment? _enrollment;

    internal DeviceContext(ILocalDatabase db, ISecretStore secrets, HlcProvider hlc, DesktopInfrastructureOptions options)
    {
        _db = db;
        _secrets = secrets;
        _hlc = hlc;
        _configuredServer = options.ServerBaseUrl;
    }

    public bool IsEnrolled => _enrollment is not null;
    public Guid? DeviceId => _enrollment?.DeviceId;
    public string? DeviceCode => _enrollment?.DeviceCode;
    public string? TenantId => _enrollment?.TenantId;
    public string? TenantName => _enrollment?.TenantName;
    public Uri? ServerBaseUrl => _enrollment?.ServerBaseUrl ?? _configuredServer;

    /// <summary>Fires when the enrollment is loaded, set or cleared.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Restores the enrollment at start-up. An enrollment whose device secret is gone from the
    /// secret store cannot talk to the server, so it counts as not enrolled.
    /// </summary>
    internal async Task LoadAsync(CancellationToken ct = default)
    {
        var enrollment = await _db.ReadAsync(db => db.GetSettingAsync<DeviceEnrollment>(SettingKeys.Enrollment, ct), ct);
        if (enrollment is not null && string.IsNullOrEmpty(await _secrets.GetAsync(SecretKeys.DeviceSecret, ct)))
            enrollment = null;
        await ApplyAsync(enrollment, ct);
    }

    /// <summary>Stores a new enrollment (the device secret must already be in the secret store).</summary>
    internal async Task SetEnrollmentAsync(DeviceEnrollment enrollment, CancellationToken ct = default)
    {
        await _db.WriteAsync(async scope =>
        {
            await scope.SetSettingAsync(SettingKeys.Enrollment, enrollment, ct);
            return true;
        }, ct);
        await ApplyAsync(enrollment, ct);
    }

    /// <summary>Forgets the enrollment (device reset); business data stays.</summary>
    internal async Task ClearEnrollmentAsync(CancellationToken ct = default)
    {
        await _db.WriteAsync(async scope =>
        {
            await scope.RemoveSettingAsync(SettingKeys.Enrollment, ct);
            return true;
        }, ct);
        await ApplyAsync(null, ct);
    }

    private async Task ApplyAsync(DeviceEnrollment? enrollment, CancellationToken ct)
    {
        if (enrollment is not null)
            _hlc.Initialize(enrollment.DeviceId, await _db.ReadAsync(db => HlcProvider.ReadLastIssuedAsync(db, ct), ct));
        _enrollment = enrollment;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
