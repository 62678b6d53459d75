namespace Zenmerix.Desktop.Application.Persistence;

/// <summary>
/// Reserved <c>SyncCounter</c> names. Any additional counter must be
/// added here before use.
/// </summary>
public static class Counters
{
    /// <summary>Per-device operation sequence.</summary>
    public const string DeviceSeq = "sync.device_seq";

    /// <summary>Local receipt numbers.</summary>
    public const string ReceiptNo = "pos.receipt_no";
}
