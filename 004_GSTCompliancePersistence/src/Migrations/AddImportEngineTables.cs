/*
 * Creates the storage for importing day book files into a SQLite database, and removes it again on
 * rollback. Up builds three tables that all turn on day_book_uploads.upload_id: one header row per
 * uploaded file, one profile row per detected source column, and one staged row per parsed line.
 * It then adds indexes on the foreign keys and status columns. Down drops the same three tables,
 * taking both dependent tables out before the uploads table they point at. Column types follow the
 * SQLite provider's storage: decimals, dates and timestamps as TEXT, booleans and identifiers as
 * INTEGER.
 */
using System;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260620232635_AddImportEngineTables")]
    public partial class AddImportEngineTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row describes one source column of an upload: its position, header text,
            // inferred type and a sample, plus how it was matched to a target field. The precision
            // and scale pairs bound the decimals. null_percent at 5,2 holds up to 999.99, so a
            // value such as 37.50 fits, while match_confidence at 5,4 holds up to 9.9999, enough
            // for a fraction like 0.8750. SQLite itself checks neither these nor the maxLength
            // values, since it stores TEXT without enforcing a length.
            migrationBuilder.CreateTable(
                name: "day_book_columns",
                columns: table => new
                {
                    column_id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    upload_id = table.Column<long>(type: "INTEGER", nullable: false),
                    column_index = table.Column<int>(type: "INTEGER", nullable: false),
                    column_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    data_type = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    sample_value = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    is_nullable = table.Column<bool>(type: "INTEGER", nullable: false),
                    null_percent = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    unique_count = table.Column<int>(type: "INTEGER", nullable: false),
                    matched_field = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    match_confidence = table.Column<decimal>(type: "TEXT", precision: 5, scale: 4, nullable: true),
                    match_method = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // column_id uses SQLite AUTOINCREMENT, so ids of deleted rows are not handed
                    // out again in this table.
                    table.PrimaryKey("PK_day_book_columns", x => x.column_id);
                    // Cascade means deleting an upload also deletes its column profile rows, so no
                    // profile outlives the upload it describes.
                    table.ForeignKey(
                        name: "FK_day_book_columns_day_book_uploads_upload_id",
                        column: x => x.upload_id,
                        principalTable: "day_book_uploads",
                        principalColumn: "upload_id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One header record per imported file: its name, type, stored path, size and optional
            // hash; the client and compliance period it belongs to; row counters; the covered date
            // range; debit and credit totals; and timestamps from upload through import.
            // total_debit and total_credit at precision 18, scale 2 keep two decimal places for
            // amounts. The counters and totals are non-nullable, so every insert must supply them,
            // while the date range and the import start and completion times may be left null.
            migrationBuilder.CreateTable(
                name: "day_book_uploads",
                columns: table => new
                {
                    upload_id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    file_name = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    file_type = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    file_path = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    file_size_bytes = table.Column<long>(type: "INTEGER", nullable: false),
                    file_hash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    client_id = table.Column<long>(type: "INTEGER", nullable: false),
                    period_id = table.Column<long>(type: "INTEGER", nullable: false),
                    upload_mode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    sheet_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    total_rows = table.Column<int>(type: "INTEGER", nullable: false),
                    valid_rows = table.Column<int>(type: "INTEGER", nullable: false),
                    invalid_rows = table.Column<int>(type: "INTEGER", nullable: false),
                    duplicate_rows = table.Column<int>(type: "INTEGER", nullable: false),
                    date_range_from = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    date_range_to = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    total_debit = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    total_credit = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    tally_company_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    tally_company_gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    import_mode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    target_table = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    import_status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    error_message = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    uploaded_by = table.Column<long>(type: "INTEGER", nullable: true),
                    uploaded_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    import_started_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    import_completed_at = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // upload_id is the principal key that both day_book_columns and
                    // staged_day_book_rows reference.
                    table.PrimaryKey("PK_day_book_uploads", x => x.upload_id);
                    // Restrict blocks deleting a client while any upload still refers to it, so
                    // those uploads have to be removed or reassigned first.
                    table.ForeignKey(
                        name: "FK_day_book_uploads_clients_client_id",
                        column: x => x.client_id,
                        principalTable: "clients",
                        principalColumn: "client_id",
                        onDelete: ReferentialAction.Restrict);
                    // The same rule holds for compliance periods: a period that still has uploads
                    // cannot be deleted.
                    table.ForeignKey(
                        name: "FK_day_book_uploads_compliance_periods_period_id",
                        column: x => x.period_id,
                        principalTable: "compliance_periods",
                        principalColumn: "period_id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting a user keeps their uploads and only clears uploaded_by. That is why
                    // this column is nullable while client_id and period_id are not.
                    table.ForeignKey(
                        name: "FK_day_book_uploads_users_uploaded_by",
                        column: x => x.uploaded_by,
                        principalTable: "users",
                        principalColumn: "user_id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Holds each parsed line of an upload, with its position, voucher fields, HSN/SAC
            // details, tax figures, party GSTIN details, validation outcome and export state.
            // quantity and rate keep four decimal places, while the money columns keep two;
            // gst_rate at 5,2 fits a rate such as 18.00. is_exported together with the nullable
            // exported_transaction_id records whether a row was exported and under which id; no
            // foreign key is declared on that id here. raw_data has no maxLength, so it is stored
            // as unbounded TEXT.
            migrationBuilder.CreateTable(
                name: "staged_day_book_rows",
                columns: table => new
                {
                    staged_row_id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    upload_id = table.Column<long>(type: "INTEGER", nullable: false),
                    row_number = table.Column<int>(type: "INTEGER", nullable: false),
                    voucher_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    voucher_number = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    voucher_type = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    ledger_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    narration = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    hsn_sac_code = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                    hsn_description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    hsn_type = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    rate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    taxable_amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    gst_rate = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    cgst_amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    sgst_amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    igst_amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    tax_calc_source = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    gst_registration_type = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    party_gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    party_gstin_status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    gstr2b_match_status = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    validation_status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    validation_notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    is_exported = table.Column<bool>(type: "INTEGER", nullable: false),
                    exported_transaction_id = table.Column<long>(type: "INTEGER", nullable: true),
                    raw_data = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // staged_row_id also uses AUTOINCREMENT, so ids stay increasing and are not
                    // reused after deletes.
                    table.PrimaryKey("PK_staged_day_book_rows", x => x.staged_row_id);
                    // Together with the cascade on day_book_columns, this means deleting one
                    // day_book_uploads row discards the whole import: its staged rows and its
                    // column profiles go with it.
                    table.ForeignKey(
                        name: "FK_staged_day_book_rows_day_book_uploads_upload_id",
                        column: x => x.upload_id,
                        principalTable: "day_book_uploads",
                        principalColumn: "upload_id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the foreign key, so loading an upload's column profiles does not scan the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_day_book_columns_upload_id",
                table: "day_book_columns",
                column: "upload_id");

            // Serves lookups of uploads by compliance period, and lets Restrict checks on period
            // deletes find referencing uploads without a full scan.
            migrationBuilder.CreateIndex(
                name: "ix_day_book_uploads_period",
                table: "day_book_uploads",
                column: "period_id");

            // Serves queries that select uploads by import_status, such as listing every upload
            // currently in one state.
            migrationBuilder.CreateIndex(
                name: "ix_day_book_uploads_status",
                table: "day_book_uploads",
                column: "import_status");

            // When a user is deleted, the SetNull action has to find that user's uploads; this
            // index lets it do so without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_day_book_uploads_uploaded_by",
                table: "day_book_uploads",
                column: "uploaded_by");

            // Covers upload_id lookups on staged rows, including the rows the cascade removes when
            // an upload is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_staged_day_book_rows_upload_id",
                table: "staged_day_book_rows",
                column: "upload_id");

            // The composite key leads with upload_id, so a query for one upload's rows in a given
            // validation_status is answered from a single index range. For example, all rows of
            // upload 42 with one status sit together under the pair (42, status).
            migrationBuilder.CreateIndex(
                name: "ix_staged_upload_status",
                table: "staged_day_book_rows",
                columns: new[] { "upload_id", "validation_status" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Column profiles depend on day_book_uploads, so they are dropped before it.
            migrationBuilder.DropTable(
                name: "day_book_columns");

            // Staged rows depend on day_book_uploads in the same way and are also dropped ahead of
            // it.
            migrationBuilder.DropTable(
                name: "staged_day_book_rows");

            // Dropped last, once neither dependent table is left to reference it.
            migrationBuilder.DropTable(
                name: "day_book_uploads");
        }
    }
}
