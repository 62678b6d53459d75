/*
 * Authenticates cashiers against the server when it answers and against locally stored verifiers
 * when it does not, and moves the shared CurrentSession on success. Both entry points follow the
 * same path: device check first, then the server call; on success the secret is hashed, the
 * credential row is upserted and Start signs the session in. A transient server error falls
 * through to the offline check, and any other error is translated by FailAsync. PIN failure
 * counts, lockout times and the hard-lock flag live on the LocalCredential row and are read back
 * by the lock screen. The pepper is fetched once and cached for every later hash and verification.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Infrastructure.Api;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.Infrastructure.ReferenceData;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Identity;

/// <summary>
/// Cashier sign-in, PIN unlock, lock and sign-out. The server decides while it can be reached
/// (Login, PosUnlock); each online success leaves a PBKDF2 verifier (peppered with
/// <see cref="SecretKeys.VerifierPepper"/>) in sys_credentials, so the same person can sign in or
/// unlock while the server is out of reach, within the policy's MaxOfflineHours of their last
/// online check. Offline PIN failures count down and lock the PIN for a while; a second lockout
/// in a row locks it until the next password sign-in. Expected failures come back as
/// <see cref="AuthErrorCodes"/>.
/// </summary>
public sealed class AuthService : IAuthService
{
    /// <summary>Wrong PINs before a lockout, and its length (as the server counts online).</summary>
    internal const int MaxPinAttempts = 5;
    /// <summary>
    /// Used for offline lockouts, and also when the server reports a PIN lock without a parseable
    /// lockedUntilUtc.
    /// </summary>
    internal static readonly TimeSpan PinLockout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Stored beside each verifier; verification reads the count from the row, so rows written with
    /// another count still verify.
    /// </summary>
    private const int VerifierIterations = 100_000;

    private readonly IServiceProvider _services;
    private readonly ILocalDatabase _db;
    private readonly ISecretStore _secrets;
    private readonly CurrentSession _session;
    private readonly DeviceContext _device;
    private readonly DeviceStatus _status;
    private readonly DeviceRevoker _revoker;
    private readonly TimeProvider _time;
    /// <summary>
    /// Lets only one caller fetch or create the pepper; once _pepper is set it is read without the
    /// gate.
    /// </summary>
    private readonly SemaphoreSlim _pepperGate = new(1, 1);
    private byte[]? _pepper;

    public AuthService(IServiceProvider services, ILocalDatabase db, ISecretStore secrets, CurrentSession session,
        DeviceContext device, DeviceStatus status, DeviceRevoker revoker, TimeProvider time)
    {
        _services = services;
        _db = db;
        _secrets = secrets;
        _session = session;
        _device = device;
        _status = status;
        _revoker = revoker;
        _time = time;
    }

    /// <summary>
    /// Every time in this class comes from the injected TimeProvider, so lockouts and offline
    /// windows follow that clock.
    /// </summary>
    private DateTime UtcNow => _time.GetUtcNow().UtcDateTime;

    public async Task<Result<CashierSession>> SignInWithPasswordAsync(string email, string password, CancellationToken ct = default)
    {
        // A revoked or unenrolled till refuses before any network call is made.
        if (DeviceRefusal() is { } refused) return refused;

        var answer = await Api.LoginAsync(new LoginRequest { Email = email, Password = password }, ct);
        if (answer.IsSuccess)
        {
            var user = answer.Value;
            if (Refuse(user) is { } wrong) return wrong;
            // Each online success makes a fresh salt and rewrites the verifier. It also clears the
            // PIN failure count, lockout and hard lock, and this path is the only one that can
            // clear a hard lock, because the PIN path stops at it before calling the server.
            var (hash, salt) = await HashAsync(password, ct);
            var now = UtcNow;
            await SaveCredentialAsync(user, c =>
            {
                (c.PasswordHash, c.PasswordSalt, c.PasswordIterations, c.PasswordVerifiedAtUtc) = (hash, salt, VerifierIterations, now);
                (c.PinFailedCount, c.PinLockoutEndUtc, c.PinHardLocked) = (0, null, false);
            }, now, ct);
            // The last online check is now, so the offline window restarts from this sign-in.
            return Start(user.UserId, user.DisplayName, user.Email, user.Permissions, AuthMethod.PasswordOnline, now);
        }
        // Only an error that IsTransient reports falls through to the offline check; any other
        // refusal returns here.
        if (!answer.Error.IsTransient()) return await FailAsync(answer.Error!, ct);

        // The server is out of reach: only someone who signed in here before, within the window.
        var normalized = Normalize(email);
        var credential = await _db.ReadAsync(db => db.Set<LocalCredential>().FirstOrDefaultAsync(c => c.NormalizedEmail == normalized, ct), ct);
        if (credential?.PasswordHash is null || credential.PasswordSalt is null)
            return Result<CashierSession>.Fail(AuthErrorCodes.OfflineNotAvailable, "This account has not signed in on this till before.");
        // The window is checked before the password is verified, so an expired row fails with
        // OfflineExpired even when the password is right.
        if (await ExpiredAsync(credential, ct))
            return Result<CashierSession>.Fail(AuthErrorCodes.OfflineExpired, "The offline sign-in window has passed.");
        if (!await VerifyAsync(password, credential.PasswordSalt, credential.PasswordIterations, credential.PasswordHash, ct))
            return Result<CashierSession>.Fail(AuthErrorCodes.InvalidCredentials, "Wrong email or password.");
        // The session keeps the stored last online time, not now, so the offline window keeps
        // counting from the last server check.
        return Start(credential.UserId, credential.DisplayName, credential.Email,
            SyncJson.Deserialize<List<string>>(credential.RolesJson), AuthMethod.PasswordOffline, credential.LastOnlineVerificationUtc);
    }

    public async Task<Result<CashierSession>> UnlockWithPinAsync(string userId, string pin, CancellationToken ct = default)
    {
        if (DeviceRefusal() is { } refused) return refused;

        // Both rows are read in a single ReadAsync call; either may be null.
        var (cashier, credential) = await _db.ReadAsync(async db => (
            await db.Set<ReplicaCashier>().FirstOrDefaultAsync(c => c.UserId == userId, ct),
            await db.Set<LocalCredential>().FirstOrDefaultAsync(c => c.UserId == userId, ct)), ct);
        // The pattern covers both a missing replica row and HasPin false.
        if (cashier is not { HasPin: true })
            return Result<CashierSession>.Fail(AuthErrorCodes.PinNotSet, "This cashier has no POS PIN.");
        // The local lock is enforced before the server is asked. Without a credential row there is
        // no local state to check, and a null PinLockoutEndUtc compares false.
        if (credential is not null && (credential.PinHardLocked || credential.PinLockoutEndUtc > UtcNow))
            return Result<CashierSession>.Fail(AuthErrorCodes.PinLocked, "Too many wrong PINs.");

        var answer = await Api.PosUnlockAsync(new PosUnlockRequest { UserId = userId, Pin = pin }, ct);
        if (answer.IsSuccess)
        {
            var user = answer.Value;
            if (Refuse(user) is { } wrong) return wrong;
            var (hash, salt) = await HashAsync(pin, ct);
            var now = UtcNow;
            await SaveCredentialAsync(user, c =>
            {
                (c.PinHash, c.PinSalt, c.PinIterations, c.PinVerifiedAtUtc) = (hash, salt, VerifierIterations, now);
                (c.PinFailedCount, c.PinLockoutEndUtc, c.PinHardLocked) = (0, null, false);
            }, now, ct);
            return Start(user.UserId, user.DisplayName, user.Email, user.Permissions, AuthMethod.Pin, now);
        }
        // The local lockout is recorded first, and then the error still goes through the transient
        // check below.
        if (answer.Error!.Code == ServerErrorCodes.PinLocked)
        {
            // The server's lockout is kept here too, so the lock screen can count it down.
            var until = answer.Error.Fields?.GetValueOrDefault("lockedUntilUtc") is { } text
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : UtcNow + PinLockout;
            // Creates the credential row from the replica cashier when none exists yet, so the
            // lock is kept even before any online success.
            await UpdatePinStateAsync(cashier, c => c.PinLockoutEndUtc = until, ct);
        }
        if (!answer.Error.IsTransient()) return await FailAsync(answer.Error, ct);

        // The server is out of reach: only against the verifier an online PIN check left.
        if (credential?.PinHash is null || credential.PinSalt is null)
            return Result<CashierSession>.Fail(AuthErrorCodes.OfflineNotAvailable, "This PIN has not been checked online on this till.");
        if (await ExpiredAsync(credential, ct))
            return Result<CashierSession>.Fail(AuthErrorCodes.OfflineExpired, "The offline window has passed.");
        // A wrong offline PIN goes to the failure counter instead of a plain InvalidCredentials
        // result.
        if (!await VerifyAsync(pin, credential.PinSalt, credential.PinIterations, credential.PinHash, ct))
            return await CountFailureAsync(cashier, ct);

        // A right offline PIN clears the count and the timed lockout. The hard lock needs no
        // clearing, because a hard-locked row is refused earlier.
        await UpdatePinStateAsync(cashier, c => (c.PinFailedCount, c.PinLockoutEndUtc) = (0, null), ct);
        // Permissions come from the replica cashier here, not from the credential's RolesJson.
        var permissions = SyncJson.Deserialize<List<string>>(cashier.PermissionsJson);
        return Start(cashier.UserId, cashier.DisplayName, cashier.Email ?? credential.Email, permissions, AuthMethod.Pin,
            credential.LastOnlineVerificationUtc);
    }

    /// <summary>Locks the till and keeps the cashier; locking a locked till changes nothing.</summary>
    public Task LockAsync()
    {
        // Repeated locks leave the session as it is.
        if (!_session.IsLocked) _session.Lock();
        return Task.CompletedTask;
    }

    public Task SignOutAsync()
    {
        // Clears the cashier and the lock in one step.
        _session.SignOut();
        return Task.CompletedTask;
    }

    /// <summary>The tenant's cashiers from the replica, by name, with what this till can check offline.</summary>
    public async Task<IReadOnlyList<LockScreenCashier>> GetLockScreenCashiersAsync(CancellationToken ct = default)
    {
        // The policy is read once for the whole list instead of once per cashier.
        var policy = await PolicyAsync(ct);
        var (cashiers, credentials) = await _db.ReadAsync(async db => (
            await db.Set<ReplicaCashier>().OrderBy(c => c.DisplayName).ToListAsync(ct),
            await db.Set<LocalCredential>().ToDictionaryAsync(c => c.UserId, ct)), ct);
        return [.. cashiers.Select(c =>
        {
            var credential = credentials.GetValueOrDefault(c.UserId);
            // Offline unlock is offered only when a PIN verifier exists and is inside the window.
            // The lock end is DateTime.MaxValue for a hard lock, PinLockoutEndUtc otherwise, and
            // null when there is no credential row.
            return new LockScreenCashier(c.UserId, c.DisplayName, c.Initials, c.HasPin,
                credential?.PinHash is not null && !Expired(credential, policy),
                credential is null ? null
                    : credential.PinHardLocked ? DateTime.MaxValue
                    : credential.PinLockoutEndUtc);
        })];
    }

    /// <summary>
    /// Resolved from the provider at each use.
    /// </summary>
    private ApiClient Api => _services.GetRequiredService<ApiClient>();

    /// <summary>
    /// Revocation is tested first, so a revoked till reports DeviceRevoked even when it is also
    /// unenrolled.
    /// </summary>
    private Error? DeviceRefusal() =>
        _status.State == DeviceLifecycleState.Revoked ? new Error(AuthErrorCodes.DeviceRevoked, "This till was removed from the business.")
        : !_device.IsEnrolled ? new Error(AuthErrorCodes.DeviceNotEnrolled, "This till is not registered.")
        : null;

    /// <summary>A user of another business, or one without the POS permission, may not use the till.</summary>
    private Error? Refuse(AuthUserResponse user) =>
        user.TenantId != _device.TenantId ? new Error(AuthErrorCodes.WrongTenant, "This account belongs to another business.")
        : !user.Permissions.Contains(DesktopPermissions.Sell) ? new Error(AuthErrorCodes.NotACashier, "This account may not use the POS.")
        : null;

    /// <summary>The server's refusal in the screens' codes; a revoked device is revoked here too.</summary>
    private async Task<Result<CashierSession>> FailAsync(Error error, CancellationToken ct)
    {
        // If the error reports device_revoked, the revoker exports pending operations and marks
        // the device, and the cashier sees DeviceRevoked.
        if (await _revoker.ObserveAsync(error, ct))
            return Result<CashierSession>.Fail(AuthErrorCodes.DeviceRevoked, error.Message);
        // Codes already in AuthErrorCodes pass through unchanged, known server and sync codes are
        // renamed, and anything else becomes ServerError.
        return error.Code switch
        {
            AuthErrorCodes.InvalidCredentials or AuthErrorCodes.LockedOut or AuthErrorCodes.EmailUnconfirmed
                or AuthErrorCodes.InvalidPin or AuthErrorCodes.PinLocked or AuthErrorCodes.PinNotSet
                or AuthErrorCodes.NotACashier or AuthErrorCodes.WrongTenant => Result<CashierSession>.Fail(error),
            ServerErrorCodes.AccountLocked => Result<CashierSession>.Fail(AuthErrorCodes.LockedOut, error.Message),
            ServerErrorCodes.NoActiveTenant => Result<CashierSession>.Fail(AuthErrorCodes.WrongTenant, error.Message),
            ServerErrorCodes.NotEnrolled or SyncErrorCodes.DeviceUnknown => Result<CashierSession>.Fail(AuthErrorCodes.DeviceNotEnrolled, error.Message),
            SyncErrorCodes.ModuleDisabled or SyncErrorCodes.LicenseBlocked => Result<CashierSession>.Fail(EnrollmentErrorCodes.ModuleDisabled, error.Message),
            _ => Result<CashierSession>.Fail(AuthErrorCodes.ServerError, error.Message),
        };
    }

    /// <summary>A wrong offline PIN: counts down, locks for a while at each fifth, hard-locks at the second lockout.</summary>
    private async Task<Result<CashierSession>> CountFailureAsync(ReplicaCashier cashier, CancellationToken ct)
    {
        // Assigned inside the update lambda, so it holds the new count only after WriteAsync has
        // run the change.
        var failed = 0;
        var now = UtcNow;
        await UpdatePinStateAsync(cashier, c =>
        {
            failed = ++c.PinFailedCount;
            // Trace: a count going from 4 to 5 sets a 15-minute lockout, from 6 to 9 changes
            // nothing, and from 9 to 10 sets the hard lock.
            if (failed % MaxPinAttempts != 0) return;
            if (failed >= 2 * MaxPinAttempts) c.PinHardLocked = true;
            else c.PinLockoutEndUtc = now + PinLockout;
        }, ct);
        // With 7 failures, 5 - 7 % 5 = 3 attempts remain. Exactly at a multiple of five the result
        // is 5, which reports PinLocked instead.
        var left = MaxPinAttempts - failed % MaxPinAttempts;
        return left == MaxPinAttempts
            ? Result<CashierSession>.Fail(AuthErrorCodes.PinLocked, "Too many wrong PINs.")
            : Result<CashierSession>.Fail(new Error(AuthErrorCodes.InvalidPin, "Wrong PIN.")
            {
                Fields = new Dictionary<string, string> { ["attemptsRemaining"] = left.ToString(CultureInfo.InvariantCulture) },
            });
    }

    private Result<CashierSession> Start(string userId, string displayName, string? email, IEnumerable<string> permissions,
        AuthMethod method, DateTime lastOnline)
    {
        // Permissions are copied into an ordinal set; the session's start time is now and
        // lastOnline is passed through.
        var session = new CashierSession(userId, displayName, email, permissions.ToHashSet(StringComparer.Ordinal), method,
            UtcNow, lastOnline);
        _session.SignIn(session);
        return session;
    }

    /// <summary>Upserts the user's credential after an online check; <paramref name="verified"/> sets the verifier.</summary>
    private Task SaveCredentialAsync(AuthUserResponse user, Action<LocalCredential> verified, DateTime now, CancellationToken ct) =>
        _db.WriteAsync(async scope =>
        {
            var set = scope.Db.Set<LocalCredential>();
            // The user id is the key, so each user has at most one row.
            var row = await set.FindAsync([user.UserId], ct);
            if (row is null) set.Add(row = new LocalCredential { UserId = user.UserId });
            row.DisplayName = user.DisplayName;
            row.Email = user.Email;
            // With no email the normalized email is null, and offline password sign-in can never
            // find that row.
            row.NormalizedEmail = user.Email is null ? null : Normalize(user.Email);
            row.RolesJson = SyncJson.Serialize(user.Permissions);
            row.LastOnlineVerificationUtc = now;
            // Runs after the common fields, so it sets the verifier and resets the PIN state on
            // the same row.
            verified(row);
            return true;
        }, ct);

    /// <summary>Changes the PIN lockout state, making the row when the cashier has none yet.</summary>
    private Task UpdatePinStateAsync(ReplicaCashier cashier, Action<LocalCredential> change, CancellationToken ct) =>
        _db.WriteAsync(async scope =>
        {
            var set = scope.Db.Set<LocalCredential>();
            var row = await set.FindAsync([cashier.UserId], ct);
            // A row made here carries no verifiers, so it only stores lockout state until an
            // online success fills it.
            if (row is null)
                set.Add(row = new LocalCredential { UserId = cashier.UserId, DisplayName = cashier.DisplayName, Email = cashier.Email });
            change(row);
            return true;
        }, ct);

    private async Task<bool> ExpiredAsync(LocalCredential credential, CancellationToken ct) =>
        Expired(credential, await PolicyAsync(ct));

    private bool Expired(LocalCredential credential, DevicePolicy policy) =>
        UtcNow - credential.LastOnlineVerificationUtc > TimeSpan.FromHours(policy.MaxOfflineHours);

    private Task<DevicePolicy> PolicyAsync(CancellationToken ct) =>
        _db.ReadAsync(db => db.GetPolicyAsync(ct), ct);

    /// <summary>
    /// Trimmed and upper-cased with invariant culture, so matching does not depend on the machine's
    /// locale.
    /// </summary>
    private static string Normalize(string email) => email.Trim().ToUpperInvariant();

    private async Task<(byte[] Hash, byte[] Salt)> HashAsync(string secret, CancellationToken ct)
    {
        // A new 16-byte random salt is made for every verifier.
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Derive(secret, salt, VerifierIterations, await PepperAsync(ct)), salt);
    }

    private async Task<bool> VerifyAsync(string secret, byte[] salt, int iterations, byte[] hash, CancellationToken ct) =>
        CryptographicOperations.FixedTimeEquals(Derive(secret, salt, iterations, await PepperAsync(ct)), hash);

    /// <summary>PBKDF2-SHA256 over the secret keyed with the pepper, so a copied database alone verifies nothing.</summary>
    private static byte[] Derive(string secret, byte[] salt, int iterations, byte[] pepper) =>
        Rfc2898DeriveBytes.Pbkdf2(HMACSHA256.HashData(pepper, Encoding.UTF8.GetBytes(secret)), salt, iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>The verifier pepper from the secret store, made once at random.</summary>
    private async Task<byte[]> PepperAsync(CancellationToken ct)
    {
        // Fast path once the pepper is cached.
        if (_pepper is { } known) return known;
        await _pepperGate.WaitAsync(ct);
        try
        {
            // ??= checks again under the gate, so a caller that waited reuses the value the first
            // caller loaded. The stored value is base64 and is decoded to bytes.
            return _pepper ??= Convert.FromBase64String(
                await _secrets.GetOrCreateAsync(SecretKeys.VerifierPepper, SecretStoreExtensions.NewRandomKey, ct));
        }
        finally
        {
            // Released in finally, so a cancelled or failed fetch does not block later callers.
            _pepperGate.Release();
        }
    }
}
