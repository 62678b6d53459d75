using Zenmerix.Desktop.Application.Session;

namespace Zenmerix.Desktop.Infrastructure.Identity;

/// <summary>
/// The running cashier session, moved only by the auth service: sign-in and PIN unlock set it,
/// lock keeps the cashier but locks, sign-out clears it. <see cref="Changed"/> fires on every
/// transition. The actor of recorded operations is the signed-in cashier's server user id.
/// </summary>
public sealed class CurrentSession : ICurrentSession, IActorProvider
{
    private readonly object _gate = new();
    private CashierSession? _current;
    private bool _locked;

    public CashierSession? Current { get { lock (_gate) return _current; } }

    public bool IsLocked { get { lock (_gate) return _locked; } }

    public event EventHandler? Changed;

    /// <summary>Throws while nobody is signed in: operations are recorded only by a cashier.</summary>
    public string CurrentActorUserId =>
        Current?.UserId ?? throw new InvalidOperationException("No cashier is signed in to record the operation.");

    /// <summary>Sets the session after a sign-in or a PIN unlock (which may switch cashier) and unlocks.</summary>
    internal void SignIn(CashierSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        Set(session, locked: false);
    }

    /// <summary>Shows the lock screen; the cashier stays attached.</summary>
    internal void Lock() => Set(Current, locked: true);

    /// <summary>Clears the cashier.</summary>
    internal void SignOut() => Set(null, locked: false);

    private void Set(CashierSession? session, bool locked)
    {
        lock (_gate)
        {
            _current = session;
            _locked = locked;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
