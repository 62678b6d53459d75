namespace Zenmerix.Desktop.Application.Sync;

/// <summary>
/// Post-commit notifications from the outbox writer.
/// </summary>
public interface IOutboxSignal
{
    /// <summary>Fires after an outbox write transaction commits.</summary>
    event EventHandler OperationsCommitted;
}
