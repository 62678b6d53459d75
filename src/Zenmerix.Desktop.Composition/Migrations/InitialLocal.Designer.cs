using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenmerix.Desktop.Composition.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(global::Zenmerix.Desktop.Infrastructure.Persistence.LocalDbContext))]
    [Migration("20250101000000_InitialLocal")]
    public partial class InitialLocal : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The design-time tooling writes this annotation. Nothing in the schema depends on it.
            modelBuilder.HasAnnotation("ProductVersion", "8.0.10");

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.Agent.AppSessionRow", b =>
                {
                    // Guid keys are stored as TEXT in SQLite. ValueGeneratedOnAdd makes EF Core
                    // assign a new Guid on the client when the key is left empty.
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AppVersion")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("EndKind")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    // Null while the session is still open. EndKind is filled in together with it.
                    b.Property<global::System.DateTime?>("EndedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("LastActivityAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ReportedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("StartedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexed so that rows not yet reported, where ReportedAtUtc is NULL, can be
                    // found without a full scan. The same applies to connectivity intervals.
                    b.HasIndex("ReportedAtUtc");

                    b.ToTable("sys_app_sessions", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.Agent.ConnectivityIntervalRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("OfflineFromUtc")
                        .HasColumnType("TEXT");

                    // A null end means the offline period is still running.
                    b.Property<global::System.DateTime?>("OfflineToUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ReportedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Same reported-state lookup as for app sessions.
                    b.HasIndex("ReportedAtUtc");

                    b.ToTable("sys_connectivity_intervals", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.Identity.LocalCredential", b =>
                {
                    // The primary key is the user id string, capped at 255 characters, which
                    // matches the length of the user id columns in the other tables.
                    b.Property<string>("UserId")
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("LastOnlineVerificationUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("NormalizedEmail")
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

                    // Hash, salt and iteration count are stored together so each credential can be
                    // checked with the parameters it was created with. Hash and salt are nullable
                    // because a user may have no password or no PIN cached.
                    b.Property<byte[]>("PasswordHash")
                        .HasColumnType("BLOB");

                    b.Property<int>("PasswordIterations")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("PasswordSalt")
                        .HasColumnType("BLOB");

                    b.Property<global::System.DateTime?>("PasswordVerifiedAtUtc")
                        .HasColumnType("TEXT");

                    // The failed count, hard lock flag and lockout end together keep PIN lockout
                    // state across restarts.
                    b.Property<int>("PinFailedCount")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("PinHardLocked")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("PinHash")
                        .HasColumnType("BLOB");

                    b.Property<int>("PinIterations")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("PinLockoutEndUtc")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("PinSalt")
                        .HasColumnType("BLOB");

                    b.Property<global::System.DateTime?>("PinVerifiedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("RolesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("UserId");

                    // Email lookup is unique only among rows that have a value. SQLite allows any
                    // number of NULLs in a unique index, so many credentials can have no
                    // NormalizedEmail.
                    b.HasIndex("NormalizedEmail")
                        .IsUnique();

                    b.ToTable("sys_credentials", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.Persistence.LocalCounter", b =>
                {
                    // Counters are keyed by name, and each row holds one 64-bit value.
                    b.Property<string>("Name")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("Value")
                        .HasColumnType("INTEGER");

                    b.HasKey("Name");

                    b.ToTable("sys_counters", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.Persistence.LocalSetting", b =>
                {
                    b.Property<string>("Key")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Key");

                    b.ToTable("sys_settings", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.Persistence.OutboxOperation", b =>
                {
                    // OpId is the identity of an operation. Sales and local customers refer to it
                    // through their own OpId and CreateOpId columns.
                    b.Property<global::System.Guid>("OpId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorUserId")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("CompletedAtUtc")
                        .HasColumnType("TEXT");

                    // Nullable. An operation with no dependencies has no value here.
                    b.Property<string>("DependsOnJson")
                        .HasColumnType("TEXT");

                    b.Property<long>("DeviceSeq")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Hlc")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("LastAttemptAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    // Nullable. A null means no later retry time is set for the operation.
                    b.Property<global::System.DateTime?>("NextAttemptAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("OccurredAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultJson")
                        .HasColumnType("TEXT");

                    // The state is stored as its integer value. Renumbering the enum changes what
                    // existing rows mean.
                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("OpId");

                    // The unique index makes DeviceSeq a strict per-device ordering. Two
                    // operations given the same sequence number fail on insert, not both being
                    // stored.
                    b.HasIndex("DeviceSeq")
                        .IsUnique();

                    // This composite index serves queries that filter by State and read in
                    // DeviceSeq order. If the columns are reordered, that scan can no longer use
                    // the index.
                    b.HasIndex("State", "DeviceSeq");

                    b.ToTable("sync_outbox", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.ReferenceData.ReplicaCashier", b =>
                {
                    b.Property<string>("UserId")
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasPin")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Initials")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PermissionsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SyncGeneration on reference rows records which sync pass last wrote the row.
                    // It is indexed on catalog and customer tables so rows by generation can be
                    // queried.
                    b.Property<long>("SyncGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("SyncedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("UserId");

                    b.ToTable("sys_cashiers", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.ReferenceData.ReplicaCurrency", b =>
                {
                    // These ids are not generated locally, because there is no
                    // ValueGeneratedOnAdd. The value must be supplied, which fits rows copied from
                    // elsewhere.
                    b.Property<long>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsBase")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<string>("Symbol")
                        .HasColumnType("TEXT");

                    b.Property<long>("SyncGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("SyncedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("sys_currencies", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.ReferenceData.ReplicaPaymentType", b =>
                {
                    b.Property<long>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("SyncGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("SyncedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("sys_payment_types", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.ReferenceData.ReplicaSingleton", b =>
                {
                    // A single row per Entity name, with its content held as JSON.
                    b.Property<string>("Entity")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("DataJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("SyncGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("SyncedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Entity");

                    b.ToTable("sys_singletons", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Infrastructure.ReferenceData.ReplicaVatRate", b =>
                {
                    b.Property<long>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SQLite has no decimal type, so EF Core stores decimal as TEXT. Comparisons
                    // and ORDER BY on such columns run in SQL as string comparisons, so a range
                    // filter or sort on Percentage, or on any other decimal column below, gives
                    // wrong results unless it runs on the client.
                    b.Property<decimal>("Percentage")
                        .HasColumnType("TEXT");

                    b.Property<long>("SyncGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("SyncedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("sys_vat_rates", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Modules.Catalog.Persistence.CategoryReplica", b =>
                {
                    b.Property<long>("Id")
                        .HasColumnType("INTEGER");

                    // The NOCASE collation makes equality and ordering on Name ignore case, but
                    // only for ASCII letters. Letters outside ASCII still compare by case.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<long>("SyncGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("SyncedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SyncGeneration")
                        .HasDatabaseName("ix_cat_categories_generation");

                    b.ToTable("cat_categories", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Modules.Catalog.Persistence.ItemReplica", b =>
                {
                    b.Property<long>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Active")
                        .HasColumnType("INTEGER");

                    // Barcode, Code and Sku use NOCASE, so their indexes below can serve
                    // case-insensitive lookups without wrapping the column in a function.
                    b.Property<string>("Barcode")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    // CategoryId has no foreign key to cat_categories, so an item may refer to a
                    // category that is not stored locally.
                    b.Property<long?>("CategoryId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Code")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<decimal>("CostPrice")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImageUrl")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsService")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<int>("Quantity")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sku")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<long>("SyncGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("SyncedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("UnitPrice")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("VatPercent")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Barcode")
                        .HasDatabaseName("ix_cat_items_barcode");

                    b.HasIndex("Code")
                        .HasDatabaseName("ix_cat_items_code");

                    b.HasIndex("Sku")
                        .HasDatabaseName("ix_cat_items_sku");

                    b.HasIndex("SyncGeneration")
                        .HasDatabaseName("ix_cat_items_generation");

                    // Active comes first so that listings of active items sorted by name can use
                    // the index.
                    b.HasIndex("Active", "Name")
                        .HasDatabaseName("ix_cat_items_active_name");

                    // Serves browsing by category, narrowed to active items.
                    b.HasIndex("CategoryId", "Active")
                        .HasDatabaseName("ix_cat_items_category");

                    b.ToTable("cat_items", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Modules.Customers.Persistence.CustomerReplica", b =>
                {
                    b.Property<long>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Active")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CompanyName")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<bool>("CreditAllowed")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Email")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<bool>("IsWalkIn")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LifecycleStatus")
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<string>("Phone")
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<long>("SyncGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("SyncedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Phone has no NOCASE collation, unlike the name and email columns, so lookups
                    // on it are exact.
                    b.HasIndex("Phone")
                        .HasDatabaseName("ix_cus_customers_phone");

                    b.HasIndex("SyncGeneration")
                        .HasDatabaseName("ix_cus_customers_generation");

                    b.HasIndex("Active", "Name")
                        .HasDatabaseName("ix_cus_customers_active_name");

                    b.ToTable("cus_customers", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Modules.Customers.Persistence.LocalCustomer", b =>
                {
                    // ClientId identifies a customer created on this device. ServerId stays null
                    // until one is assigned, which is why it is nullable and indexed.
                    b.Property<global::System.Guid>("ClientId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Address")
                        .HasMaxLength(600)
                        .HasColumnType("TEXT");

                    b.Property<string>("CompanyName")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<global::System.Guid>("CreateOpId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedByUserId")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<string>("Phone")
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<string>("RejectionCode")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RejectionMessage")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ServerId")
                        .HasColumnType("INTEGER");

                    // The customer status is stored as an integer. Renumbering the enum changes
                    // how existing rows read.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("SyncedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("ClientId");

                    // Like sales, each locally created customer is tied to a single outbox
                    // operation, and reusing a CreateOpId is rejected.
                    b.HasIndex("CreateOpId")
                        .IsUnique()
                        .HasDatabaseName("ux_cus_local_customers_op");

                    b.HasIndex("CreatedAtUtc")
                        .HasDatabaseName("ix_cus_local_customers_created");

                    b.HasIndex("ServerId")
                        .HasDatabaseName("ix_cus_local_customers_server");

                    b.ToTable("cus_local_customers", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Modules.Pos.Persistence.HeldCart", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CashierName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CashierUserId")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerName")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GrandTotal")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("HeldAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("ItemCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Label")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // The full cart state is held as JSON. ItemCount, GrandTotal and the names are
                    // kept beside it so carts can be listed without parsing the JSON.
                    b.Property<string>("SnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("HeldAtUtc")
                        .HasDatabaseName("ix_pos_held_carts_held");

                    b.ToTable("pos_held_carts", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Modules.Pos.Persistence.LocalSale", b =>
                {
                    b.Property<global::System.Guid>("SaleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("AcknowledgedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CashierName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CashierUserId")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ChangeDue")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CreditAmount")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CurrencyId")
                        .HasColumnType("INTEGER");

                    // A sale may refer to a customer by local ClientId, by ServerId, or by
                    // neither. No foreign key enforces either reference.
                    b.Property<global::System.Guid?>("CustomerClientId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerName")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long?>("CustomerServerId")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("DiscountTotal")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GrandTotal")
                        .HasColumnType("TEXT");

                    b.Property<long?>("InvoiceId")
                        .HasColumnType("INTEGER");

                    // InvoiceNo is NOCASE and indexed without a unique constraint, so several
                    // sales may have the same value or none at all.
                    b.Property<string>("InvoiceNo")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<string>("Note")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("OccurredAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OpId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("OversellConfirmed")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("PaidTotal")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptNo")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // ReceiptSeq is stored beside the formatted ReceiptNo, but only ReceiptNo is
                    // unique.
                    b.Property<long>("ReceiptSeq")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RejectionCode")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RejectionMessage")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("SubTotal")
                        .HasColumnType("TEXT");

                    // The sync state is an integer enum value, with the same renumbering caution
                    // as the other state columns.
                    b.Property<int>("SyncState")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("VatTotal")
                        .HasColumnType("TEXT");

                    b.Property<int>("WarningCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WarningsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("SaleId");

                    b.HasIndex("InvoiceNo")
                        .HasDatabaseName("ix_pos_sales_invoice");

                    b.HasIndex("OccurredAtUtc")
                        .HasDatabaseName("ix_pos_sales_occurred");

                    // Each sale maps to exactly one outbox operation. Recording a second sale
                    // under the same OpId fails, which stops a retry from duplicating the sale
                    // locally.
                    b.HasIndex("OpId")
                        .IsUnique()
                        .HasDatabaseName("ux_pos_sales_op");

                    // Receipt numbers are unique on this device. A clash when generating a number
                    // surfaces as a constraint failure on insert.
                    b.HasIndex("ReceiptNo")
                        .IsUnique()
                        .HasDatabaseName("ux_pos_sales_receipt");

                    // Serves lookups by sync state, narrowed by whether and when the server
                    // acknowledged the sale.
                    b.HasIndex("SyncState", "AcknowledgedAtUtc")
                        .HasDatabaseName("ix_pos_sales_state");

                    b.ToTable("pos_sales", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Modules.Pos.Persistence.LocalSaleLine", b =>
                {
                    b.Property<global::System.Guid>("LineId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Discount")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DiscountPercent")
                        .HasColumnType("TEXT");

                    b.Property<long>("ItemId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ItemName")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("LineTotal")
                        .HasColumnType("TEXT");

                    // Nullable. Lines may have no list price recorded apart from UnitPrice.
                    b.Property<decimal?>("ListUnitPrice")
                        .HasColumnType("TEXT");

                    // Position keeps the order lines and tenders were entered in. Row order in
                    // SQLite is not guaranteed otherwise.
                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Quantity")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("SaleId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("UnitPrice")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Vat")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("VatPercent")
                        .HasColumnType("TEXT");

                    b.HasKey("LineId");

                    // The index on SaleId alone lets a sale's lines load, and cascade deletes run,
                    // without scanning the table. The ItemId-first index below cannot serve that
                    // case.
                    b.HasIndex("SaleId");

                    // Leads with ItemId so that finding every sale that contains an item can use
                    // the index, with SaleId appended.
                    b.HasIndex("ItemId", "SaleId")
                        .HasDatabaseName("ix_pos_sale_lines_item");

                    b.ToTable("pos_sale_lines", (string)null);
                });

            modelBuilder.Entity("Zenmerix.Desktop.Modules.Pos.Persistence.LocalSaleTender", b =>
                {
                    b.Property<global::System.Guid>("TenderId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    // AmountTendered and ChangeDue are per tender and nullable. The sale's own
                    // ChangeDue is not null.
                    b.Property<decimal?>("AmountTendered")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("ChangeDue")
                        .HasColumnType("TEXT");

                    // Kind is free text up to 16 characters, not an enum, so the database does not
                    // check its values.
                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("ModeOfPayment")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<long?>("PaymentTypeId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reference")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("SaleId")
                        .HasColumnType("TEXT");

                    b.HasKey("TenderId");

                    b.HasIndex("SaleId")
                        .HasDatabaseName("ix_pos_sale_tenders_sale");

                    b.ToTable("pos_sale_tenders", (string)null);
                });

            // Lines belong to their sale. Deleting a LocalSale cascades to its lines, and a line
            // cannot exist without a SaleId that points at a sale.
            modelBuilder.Entity("Zenmerix.Desktop.Modules.Pos.Persistence.LocalSaleLine", b =>
                {
                    b.HasOne("Zenmerix.Desktop.Modules.Pos.Persistence.LocalSale", null)
                        .WithMany("Lines")
                        .HasForeignKey("SaleId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Tenders follow the same ownership as lines. They are removed with the sale and
            // always need an existing SaleId.
            modelBuilder.Entity("Zenmerix.Desktop.Modules.Pos.Persistence.LocalSaleTender", b =>
                {
                    b.HasOne("Zenmerix.Desktop.Modules.Pos.Persistence.LocalSale", null)
                        .WithMany("Tenders")
                        .HasForeignKey("SaleId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Zenmerix.Desktop.Modules.Pos.Persistence.LocalSale", b =>
                {
                    b.Navigation("Lines");

                    b.Navigation("Tenders");
                });
#pragma warning restore 612, 618
        }
    }
}
