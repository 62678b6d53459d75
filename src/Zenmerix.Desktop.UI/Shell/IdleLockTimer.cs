namespace Zenmerix.Desktop.UI.Shell;

/// <summary>
/// Decides, from an activity timestamp and "now", whether the session should lock
/// yet. Pure — no timers, no UI — so the policy is easy to test: the platform's
/// input-forwarding layer calls <see cref="Activity"/> on any input, and a periodic
/// tick calls <see cref="Evaluate"/>. Re-verifying a PIN is the unlock; the
/// authenticated server session is never invalidated by idle.
/// </summary>
public sealed class IdleLockTimer
{
    /// <summary>Default policy: lock after three minutes of no input, warn for the last ten seconds.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Default countdown window.</summary>
    public static readonly TimeSpan DefaultWarning = TimeSpan.FromSeconds(10);

    private readonly TimeProvider _time;
    /// <summary>
    /// Only Activity and construction reset this. Evaluate never does, so once Lock is reached it
    /// keeps returning Lock until Activity is called.
    /// </summary>
    private DateTimeOffset _lastActivity;

    /// <param name="time">Clock; injectable so tests never sleep.</param>
    /// <exception cref="ArgumentException">When the warning window is not shorter than the timeout.</exception>
    public IdleLockTimer(TimeProvider time, TimeSpan? timeout = null, TimeSpan? warning = null)
    {
        _time = time;
        Timeout = timeout ?? DefaultTimeout;
        Warning = warning ?? DefaultWarning;

        // This runs after defaults are applied, so a custom warning passed alone must still be
        // below the three-minute default. Equal lengths are rejected too.
        if (Warning >= Timeout)
        {
            throw new ArgumentException("Warning must be shorter than the timeout.", nameof(warning));
        }

        // A new timer starts Active with the full timeout ahead, even before any input.
        _lastActivity = time.GetUtcNow();
    }

    /// <summary>Length of the overall inactivity window — beyond this the session locks.</summary>
    public TimeSpan Timeout { get; }

    /// <summary>Length of the countdown window, measured from the end of the timeout.</summary>
    public TimeSpan Warning { get; }

    /// <summary>Record input: restarts the timeout from now.</summary>
    public void Activity() => _lastActivity = _time.GetUtcNow();

    /// <summary>The current phase and warning countdown, judged at the current instant.</summary>
    public IdleEvaluation Evaluate()
    {
        var idle = _time.GetUtcNow() - _lastActivity;

        // Uses >=, so reaching the timeout exactly locks. A clock jump forward past the timeout
        // locks at once.
        if (idle >= Timeout)
        {
            return new IdleEvaluation(IdlePhase.Lock, 0);
        }

        // Remaining is strictly positive here, so the ceiling is at least 1. For example, 9.2 s
        // gives 10 and 0.1 s gives 1.
        var remaining = Timeout - idle;

        // Seconds *remaining*, so the countdown reads 10 → 1 and ends exactly at the
        // lock rather than counting up.
        var warnSeconds = (int)Math.Ceiling(remaining.TotalSeconds);

        // Remaining exactly equal to Warning counts as Warning. Active also carries a nonzero
        // seconds count, so callers must check Phase rather than SecondsLeft.
        return remaining <= Warning
            ? new IdleEvaluation(IdlePhase.Warning, warnSeconds)
            : new IdleEvaluation(IdlePhase.Active, warnSeconds);
    }
}

/// <summary>
/// The phase of idleness at an instant: active (indicator quiet), in the warning
/// countdown, or overdue to lock.
/// </summary>
/// <remarks>Exposed, because the overlay that warns of it and the act of locking are
/// different decisions: a cashier who types mid-countdown wants the warning going, but
/// their keystroke is real work and must still start the shift's clock over.</remarks>
public enum IdlePhase
{
    /// <summary>Inactivity is back under the warning window; the indicator (if any) is quiet.</summary>
    Active,

    /// <summary>The warning countdown is running; seconds remaining are reported alongside.</summary>
    Warning,

    /// <summary>Inactivity has reached the timeout: the shell must lock.</summary>
    Lock,
}

/// <summary>
/// Result of <see cref="IdleLockTimer.Evaluate"/>: the phase plus whole seconds left
/// before the lock.
/// </summary>
/// <param name="Phase">Current phase of idleness.</param>
/// <param name="SecondsLeft">Whole seconds remaining before lock; 0 once locked.</param>
public readonly record struct IdleEvaluation(IdlePhase Phase, int SecondsLeft);
