using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JaltaBex.Data.Migrations
{
    /// <summary>
    /// Adds AudioInputs.SourceType, which TranscricaoContinua's target model already holds but its Up does not add.
    /// </summary>
    public partial class TipoDeFonte : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "SourceType",
                table: "AudioInputs",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "Capture");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "SourceType",
                table: "AudioInputs");
        }
    }
}
