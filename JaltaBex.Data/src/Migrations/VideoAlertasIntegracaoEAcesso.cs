/*
 * Adds video, alerting, integration, access-control and integrity structures to the schema. It
 * first adds columns to six existing tables, giving existing rows the stated defaults or NULL. It
 * then creates the new tables, each principal table before the tables whose foreign keys point at
 * it, and adds their indexes last. Down drops every new table with dependents first, which also
 * removes their indexes, and then removes the added columns. The data in those columns is lost.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JaltaBex.Data.Migrations
{
    /// <summary>
    /// Everything the model holds beyond RelatorioAutomatico: video segments and capture settings, failure alerts, the integration API, access control, integrity anchors and hashes, open schedules and live-read spots.
    /// </summary>
    public partial class VideoAlertasIntegracaoEAcesso : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MediaInfo is nullable, so stream sources already stored get NULL.
            migrationBuilder.AddColumn<string>(
                name: "MediaInfo",
                table: "StreamSources",
                type: "TEXT",
                maxLength: 300,
                nullable: true);

            // Every existing stream source starts with MediaKind Unknown.
            migrationBuilder.AddColumn<string>(
                name: "MediaKind",
                table: "StreamSources",
                type: "TEXT",
                maxLength: 12,
                nullable: false,
                defaultValue: "Unknown");

            // Non-null columns added to a table that already has rows need a default, so every
            // existing StreamSources row takes 720 here and 360 in YouTubeQuality below.
            migrationBuilder.AddColumn<int>(
                name: "VideoQuality",
                table: "StreamSources",
                type: "INTEGER",
                nullable: false,
                defaultValue: 720);

            migrationBuilder.AddColumn<int>(
                name: "YouTubeQuality",
                table: "StreamSources",
                type: "INTEGER",
                nullable: false,
                defaultValue: 360);

            // Spots that existed before live reads were all recorded spots.
            migrationBuilder.AddColumn<string>(
                name: "Kind",
                table: "Spots",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "Recorded");

            // LiveReadItems and Script are nullable, so spots already stored, all marked Recorded
            // above, get NULL in both.
            migrationBuilder.AddColumn<string>(
                name: "LiveReadItems",
                table: "Spots",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Script",
                table: "Spots",
                type: "TEXT",
                maxLength: 8000,
                nullable: true);

            // The Settings rows already present take a VideoRetentionDays of 30.
            migrationBuilder.AddColumn<int>(
                name: "VideoRetentionDays",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 30);

            // ChainHash and Sha256 are nullable, so segments recorded before this step keep NULL
            // in both. The migration computes no hash for them.
            migrationBuilder.AddColumn<string>(
                name: "ChainHash",
                table: "Segments",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Sha256",
                table: "Segments",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // DetectedEndUtc is nullable, so audit results written earlier have no value here.
            migrationBuilder.AddColumn<DateTime>(
                name: "DetectedEndUtc",
                table: "AuditResults",
                type: "TEXT",
                nullable: true);

            // Each existing input starts with AlertBlack, AlertFrozen and AlertNoImage all false.
            migrationBuilder.AddColumn<bool>(
                name: "AlertBlack",
                table: "AudioInputs",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "AlertFrozen",
                table: "AudioInputs",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "AlertNoImage",
                table: "AudioInputs",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // CaptureAudioDevice and VideoDevice are nullable, so existing inputs get NULL in
            // both.
            migrationBuilder.AddColumn<string>(
                name: "CaptureAudioDevice",
                table: "AudioInputs",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Inputs that existed before this step stay active, as a new AudioInput starts.
            migrationBuilder.AddColumn<bool>(
                name: "IsActive",
                table: "AudioInputs",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<string>(
                name: "VideoDevice",
                table: "AudioInputs",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Every existing input takes the VideoMode Faithful.
            migrationBuilder.AddColumn<string>(
                name: "VideoMode",
                table: "AudioInputs",
                type: "TEXT",
                maxLength: 12,
                nullable: false,
                defaultValue: "Faithful");

            // AccessEvents has no foreign key, so UserId is not checked against Users and keeps
            // its value after that user is deleted. Login is stored as its own text alongside it.
            migrationBuilder.CreateTable(
                name: "AccessEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    WhenUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Login = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Detail = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccessEvents", x => x.Id);
                });

            // AccessSettings declares Id without the Autoincrement annotation. Its three
            // recovery-code columns are required and have no default, so any inserted row must
            // supply them.
            migrationBuilder.CreateTable(
                name: "AccessSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    LoginEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AutoLockMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    RecoveryCodeHash = table.Column<string>(type: "TEXT", nullable: false),
                    RecoveryCodeSalt = table.Column<string>(type: "TEXT", nullable: false),
                    RecoveryCodeIterations = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccessSettings", x => x.Id);
                });

            // AudioInputId is nullable, so an alert event can exist with no input at all, either
            // from the start or after the SetNull key below clears it.
            migrationBuilder.CreateTable(
                name: "AlertEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    AudioInputId = table.Column<int>(type: "INTEGER", nullable: true),
                    StartedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AlertedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EndNote = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    LastReminderUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertEvents", x => x.Id);
                    // SetNull: deleting an input keeps its alert events and clears their
                    // AudioInputId. Because AlertMessages cascades only from AlertEvents, the
                    // messages of those events survive as well.
                    table.ForeignKey(
                        name: "FK_AlertEvents_AudioInputs_AudioInputId",
                        column: x => x.AudioInputId,
                        principalTable: "AudioInputs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // The primary key is AudioInputId itself, so each input has at most one AlertInputs
            // row.
            migrationBuilder.CreateTable(
                name: "AlertInputs",
                columns: table => new
                {
                    AudioInputId = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertInputs", x => x.AudioInputId);
                    // Cascade: deleting an input removes its AlertInputs row, and through the key
                    // from AlertQuietSlots, that row's quiet slots too.
                    table.ForeignKey(
                        name: "FK_AlertInputs_AudioInputs_AudioInputId",
                        column: x => x.AudioInputId,
                        principalTable: "AudioInputs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AlertSettings declares Id without the Autoincrement annotation. Its names and phones
            // are required, though an empty string satisfies NOT NULL.
            migrationBuilder.CreateTable(
                name: "AlertSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name1 = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Phone1 = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name2 = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Phone2 = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    NoSignalToleranceSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    NotifyRecovery = table.Column<bool>(type: "INTEGER", nullable: false),
                    RepeatMinutes = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertSettings", x => x.Id);
                });

            // Hash is covered by the unique index created further down. Revocation is recorded in
            // RevokedUtc rather than by deleting the row.
            migrationBuilder.CreateTable(
                name: "ApiKeys",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastUsedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RevokedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiKeys", x => x.Id);
                });

            // IntegrationLogs has no foreign keys and is indexed only on WhenUtc.
            migrationBuilder.CreateTable(
                name: "IntegrationLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WhenUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Origin = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Action = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Ip = table.Column<string>(type: "TEXT", maxLength: 45, nullable: true),
                    StatusCode = table.Column<int>(type: "INTEGER", nullable: false),
                    Success = table.Column<bool>(type: "INTEGER", nullable: false),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    DurationMs = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IntegrationLogs", x => x.Id);
                });

            // IntegrationSettings declares Id without the Autoincrement annotation. The
            // certificate path and import folder are required, while the certificate password is
            // nullable.
            migrationBuilder.CreateTable(
                name: "IntegrationSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    ApiEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomCertificatePath = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    ProtectedCertificatePassword = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    FolderEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ImportFolder = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IntegrationSettings", x => x.Id);
                });

            // The unique index on Day below allows at most one anchor per day. The sending,
            // receipt and timestamp columns are all nullable, so an anchor can be stored before
            // any of them is filled.
            migrationBuilder.CreateTable(
                name: "IntegrityAnchors",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Day = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Root = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Detail = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SentUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ServerReceivedUtc = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    Receipt = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    Timestamp = table.Column<string>(type: "TEXT", nullable: true),
                    TimestampAuthority = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TimestampError = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IntegrityAnchors", x => x.Id);
                });

            // OpenSchedules describes a spot over a range of days, with an optional time window
            // and an optional daily minimum.
            migrationBuilder.CreateTable(
                name: "OpenSchedules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SpotId = table.Column<int>(type: "INTEGER", nullable: false),
                    FromDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ToDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    WindowStart = table.Column<TimeOnly>(type: "TEXT", nullable: true),
                    WindowEnd = table.Column<TimeOnly>(type: "TEXT", nullable: true),
                    MinPerDay = table.Column<int>(type: "INTEGER", nullable: true),
                    ScannedUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MinimumCheckedDay = table.Column<DateOnly>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpenSchedules", x => x.Id);
                    // Cascade: deleting a spot deletes its open schedules. This differs from
                    // ScheduleItems, whose Restrict key blocks deleting a spot that still has
                    // schedule items.
                    table.ForeignKey(
                        name: "FK_OpenSchedules_Spots_SpotId",
                        column: x => x.SpotId,
                        principalTable: "Spots",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Roles is created before RolePermissions and Users, which both reference its Id.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    IsBuiltIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsAdmin = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            // VideoSegments has the same shape as Segments, but with Sha256 and ChainHash present
            // from the start.
            migrationBuilder.CreateTable(
                name: "VideoSegments",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AudioInputId = table.Column<int>(type: "INTEGER", nullable: false),
                    StartUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RelativePath = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ChainHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VideoSegments", x => x.Id);
                    // Cascade: deleting an input deletes its video segments, as the first
                    // migration declares for audio segments.
                    table.ForeignKey(
                        name: "FK_VideoSegments_AudioInputs_AudioInputId",
                        column: x => x.AudioInputId,
                        principalTable: "AudioInputs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AlertMessages is created after AlertEvents because each message references one
            // event.
            migrationBuilder.CreateTable(
                name: "AlertMessages",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AlertEventId = table.Column<long>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    RecipientName = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Text = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    SentUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    StatusUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ProviderId = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    ProviderDescription = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Carrier = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertMessages", x => x.Id);
                    // Cascade: deleting an alert event deletes all of its messages.
                    table.ForeignKey(
                        name: "FK_AlertMessages_AlertEvents_AlertEventId",
                        column: x => x.AlertEventId,
                        principalTable: "AlertEvents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AlertQuietSlots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AudioInputId = table.Column<int>(type: "INTEGER", nullable: false),
                    Days = table.Column<int>(type: "INTEGER", nullable: false),
                    Start = table.Column<TimeOnly>(type: "TEXT", nullable: false),
                    End = table.Column<TimeOnly>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertQuietSlots", x => x.Id);
                    // This key points at AlertInputs.AudioInputId, not at AudioInputs. A quiet
                    // slot can therefore only be stored for an input that has an AlertInputs row,
                    // and it is removed when that row is removed.
                    table.ForeignKey(
                        name: "FK_AlertQuietSlots_AlertInputs_AudioInputId",
                        column: x => x.AudioInputId,
                        principalTable: "AlertInputs",
                        principalColumn: "AudioInputId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RolePermissions",
                columns: table => new
                {
                    RoleId = table.Column<int>(type: "INTEGER", nullable: false),
                    Permission = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false)
                },
                constraints: table =>
                {
                    // The composite key on RoleId and Permission stores each permission once per
                    // role, so adding the same permission to a role twice fails.
                    table.PrimaryKey("PK_RolePermissions", x => new { x.RoleId, x.Permission });
                    // Cascade: deleting a role deletes its permission rows.
                    table.ForeignKey(
                        name: "FK_RolePermissions_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Login = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    LoginKey = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    PasswordSalt = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    PasswordIterations = table.Column<int>(type: "INTEGER", nullable: false),
                    RoleId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "INTEGER", nullable: false),
                    FailedAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                    LockedUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastLoginUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Theme = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                    // Restrict: a role still assigned to any user cannot be deleted. A role with
                    // no users can be deleted, and its permissions cascade away with it.
                    table.ForeignKey(
                        name: "FK_Users_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // AccessEvents, AlertEvents and IntegrationLogs each get a non-unique index on their
            // time column, so ranging or ordering by time can use an index.
            migrationBuilder.CreateIndex(
                name: "IX_AccessEvents_WhenUtc",
                table: "AccessEvents",
                column: "WhenUtc");

            migrationBuilder.CreateIndex(
                name: "IX_AlertEvents_AudioInputId",
                table: "AlertEvents",
                column: "AudioInputId");

            migrationBuilder.CreateIndex(
                name: "IX_AlertEvents_StartedUtc",
                table: "AlertEvents",
                column: "StartedUtc");

            migrationBuilder.CreateIndex(
                name: "IX_AlertMessages_AlertEventId",
                table: "AlertMessages",
                column: "AlertEventId");

            // This index leads with Status and then CreatedUtc, so picking the messages in one
            // status, ordered or ranged by creation time, can seek on it.
            migrationBuilder.CreateIndex(
                name: "IX_AlertMessages_Status_CreatedUtc",
                table: "AlertMessages",
                columns: new[] { "Status", "CreatedUtc" });

            // The foreign-key columns of AlertQuietSlots and AlertMessages are indexed, so a
            // cascading delete from the parent finds the child rows without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_AlertQuietSlots_AudioInputId",
                table: "AlertQuietSlots",
                column: "AudioInputId");

            // Unique over Hash, so two keys with the same hash cannot both be stored, and a lookup
            // by hash matches at most one row.
            migrationBuilder.CreateIndex(
                name: "IX_ApiKeys_Hash",
                table: "ApiKeys",
                column: "Hash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_IntegrationLogs_WhenUtc",
                table: "IntegrationLogs",
                column: "WhenUtc");

            // Unique over Day, so inserting a second anchor for a day that already has one fails.
            migrationBuilder.CreateIndex(
                name: "IX_IntegrityAnchors_Day",
                table: "IntegrityAnchors",
                column: "Day",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OpenSchedules_SpotId",
                table: "OpenSchedules",
                column: "SpotId");

            // Unique over Name under SQLite's default binary collation, so Admin and admin are
            // both accepted as distinct names.
            migrationBuilder.CreateIndex(
                name: "IX_Roles_Name",
                table: "Roles",
                column: "Name",
                unique: true);

            // Uniqueness is enforced on LoginKey, not on Login, so whatever value is written to
            // LoginKey decides which users collide.
            migrationBuilder.CreateIndex(
                name: "IX_Users_LoginKey",
                table: "Users",
                column: "LoginKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Users_RoleId",
                table: "Users",
                column: "RoleId");

            // This index has the same shape as the one the first migration puts on Segments:
            // filtering by input and ranging by StartUtc.
            migrationBuilder.CreateIndex(
                name: "IX_VideoSegments_AudioInputId_StartUtc",
                table: "VideoSegments",
                columns: new[] { "AudioInputId", "StartUtc" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AccessEvents and AccessSettings have no foreign keys, so dropping them first does
            // not depend on any other table.
            migrationBuilder.DropTable(
                name: "AccessEvents");

            migrationBuilder.DropTable(
                name: "AccessSettings");

            // AlertMessages and AlertQuietSlots are dropped before AlertEvents and AlertInputs,
            // the tables they reference.
            migrationBuilder.DropTable(
                name: "AlertMessages");

            migrationBuilder.DropTable(
                name: "AlertQuietSlots");

            migrationBuilder.DropTable(
                name: "AlertSettings");

            migrationBuilder.DropTable(
                name: "ApiKeys");

            migrationBuilder.DropTable(
                name: "IntegrationLogs");

            migrationBuilder.DropTable(
                name: "IntegrationSettings");

            migrationBuilder.DropTable(
                name: "IntegrityAnchors");

            migrationBuilder.DropTable(
                name: "OpenSchedules");

            // RolePermissions and Users are dropped before Roles, which both of them reference.
            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "VideoSegments");

            // AlertEvents and AlertInputs go only after their dependents are gone. Each still
            // references AudioInputs, which survives Down.
            migrationBuilder.DropTable(
                name: "AlertEvents");

            migrationBuilder.DropTable(
                name: "AlertInputs");

            migrationBuilder.DropTable(
                name: "Roles");

            // Column removal starts only after every new table is gone. From here on, Down
            // discards the values held in the added columns.
            migrationBuilder.DropColumn(
                name: "MediaInfo",
                table: "StreamSources");

            migrationBuilder.DropColumn(
                name: "MediaKind",
                table: "StreamSources");

            migrationBuilder.DropColumn(
                name: "VideoQuality",
                table: "StreamSources");

            migrationBuilder.DropColumn(
                name: "YouTubeQuality",
                table: "StreamSources");

            // A spot added as a live read keeps its row but loses Kind, Script and LiveReadItems,
            // so it can no longer be told apart from a recorded spot.
            migrationBuilder.DropColumn(
                name: "Kind",
                table: "Spots");

            migrationBuilder.DropColumn(
                name: "LiveReadItems",
                table: "Spots");

            migrationBuilder.DropColumn(
                name: "Script",
                table: "Spots");

            migrationBuilder.DropColumn(
                name: "VideoRetentionDays",
                table: "Settings");

            // Dropping the hash columns discards every Sha256 and ChainHash stored for audio
            // segments.
            migrationBuilder.DropColumn(
                name: "ChainHash",
                table: "Segments");

            migrationBuilder.DropColumn(
                name: "Sha256",
                table: "Segments");

            migrationBuilder.DropColumn(
                name: "DetectedEndUtc",
                table: "AuditResults");

            migrationBuilder.DropColumn(
                name: "AlertBlack",
                table: "AudioInputs");

            migrationBuilder.DropColumn(
                name: "AlertFrozen",
                table: "AudioInputs");

            migrationBuilder.DropColumn(
                name: "AlertNoImage",
                table: "AudioInputs");

            migrationBuilder.DropColumn(
                name: "CaptureAudioDevice",
                table: "AudioInputs");

            // Dropping IsActive discards each input's active flag, together with the alert, device
            // and video-mode values dropped around it.
            migrationBuilder.DropColumn(
                name: "IsActive",
                table: "AudioInputs");

            migrationBuilder.DropColumn(
                name: "VideoDevice",
                table: "AudioInputs");

            migrationBuilder.DropColumn(
                name: "VideoMode",
                table: "AudioInputs");
        }
    }
}
