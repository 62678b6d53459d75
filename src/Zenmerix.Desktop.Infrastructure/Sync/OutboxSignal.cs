namespace Zenmerix.Desktop.Infrastructure.Sync;

/// <summary>Raised by <c>LocalDatabase</c> after a write that enqueued operations commits.</summary>
internal sealed class OutboxSignal : IOutboxSignal
{
    public event EventHandler? OperationsCommitted;

    internal void Raise() => OperationsCommitted?.Invoke(this, EventArgs.Empty);
}
