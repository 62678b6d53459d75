namespace Zenmerix.Desktop.Infrastructure.Identity;

/// <summary>
/// The offline verifiers of one user who signed in on this till (sys_credentials): the password
/// and PIN hashes with the salt and iteration count each was made with, and the PIN lockout state.
/// </summary>
internal sealed class LocalCredential
{
    /// <summary>The server user id.</summary>
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? NormalizedEmail { get; set; }

    /// <summary>The user's permissions as a JSON array.</summary>
    public string RolesJson { get; set; } = "[]";

    public DateTime LastOnlineVerificationUtc { get; set; }

    public byte[]? PasswordHash { get; set; }
    public byte[]? PasswordSalt { get; set; }
    public int PasswordIterations { get; set; }
    public DateTime? PasswordVerifiedAtUtc { get; set; }

    public byte[]? PinHash { get; set; }
    public byte[]? PinSalt { get; set; }
    public int PinIterations { get; set; }
    public DateTime? PinVerifiedAtUtc { get; set; }
    public int PinFailedCount { get; set; }
    public DateTime? PinLockoutEndUtc { get; set; }
    public bool PinHardLocked { get; set; }
}
