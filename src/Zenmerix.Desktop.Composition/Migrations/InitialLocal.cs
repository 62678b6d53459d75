/*
 * Builds the whole local SQLite schema for the desktop app in one step: Up creates nineteen tables
 * and their indexes, and Down drops the same nineteen tables. Column types follow SQLite storage
 * classes, so Guid, DateTime and decimal values are kept as TEXT, bool as INTEGER 0 or 1, and
 * hashes and salts as BLOB. Eight tables, covering catalog, customers, cashiers, currencies,
 * payment types, VAT rates and singletons, carry SyncGeneration and SyncedAtUtc. Rows created on
 * the device, such as sales, local customers and outbox entries, are keyed by Guid and carry an
 * operation id under a unique index. The only foreign keys point from pos_sale_lines and
 * pos_sale_tenders to pos_sales, and that sets the create and drop order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenmerix.Desktop.Composition.Migrations
{
    /// <inheritdoc />
    public partial class InitialLocal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Categories are keyed by a long Id. Name uses SQLite's NOCASE collation, so 'Drinks'
            // and 'drinks' compare equal and sort together; NOCASE folds ASCII letters only.
            // SQLite does not enforce maxLength, so the 200 limit is kept only in the EF model.
            migrationBuilder.CreateTable(
                name: "cat_categories",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false, collation: "NOCASE"),
                    SyncGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // SyncGeneration is indexed after all tables exist, so rows can be picked out
                    // by generation without a full scan.
                    table.PrimaryKey("PK_cat_categories", x => x.Id);
                });

            // CategoryId is nullable and has no foreign key to cat_categories, so null means no
            // category and a non-null id can name a category that has no local row. Prices and
            // VatPercent are decimal stored as TEXT, so the exact decimal digits survive a round
            // trip through EF Core instead of turning into binary floating point. Barcode, Code,
            // Sku and Name are NOCASE, so lookups on them ignore ASCII case.
            migrationBuilder.CreateTable(
                name: "cat_items",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    Barcode = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true, collation: "NOCASE"),
                    CategoryId = table.Column<long>(type: "INTEGER", nullable: true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true, collation: "NOCASE"),
                    CostPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    ImageUrl = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    IsService = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false, collation: "NOCASE"),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    Sku = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true, collation: "NOCASE"),
                    SyncGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    VatPercent = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cat_items", x => x.Id);
                });

            // Customers here are keyed by a long Id like the catalog tables, while customers
            // entered on the device go in cus_local_customers under a Guid. Phone and
            // LifecycleStatus have no NOCASE collation, so comparisons on them are binary, while
            // Name, CompanyName and Email ignore ASCII case.
            migrationBuilder.CreateTable(
                name: "cus_customers",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompanyName = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true, collation: "NOCASE"),
                    CreditAllowed = table.Column<bool>(type: "INTEGER", nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true, collation: "NOCASE"),
                    IsWalkIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    LifecycleStatus = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false, collation: "NOCASE"),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    SyncGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cus_customers", x => x.Id);
                });

            // ClientId is a Guid made on the device, so a row exists before it has any server id.
            // ServerId stays null until it is filled in, and SyncedAtUtc is nullable here, unlike
            // the tables that carry SyncGeneration. Status is a plain integer, and RejectionCode
            // and RejectionMessage have room for a refusal. CreateOpId gets a unique index further
            // down.
            migrationBuilder.CreateTable(
                name: "cus_local_customers",
                columns: table => new
                {
                    ClientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Address = table.Column<string>(type: "TEXT", maxLength: 600, nullable: true),
                    CompanyName = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true, collation: "NOCASE"),
                    CreateOpId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedByUserId = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true, collation: "NOCASE"),
                    Name = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false, collation: "NOCASE"),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    RejectionCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    RejectionMessage = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    ServerId = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cus_local_customers", x => x.ClientId);
                });

            // A held cart keeps its full contents in SnapshotJson. GrandTotal, ItemCount,
            // CustomerName, Label and HeldAtUtc sit in their own columns, so a list of held carts
            // can be read and sorted without parsing the JSON. CashierUserId has no foreign key to
            // sys_cashiers.
            migrationBuilder.CreateTable(
                name: "pos_held_carts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CashierName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CashierUserId = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    GrandTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    HeldAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ItemCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Label = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    SnapshotJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pos_held_carts", x => x.Id);
                });

            // pos_sales is the parent row of a sale, keyed by SaleId. ReceiptNo is required and
            // made unique below, and ReceiptSeq is stored beside it as a number. SubTotal,
            // VatTotal, DiscountTotal, GrandTotal, PaidTotal, CreditAmount and ChangeDue are
            // separate decimal columns, and no constraint ties them to the lines or tenders, so
            // keeping them in agreement rests with the code that writes them. The customer is
            // referenced by CustomerClientId or CustomerServerId, both nullable and without
            // foreign keys.
            migrationBuilder.CreateTable(
                name: "pos_sales",
                columns: table => new
                {
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AcknowledgedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CashierName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CashierUserId = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    ChangeDue = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreditAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<long>(type: "INTEGER", nullable: true),
                    CustomerClientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CustomerName = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    CustomerServerId = table.Column<long>(type: "INTEGER", nullable: true),
                    DiscountTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    GrandTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<long>(type: "INTEGER", nullable: true),
                    InvoiceNo = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true, collation: "NOCASE"),
                    Note = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    OccurredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OpId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OversellConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    PaidTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    ReceiptNo = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ReceiptSeq = table.Column<long>(type: "INTEGER", nullable: false),
                    RejectionCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    RejectionMessage = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    SubTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    SyncState = table.Column<int>(type: "INTEGER", nullable: false),
                    VatTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    WarningCount = table.Column<int>(type: "INTEGER", nullable: false),
                    WarningsJson = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid key lets lines and tenders be written with the same SaleId before
                    // the sale reaches any server.
                    table.PrimaryKey("PK_pos_sales", x => x.SaleId);
                });

            // Each outbox entry is keyed by OpId and also carries DeviceSeq, which is unique.
            // PayloadJson and Type are required, while ResultJson, DependsOnJson, LastError and
            // the attempt timestamps are nullable, so a new entry needs no result or retry data.
            // Attempts is a non-null integer and Hlc is a required string of up to 64 characters.
            migrationBuilder.CreateTable(
                name: "sync_outbox",
                columns: table => new
                {
                    OpId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActorUserId = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    CompletedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DependsOnJson = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceSeq = table.Column<long>(type: "INTEGER", nullable: false),
                    Hlc = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    LastAttemptAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    NextAttemptAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OccurredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    ResultJson = table.Column<string>(type: "TEXT", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_outbox", x => x.OpId);
                });

            // StartedAtUtc and LastActivityAtUtc are required, while EndedAtUtc, EndKind and
            // ReportedAtUtc stay null until set, so a session still running has no end time.
            // ReportedAtUtc is indexed below.
            migrationBuilder.CreateTable(
                name: "sys_app_sessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppVersion = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    EndKind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    EndedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastActivityAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReportedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sys_app_sessions", x => x.Id);
                });

            // Cashiers are keyed by the string UserId, up to 255 characters. Email here has no
            // NOCASE collation, so unlike customer emails it compares byte for byte. Permissions
            // are stored whole in PermissionsJson, which is required.
            migrationBuilder.CreateTable(
                name: "sys_cashiers",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    HasPin = table.Column<bool>(type: "INTEGER", nullable: false),
                    Initials = table.Column<string>(type: "TEXT", nullable: false),
                    PermissionsJson = table.Column<string>(type: "TEXT", nullable: false),
                    SyncGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sys_cashiers", x => x.UserId);
                });

            // OfflineFromUtc is required and OfflineToUtc is nullable, so a row with a start but
            // no end is an interval that has not been closed. Kind holds up to 32 characters.
            migrationBuilder.CreateTable(
                name: "sys_connectivity_intervals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    OfflineFromUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OfflineToUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReportedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sys_connectivity_intervals", x => x.Id);
                });

            // Each named counter is one row, because Name is the primary key. A second insert with
            // the same Name fails, so a counter has to be changed by updating its row. Value is a
            // 64-bit integer.
            migrationBuilder.CreateTable(
                name: "sys_counters",
                columns: table => new
                {
                    Name = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Value = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sys_counters", x => x.Name);
                });

            // Credentials are keyed by UserId. PasswordHash and PasswordSalt are nullable BLOBs
            // while PasswordIterations is a required integer, so a row can exist with no password
            // stored; the PIN columns follow the same pattern. PinFailedCount, PinLockoutEndUtc
            // and PinHardLocked hold the PIN lockout state, and RolesJson is required.
            migrationBuilder.CreateTable(
                name: "sys_credentials",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    LastOnlineVerificationUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    NormalizedEmail = table.Column<string>(type: "TEXT", maxLength: 320, nullable: true),
                    PasswordHash = table.Column<byte[]>(type: "BLOB", nullable: true),
                    PasswordIterations = table.Column<int>(type: "INTEGER", nullable: false),
                    PasswordSalt = table.Column<byte[]>(type: "BLOB", nullable: true),
                    PasswordVerifiedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PinFailedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    PinHardLocked = table.Column<bool>(type: "INTEGER", nullable: false),
                    PinHash = table.Column<byte[]>(type: "BLOB", nullable: true),
                    PinIterations = table.Column<int>(type: "INTEGER", nullable: false),
                    PinLockoutEndUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PinSalt = table.Column<byte[]>(type: "BLOB", nullable: true),
                    PinVerifiedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RolesJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // NormalizedEmail gets its own unique index below, in addition to this UserId
                    // key.
                    table.PrimaryKey("PK_sys_credentials", x => x.UserId);
                });

            // Code is required, and Name and Symbol are nullable. No index limits how many rows
            // may have IsBase or IsDefault set, so the schema allows zero or several of each.
            migrationBuilder.CreateTable(
                name: "sys_currencies",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    IsBase = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Symbol = table.Column<string>(type: "TEXT", nullable: true),
                    SyncGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The currency key is a long Id like the other synced lookup tables, and
                    // pos_sales.CurrencyId refers to it without a foreign key.
                    table.PrimaryKey("PK_sys_currencies", x => x.Id);
                });

            // Payment types have a required Name and a nullable Description.
            // pos_sale_tenders.PaymentTypeId refers to this Id without a foreign key.
            migrationBuilder.CreateTable(
                name: "sys_payment_types",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SyncGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sys_payment_types", x => x.Id);
                });

            // Settings are string key and value pairs. Key is the primary key, up to 128
            // characters, so each setting is one row. Value is required, so an unset setting has
            // no row rather than a null value.
            migrationBuilder.CreateTable(
                name: "sys_settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sys_settings", x => x.Key);
                });

            // There is one row per Entity name, up to 64 characters, and its whole data goes in
            // DataJson. Like the other synced tables, it carries SyncGeneration and SyncedAtUtc.
            migrationBuilder.CreateTable(
                name: "sys_singletons",
                columns: table => new
                {
                    Entity = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    DataJson = table.Column<string>(type: "TEXT", nullable: false),
                    SyncGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sys_singletons", x => x.Entity);
                });

            // Percentage is a decimal stored as TEXT, so a rate such as 7.5 keeps its exact
            // digits. As with currencies, nothing stops several rows from having IsDefault set.
            migrationBuilder.CreateTable(
                name: "sys_vat_rates",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Percentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    SyncGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sys_vat_rates", x => x.Id);
                });

            // pos_sale_lines comes after pos_sales, the table its foreign key names. ItemName,
            // UnitPrice and VatPercent are copied into the line, and ItemId has no foreign key to
            // cat_items, so a line keeps its values if the catalog row changes or is missing.
            // ListUnitPrice is nullable while UnitPrice is required. Position keeps the order of
            // the lines within a sale.
            migrationBuilder.CreateTable(
                name: "pos_sale_lines",
                columns: table => new
                {
                    LineId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Discount = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    ItemId = table.Column<long>(type: "INTEGER", nullable: false),
                    ItemName = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    LineTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    ListUnitPrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Vat = table.Column<decimal>(type: "TEXT", nullable: false),
                    VatPercent = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pos_sale_lines", x => x.LineId);
                    // With cascade, deleting a pos_sales row also deletes its lines in the
                    // database, so no line is left without a parent sale.
                    table.ForeignKey(
                        name: "FK_pos_sale_lines_pos_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "pos_sales",
                        principalColumn: "SaleId",
                        onDelete: ReferentialAction.Cascade);
                });

            // A sale can have several tenders, ordered by Position. Kind (up to 16 characters) and
            // ModeOfPayment are required strings. AmountTendered and ChangeDue are nullable per
            // tender, while pos_sales always holds a non-null ChangeDue for the whole sale.
            migrationBuilder.CreateTable(
                name: "pos_sale_tenders",
                columns: table => new
                {
                    TenderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountTendered = table.Column<decimal>(type: "TEXT", nullable: true),
                    ChangeDue = table.Column<decimal>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    ModeOfPayment = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    PaymentTypeId = table.Column<long>(type: "INTEGER", nullable: true),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pos_sale_tenders", x => x.TenderId);
                    // This is the same cascade as for lines: removing a sale removes its tenders.
                    table.ForeignKey(
                        name: "FK_pos_sale_tenders_pos_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "pos_sales",
                        principalColumn: "SaleId",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index lets queries filter or order categories by SyncGeneration, for example
            // rows with a generation below a given number, without scanning the table.
            migrationBuilder.CreateIndex(
                name: "ix_cat_categories_generation",
                table: "cat_categories",
                column: "SyncGeneration");

            // Active leads this composite index, so a query for active items ordered or searched
            // by Name can use it. A filter on Name alone cannot seek on it. Name keeps its NOCASE
            // collation in the index, so the index order ignores ASCII case.
            migrationBuilder.CreateIndex(
                name: "ix_cat_items_active_name",
                table: "cat_items",
                columns: new[] { "Active", "Name" });

            // This index is not unique, so two items may share a barcode. It inherits the column's
            // NOCASE collation, so case-insensitive equality on Barcode can use it.
            migrationBuilder.CreateIndex(
                name: "ix_cat_items_barcode",
                table: "cat_items",
                column: "Barcode");

            // CategoryId leads, so lookups of the items in one category, optionally narrowed by
            // Active, seek on this index. Items with a null CategoryId are indexed too.
            migrationBuilder.CreateIndex(
                name: "ix_cat_items_category",
                table: "cat_items",
                columns: new[] { "CategoryId", "Active" });

            // Code is not unique either, and the index uses the column's NOCASE collation.
            migrationBuilder.CreateIndex(
                name: "ix_cat_items_code",
                table: "cat_items",
                column: "Code");

            // This generation index for items matches the one on categories.
            migrationBuilder.CreateIndex(
                name: "ix_cat_items_generation",
                table: "cat_items",
                column: "SyncGeneration");

            // Sku is indexed without uniqueness and with NOCASE, like Barcode and Code.
            migrationBuilder.CreateIndex(
                name: "ix_cat_items_sku",
                table: "cat_items",
                column: "Sku");

            // Active leads, followed by the NOCASE Name, as for catalog items.
            migrationBuilder.CreateIndex(
                name: "ix_cus_customers_active_name",
                table: "cus_customers",
                columns: new[] { "Active", "Name" });

            // This generation index for server-keyed customers matches the catalog ones.
            migrationBuilder.CreateIndex(
                name: "ix_cus_customers_generation",
                table: "cus_customers",
                column: "SyncGeneration");

            // Phone has binary collation, so the index serves exact matches on phone values as
            // stored.
            migrationBuilder.CreateIndex(
                name: "ix_cus_customers_phone",
                table: "cus_customers",
                column: "Phone");

            // CreatedAtUtc is stored as TEXT, so the index orders rows by the text of the
            // timestamp. That matches time order as long as every value is written in the same
            // format.
            migrationBuilder.CreateIndex(
                name: "ix_cus_local_customers_created",
                table: "cus_local_customers",
                column: "CreatedAtUtc");

            // ServerId is not unique and may be null, so many local customers without a server id
            // share the null entry.
            migrationBuilder.CreateIndex(
                name: "ix_cus_local_customers_server",
                table: "cus_local_customers",
                column: "ServerId");

            // Because CreateOpId is unique, a second row with the same CreateOpId is rejected, so
            // replaying one create operation cannot add a second local customer.
            migrationBuilder.CreateIndex(
                name: "ux_cus_local_customers_op",
                table: "cus_local_customers",
                column: "CreateOpId",
                unique: true);

            // This index serves listing or trimming held carts by the time they were held.
            migrationBuilder.CreateIndex(
                name: "ix_pos_held_carts_held",
                table: "pos_held_carts",
                column: "HeldAtUtc");

            // ItemId leads, so finding the sales that contain a given item seeks on this index,
            // and SaleId comes straight from the index.
            migrationBuilder.CreateIndex(
                name: "ix_pos_sale_lines_item",
                table: "pos_sale_lines",
                columns: new[] { "ItemId", "SaleId" });

            // Loading the lines of one sale needs SaleId as the leading column, which the
            // ItemId-first index above does not give. This index also backs the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_pos_sale_lines_SaleId",
                table: "pos_sale_lines",
                column: "SaleId");

            // Tenders are looked up by their sale, and this index also backs the cascade from
            // pos_sales.
            migrationBuilder.CreateIndex(
                name: "ix_pos_sale_tenders_sale",
                table: "pos_sale_tenders",
                column: "SaleId");

            // InvoiceNo is not unique and is nullable. The index uses NOCASE, so invoice numbers
            // that differ only in ASCII case match the same entries.
            migrationBuilder.CreateIndex(
                name: "ix_pos_sales_invoice",
                table: "pos_sales",
                column: "InvoiceNo");

            // This index serves ranges and ordering of sales by OccurredAtUtc, with the same
            // text-order rule as other DateTime columns.
            migrationBuilder.CreateIndex(
                name: "ix_pos_sales_occurred",
                table: "pos_sales",
                column: "OccurredAtUtc");

            // SyncState leads, so a query for sales in one state, ordered or ranged by
            // AcknowledgedAtUtc, reads the index in order. Null acknowledgement times are
            // included.
            migrationBuilder.CreateIndex(
                name: "ix_pos_sales_state",
                table: "pos_sales",
                columns: new[] { "SyncState", "AcknowledgedAtUtc" });

            // OpId is unique across sales, so recording the same operation twice fails on insert
            // instead of creating a duplicate sale.
            migrationBuilder.CreateIndex(
                name: "ux_pos_sales_op",
                table: "pos_sales",
                column: "OpId",
                unique: true);

            // ReceiptNo is unique with binary collation: two sales with receipt 'A1' conflict,
            // while 'A1' and 'a1' count as different values.
            migrationBuilder.CreateIndex(
                name: "ux_pos_sales_receipt",
                table: "pos_sales",
                column: "ReceiptNo",
                unique: true);

            // Each outbox entry needs its own DeviceSeq; inserting a second entry with the same
            // sequence number, say 42, fails.
            migrationBuilder.CreateIndex(
                name: "IX_sync_outbox_DeviceSeq",
                table: "sync_outbox",
                column: "DeviceSeq",
                unique: true);

            // State leads and DeviceSeq follows, so entries in one state can be read in DeviceSeq
            // order straight from the index, with no extra sort.
            migrationBuilder.CreateIndex(
                name: "IX_sync_outbox_State_DeviceSeq",
                table: "sync_outbox",
                columns: new[] { "State", "DeviceSeq" });

            // SQLite indexes include nulls, so both rows not yet reported (null) and rows reported
            // in a time range can use this index.
            migrationBuilder.CreateIndex(
                name: "IX_sys_app_sessions_ReportedAtUtc",
                table: "sys_app_sessions",
                column: "ReportedAtUtc");

            // The same applies to connectivity intervals: this index serves finding unreported or
            // recently reported rows.
            migrationBuilder.CreateIndex(
                name: "IX_sys_connectivity_intervals_ReportedAtUtc",
                table: "sys_connectivity_intervals",
                column: "ReportedAtUtc");

            // SQLite treats nulls as distinct in a unique index, so many credentials may have a
            // null NormalizedEmail, while two rows with the same non-null value conflict. The
            // column has binary collation, so uniqueness is checked on the value exactly as
            // stored.
            migrationBuilder.CreateIndex(
                name: "IX_sys_credentials_NormalizedEmail",
                table: "sys_credentials",
                column: "NormalizedEmail",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops every table created in Up. In SQLite, indexes go with their table, so no
            // DropIndex calls are needed.
            migrationBuilder.DropTable(
                name: "cat_categories");

            migrationBuilder.DropTable(
                name: "cat_items");

            migrationBuilder.DropTable(
                name: "cus_customers");

            migrationBuilder.DropTable(
                name: "cus_local_customers");

            migrationBuilder.DropTable(
                name: "pos_held_carts");

            // pos_sale_lines and pos_sale_tenders are dropped before pos_sales, since their
            // foreign keys name it.
            migrationBuilder.DropTable(
                name: "pos_sale_lines");

            migrationBuilder.DropTable(
                name: "pos_sale_tenders");

            migrationBuilder.DropTable(
                name: "sync_outbox");

            migrationBuilder.DropTable(
                name: "sys_app_sessions");

            migrationBuilder.DropTable(
                name: "sys_cashiers");

            migrationBuilder.DropTable(
                name: "sys_connectivity_intervals");

            migrationBuilder.DropTable(
                name: "sys_counters");

            migrationBuilder.DropTable(
                name: "sys_credentials");

            migrationBuilder.DropTable(
                name: "sys_currencies");

            migrationBuilder.DropTable(
                name: "sys_payment_types");

            migrationBuilder.DropTable(
                name: "sys_settings");

            migrationBuilder.DropTable(
                name: "sys_singletons");

            migrationBuilder.DropTable(
                name: "sys_vat_rates");

            // pos_sales goes last, after both tables that reference it are already gone.
            migrationBuilder.DropTable(
                name: "pos_sales");
        }
    }
}
