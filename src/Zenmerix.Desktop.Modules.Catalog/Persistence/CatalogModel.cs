using Microsoft.EntityFrameworkCore;

namespace Zenmerix.Desktop.Modules.Catalog.Persistence;

/// <summary>
/// EF mapping of the catalog replicas (cat_items, cat_categories). Keys are the server's ids, so
/// they are never generated locally. Name, Code, Barcode and Sku compare with NOCASE, which makes
/// scans and code ranking case-insensitive.
/// </summary>
internal static class CatalogModel
{
    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CategoryReplica>(b =>
        {
            b.ToTable("cat_categories");
            b.HasKey(c => c.Id);
            b.Property(c => c.Id).ValueGeneratedNever();
            b.Property(c => c.Name).IsRequired().HasMaxLength(200).UseCollation("NOCASE");
            b.HasIndex(c => c.SyncGeneration).HasDatabaseName("ix_cat_categories_generation");
        });

        modelBuilder.Entity<ItemReplica>(b =>
        {
            b.ToTable("cat_items");
            b.HasKey(i => i.Id);
            b.Property(i => i.Id).ValueGeneratedNever();
            b.Property(i => i.Name).IsRequired().HasMaxLength(300).UseCollation("NOCASE");
            b.Property(i => i.Code).HasMaxLength(100).UseCollation("NOCASE");
            b.Property(i => i.Barcode).HasMaxLength(100).UseCollation("NOCASE");
            b.Property(i => i.Sku).HasMaxLength(100).UseCollation("NOCASE");
            b.Property(i => i.ImageUrl).HasMaxLength(1000);
            b.HasIndex(i => i.Barcode).HasDatabaseName("ix_cat_items_barcode");
            b.HasIndex(i => i.Code).HasDatabaseName("ix_cat_items_code");
            b.HasIndex(i => i.Sku).HasDatabaseName("ix_cat_items_sku");
            b.HasIndex(i => i.SyncGeneration).HasDatabaseName("ix_cat_items_generation");
            b.HasIndex(i => new { i.Active, i.Name }).HasDatabaseName("ix_cat_items_active_name");
            b.HasIndex(i => new { i.CategoryId, i.Active }).HasDatabaseName("ix_cat_items_category");
        });
    }
}
