using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenmerix.Desktop.Composition.Migrations
{
    /// <inheritdoc />
    public partial class InitialLocal : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes every row in it, so rolling back this migration erases
            // all offline sales, outbox entries and settings on the till. Nothing here copies that
            // data elsewhere first.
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

            // pos_sales is dropped after pos_sale_lines and pos_sale_tenders. If those tables hold
            // foreign keys to sales, dropping sales first would fail on providers that enforce
            // them, so keep this drop last.
            migrationBuilder.DropTable(
                name: "pos_sales");
        }
    }
}
