namespace Zenmerix.Desktop.Application.Session;

/// <summary>
/// The running cashier session. <see cref="Changed"/> fires on
/// every transition.
/// </summary>
public interface ICurrentSession
{
    /// <summary>
    /// Null while nobody is signed in; check IsLocked before acting on it.
    /// </summary>
    CashierSession? Current { get; }

    bool IsLocked { get; }

    event EventHandler Changed;
}
