/*
 * Rolls back the GST portal sync schema: Down drops eight tables holding raw e-invoice and
 * GSTR-1/2B/3B data, sync errors, histories, jobs and portal credentials.
 */
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddGstPortalSyncInfrastructure : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable removes the table together with its rows, so rolling back discards
            // any synced raw data.
            migrationBuilder.DropTable(
                name: "EinvoiceRawData");

            migrationBuilder.DropTable(
                name: "Gstr1RawData");

            migrationBuilder.DropTable(
                name: "Gstr2bRawData");

            migrationBuilder.DropTable(
                name: "Gstr3bRawData");

            migrationBuilder.DropTable(
                name: "GstSyncErrors");

            migrationBuilder.DropTable(
                name: "GstSyncHistories");

            migrationBuilder.DropTable(
                name: "GstSyncJobs");

            // Dropping this table deletes any stored portal credentials along with the rest of the
            // sync schema.
            migrationBuilder.DropTable(
                name: "GstPortalCredentials");
        }
    }
}
