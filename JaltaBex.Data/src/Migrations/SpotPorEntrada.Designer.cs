using System;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JaltaBex.Data.Migrations
{
    [DbContext(typeof(AuditorDbContext))]
    [Migration("20261014162339_SpotPorEntrada")]
    partial class SpotPorEntrada
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.13");

            modelBuilder.Entity("JaltaBex.Core.Entities.AppSettings", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AutoTranscribe")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DefaultBitrateKbps")
                        .HasColumnType("INTEGER");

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

                    b.Property<string>("TranscriptionModel")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("base");

                    b.HasKey("Id");

                    b.ToTable("Settings", (string)null);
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

                    b.HasKey("Id");

                    b.HasIndex("FolderName")
                        .IsUnique();

                    b.ToTable("AudioInputs", (string)null);
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.AuditResult", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AuditedUtc")
                        .HasColumnType("TEXT");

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

                    b.Property<DateTime?>("TranscribedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Transcript")
                        .HasMaxLength(20000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ScheduleItemId")
                        .IsUnique();

                    b.ToTable("AuditResults", (string)null);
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

                    b.Property<int>("ScheduleCreated")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ScheduleSkipped")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SpotsCreated")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SpotsUpdated")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ImportBatches", (string)null);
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

                    b.HasIndex("AudioInputId", "ScheduledUtc");

                    b.HasIndex("AudioInputId", "SpotId", "ScheduledUtc")
                        .IsUnique();

                    b.ToTable("ScheduleItems", (string)null);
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

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AudioInputId", "StartUtc");

                    b.ToTable("Segments", (string)null);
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

                    b.HasIndex("AudioInputId", "Code")
                        .IsUnique();

                    b.ToTable("Spots", (string)null);
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.AuditResult", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.ScheduleItem", "ScheduleItem")
                        .WithOne("Result")
                        .HasForeignKey("JaltaBex.Core.Entities.AuditResult", "ScheduleItemId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("ScheduleItem");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.ScheduleItem", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany()
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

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

            modelBuilder.Entity("JaltaBex.Core.Entities.Segment", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany("Segments")
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("AudioInput");
                });

            modelBuilder.Entity("JaltaBex.Core.Entities.Spot", b =>
                {
                    b.HasOne("JaltaBex.Core.Entities.AudioInput", "AudioInput")
                        .WithMany()
                        .HasForeignKey("AudioInputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("AudioInput");
                });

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
