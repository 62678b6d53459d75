/*
 * Holds the app's startup outcome (starting, ready, or failed with an exception) for anyone
 * watching Changed. Each Mark method writes both properties inside the lock and raises Changed
 * only after releasing it, so handlers run without the lock held.
 */
namespace Zenmerix.Desktop.UI.Shell;

public sealed class AppStartupState
{
    private readonly object _gate = new();

    public bool IsReady { get; private set; }
    public Exception? Failure { get; private set; }

    public event Action? Changed;

    public void MarkReady()
    {
        lock (_gate)
        {
            IsReady = true;
            Failure = null;
        }
        Changed?.Invoke();
    }

    public void MarkFailed(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        lock (_gate)
        {
            IsReady = false;
            Failure = error;
        }
        Changed?.Invoke();
    }

    public void MarkStarting()
    {
        lock (_gate)
        {
            IsReady = false;
            Failure = null;
        }
        Changed?.Invoke();
    }
}
