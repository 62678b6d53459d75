using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Infrastructure.Api;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Identity;

/// <summary>
/// Registers this till with the company server. Success stores the device credential
/// (<see cref="SyncProtocol.FormatDeviceCredential"/>) under <see cref="SecretKeys.DeviceSecret"/>,
/// the enrollment and the policy in settings, makes the device enrolled and Active (Changed
/// raised, HLC started) and asks for a first sync. Server codes the wizard does not know are
/// mapped to the ones it does; a server that cannot be reached is <c>offline</c>.
/// </summary>
public sealed class EnrollmentService : IEnrollmentService
{
    private readonly IServiceProvider _services;
    private readonly ILocalDatabase _db;
    private readonly ISecretStore _secrets;
    private readonly IAppInfo _appInfo;
    private readonly DeviceContext _device;
    private readonly DeviceStatus _status;
    private readonly CurrentSession _session;

    public EnrollmentService(IServiceProvider services, ILocalDatabase db, ISecretStore secrets, IAppInfo appInfo,
        DeviceContext device, DeviceStatus status, CurrentSession session)
    {
        _services = services;
        _db = db;
        _secrets = secrets;
        _appInfo = appInfo;
        _device = device;
        _status = status;
        _session = session;
    }

    public Task<Result<EnrollmentInfo>> EnrollAsync(Uri serverBaseUrl, string email, string password,
        string deviceName, CancellationToken ct = default)
        => EnrollAsync(serverBaseUrl, email, password, deviceName, null, ct);

    /// <summary>Enrolls with the business <paramref name="tenantId"/> the wizard chose after <c>choose_tenant</c>.</summary>
    public async Task<Result<EnrollmentInfo>> EnrollAsync(Uri serverBaseUrl, string email, string password,
        string deviceName, string? tenantId, CancellationToken ct = default)
    {
        if (_device.IsEnrolled)
            return Result<EnrollmentInfo>.Fail(EnrollmentErrorCodes.AlreadyEnrolled, "This till is already registered.");

        var request = new EnrollRequest
        {
            Email = email,
            Password = password,
            DeviceName = deviceName,
            TenantId = tenantId,
            Device = new DeviceInfo
            {
                AppVersion = _appInfo.AppVersion,
                Platform = _appInfo.Platform,
                OsVersion = _appInfo.OsVersion,
                MachineName = _appInfo.MachineName,
            },
            InstallationId = await _secrets.GetOrCreateAsync(SecretKeys.InstallationId, () => Guid.NewGuid().ToString("D"), ct),
        };
        var answer = await _services.GetRequiredService<ApiClient>().EnrollAsync(serverBaseUrl, request, ct);
        if (!answer.IsSuccess) return Map(answer.Error!);

        var enrolled = answer.Value;
        await _secrets.SetAsync(SecretKeys.DeviceSecret, SyncProtocol.FormatDeviceCredential(enrolled.DeviceId, enrolled.DeviceSecret), ct);
        await _db.WriteAsync(async scope =>
        {
            await scope.SetSettingAsync(SettingKeys.Policy, enrolled.Policy, ct);
            return true;
        }, ct);
        await _status.ClearAsync(ct);
        await _device.SetEnrollmentAsync(new DeviceEnrollment(enrolled.DeviceId, enrolled.DeviceCode, enrolled.TenantId,
            enrolled.TenantName, serverBaseUrl), ct);
        _services.GetService<ISyncCoordinator>()?.RequestSync();
        return new EnrollmentInfo(enrolled.DeviceId, enrolled.DeviceCode, enrolled.TenantId, enrolled.TenantName);
    }

    /// <summary>
    /// Forgets the server: the device credential, the enrollment, revocation, module pause, policy
    /// and pull cursor go (the next enrollment starts a fresh snapshot); business data stays. The
    /// cashier is signed out and the device status leaves Revoked for NotEnrolled.
    /// </summary>
    public async Task ResetDeviceAsync(CancellationToken ct = default)
    {
        _session.SignOut();
        await _secrets.RemoveAsync(SecretKeys.DeviceSecret, ct);
        await _db.WriteAsync(async scope =>
        {
            await scope.RemoveSettingAsync(SettingKeys.Policy, ct);
            await scope.RemoveSettingAsync(SettingKeys.PullCursor, ct);
            return true;
        }, ct);
        await _device.ClearEnrollmentAsync(ct);
        await _status.ClearAsync(ct);
    }

    /// <summary>The wizard's codes: a server out of reach is offline; a locked account is locked_out.</summary>
    private static Error Map(Error error) => error.Code switch
    {
        ServerErrorCodes.Network or ServerErrorCodes.Timeout => new Error(EnrollmentErrorCodes.Offline, error.Message),
        ServerErrorCodes.AccountLocked => new Error(AuthErrorCodes.LockedOut, error.Message),
        ServerErrorCodes.NoActiveTenant => new Error(EnrollmentErrorCodes.Forbidden, error.Message),
        SyncErrorCodes.LicenseBlocked => new Error(EnrollmentErrorCodes.ModuleDisabled, error.Message),
        _ when error.IsTransient() => new Error(AuthErrorCodes.ServerError, error.Message),
        _ => error,
    };
}
