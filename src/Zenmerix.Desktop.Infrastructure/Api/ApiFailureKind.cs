namespace Zenmerix.Desktop.Infrastructure.Api;

/// <summary>
/// The failure kind decides retry behaviour: only Transient may be retried, and Forbidden,
/// LicenseBlocked and NotEnrolled must never fall back to device auth.
/// </summary>
public enum ApiFailureKind
{
    /// <summary>Transport failure, timeout, 5xx, invalid envelope — caller may retry.</summary>
    Transient,
    /// <summary>401 — switch to device auth; refresh already attempted.</summary>
    DeviceAuth,
    /// <summary>401 from a user (login) endpoint — credentials rejected.</summary>
    Unauthorized,
    /// <summary>403 with a recognized code — never retry, never fall back to device auth.</summary>
    Forbidden,
    /// <summary>403 with license_blocked or module_disabled — local data stays view-only.</summary>
    LicenseBlocked,
    /// <summary>404.</summary>
    NotFound,
    /// <summary>Contract violation or non-retryable 4xx.</summary>
    Permanent,
    /// <summary>403 device_not_enrolled — the device is no longer enrolled.</summary>
    NotEnrolled,
}
