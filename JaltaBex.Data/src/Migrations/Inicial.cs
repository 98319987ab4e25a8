/*
 * Builds the starting schema of seven tables: audio inputs and their recorded segments, spots,
 * import batches, schedule items that tie a spot to an input at a time, audit results for those
 * items, and settings, plus their indexes. Up creates the tables that nothing references first. It
 * then creates Segments and ScheduleItems, which point at them, and AuditResults, which points at
 * ScheduleItems, and adds the indexes last. Down drops each dependent table before the table it
 * points at. The declared foreign-key actions decide what a delete does: cascade for segments,
 * restrict for schedule items and audit results, and set-null for the import-batch link.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JaltaBex.Data.Migrations
{
    /// <summary>
    /// Creates the tables as they stood before SpotPorEntrada: spots still carry a globally unique Code and no input.
    /// </summary>
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AudioInputs is created first because Segments and ScheduleItems both reference its
            // Id. The maxLength values here are EF model metadata, and SQLite itself stores TEXT
            // of any length.
            migrationBuilder.CreateTable(
                name: "AudioInputs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BitrateKbps = table.Column<int>(type: "INTEGER", nullable: false),
                    ChannelMode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    DeviceName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    FolderName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SampleRate = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AudioInputs", x => x.Id);
                });

            // ImportBatches holds only a file name, a timestamp and counts. ScheduleItems points
            // at it through a nullable key.
            migrationBuilder.CreateTable(
                name: "ImportBatches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: false),
                    ImportedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ScheduleCreated = table.Column<int>(type: "INTEGER", nullable: false),
                    ScheduleSkipped = table.Column<int>(type: "INTEGER", nullable: false),
                    SpotsCreated = table.Column<int>(type: "INTEGER", nullable: false),
                    SpotsUpdated = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImportBatches", x => x.Id);
                });

            // Settings declares Id without the Autoincrement annotation and has no foreign key in
            // or out. TranscriptionModel is the only column in this migration with a database
            // default, so an insert that leaves it out stores base.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    AutoTranscribe = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultBitrateKbps = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultChannelMode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    DefaultSampleRate = table.Column<int>(type: "INTEGER", nullable: false),
                    DiskAlertGb = table.Column<int>(type: "INTEGER", nullable: false),
                    ExportsRoot = table.Column<string>(type: "TEXT", nullable: false),
                    RecordingsRoot = table.Column<string>(type: "TEXT", nullable: false),
                    RetentionDays = table.Column<int>(type: "INTEGER", nullable: false),
                    SpotsRoot = table.Column<string>(type: "TEXT", nullable: false),
                    TranscriptionModel = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false, defaultValue: "base")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            // Spots is created before ScheduleItems, which references it. Its Code column gets the
            // unique index added at the end of Up.
            migrationBuilder.CreateTable(
                name: "Spots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Advertiser = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DurationSeconds = table.Column<double>(type: "REAL", nullable: false),
                    FileHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    OriginalFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Spots", x => x.Id);
                });

            // Segments, ScheduleItems and AuditResults use 64-bit long keys, while AudioInputs,
            // Spots and ImportBatches use int keys.
            migrationBuilder.CreateTable(
                name: "Segments",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AudioInputId = table.Column<int>(type: "INTEGER", nullable: false),
                    EndUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RelativePath = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    StartUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Segments", x => x.Id);
                    // The key is declared with cascade delete, so deleting an AudioInputs row
                    // deletes that input's Segments rows.
                    table.ForeignKey(
                        name: "FK_Segments_AudioInputs_AudioInputId",
                        column: x => x.AudioInputId,
                        principalTable: "AudioInputs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ScheduleItems is created after AudioInputs, ImportBatches and Spots, the three
            // tables its foreign keys point at.
            migrationBuilder.CreateTable(
                name: "ScheduleItems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AudioInputId = table.Column<int>(type: "INTEGER", nullable: false),
                    ImportBatchId = table.Column<int>(type: "INTEGER", nullable: true),
                    SpotId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ScheduledUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    ToleranceSeconds = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleItems", x => x.Id);
                    // Restrict: an input that still has schedule items cannot be deleted. Those
                    // items must go first, and before them any audit results that reference them.
                    table.ForeignKey(
                        name: "FK_ScheduleItems_AudioInputs_AudioInputId",
                        column: x => x.AudioInputId,
                        principalTable: "AudioInputs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // SetNull: deleting an import batch keeps its schedule items and clears their
                    // ImportBatchId, which is why that column is nullable.
                    table.ForeignKey(
                        name: "FK_ScheduleItems_ImportBatches_ImportBatchId",
                        column: x => x.ImportBatchId,
                        principalTable: "ImportBatches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Restrict: a spot that still has schedule items cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ScheduleItems_Spots_SpotId",
                        column: x => x.SpotId,
                        principalTable: "Spots",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // AuditResults is created last because it references ScheduleItems. Only
            // RecordedFraction, Status and AuditedUtc are required, and the measured values and
            // transcript are nullable.
            migrationBuilder.CreateTable(
                name: "AuditResults",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ScheduleItemId = table.Column<long>(type: "INTEGER", nullable: false),
                    AuditedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Confidence = table.Column<double>(type: "REAL", nullable: true),
                    Coverage = table.Column<double>(type: "REAL", nullable: true),
                    DetectedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Message = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    OffsetSeconds = table.Column<double>(type: "REAL", nullable: true),
                    RecordedFraction = table.Column<double>(type: "REAL", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    TranscribedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Transcript = table.Column<string>(type: "TEXT", maxLength: 20000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditResults", x => x.Id);
                    // Restrict: a schedule item that has an audit result cannot be deleted until
                    // that result is removed.
                    table.ForeignKey(
                        name: "FK_AuditResults_ScheduleItems_ScheduleItemId",
                        column: x => x.ScheduleItemId,
                        principalTable: "ScheduleItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique over FolderName, so two inputs cannot share a folder name. Under SQLite's
            // default binary collation, Radio1 and radio1 still count as different.
            migrationBuilder.CreateIndex(
                name: "IX_AudioInputs_FolderName",
                table: "AudioInputs",
                column: "FolderName",
                unique: true);

            // Being unique over ScheduleItemId makes the link one-to-one, so a second audit result
            // for the same schedule item fails its insert.
            migrationBuilder.CreateIndex(
                name: "IX_AuditResults_ScheduleItemId",
                table: "AuditResults",
                column: "ScheduleItemId",
                unique: true);

            // This non-unique index leads with AudioInputId and then ScheduledUtc, so filtering
            // one input over a time range can seek on it. The unique index below cannot serve that
            // range because SpotId sits between those two columns.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduleItems_AudioInputId_ScheduledUtc",
                table: "ScheduleItems",
                columns: new[] { "AudioInputId", "ScheduledUtc" });

            // Unique over input, spot and time: inserting spot 7 on input 2 at the same
            // ScheduledUtc twice fails, while spot 7 at that instant on input 3 is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduleItems_AudioInputId_SpotId_ScheduledUtc",
                table: "ScheduleItems",
                columns: new[] { "AudioInputId", "SpotId", "ScheduledUtc" },
                unique: true);

            // The indexes on the ImportBatchId and SpotId key columns let deleting a batch or a
            // spot find its schedule items without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduleItems_ImportBatchId",
                table: "ScheduleItems",
                column: "ImportBatchId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduleItems_SpotId",
                table: "ScheduleItems",
                column: "SpotId");

            // This index serves filtering segments by input and ranging by StartUtc. Because it is
            // non-unique, two segments of one input may share a start time.
            migrationBuilder.CreateIndex(
                name: "IX_Segments_AudioInputId_StartUtc",
                table: "Segments",
                columns: new[] { "AudioInputId", "StartUtc" });

            // Code is unique across all spots, not per input.
            migrationBuilder.CreateIndex(
                name: "IX_Spots_Code",
                table: "Spots",
                column: "Code",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AuditResults is dropped first because it references ScheduleItems, and each later
            // drop likewise removes a referencing table before the tables it points at.
            migrationBuilder.DropTable(
                name: "AuditResults");

            migrationBuilder.DropTable(
                name: "Segments");

            // Settings has no foreign keys, so its place in this sequence is free.
            migrationBuilder.DropTable(
                name: "Settings");

            // ScheduleItems is dropped before AudioInputs, ImportBatches and Spots, the three
            // tables it references.
            migrationBuilder.DropTable(
                name: "ScheduleItems");

            migrationBuilder.DropTable(
                name: "AudioInputs");

            migrationBuilder.DropTable(
                name: "ImportBatches");

            migrationBuilder.DropTable(
                name: "Spots");
        }
    }
}
