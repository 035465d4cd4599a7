/*
 * Reverts a schema change by dropping three tables in a fixed order: SalesInvoiceItems, then
 * SalesInvoices, then Customers.
 */
#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddSalesRegisterTables : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // A table that another table references through a foreign key can only be dropped
            // after that other table, so this order matters wherever such links exist.
            migrationBuilder.DropTable(
                name: "SalesInvoiceItems");

            migrationBuilder.DropTable(
                name: "SalesInvoices");

            migrationBuilder.DropTable(
                name: "Customers");
        }
    }
}
