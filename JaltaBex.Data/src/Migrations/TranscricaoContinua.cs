/*
 * Adds continuous-transcription support to the SQLite schema: two on/off flags, a transcription
 * state on each segment, and a table of timed transcript text per audio input. It also adds a
 * full-text index over that text, which triggers keep in step with the table. Up first creates the
 * EF-managed columns, table and indexes. It then runs raw SQL for the FTS5 table and its triggers,
 * which need TranscriptSegments to exist already. Down undoes the steps in reverse order, so the
 * search objects go before the table they read from.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JaltaBex.Data.Migrations
{
    /// <inheritdoc />
    public partial class TranscricaoContinua : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing Settings rows have no value for this non-nullable column, so the default
            // fills them with false, stored as 0 in the INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "ContinuousTranscription",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Every existing segment starts as "Pending". The column keeps this DEFAULT, so later
            // inserts that leave it out get the same value. At 7 characters, "Pending" fits the
            // 10-character cap.
            migrationBuilder.AddColumn<string>(
                name: "Transcription",
                table: "Segments",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "Pending");

            migrationBuilder.AddColumn<bool>(
                name: "ContinuousTranscription",
                table: "AudioInputs",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Id uses AUTOINCREMENT, so a deleted id is never handed out again. That matters
            // because the search table below keys its rows on the same Id.
            migrationBuilder.CreateTable(
                name: "TranscriptSegments",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AudioInputId = table.Column<int>(type: "INTEGER", nullable: false),
                    StartUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TranscriptSegments", x => x.Id);
                    // Deleting an audio input removes its transcript rows, and each row removed
                    // this way also fires the delete trigger that clears it from the search index.
                    table.ForeignKey(
                        name: "FK_TranscriptSegments_AudioInputs_AudioInputId",
                        column: x => x.AudioInputId,
                        principalTable: "AudioInputs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lets lookups by transcription state read segments already ordered by StartUtc, for
            // example all Pending segments oldest first.
            migrationBuilder.CreateIndex(
                name: "IX_Segments_Transcription_StartUtc",
                table: "Segments",
                columns: new[] { "Transcription", "StartUtc" });

            // The composite index serves time ranges for one input, while the single StartUtc
            // index below serves time searches across all inputs.
            migrationBuilder.CreateIndex(
                name: "IX_TranscriptSegments_AudioInputId_StartUtc",
                table: "TranscriptSegments",
                columns: new[] { "AudioInputId", "StartUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_TranscriptSegments_StartUtc",
                table: "TranscriptSegments",
                column: "StartUtc");

            // FTS5 external-content table: it stores only the index and reads Text from
            // TranscriptSegments where rowid = Id, so it stays correct only while the three
            // triggers mirror every insert, delete and update. The 'delete' command must be given
            // the old text exactly as it was indexed, which is why the delete and update triggers
            // pass old.Text. The unicode61 tokenizer with remove_diacritics 2 folds accents, so a
            // search for "transcricao" also matches "transcrição".
            migrationBuilder.Sql("""
                CREATE VIRTUAL TABLE TranscriptSearch USING fts5(
                    Text,
                    content='TranscriptSegments',
                    content_rowid='Id',
                    tokenize='unicode61 remove_diacritics 2');

                CREATE TRIGGER TranscriptSegments_ai AFTER INSERT ON TranscriptSegments BEGIN
                    INSERT INTO TranscriptSearch(rowid, Text) VALUES (new.Id, new.Text);
                END;

                CREATE TRIGGER TranscriptSegments_ad AFTER DELETE ON TranscriptSegments BEGIN
                    INSERT INTO TranscriptSearch(TranscriptSearch, rowid, Text) VALUES ('delete', old.Id, old.Text);
                END;

                CREATE TRIGGER TranscriptSegments_au AFTER UPDATE ON TranscriptSegments BEGIN
                    INSERT INTO TranscriptSearch(TranscriptSearch, rowid, Text) VALUES ('delete', old.Id, old.Text);
                    INSERT INTO TranscriptSearch(rowid, Text) VALUES (new.Id, new.Text);
                END;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The triggers and the search table are dropped before their content table, so no
            // search table is left pointing at a table that no longer exists. IF EXISTS lets this
            // step run even when they are already gone.
            migrationBuilder.Sql("""
                DROP TRIGGER IF EXISTS TranscriptSegments_ai;
                DROP TRIGGER IF EXISTS TranscriptSegments_ad;
                DROP TRIGGER IF EXISTS TranscriptSegments_au;
                DROP TABLE IF EXISTS TranscriptSearch;
                """);

            // Dropping the table also drops its two indexes, so they need no DropIndex of their
            // own.
            migrationBuilder.DropTable(
                name: "TranscriptSegments");

            migrationBuilder.DropIndex(
                name: "IX_Segments_Transcription_StartUtc",
                table: "Segments");

            migrationBuilder.DropColumn(
                name: "ContinuousTranscription",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "Transcription",
                table: "Segments");

            migrationBuilder.DropColumn(
                name: "ContinuousTranscription",
                table: "AudioInputs");
        }
    }
}
