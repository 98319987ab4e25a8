using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Matching;
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace JaltaBex.Tests.Matching;

public class PurgeTests
{
    [Fact]
    public async Task Input_purge_needs_the_code_then_removes_rows_recordings_and_spot_files()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        var other = await t.AddInputAsync("Outra Rádio");
        var wav = MatchingSetup.WriteWav(Path.Combine(t.Folder, "in", "s.wav"), MatchingSetup.Chords(3, 3));
        var spot = await t.Get<SpotService>().CreateAsync(input.Id, "S1", "Spot", "Loja", wav);
        var settings = await t.Get<SettingsService>().GetAsync();
        var recording = Path.Combine(settings.RecordingsRoot, input.FolderName, "2030-01-01", "10-00.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(recording)!);
        await File.WriteAllBytesAsync(recording, new byte[1000]);
        await using (var db = t.NewContext())
        {
            var item = new ScheduleItem { SpotId = spot.Id, AudioInputId = input.Id, ScheduledUtc = DateTime.UtcNow, Result = new AuditResult { Status = AuditStatus.Aired } };
            db.ScheduleItems.Add(item);
            db.Segments.Add(new Segment { AudioInputId = input.Id, RelativePath = "x.mp3" });
            db.TranscriptSegments.Add(new TranscriptSegment { AudioInputId = input.Id, Text = "olá" });
            await db.SaveChangesAsync();
        }
        var purge = t.Get<InputPurgeService>();

        var summary = await purge.GetSummaryAsync(input.Id);
        Assert.Equal((1, 1, 1, 1, 1, 1, 1000L, 1), (summary.Spots, summary.ScheduleItems, summary.AuditResults, summary.Segments,
            summary.Transcripts, summary.RecordingFiles, summary.RecordingBytes, summary.SpotFiles));
        await Assert.ThrowsAsync<InvalidOperationException>(() => purge.PurgeAsync(input.Id, "ABC123", "XYZ999"));
        Assert.True(File.Exists(recording));

        var result = await purge.PurgeAsync(input.Id, "ABC123", "abc123");

        Assert.Empty(result.FailedPaths);
        Assert.False(Directory.Exists(Path.Combine(settings.RecordingsRoot, input.FolderName)));
        Assert.False(File.Exists(Path.Combine(settings.SpotsRoot, spot.FileName)));
        await using var check = t.NewContext();
        Assert.Equal(other.Id, (await check.AudioInputs.SingleAsync()).Id);
        Assert.Equal(0, await check.Spots.CountAsync() + await check.ScheduleItems.CountAsync() + await check.AuditResults.CountAsync()
            + await check.Segments.CountAsync() + await check.TranscriptSegments.CountAsync());
    }
}
