using Zenmerix.Desktop.Core.Results;

namespace Zenmerix.Desktop.Application.Identity;

/// <summary>
/// Enrols this device against the cloud: authenticates with a controller account, creates a
/// device-registration request, and receives / stores the long-lived device token. By design
/// there is no on-device enrolment path (no manual UUID, no seeded token).
/// </summary>
public interface IEnrollmentService
{
    /// <param name="deviceName">The install/setup name proposed for this device.</param>
    Task<Result<EnrollmentInfo>> EnrollAsync(Uri serverBaseUrl, string email, string password,
        string deviceName, CancellationToken ct = default);

    /// <summary>
    /// Picks the tenant when the account belongs to several. By default a given tenant
    /// is refused and a null tenant falls back to the plain enrolment.
    /// </summary>
    Task<Result<EnrollmentInfo>> EnrollAsync(Uri serverBaseUrl, string email, string password,
        string deviceName, string? tenantId, CancellationToken ct = default)
        => tenantId is null
            ? EnrollAsync(serverBaseUrl, email, password, deviceName, ct)
            : Task.FromResult(Result<EnrollmentInfo>.Fail("not_supported",
                "This enrolment service cannot choose a tenant."));

    /// <summary>
    /// Clears the stored server credentials (token + identity) so the device can be enrolled
    /// again, e.g. to re-home it to a different tenant. The local POS data is left untouched.
    /// </summary>
    Task ResetDeviceAsync(CancellationToken ct = default);
}
