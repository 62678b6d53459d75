using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Results;

namespace Zenmerix.Desktop.Application.Identity;

/// <summary>
/// Authentication for the cashier shell. Every method returns Result,
/// NEVER throws for expected failures.
/// </summary>
public interface IAuthService
{
    /// <summary>Email + password sign-in, online or offline.</summary>
    Task<Result<CashierSession>> SignInWithPasswordAsync(string email, string password, CancellationToken ct = default);

    /// <summary>Lock-screen unlock with the cashier's POS PIN.</summary>
    Task<Result<CashierSession>> UnlockWithPinAsync(string userId, string pin, CancellationToken ct = default);

    /// <summary>Locks the session (lock screen up).</summary>
    Task LockAsync();

    /// <summary>Signs out and clears the session.</summary>
    Task SignOutAsync();

    /// <summary>Cashiers shown on the lock screen.</summary>
    Task<IReadOnlyList<LockScreenCashier>> GetLockScreenCashiersAsync(CancellationToken ct = default);
}
