/*
 * Holds the string error codes that authentication results carry, covering credentials, lockout,
 * offline sign-in, cashier PIN, device enrollment state, tenant mismatch and server failure.
 */
namespace Zenmerix.Desktop.Application.Identity;

/// <summary>Error codes returned by <see cref="IAuthService"/> results.</summary>
public static class AuthErrorCodes
{
    public const string InvalidCredentials = "invalid_credentials";
    public const string LockedOut = "locked_out";
    public const string EmailUnconfirmed = "email_unconfirmed";
    /// <summary>
    /// The two offline codes are separate values from InvalidCredentials, so a caller can tell
    /// offline trouble apart from a wrong password.
    /// </summary>
    public const string OfflineNotAvailable = "offline_not_available";
    public const string OfflineExpired = "offline_expired";
    public const string NotACashier = "not_a_cashier";
    public const string InvalidPin = "invalid_pin";
    public const string PinLocked = "pin_locked";
    public const string PinNotSet = "pin_not_set";
    public const string DeviceNotEnrolled = "device_not_enrolled";
    public const string DeviceRevoked = "device_revoked";
    public const string WrongTenant = "wrong_tenant";
    public const string ServerError = "server_error";
}
