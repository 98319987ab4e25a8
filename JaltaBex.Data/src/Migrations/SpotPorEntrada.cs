/*
 * Scopes spot codes per audio input: Up gives each spot an input, backfills it, and swaps the
 * unique code index for one on input plus code; Down undoes this.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JaltaBex.Data.Migrations
{
    /// <inheritdoc />
    public partial class SpotPorEntrada : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropped first so the same code may exist under different inputs.
            migrationBuilder.DropIndex(
                name: "IX_Spots_Code",
                table: "Spots");

            migrationBuilder.AddColumn<int>(
                name: "AudioInputId",
                table: "Spots",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Picks the input of the spot's earliest schedule item, else the lowest input id, else
            // 0; a spot scheduled on input 5 at 07:00 and input 3 at 08:00 gets 5.
            migrationBuilder.Sql(
                @"UPDATE Spots SET AudioInputId = COALESCE(
    (SELECT si.AudioInputId FROM ScheduleItems si WHERE si.SpotId = Spots.Id ORDER BY si.ScheduledUtc LIMIT 1),
    (SELECT MIN(Id) FROM AudioInputs),
    0);", suppressTransaction: false);
            // Zero remains only for an unscheduled spot when AudioInputs is empty.
            migrationBuilder.Sql("DELETE FROM Spots WHERE AudioInputId = 0;", suppressTransaction: false);

            migrationBuilder.CreateIndex(
                name: "IX_Spots_AudioInputId_Code",
                table: "Spots",
                columns: new[] { "AudioInputId", "Code" },
                unique: true);

            // Added after the backfill so remaining rows reference existing inputs.
            migrationBuilder.AddForeignKey(
                name: "FK_Spots_AudioInputs_AudioInputId",
                table: "Spots",
                column: "AudioInputId",
                principalTable: "AudioInputs",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Spots_AudioInputs_AudioInputId",
                table: "Spots");

            migrationBuilder.DropIndex(
                name: "IX_Spots_AudioInputId_Code",
                table: "Spots");

            migrationBuilder.DropColumn(
                name: "AudioInputId",
                table: "Spots");

            // Restoring this requires codes to be unique across all spots again.
            migrationBuilder.CreateIndex(
                name: "IX_Spots_Code",
                table: "Spots",
                column: "Code",
                unique: true);
        }
    }
}
