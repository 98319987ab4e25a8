/*
 * Adds four columns to the ReportPublish table and records the full Entity Framework Core model as
 * it stands afterwards. Up adds a non-null boolean flag that defaults to false, a nullable
 * date-time, a nullable error text limited to 500 characters in the model, and a non-null time of
 * day that defaults to 23:59:00. Down drops the same four columns. BuildTargetModel describes
 * every entity, key, index and delete rule after Up has run, and the four new properties appear
 * there on ReportPublishSettings. Up, Down and the target model must agree: a column changed in
 * one but not in the others leaves the database and the model describing different schemas.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using JaltaBex.Data;

#nullable disable

namespace JaltaBex.Data.Migrations
{
    /// <summary>
    /// The context type ties this migration to AuditorDbContext. The migration id string sets the
    /// order in which migrations run and is the value recorded once the migration is applied, so
    /// changing it makes an already-migrated database treat this migration as new.
    /// </summary>
    [DbContext(typeof(AuditorDbContext))]
    [Migration("20261016014727_RelatorioAutomatico")]
    public class RelatorioAutomatico : Migration
    {
        /// <summary>
        /// Only adds columns and creates no table or index, so rows already in ReportPublish stay
        /// in place and get the column defaults below.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-null column added to a table that already has rows needs a value to fill those
            // rows. Each existing row gets false, stored as 0 in the INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "AutoEnabled",
                table: "ReportPublish",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The column is nullable, so existing rows get NULL and no default is needed. The
            // DateTime is stored as text with no offset, so the stored value does not record
            // whether it was local or UTC time.
            migrationBuilder.AddColumn<DateTime>(
                name: "AutoLastCycleEndLocal",
                table: "ReportPublish",
                type: "TEXT",
                nullable: true);

            // The 500 limit is model metadata: a TEXT column does not enforce a length, so the
            // limit holds only where the application checks it before saving.
            migrationBuilder.AddColumn<string>(
                name: "AutoLastError",
                table: "ReportPublish",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            // Existing rows get 23:59:00. This database default only fills rows present at
            // migration time and inserts that omit the column. The model entry for AutoTime
            // further down has no default, so an EF insert writes whatever the property holds; a
            // new entity whose AutoTime was never set is written as 00:00:00.
            migrationBuilder.AddColumn<TimeOnly>(
                name: "AutoTime",
                table: "ReportPublish",
                type: "TEXT",
                nullable: false,
                defaultValue: new TimeOnly(23, 59, 0));
        }

        /// <summary>
        /// Reverses Up column by column. The values held in these four columns are lost on
        /// rollback. Applying Up again refills them with false, NULL, NULL and 23:59:00, not with
        /// the earlier values.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropColumn names the same table and column as its AddColumn in Up, so the pair
            // must be edited together.
            migrationBuilder.DropColumn(
                name: "AutoEnabled",
                table: "ReportPublish");

            migrationBuilder.DropColumn(
                name: "AutoLastCycleEndLocal",
                table: "ReportPublish");

            migrationBuilder.DropColumn(
                name: "AutoLastError",
                table: "ReportPublish");

            migrationBuilder.DropColumn(
                name: "AutoTime",
                table: "ReportPublish");
        }

        /// <summary>
        /// Builds the complete model as it is once Up has run, not just the four new columns. It
        /// must describe the same ReportPublish shape that Up produces, or the recorded model and
        /// the real table disagree.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.13");

            // The AppSettings entity maps to a table named Settings, not to a table named after
            // the entity.
            modelBuilder.Entity("JaltaBex.Core.Entities.AppSettings", b =>
                {
                    // Unlike most keys in this model, Id is not marked ValueGeneratedOnAdd, so the
                    // code that inserts a row must supply the key itself.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AutoTranscribe")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("BackupEnabled")
                        .HasColumnType("INTEGER");

                    // ValueGeneratedOnAdd combined with HasDefaultValue means that when the
                    // property is null at insert, EF leaves the column out of the INSERT and the
                    // database default fills it. An explicit value is written as given.
                    b.Property<string>("BackupRoot")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(500)
                        .HasDefaultValue("");

                    b.Property<TimeOnly>("BackupTime")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ContinuousTranscription")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DefaultBitrateKbps")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DefaultChannelMode")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(10);

                    b.Property<int>("DefaultSampleRate")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskAlertGb")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExportsRoot")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputDeviceId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(300);

                    b.Property<string>("OutputDeviceName")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<string>("RecordingsRoot")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("RetentionDays")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SpotsRoot")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Follows the same pattern as BackupRoot: a null value at insert becomes
                    // "base", and anything else is stored as given, up to 20 characters in the
                    // model.
                    b.Property<string>("TranscriptionModel")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(20)
                        .HasDefaultValue("base");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // Audio inputs are the principal for slots, segments, spots, schedule items and
            // transcript segments in the relationship section below.
            modelBuilder.Entity("JaltaBex.Core.Entities.AudioInput", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("BitrateKbps")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ChannelMode")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(10);

                    b.Property<bool>("ContinuousTranscription")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeviceId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(300);

                    b.Property<string>("DeviceName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<string>("FolderName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    // A null RecordingMode at insert becomes "Always" through the database
                    // default. SourceType below works the same way with "Capture".
                    b.Property<string>("RecordingMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(10)
                        .HasDefaultValue("Always");

                    b.Property<int>("SampleRate")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SourceType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(10)
                        .HasDefaultValue("Capture");

                    // The nullable key makes the stream-source link optional: an input with a null
                    // StreamSourceId has no stream source.
                    b.Property<int?>("StreamSourceId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The unique index stops two inputs from sharing a FolderName. Saving a second
                    // input with an existing folder name fails with a constraint error when
                    // SaveChanges runs.
                    b.HasIndex("FolderName")
                        .IsUnique();

                    b.HasIndex("StreamSourceId");

                    b.ToTable("AudioInputs");
                });

            // Uses a long key, as ScheduleItem, Segment and TranscriptSegment do; the other
            // entities use int keys.
            modelBuilder.Entity("JaltaBex.Core.Entities.AuditResult", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AuditedUtc")
                        .HasColumnType("TEXT");

                    // Confidence, Coverage, OffsetSeconds and DetectedUtc are nullable, so a
                    // result can be stored without them. RecordedFraction is required.
                    b.Property<double?>("Confidence")
                        .HasColumnType("REAL");

                    b.Property<double?>("Coverage")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("DetectedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .HasColumnType("TEXT")
                        .HasMaxLength(500);

                    b.Property<double?>("OffsetSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("RecordedFraction")
                        .HasColumnType("REAL");

                    b.Property<long>("ScheduleItemId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(12);

                    b.Property<DateTime?>("TranscribedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Transcript")
                        .HasColumnType("TEXT")
                        .HasMaxLength(20000);

                    b.HasKey("Id");

                    // The unique index on ScheduleItemId makes the relationship one-to-one:
                    // inserting a second result for the same schedule item is rejected by the
                    // database.
                    b.HasIndex("ScheduleItemId")
                        .IsUnique();

                    b.ToTable("AuditResults");
                });

            // Holds per-import counts as plain integers; ScheduleItem points back here through the
            // nullable ImportBatchId.
            modelBuilder.Entity("JaltaBex.Core.Entities.ImportBatch", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(260);

                    b.Property<DateTime>("ImportedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("ScheduleCreated")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ScheduleSkipped")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SpotsCreated")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SpotsUpdated")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ImportBatches");
                });

            // Start and End are TimeOnly values stored as text, and Days is a plain integer;
            // nothing here checks that Start precedes End.
            modelBuilder.Entity("JaltaBex.Core.Entities.RecordingSlot", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AudioInputId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Days")
                        .HasColumnType("INTEGER");

                    b.Property<TimeOnly>("End")
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<TimeOnly>("Start")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AudioInputId");

                    // Passing a null schema maps the entity to the provider's default schema under
                    // the given table name.
                    b.ToTable("RecordingSlots", (string)null);
                });

            // The entity behind the ReportPublish table. Its four Auto properties are the columns
            // Up adds and must keep the same types, nullability and length limit.
            modelBuilder.Entity("JaltaBex.Core.Entities.ReportPublishSettings", b =>
                {
                    // Like AppSettings, the key is not value-generated, so the inserting code sets
                    // Id.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AutoEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("AutoLastCycleEndLocal")
                        .HasColumnType("TEXT");

                    b.Property<string>("AutoLastError")
                        .HasColumnType("TEXT")
                        .HasMaxLength(500);

                    // Has no HasDefaultValue here, unlike the column added in Up, so EF always
                    // sends the property value on insert and the 23:59:00 database default does
                    // not apply to rows saved through EF.
                    b.Property<TimeOnly>("AutoTime")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Host")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(255);

                    b.Property<string>("LastPublishUrl")
                        .HasColumnType("TEXT")
                        .HasMaxLength(1000);

                    b.Property<DateTime?>("LastPublishUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Port")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProtectedPassword")
                        .HasColumnType("TEXT")
                        .HasMaxLength(2000);

                    b.Property<string>("Protocol")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(10);

                    b.Property<string>("RemoteFolder")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(500);

                    b.Property<int>("RetentionDays")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TrustedFingerprint")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<string>("Username")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<string>("WebBaseUrl")
                        .HasColumnType("TEXT")
                        .HasMaxLength(500);

                    b.HasKey("Id");

                    b.ToTable("ReportPublish", (string)null);
                });

            // Links a spot to an audio input at a scheduled time, with an optional import batch.
            modelBuilder.Entity("JaltaBex.Core.Entities.ScheduleItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AudioInputId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // Nullable so that deleting an import batch can clear this key instead of
                    // removing the schedule item; see the SetNull rule below.
                    b.Property<int?>("ImportBatchId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ScheduledUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(12);

                    b.Property<int>("SpotId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ToleranceSeconds")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ImportBatchId");

                    b.HasIndex("SpotId");

                    // The composite index serves lookups on one input together with a ScheduledUtc
                    // value or range.
                    b.HasIndex("AudioInputId", "ScheduledUtc");

                    // No two rows may share input, spot and scheduled time. For example, spot 5 on
                    // input 2 at 10:00 UTC can exist once; adding it again fails, while the same
                    // spot on input 3, or at 10:01, is allowed.
                    b.HasIndex("AudioInputId", "SpotId", "ScheduledUtc")
                        .IsUnique();

                    b.ToTable("ScheduleItems");
                });

            // Each Segment belongs to one audio input and is removed with it by cascade.
            modelBuilder.Entity("JaltaBex.Core.Entities.Segment", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AudioInputId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("EndUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("RelativePath")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(300);

                    b.Property<long>("SizeBytes")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("StartUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(10);

                    // A null Transcription at insert becomes "Pending" through the database
                    // default.
                    b.Property<string>("Transcription")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(10)
                        .HasDefaultValue("Pending");

                    b.HasKey("Id");

                    b.HasIndex("AudioInputId", "StartUtc");

                    // Indexed on Transcription then StartUtc, which serves queries that filter on
                    // a transcription value and range over start time.
                    b.HasIndex("Transcription", "StartUtc");

                    b.ToTable("Segments");
                });

            // Spots belong to one audio input, and schedule items refer to them.
            modelBuilder.Entity("JaltaBex.Core.Entities.Spot", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Advertiser")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<int>("AudioInputId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("DurationSeconds")
                        .HasColumnType("REAL");

                    b.Property<string>("FileHash")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(260);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<string>("OriginalFileName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(260);

                    b.HasKey("Id");

                    // Codes are unique per input, not globally: code "A1" may exist once on input
                    // 1 and once on input 2, but a second "A1" on input 1 is rejected.
                    b.HasIndex("AudioInputId", "Code")
                        .IsUnique();

                    b.ToTable("Spots");
                });

            // Stream sources are referenced by audio inputs through an optional key.
            modelBuilder.Entity("JaltaBex.Core.Entities.StreamSource", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("BufferSeconds")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastTestMessage")
                        .HasColumnType("TEXT")
                        .HasMaxLength(500);

                    b.Property<bool?>("LastTestOk")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LastTestUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<string>("ProtectedPassword")
                        .HasColumnType("TEXT")
                        .HasMaxLength(2000);

                    b.Property<string>("Url")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(1000);

                    b.Property<string>("Username")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.HasKey("Id");

                    // The unique index rejects a second stream source with the same Name.
                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("StreamSources", (string)null);
                });

            // Has two indexes: StartUtc alone for time lookups across all inputs, and AudioInputId
            // with StartUtc for one input.
            modelBuilder.Entity("JaltaBex.Core.Entities.TranscriptSegment", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AudioInputId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("EndUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(2000);

                    b.HasKey("Id");

                    b.HasIndex("StartUtc");

                    b.HasIndex("AudioInputId", "StartUtc");

                    b.ToTable("TranscriptSegments");
                });

            // Relationships start here. Restrict means deleting a stream source that any input
            // still references is refused; the input must first be cleared or repointed.
            modelBuilder.Entity("JaltaBex.Core.Entities.AudioInput", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.StreamSource", "StreamSource")
                        .WithMany()
                        .HasForeignKey("StreamSourceId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("StreamSource");
                });

            // A required one-to-one with Restrict: a schedule item that has an audit result cannot
            // be deleted until its result is removed.
            modelBuilder.Entity("JaltaBex.Core.Entities.AuditResult", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.ScheduleItem", "ScheduleItem")
                        .WithOne("Result")
                        .HasForeignKey("JaltaBex.Core.Entities.AuditResult", "ScheduleItemId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("ScheduleItem");
                });

            // The null navigation name means a slot has no property pointing back to its input,
            // while the input reaches its slots through RecordingSlots. Deleting an input deletes
            // its slots.
            modelBuilder.Entity("JaltaBex.Core.Entities.RecordingSlot", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", null)
                        .WithMany("RecordingSlots")
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Combines three delete rules. Deleting a referenced audio input or spot is refused,
            // while deleting the import batch keeps the schedule item.
            modelBuilder.Entity("JaltaBex.Core.Entities.ScheduleItem", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany()
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // With SetNull, deleting an import batch sets ImportBatchId to null on its
                    // schedule items instead of deleting them.
                    b.HasOne("JaltaBex.Core.Entities.ImportBatch", "ImportBatch")
                        .WithMany()
                        .HasForeignKey("ImportBatchId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("JaltaBex.Core.Entities.Spot", "Spot")
                        .WithMany("ScheduleItems")
                        .HasForeignKey("SpotId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("AudioInput");

                    b.Navigation("ImportBatch");

                    b.Navigation("Spot");
                });

            // Cascade: deleting an input deletes its segments.
            modelBuilder.Entity("JaltaBex.Core.Entities.Segment", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany("Segments")
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("AudioInput");
                });

            // Restrict: an input that still has spots cannot be deleted. For example, deleting an
            // input with slots, segments and transcript segments but no spots or schedule items
            // removes all of them; one remaining spot makes the whole delete fail.
            modelBuilder.Entity("JaltaBex.Core.Entities.Spot", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany()
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("AudioInput");
                });

            // Cascade, like segments and slots, so transcript segments go with their input.
            modelBuilder.Entity("JaltaBex.Core.Entities.TranscriptSegment", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany()
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("AudioInput");
                });

            // Registers the collection navigations on the principal side, matching the WithMany
            // names given in the relationships above.
            modelBuilder.Entity("JaltaBex.Core.Entities.AudioInput", b =>
                {
                    b.Navigation("RecordingSlots");

                    b.Navigation("Segments");
                });

            // Result is the inverse of AuditResult's one-to-one link.
            modelBuilder.Entity("JaltaBex.Core.Entities.ScheduleItem", b =>
                {
                    b.Navigation("Result");
                });

            // ScheduleItems is the inverse of ScheduleItem.Spot.
            modelBuilder.Entity("JaltaBex.Core.Entities.Spot", b =>
                {
                    b.Navigation("ScheduleItems");
                });
#pragma warning restore 612, 618
        }
    }
}
