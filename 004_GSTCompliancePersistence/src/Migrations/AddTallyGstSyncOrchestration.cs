/*
 * Rolling back this migration drops the three Tally sync tables: batches, checkpoints and
 * sessions.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddTallyGstSyncOrchestration : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes every row stored in it, so a rollback loses all
            // recorded sync data.
            migrationBuilder.DropTable(
                name: "TallySyncBatches");

            migrationBuilder.DropTable(
                name: "TallySyncCheckpoints");

            migrationBuilder.DropTable(
                name: "TallySyncSessions");
        }
    }
}
