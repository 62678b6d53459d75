using System;
using System.Collections.Generic;

namespace Zenmerix.Sync.Contracts;

/// <summary>
/// The body of every non-2xx answer. Code is one of the snake_case server, sync, auth or
/// enrollment codes; Fields carries the extra values a code needs (tenant id → tenant name for
/// choose_tenant, attemptsRemaining for invalid_pin).
/// </summary>
public sealed class ErrorResponse
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public Dictionary<string, string>? Fields { get; set; }
}

/// <summary>Device/build metadata sent with an enrollment.</summary>
public sealed class DeviceInfo
{
    public string AppVersion { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string? OsVersion { get; set; }
    public string? MachineName { get; set; }
}

/// <summary>
/// Enrollment: the administrator's credentials travel in the body; there is no device header
/// yet. TenantId stays null until the server has answered choose_tenant.
/// </summary>
public sealed class EnrollRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string? TenantId { get; set; }
    public DeviceInfo Device { get; set; } = new();

    /// <summary>The stable installation id kept under the InstallationId secret.</summary>
    public string? InstallationId { get; set; }
}

/// <summary>
/// A registered device. The desktop stores
/// <see cref="SyncProtocol.FormatDeviceCredential"/>(DeviceId, DeviceSecret) and sends it on
/// every device call; DeviceCode (T + two or more digits) prefixes its receipt numbers.
/// </summary>
public sealed class EnrollResponse
{
    public Guid DeviceId { get; set; }
    public string DeviceSecret { get; set; } = string.Empty;
    public string DeviceCode { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public DevicePolicy Policy { get; set; } = new();
    public DateTime ServerTimeUtc { get; set; }
}

/// <summary>Online password sign-in on an enrolled device (device-authenticated).</summary>
public sealed class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// The one online PIN check (device-authenticated). After it succeeds the desktop keeps its
/// own PIN verifier so the cashier can unlock offline.
/// </summary>
public sealed class PosUnlockRequest
{
    public string UserId { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
}

/// <summary>
/// The answer to Login and PosUnlock: the user as a member of the device's tenant, with the
/// permission names granted there.
/// </summary>
public sealed class AuthUserResponse
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public List<string> Permissions { get; set; } = [];
}
