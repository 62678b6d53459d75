namespace Zenmerix.Desktop.UI.Shell;

/// <summary>Where the desk is in its countdown to locking. Exposed, because the
/// overlay that warns of it and the act of locking are different decisions: a
/// cashier who types mid-countdown wants the warning going, but their keystroke is
/// real work and must still start the shift's clock over.</summary>
public enum IdlePhase
{
    /// <summary>Working normally.</summary>
    Active,
    /// <summary>Idle long enough to warn, still inside the grace window.</summary>
    Warning,
    /// <summary>The lock is about to go off.</summary>
    Lock,
}
