namespace Zenmerix.Desktop.Application.Identity;

/// <summary>
/// Result of a successful device enrollment. Consumers must never
/// parse DeviceCode.
/// </summary>
public sealed record EnrollmentInfo(
    Guid DeviceId,
    string DeviceCode,
    string TenantId,
    string TenantName);
