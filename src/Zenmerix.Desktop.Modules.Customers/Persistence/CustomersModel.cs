/*
 * Each entity is configured inside its own lambda on the ModelBuilder the caller passes in. The
 * two tables have no relationship to each other: a local customer is tied to a replica only
 * through its ServerId value, which is indexed but is not a foreign key.
 */
using Microsoft.EntityFrameworkCore;

namespace Zenmerix.Desktop.Modules.Customers.Persistence;

/// <summary>
/// EF mapping of the customer tables: the server's customers (cus_customers, keyed by the server
/// id, never generated) and the ones created on this till (cus_local_customers). Names, companies
/// and emails compare with NOCASE; phone numbers exactly.
/// </summary>
internal static class CustomersModel
{
    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CustomerReplica>(b =>
        {
            b.ToTable("cus_customers");
            b.HasKey(c => c.Id);
            // The server supplies the id, so the caller must set Id before insert. EF sends
            // whatever Id the entity holds and never asks the database for one.
            b.Property(c => c.Id).ValueGeneratedNever();
            // These lengths match CustomerRules (NameMax 300, CompanyNameMax 300, EmailMax 300,
            // PhoneMax 60) and the local table below.
            b.Property(c => c.Name).IsRequired().HasMaxLength(300).UseCollation("NOCASE");
            b.Property(c => c.CompanyName).HasMaxLength(300).UseCollation("NOCASE");
            b.Property(c => c.Email).HasMaxLength(300).UseCollation("NOCASE");
            b.Property(c => c.Phone).HasMaxLength(60);
            b.Property(c => c.LifecycleStatus).HasMaxLength(60);
            // Phone has no NOCASE collation, so lookups through this index match the exact
            // characters.
            b.HasIndex(c => c.Phone).HasDatabaseName("ix_cus_customers_phone");
            b.HasIndex(c => c.SyncGeneration).HasDatabaseName("ix_cus_customers_generation");
            b.HasIndex(c => new { c.Active, c.Name }).HasDatabaseName("ix_cus_customers_active_name");
        });

        modelBuilder.Entity<LocalCustomer>(b =>
        {
            b.ToTable("cus_local_customers");
            // The key is a client-made Guid, so the row has its key before the server answers.
            // CustomerCreateResultHandler falls back to this key when its CreateOpId lookup finds
            // nothing.
            b.HasKey(c => c.ClientId);
            b.Property(c => c.Name).IsRequired().HasMaxLength(300).UseCollation("NOCASE");
            b.Property(c => c.CompanyName).HasMaxLength(300).UseCollation("NOCASE");
            b.Property(c => c.Email).HasMaxLength(300).UseCollation("NOCASE");
            b.Property(c => c.Phone).HasMaxLength(60);
            b.Property(c => c.Address).HasMaxLength(600);
            b.Property(c => c.CreatedByUserId).IsRequired().HasMaxLength(255);
            // 64 and 1000 are the limits CustomerCreateResultHandler truncates to, so a long
            // server code or message is cut before it reaches these columns.
            b.Property(c => c.RejectionCode).HasMaxLength(64);
            b.Property(c => c.RejectionMessage).HasMaxLength(1000);
            // Unique because the result handler looks a row up by CreateOpId. A second row with
            // the same operation id is refused on insert.
            b.HasIndex(c => c.CreateOpId).IsUnique().HasDatabaseName("ux_cus_local_customers_op");
            b.HasIndex(c => c.CreatedAtUtc).HasDatabaseName("ix_cus_local_customers_created");
            // This index is not unique and the column is nullable, because pending and rejected
            // rows hold no ServerId.
            b.HasIndex(c => c.ServerId).HasDatabaseName("ix_cus_local_customers_server");
        });
    }
}
