namespace Zenmerix.Desktop.Application.Identity;

/// <summary>
/// A cashier shown on the device lock screen. The lock screen is a picker:
/// the cashier taps their own name and enters their 4-digit PIN. The device
/// only ever holds cashiers of its enrolled restaurant.
/// </summary>
public sealed record LockScreenCashier(
    string UserId,
    string DisplayName,
    string Initials,
    bool HasPin,
    bool CanUsePinOffline,
    DateTime? PinLockedUntilUtc);
