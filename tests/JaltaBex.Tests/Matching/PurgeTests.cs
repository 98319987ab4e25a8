using System.Text.Json;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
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
        // A 1000-byte file on disk gives RecordingFiles = 1 and RecordingBytes = 1000 in the
        // summary.
        var recording = Path.Combine(settings.RecordingsRoot, input.FolderName, "2030-01-01", "10-00.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(recording)!);
        await File.WriteAllBytesAsync(recording, new byte[1000]);
        await using (var db = t.NewContext())
        {
            var item = new ScheduleItem { SpotId = spot.Id, AudioInputId = input.Id, ScheduledUtc = DateTime.UtcNow, Result = new AuditResult { Status = AuditStatus.Aired } };
            db.ScheduleItems.Add(item);
            // This row is on the other input but uses the purged input's spot. It counts in the
            // summary (2 schedule items) and is removed with the spot.
            db.ScheduleItems.Add(new ScheduleItem { SpotId = spot.Id, AudioInputId = other.Id, ScheduledUtc = DateTime.UtcNow, Result = new AuditResult { Status = AuditStatus.Aired } });
            db.Segments.Add(new Segment { AudioInputId = input.Id, RelativePath = "x.mp3" });
            db.TranscriptSegments.Add(new TranscriptSegment { AudioInputId = input.Id, Text = "olá" });
            await db.SaveChangesAsync();
        }
        var purge = t.Get<InputPurgeService>();

        var summary = await purge.GetSummaryAsync(input.Id);
        Assert.Equal((1, 2, 2, 1, 1, 1, 1000L, 1), (summary.Spots, summary.ScheduleItems, summary.AuditResults, summary.Segments,
            summary.Transcripts, summary.RecordingFiles, summary.RecordingBytes, summary.SpotFiles));
        // A wrong code throws before anything is deleted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => purge.PurgeAsync(input.Id, "ABC123", "XYZ999"));
        Assert.True(File.Exists(recording));

        // The code comparison ignores case.
        var result = await purge.PurgeAsync(input.Id, "ABC123", "abc123");

        Assert.Empty(result.FailedPaths);
        Assert.False(Directory.Exists(Path.Combine(settings.RecordingsRoot, input.FolderName)));
        Assert.False(File.Exists(Path.Combine(settings.SpotsRoot, spot.FileName)));
        await using var check = t.NewContext();
        Assert.Equal(other.Id, (await check.AudioInputs.SingleAsync()).Id);
        Assert.Equal(0, await check.Spots.CountAsync() + await check.ScheduleItems.CountAsync() + await check.AuditResults.CountAsync()
            + await check.Segments.CountAsync() + await check.TranscriptSegments.CountAsync());
    }

    /// <summary>
    /// A fixed public id keeps the built proof independent of this machine.
    /// </summary>
    sealed class FixedIdentity : ISealIdentity { public string PublicId => "PC-TESTE"; }

    [Fact]
    public async Task Anchored_day_still_verifies_for_the_remaining_input_after_another_is_purged()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var a = await t.AddInputAsync();
        var b = await t.AddInputAsync("Outra Rádio");
        var day = new DateOnly(2026, 12, 10);
        var midnight = SealDays.LocalMidnightUtc(day);
        await using (var db = t.NewContext())
        {
            foreach (var input in new[] { a, b })
            {
                // Each input starts its own chain at Genesis and adds two one-minute segments.
                var chain = Seal.Genesis;
                for (var m = 0; m < 2; m++)
                {
                    // The stored hashes are not checked against files here, so no audio is
                    // written.
                    var (start, path, sha) = (midnight.AddMinutes(m), $"{input.FolderName}\\{day:yyyy-MM-dd}\\00-0{m}.mp3", new string('b', 64));
                    chain = Seal.Chain(chain, input.Id, start, start.AddMinutes(1), path, sha);
                    db.Segments.Add(new Segment { AudioInputId = input.Id, StartUtc = start, EndUtc = start.AddMinutes(1), RelativePath = path, Sha256 = sha, ChainHash = chain });
                }
            }
            await db.SaveChangesAsync();
            // O ponto do dia como o IntegrityAnchorService o grava: raiz e detalhe em claro.
            var inputs = SealDays.Inputs(await SealDays.LoadAsync(db, midnight, SealDays.LocalMidnightUtc(day.AddDays(1))));
            db.IntegrityAnchors.Add(new IntegrityAnchor
            {
                Day = day,
                Root = Seal.DayRoot(day, inputs, []),
                Detail = JsonSerializer.Serialize(inputs.Select(i => new { id = i.InputId, audio = i.Folder, minutos = i.Minutes, cadeia = i.LastChain, fonte = (object?)null })),
                CreatedUtc = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }

        await t.Get<InputPurgeService>().PurgeAsync(b.Id, "ABC123", "ABC123");

        await using var check = t.NewContext();
        var anchor = await check.IntegrityAnchors.SingleAsync();
        var remaining = SealDays.Inputs(await SealDays.LoadAsync(check, midnight, SealDays.LocalMidnightUtc(day.AddDays(1))));
        Assert.Equal(a.Id, Assert.Single(remaining).InputId);
        // Como o IntegrityVerifier confere o dia: a entrada apagada volta da linha registrada.
        Assert.Equal(anchor.Root, Seal.DayRoot(day, SealDays.WithDeletedInputs(remaining, anchor.Detail, out var deleted), []));
        Assert.Equal(b.Id, Assert.Single(deleted).InputId);
        // E a prova pública do dia da entrada que ficou refaz a mesma raiz.
        var proof = (await new SealProofService(t.Factory, new FixedIdentity()).BuildDayAsync(a.Id, a.Name, day))!;
        Assert.Equal(anchor.Root, Seal.RootFromProof(proof, out var broken));
        // An empty list means every link in the proof checked out.
        Assert.Empty(broken);
    }
}
