/*
 * Held carts stand alone. Each sale owns its lines and tenders through a required SaleId foreign
 * key with cascade delete. Unique indexes on OpId and ReceiptNo make the database refuse a second
 * sale with the same operation or receipt number.
 */
using Microsoft.EntityFrameworkCore;

namespace Zenmerix.Desktop.Modules.Pos.Persistence;

/// <summary>
/// EF mapping of the till's own sales and held carts (pos_sales, pos_sale_lines, pos_sale_tenders,
/// pos_held_carts). Lines and tenders belong to their sale and are deleted with it. InvoiceNo
/// compares with NOCASE so a search by invoice number ignores case.
/// </summary>
internal static class PosModel
{
    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<HeldCart>(b =>
        {
            b.ToTable("pos_held_carts");
            b.HasKey(h => h.Id);
            b.Property(h => h.CashierName).IsRequired().HasMaxLength(200);
            b.Property(h => h.CashierUserId).IsRequired().HasMaxLength(255);
            b.Property(h => h.CustomerName).HasMaxLength(300);
            b.Property(h => h.Label).HasMaxLength(100);
            // The cart's contents live in this single required text column, so a held cart cannot
            // be saved without a snapshot.
            b.Property(h => h.SnapshotJson).IsRequired();
            b.HasIndex(h => h.HeldAtUtc).HasDatabaseName("ix_pos_held_carts_held");
        });

        modelBuilder.Entity<LocalSale>(b =>
        {
            b.ToTable("pos_sales");
            b.HasKey(s => s.SaleId);
            b.Property(s => s.CashierName).IsRequired().HasMaxLength(200);
            b.Property(s => s.CashierUserId).IsRequired().HasMaxLength(255);
            b.Property(s => s.CustomerName).HasMaxLength(300);
            b.Property(s => s.InvoiceNo).HasMaxLength(64).UseCollation("NOCASE");
            b.Property(s => s.Note).HasMaxLength(500);
            // ReceiptNo is required and unique. InvoiceNo, by contrast, may be null and may
            // repeat, since its index is not unique.
            b.Property(s => s.ReceiptNo).IsRequired().HasMaxLength(32);
            b.Property(s => s.RejectionCode).HasMaxLength(64);
            b.Property(s => s.RejectionMessage).HasMaxLength(1000);
            b.HasIndex(s => s.InvoiceNo).HasDatabaseName("ix_pos_sales_invoice");
            b.HasIndex(s => s.OccurredAtUtc).HasDatabaseName("ix_pos_sales_occurred");
            // A sale whose OpId is already stored fails on insert instead of being written twice.
            b.HasIndex(s => s.OpId).IsUnique().HasDatabaseName("ux_pos_sales_op");
            b.HasIndex(s => s.ReceiptNo).IsUnique().HasDatabaseName("ux_pos_sales_receipt");
            // Column order matters here. The index serves filters on SyncState alone or on
            // SyncState with AcknowledgedAtUtc, but not on AcknowledgedAtUtc by itself.
            b.HasIndex(s => new { s.SyncState, s.AcknowledgedAtUtc }).HasDatabaseName("ix_pos_sales_state");
            // WithOne() has no navigation, so a line reaches its sale only through SaleId.
            // IsRequired makes SaleId non-nullable, and deleting a sale deletes its lines along
            // with it.
            b.HasMany(s => s.Lines).WithOne().HasForeignKey(l => l.SaleId)
                .OnDelete(DeleteBehavior.Cascade).IsRequired();
            b.HasMany(s => s.Tenders).WithOne().HasForeignKey(t => t.SaleId)
                .OnDelete(DeleteBehavior.Cascade).IsRequired();
        });

        modelBuilder.Entity<LocalSaleLine>(b =>
        {
            b.ToTable("pos_sale_lines");
            b.HasKey(l => l.LineId);
            b.Property(l => l.ItemName).IsRequired().HasMaxLength(300);
            // This index loads a sale's lines. The item index below leads with ItemId, so it
            // cannot serve lookups by SaleId alone.
            b.HasIndex(l => l.SaleId);
            // ItemId comes first so that sales containing a given item can be found. SaleId comes
            // second so those sale ids can be read from the index itself.
            b.HasIndex(l => new { l.ItemId, l.SaleId }).HasDatabaseName("ix_pos_sale_lines_item");
        });

        modelBuilder.Entity<LocalSaleTender>(b =>
        {
            b.ToTable("pos_sale_tenders");
            b.HasKey(t => t.TenderId);
            b.Property(t => t.Kind).IsRequired().HasMaxLength(16);
            b.Property(t => t.ModeOfPayment).IsRequired().HasMaxLength(100);
            b.Property(t => t.Reference).HasMaxLength(100);
            b.HasIndex(t => t.SaleId).HasDatabaseName("ix_pos_sale_tenders_sale");
        });
    }
}
