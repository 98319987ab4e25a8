/*
 * Describes the whole EF Core model as it stands after the TranscricaoContinua migration; EF uses
 * it as that migration's target model, and it is never run against the database. Entities are
 * named by string, so this description does not depend on the current entity classes. Each
 * entity's columns, keys and indexes come first. A second pass wires up the foreign keys and their
 * delete rules, and a last pass declares the inverse navigations. Together the delete rules decide
 * what removing an AudioInput does: its segments and transcript segments cascade, while any spot
 * or schedule item that refers to it blocks the delete.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using JaltaBex.Data;

#nullable disable

namespace JaltaBex.Data.Migrations
{
    [DbContext(typeof(AuditorDbContext))]
    [Migration("20261015120516_TranscricaoContinua")]
    partial class TranscricaoContinua
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core version that produced this model.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.13");

            modelBuilder.Entity("JaltaBex.Core.Entities.AppSettings", b =>
                {
                    // Unlike every other key here, Id has no ValueGeneratedOnAdd, so settings rows
                    // must get their Id from the application rather than from the database.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AutoTranscribe")
                        .HasColumnType("INTEGER");

                    // A plain bool with no model default, so EF always writes its value. The false
                    // default in the migration only fills rows that existed before the column was
                    // added.
                    b.Property<bool>("ContinuousTranscription")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DefaultBitrateKbps")
                        .HasColumnType("INTEGER");

                    // Required and capped at 10 characters. The cap belongs to the model; SQLite's
                    // TEXT type does not enforce it.
                    b.Property<string>("DefaultChannelMode")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<int>("DefaultSampleRate")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskAlertGb")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExportsRoot")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RecordingsRoot")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("RetentionDays")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SpotsRoot")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ValueGeneratedOnAdd together with HasDefaultValue means that an insert which
                    // leaves TranscriptionModel null omits the column, and the database fills in
                    // "base".
                    b.Property<string>("TranscriptionModel")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("base");

                    b.HasKey("Id");

                    // The entity is AppSettings, but its table is Settings, the table the
                    // migration alters.
                    b.ToTable("Settings");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.AudioInput", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("BitrateKbps")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ChannelMode")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<bool>("ContinuousTranscription")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeviceId")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("DeviceName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("FolderName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int>("SampleRate")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    // Same default pattern as TranscriptionModel: a null SourceType on insert
                    // becomes "Capture" in the database.
                    b.Property<string>("SourceType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Capture");

                    b.HasKey("Id");

                    // FolderName is unique across all inputs, so inserting a second input with the
                    // same folder name fails.
                    b.HasIndex("FolderName")
                        .IsUnique();

                    b.ToTable("AudioInputs");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.AuditResult", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AuditedUtc")
                        .HasColumnType("TEXT");

                    // Confidence, Coverage, DetectedUtc and OffsetSeconds are nullable, so a
                    // result can be saved without them. RecordedFraction and Status must always
                    // have a value.
                    b.Property<double?>("Confidence")
                        .HasColumnType("REAL");

                    b.Property<double?>("Coverage")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("DetectedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<double?>("OffsetSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("RecordedFraction")
                        .HasColumnType("REAL");

                    b.Property<long>("ScheduleItemId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    // TranscribedUtc and Transcript are both optional. Transcript allows up to
                    // 20000 characters, compared with 2000 for one TranscriptSegment's Text.
                    b.Property<DateTime?>("TranscribedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Transcript")
                        .HasMaxLength(20000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The unique index makes the ScheduleItem–AuditResult link one-to-one, so a
                    // second result for the same schedule item is rejected.
                    b.HasIndex("ScheduleItemId")
                        .IsUnique();

                    b.ToTable("AuditResults");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.ImportBatch", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ImportedUtc")
                        .HasColumnType("TEXT");

                    // Plain per-batch counters with no relationships of their own. Schedule items
                    // may point back to a batch through ImportBatchId.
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

            modelBuilder.Entity("JaltaBex.Core.Entities.ScheduleItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AudioInputId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // Nullable so that an item can exist without a batch. The SetNull delete rule
                    // below depends on this.
                    b.Property<int?>("ImportBatchId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ScheduledUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<int>("SpotId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ToleranceSeconds")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ImportBatchId");

                    b.HasIndex("SpotId");

                    // This index serves time-range lookups for one input. The unique index below
                    // stops the same spot being scheduled twice at the same instant on one input:
                    // a second row with equal AudioInputId, SpotId and ScheduledUtc fails on
                    // insert.
                    b.HasIndex("AudioInputId", "ScheduledUtc");

                    b.HasIndex("AudioInputId", "SpotId", "ScheduledUtc")
                        .IsUnique();

                    b.ToTable("ScheduleItems");
                });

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
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long>("SizeBytes")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("StartUtc")
                        .HasColumnType("TEXT");

                    // Status and Transcription are separate string states, each capped at 10
                    // characters.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    // "Pending" is the default both here and in the column DEFAULT that the
                    // migration adds, so a null Transcription on insert ends up as "Pending".
                    b.Property<string>("Transcription")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Pending");

                    b.HasKey("Id");

                    b.HasIndex("AudioInputId", "StartUtc");

                    // Matches IX_Segments_Transcription_StartUtc, which the migration creates.
                    b.HasIndex("Transcription", "StartUtc");

                    b.ToTable("Segments");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.Spot", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Advertiser")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AudioInputId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("DurationSeconds")
                        .HasColumnType("REAL");

                    b.Property<string>("FileHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalFileName")
                        .IsRequired()
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Spot codes are unique per audio input, not across all inputs: the same Code
                    // may appear once on each input.
                    b.HasIndex("AudioInputId", "Code")
                        .IsUnique();

                    b.ToTable("Spots");
                });

            // The TranscriptSearch FTS5 table and its triggers are created by raw SQL in the
            // migration and have no entity here, so they sit outside this model.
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

                    // Matches the 2000-character cap on Text in the migration.
                    b.Property<string>("Text")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Same two indexes as the migration: StartUtc alone, and AudioInputId with
                    // StartUtc.
                    b.HasIndex("StartUtc");

                    b.HasIndex("AudioInputId", "StartUtc");

                    b.ToTable("TranscriptSegments");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.AuditResult", b =>
                {
                    // With Restrict, a schedule item that still has a result cannot be deleted
                    // until that result is removed.
                    b.HasOne("JaltaBex.Core.Entities.ScheduleItem", "ScheduleItem")
                        .WithOne("Result")
                        .HasForeignKey("JaltaBex.Core.Entities.AuditResult", "ScheduleItemId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("ScheduleItem");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.ScheduleItem", b =>
                {
                    // An audio input that any schedule item refers to cannot be deleted.
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany()
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting an import batch keeps its schedule items and sets their
                    // ImportBatchId to null instead of deleting them.
                    b.HasOne("JaltaBex.Core.Entities.ImportBatch", "ImportBatch")
                        .WithMany()
                        .HasForeignKey("ImportBatchId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // WithMany("ScheduleItems") pairs with the Spot.ScheduleItems navigation
                    // declared at the end. A spot that still has schedule items cannot be deleted.
                    b.HasOne("JaltaBex.Core.Entities.Spot", "Spot")
                        .WithMany("ScheduleItems")
                        .HasForeignKey("SpotId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("AudioInput");

                    b.Navigation("ImportBatch");

                    b.Navigation("Spot");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.Segment", b =>
                {
                    // Deleting an audio input deletes its segments too, but only once no Restrict
                    // rule on spots or schedule items blocks the delete.
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany("Segments")
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("AudioInput");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.Spot", b =>
                {
                    // Spots also hold their input with Restrict, so an input that has spots cannot
                    // be deleted.
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany()
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("AudioInput");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.TranscriptSegment", b =>
                {
                    // Cascades like Segment, but WithMany() names no collection on AudioInput, so
                    // transcript segments can be reached only from this side.
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany()
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("AudioInput");
                });

            // These last blocks only declare the inverse navigations (Segments, Result,
            // ScheduleItems) of the relationships configured above.
            modelBuilder.Entity("JaltaBex.Core.Entities.AudioInput", b =>
                {
                    b.Navigation("Segments");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.ScheduleItem", b =>
                {
                    b.Navigation("Result");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.Spot", b =>
                {
                    b.Navigation("ScheduleItems");
                });
#pragma warning restore 612, 618
        }
    }
}
