/*
 * Extends the schema with backup and output-device settings, a recording mode and an optional
 * stream source on each audio input, and three new tables: per-input recording slots,
 * report-publishing settings and named stream sources. Up adds the columns first, then creates the
 * tables and their indexes. It adds the AudioInputs-to-StreamSources foreign key last, once
 * StreamSources exists. Down undoes these steps in reverse: the key first, then the tables, the
 * index and the columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JaltaBex.Data.Migrations
{
    /// <summary>
    /// Adds stream sources, recording slots, the report publish table (without the automatic-publish columns that RelatorioAutomatico adds), backup and output-device settings and the recording mode, all of which RelatorioAutomatico's target model holds.
    /// </summary>
    public partial class FontesGradeEPublicacao : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-null columns added to a table that already has rows need defaults, so each
            // existing Settings row gets BackupEnabled false, an empty BackupRoot and a BackupTime
            // of 00:00:00.
            migrationBuilder.AddColumn<bool>(
                name: "BackupEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "BackupRoot",
                table: "Settings",
                type: "TEXT",
                maxLength: 500,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<TimeOnly>(
                name: "BackupTime",
                table: "Settings",
                type: "TEXT",
                nullable: false,
                defaultValue: new TimeOnly(0, 0, 0));

            // The two output-device columns are nullable with no default, so rows that already
            // exist get NULL in both.
            migrationBuilder.AddColumn<string>(
                name: "OutputDeviceId",
                table: "Settings",
                type: "TEXT",
                maxLength: 300,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OutputDeviceName",
                table: "Settings",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Every audio input that exists before this step takes the RecordingMode Always.
            migrationBuilder.AddColumn<string>(
                name: "RecordingMode",
                table: "AudioInputs",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "Always");

            // This column is nullable with no default, so inputs created before this step start
            // with no stream source.
            migrationBuilder.AddColumn<int>(
                name: "StreamSourceId",
                table: "AudioInputs",
                type: "INTEGER",
                nullable: true);

            // Each slot row belongs to one audio input and holds a start and an end time of day,
            // stored as TEXT, with Days and SortOrder kept as plain integers.
            migrationBuilder.CreateTable(
                name: "RecordingSlots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AudioInputId = table.Column<int>(type: "INTEGER", nullable: false),
                    Days = table.Column<int>(type: "INTEGER", nullable: false),
                    End = table.Column<TimeOnly>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Start = table.Column<TimeOnly>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecordingSlots", x => x.Id);
                    // Cascade: deleting an input deletes its recording slots along with it.
                    table.ForeignKey(
                        name: "FK_RecordingSlots_AudioInputs_AudioInputId",
                        column: x => x.AudioInputId,
                        principalTable: "AudioInputs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Like Settings in the first migration, this table declares Id without the
            // Autoincrement annotation, and it has no foreign keys in or out.
            migrationBuilder.CreateTable(
                name: "ReportPublish",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Host = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    LastPublishUrl = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    LastPublishUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtectedPassword = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Protocol = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    RemoteFolder = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    RetentionDays = table.Column<int>(type: "INTEGER", nullable: false),
                    TrustedFingerprint = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Username = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    WebBaseUrl = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportPublish", x => x.Id);
                });

            // StreamSources is created after AudioInputs has gained StreamSourceId but before the
            // key that links the two, which Up adds at its end.
            migrationBuilder.CreateTable(
                name: "StreamSources",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BufferSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastTestMessage = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    LastTestOk = table.Column<bool>(type: "INTEGER", nullable: true),
                    LastTestUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ProtectedPassword = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Url = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StreamSources", x => x.Id);
                });

            // These indexes on the new foreign-key columns let deleting a stream source or an
            // input find the referencing rows without scanning the child table.
            migrationBuilder.CreateIndex(
                name: "IX_AudioInputs_StreamSourceId",
                table: "AudioInputs",
                column: "StreamSourceId");

            migrationBuilder.CreateIndex(
                name: "IX_RecordingSlots_AudioInputId",
                table: "RecordingSlots",
                column: "AudioInputId");

            // Unique over Name, so two sources cannot share a name. SQLite's default binary
            // collation compares case, so Radio and radio are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_StreamSources_Name",
                table: "StreamSources",
                column: "Name",
                unique: true);

            // Restrict: a stream source still referenced by any input cannot be deleted until
            // those inputs are changed or removed. Deleting an input is not affected.
            migrationBuilder.AddForeignKey(
                name: "FK_AudioInputs_StreamSources_StreamSourceId",
                table: "AudioInputs",
                column: "StreamSourceId",
                principalTable: "StreamSources",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key is dropped first, so that no reference from AudioInputs to StreamSources
            // remains when that table is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_AudioInputs_StreamSources_StreamSourceId",
                table: "AudioInputs");

            // RecordingSlots points only at AudioInputs, which survives Down, so its drop order
            // among the three new tables does not matter.
            migrationBuilder.DropTable(
                name: "RecordingSlots");

            migrationBuilder.DropTable(
                name: "ReportPublish");

            migrationBuilder.DropTable(
                name: "StreamSources");

            // The index on StreamSourceId has to be removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_AudioInputs_StreamSourceId",
                table: "AudioInputs");

            // Dropping these Settings columns discards the backup and output-device values stored
            // in them.
            migrationBuilder.DropColumn(
                name: "BackupEnabled",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "BackupRoot",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "BackupTime",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "OutputDeviceId",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "OutputDeviceName",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "RecordingMode",
                table: "AudioInputs");

            // StreamSourceId is the last column removed, after both its foreign key and its index
            // are gone.
            migrationBuilder.DropColumn(
                name: "StreamSourceId",
                table: "AudioInputs");
        }
    }
}
