using Zenmerix.Desktop.Application.Session;

namespace Zenmerix.Desktop.UI.Shell;

/// <summary>The shell's precedence as a pure function, so the ordering is provable
/// without standing up a component tree — and so nothing else can re-derive it in a
/// different order and disagree about which gate is in front.</summary>
public static class ShellStageResolver
{
    public static ShellStage Resolve(bool startupReady, bool startupFailed,
        DeviceLifecycleState deviceState, bool isEnrolled, bool isLocked, bool hasCashier)
    {
        // Failure outranks readiness, so a failed startup shows its error instead of Starting.
        if (startupFailed) return ShellStage.StartupFailed;
        if (!startupReady) return ShellStage.Starting;
        // Outside startup, above every other gate: a revoked device must not offer the
        // lock screen, sign-in, or — through them — the workspace map, whether or not
        // anyone happened to be signed in.
        if (deviceState == DeviceLifecycleState.Revoked) return ShellStage.Revoked;
        // Either signal is enough: not enrolled locally, or the status seam still reports
        // NotEnrolled.
        if (!isEnrolled || deviceState == DeviceLifecycleState.NotEnrolled) return ShellStage.Enrollment;
        // Lock outranks the cashier check, so the lock screen shows even with no current session.
        if (isLocked) return ShellStage.Locked;
        return hasCashier ? ShellStage.Ready : ShellStage.SignIn;
    }
}
