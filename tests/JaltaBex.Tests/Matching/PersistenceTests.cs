using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using JaltaBex.Data;
using JaltaBex.Matching;
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace JaltaBex.Tests.Matching;

public class PersistenceTests
{
    /// <summary>
    /// Edits the single settings row in place.
    /// </summary>
    static async Task SetAsync(TestDb t, Action<AppSettings> change)
    {
        await using var db = t.NewContext();
        change(await db.Settings.SingleAsync());
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Segments_closed_while_the_program_stops_are_still_sealed_and_saved()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        var root = (await t.Get<SettingsService>().GetAsync()).RecordingsRoot;
        var audio = t.Get<SegmentPersistenceService>();
        var video = t.Get<VideoSegmentPersistenceService>();
        await audio.StartAsync(default);
        await video.StartAsync(default);
        void Queue(int minute)
        {
            // The path is built from local time and the row stores the same instant in UTC.
            var start = DateTime.Now.Date.AddHours(10).AddMinutes(minute);
            var rel = RecordingPaths.SegmentRelativePath(input.FolderName, start);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, rel))!);
            File.WriteAllText(Path.Combine(root, rel), "mp3 " + minute);
            var (from, to) = (start.ToUniversalTime(), start.AddMinutes(1).ToUniversalTime());
            t.Get<SegmentQueue>().Writer.TryWrite(new Segment { AudioInputId = input.Id, StartUtc = from, EndUtc = to, RelativePath = rel });
            t.Get<VideoSegmentQueue>().Writer.TryWrite(new VideoSegment { AudioInputId = input.Id, StartUtc = from, EndUtc = to, RelativePath = $"{minute}.ts", Sha256 = "s" });
        }
        Queue(0);
        // Polls for up to 5 s (100 × 50 ms) until the first segments are saved. This way the next
        // segment has a predecessor to chain from.
        for (var i = 0; i < 100; i++)
        {
            await using var db = t.NewContext();
            if (await db.Segments.AnyAsync() && await db.VideoSegments.AnyAsync()) break;
            await Task.Delay(50);
        }

        // Como no fim do programa: o gravador para e fecha o segmento, e logo o host para estes serviços.
        Queue(1);
        await Task.WhenAll(audio.StopAsync(default), video.StopAsync(default));

        await using var check = t.NewContext();
        var rows = await check.Segments.OrderBy(s => s.StartUtc).ToListAsync();
        Assert.Equal(2, rows.Count);
        // Each link hashes the previous ChainHash with the file hash read from disk.
        Assert.Equal(Seal.Chain(rows[0].ChainHash!, input.Id, rows[1].StartUtc, rows[1].EndUtc, rows[1].RelativePath,
            Seal.FileSha256(Path.Combine(root, rows[1].RelativePath))), rows[1].ChainHash);
        var videos = await check.VideoSegments.OrderBy(v => v.StartUtc).ToListAsync();
        Assert.Equal(2, videos.Count);
        // The video chain uses the Sha256 carried by the segment. No video file is written.
        Assert.Equal(Seal.VideoChain(videos[0].ChainHash!, input.Id, videos[1].StartUtc, videos[1].EndUtc, "1.ts", "s"), videos[1].ChainHash);
    }

    [Fact]
    public async Task Finished_segments_become_chained_rows_and_retention_expires_old_ones()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        await SetAsync(t, s => s.RetentionDays = 30);
        var root = (await t.Get<SettingsService>().GetAsync()).RecordingsRoot;
        // Forty days old is past the 30-day retention; five minutes old is not.
        var old = DateTime.Now.Date.AddDays(-40).AddHours(10);
        var recent = DateTime.Now.AddMinutes(-5);
        Segment Audio(DateTime local)
        {
            var rel = RecordingPaths.SegmentRelativePath(input.FolderName, local);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, rel))!);
            // Ticks make the two files differ, so their hashes differ too.
            File.WriteAllText(Path.Combine(root, rel), "mp3 " + local.Ticks);
            return new Segment { AudioInputId = input.Id, StartUtc = local.ToUniversalTime(), EndUtc = local.AddMinutes(1).ToUniversalTime(), RelativePath = rel };
        }

        var audio = t.Get<SegmentPersistenceService>();
        var video = t.Get<VideoSegmentPersistenceService>();
        await audio.StartAsync(default);
        await video.StartAsync(default);
        t.Get<SegmentQueue>().Writer.TryWrite(Audio(old));
        t.Get<SegmentQueue>().Writer.TryWrite(Audio(recent));
        // This video segment has no file and no hash, so it is stored unsealed.
        t.Get<VideoSegmentQueue>().Writer.TryWrite(new VideoSegment { AudioInputId = input.Id, StartUtc = recent.ToUniversalTime(), EndUtc = recent.AddMinutes(1).ToUniversalTime(), RelativePath = "nada.ts" });
        for (var i = 0; i < 100; i++)
        {
            await using var db = t.NewContext();
            if (await db.Segments.CountAsync() == 2 && await db.VideoSegments.AnyAsync()) break;
            await Task.Delay(50);
        }
        await audio.StopAsync(default);
        await video.StopAsync(default);

        await using (var db = t.NewContext())
        {
            var rows = await db.Segments.OrderBy(s => s.StartUtc).ToListAsync();
            Assert.Equal(2, rows.Count);
            Assert.Equal(Seal.FileSha256(Path.Combine(root, rows[0].RelativePath)), rows[0].Sha256);
            Assert.Equal(Seal.Chain(rows[0].ChainHash!, input.Id, rows[1].StartUtc, rows[1].EndUtc, rows[1].RelativePath, rows[1].Sha256!), rows[1].ChainHash);
            // Vídeo sem arquivo: registrado, sem selo.
            Assert.Null((await db.VideoSegments.SingleAsync()).ChainHash);
        }

        var run = await t.Get<RetentionService>().RunOnceAsync();

        // The expired segment keeps its row with status Expired. Only its day folder is removed.
        Assert.Equal((1, 1), (run.FoldersDeleted, run.SegmentsExpired));
        await using var check = t.NewContext();
        Assert.Equal([SegmentStatus.Expired, SegmentStatus.Available], await check.Segments.OrderBy(s => s.StartUtc).Select(s => s.Status).ToListAsync());
        Assert.False(Directory.Exists(Path.Combine(root, input.FolderName, RecordingPaths.DayFolder(old))));
        Assert.True(File.Exists(Path.Combine(root, RecordingPaths.SegmentRelativePath(input.FolderName, recent))));
    }

    [Fact]
    public async Task Backup_runs_once_a_day_on_schedule_and_old_logs_go()
    {
        await using var t = await MatchingSetup.CreateAsync();
        // Midnight makes today's backup already due. The second call on the same day returns null.
        await SetAsync(t, s => s.BackupTime = TimeOnly.MinValue);
        var backups = t.Get<BackupSchedulerService>();

        var made = await backups.RunOnceAsync();
        Assert.NotNull(made);
        Assert.True(File.Exists(made.File.Path));
        Assert.Null(await backups.RunOnceAsync());

        var logs = Path.Combine(t.Folder, "Logs");
        Directory.CreateDirectory(logs);
        var today = DateOnly.FromDateTime(DateTime.Now);
        // A log exactly KeepDays old is deleted; one day newer is kept.
        foreach (var day in new[] { today, today.AddDays(-LogRetentionService.KeepDays + 1), today.AddDays(-LogRetentionService.KeepDays) })
            File.WriteAllText(Path.Combine(logs, LogFiles.FileName(day)), "log");
        var deleted = new LogRetentionService(Microsoft.Extensions.Logging.Abstractions.NullLogger<LogRetentionService>.Instance, folder: logs).RunOnce();

        Assert.Equal(LogFiles.FileName(today.AddDays(-LogRetentionService.KeepDays)), Path.GetFileName(Assert.Single(deleted)));
        Assert.Equal(2, Directory.GetFiles(logs).Length);
    }
}
