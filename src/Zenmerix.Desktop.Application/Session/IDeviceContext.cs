namespace Zenmerix.Desktop.Application.Session;

/// <summary>The enrolled device — consumers never
/// parse <see cref="DeviceCode"/>.</summary>
public interface IDeviceContext
{
    bool IsEnrolled { get; }

    /// <summary>
    /// Nullable; check IsEnrolled before relying on these values.
    /// </summary>
    Guid? DeviceId { get; }

    string? DeviceCode { get; }

    string? TenantId { get; }

    string? TenantName { get; }

    Uri? ServerBaseUrl { get; }
}
