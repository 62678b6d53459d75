using System.Text.Json.Serialization;

namespace Zenmerix.Desktop.Modules.Pos.Persistence;

/// <summary>
/// A cart parked unpaid, used when another customer comes ahead and the current one
/// needs to step aside without losing what they rang up.
/// </summary>
internal sealed class HeldCart
{
    public Guid Id { get; set; }

    /// <summary>
    /// The time the cart was parked, stored in UTC like the other timestamps.
    /// </summary>
    public DateTime HeldAtUtc { get; set; }

    /// <summary>
    /// A description picked once by the cashier at hold time, optional and user-owned -
    /// never auto-generated from line contents.
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// Captured at hold time for <b>display only</b>.
    /// </summary>
    public string? CustomerName { get; set; }

    /// <summary>The cashier who held it.</summary>
    public string CashierUserId { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;

    /// <summary>Denormalised for the held-carts list's at-a-glance summary (line count,
    ///  grand total) without deserialising <see cref="SnapshotJson"/> per row.</summary>
    public int ItemCount { get; set; }
    /// <summary>
    /// Must be rewritten together with SnapshotJson, otherwise the list summary drifts from the
    /// basket it describes.
    /// </summary>
    public decimal GrandTotal { get; set; }

    /// <summary>
    /// The lines and buyer identity to restore - see <see cref="HeldCartSnapshot"/>.
    /// A held cart is only ever written whole and read whole.
    /// </summary>
    public string SnapshotJson { get; set; } = "{}";
}

/// <summary>The serialisable shape of a held cart's basket.</summary>
internal sealed class HeldCartSnapshot
{
    public Guid CartId { get; set; }
    public long? CustomerServerId { get; set; }
    public Guid? CustomerClientId { get; set; }
    public string? Note { get; set; }
    public List<HeldLine> Lines { get; set; } = [];

    /// <summary>One line of the held basket.</summary>
    internal sealed class HeldLine
    {
        public Guid LineId { get; set; }
        public long ItemId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Code { get; set; }
        /// <summary>
        /// The catalog price at hold time. UnitPrice below is what the cart actually charges.
        /// </summary>
        public decimal ListPrice { get; set; }
        /// <summary>
        /// Cost is kept so a restored line does not need a catalog lookup.
        /// </summary>
        public decimal CostPrice { get; set; }

        /// <summary>Per-line VAT rate, as snapshotted when the cart was held.</summary>
        public decimal VatPercent { get; set; }
        public bool IsService { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }
}
