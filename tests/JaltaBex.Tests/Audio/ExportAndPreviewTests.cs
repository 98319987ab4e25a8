using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using Xunit;

namespace JaltaBex.Tests.Audio;

public class ExportAndPreviewTests
{
    /// <summary>
    /// Builds a test database with the three services registered and the recordings root under the
    /// test folder. Each (from, to) pair becomes one Available segment of that many minutes after
    /// t0, backed by a file that is not valid MP3.
    /// </summary>
    private static async Task<(TestDb Db, AudioInput Input, string Root)> WithSegmentsAsync(DateTime t0, params (int From, int To)[] minutes)
    {
        var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<SettingsService>();
        t.Services.AddSingleton<AudioExportService>();
        t.Services.AddSingleton<MediaPreviewService>();
        string root = Path.Combine(t.Folder, "gravacoes");
        var settings = t.Get<SettingsService>();
        var s = await settings.GetAsync();
        s.RecordingsRoot = root;
        await settings.SaveAsync(s);
        var input = await t.AddInputAsync();
        await using var db = t.NewContext();
        foreach (var (from, to) in minutes)
        {
            // Segment paths are named from local time, so the UTC start is converted before the
            // path is built.
            string rel = RecordingPaths.SegmentRelativePath(input.FolderName, t0.AddMinutes(from).ToLocalTime());
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, rel))!);
            // Sem o decodificador ACM do Windows, o trecho fica ilegível aqui e vira silêncio.
            File.WriteAllText(Path.Combine(root, rel), "não é mp3");
            db.Segments.Add(new Segment { AudioInputId = input.Id, StartUtc = t0.AddMinutes(from), EndUtc = t0.AddMinutes(to), RelativePath = rel, Status = SegmentStatus.Available });
        }
        await db.SaveChangesAsync();
        return (t, input, root);
    }

    [Fact]
    public async Task Export_PlansRecordedAndGaps_AndWritesTheWholePeriodAsMp3()
    {
        DateTime t0 = new(2024, 5, 10, 13, 0, 0, DateTimeKind.Utc);
        // Segments at minutes 0–1 and 2–3 leave exactly one gap, from minute 1 to minute 2.
        var (t, input, _) = await WithSegmentsAsync(t0, (0, 1), (2, 3));
        await using var _db = t;
        var export = t.Get<AudioExportService>();

        ExportPlan plan = await export.PlanAsync(input.Id, t0, t0.AddMinutes(3), 48);
        Assert.Equal([(t0, t0.AddMinutes(1)), (t0.AddMinutes(2), t0.AddMinutes(3))], plan.Recorded.Select(r => (r.StartUtc, r.EndUtc)));
        Assert.Equal((t0.AddMinutes(1), t0.AddMinutes(2)), (plan.Gaps.Single().StartUtc, plan.Gaps.Single().EndUtc));
        // The estimate covers the whole period, gap included: 180 s × 48000 bit/s / 8 = 1,080,000
        // bytes.
        Assert.Equal(180L * 48000 / 8, plan.EstimatedBytes);

        string target = Path.Combine(t.Folder, "export", AudioExportService.DefaultFileName(input, t0, t0.AddMinutes(3)));
        await export.ExportAsync(input, t0, t0.AddMinutes(3), target, 48);
        // After a finished export, no target + ".part" file may remain.
        Assert.False(File.Exists(target + ".part"));
        using var file = File.OpenRead(target);
        var frames = new List<Mp3Frame>();
        while (Mp3Frame.LoadFromStream(file) is { } f) frames.Add(f);
        // The decoded length must cover all 180 s, including the gap. The upper bound leaves one
        // second for frame padding.
        Assert.InRange(frames.Sum(f => f.SampleCount) / (double)input.SampleRate, 180, 181);

        // Um par taxa/bitrate que o MP3 não aceita é recusado antes de escrever.
        await Assert.ThrowsAsync<ArgumentException>(() => export.ExportAsync(input, t0, t0.AddMinutes(3), target + "2", 192));
    }

    [Fact]
    public void AudioDecoder_ReadsWavAndGivesPeaks()
    {
        // A unique name keeps parallel test runs from sharing the file.
        string wav = Path.Combine(Path.GetTempPath(), "jaltabex-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            using (var w = new WaveFileWriter(wav, new WaveFormat(16000, 16, 2)))
            {
                // 16000 × 2 floats is one second of interleaved 16 kHz stereo. The integer i / 2
                // gives both channels of a frame the same value.
                float[] tone = Enumerable.Range(0, 16000 * 2).Select(i => 0.5f * MathF.Sin(i / 2 * 0.2f)).ToArray();
                w.WriteSamples(tone, 0, tone.Length);
                w.WriteSamples(new float[16000 * 2], 0, 16000 * 2);
            }
            Assert.Equal(2.0, AudioDecoder.GetDurationSeconds(wav), 3);
            float[] mono = AudioDecoder.DecodeMono(wav, 8000);
            // Two seconds at 8000 Hz mono is 16000 samples. The ±100 margin allows for resampling.
            Assert.InRange(mono.Length, 15900, 16100);
            float[] peaks = AudioDecoder.Peaks(mono, 4);
            // Four peaks over 2 s: the first half-second lies in the 0.5 tone and the last in the
            // silent second. The message prints all peaks when the check fails.
            Assert.True(peaks[0] > 0.4f && peaks[3] < 0.01f, string.Join(" ", peaks));
            Assert.Throws<FileNotFoundException>(() => AudioDecoder.DecodeMono(wav + ".x", 8000));
        }
        finally { File.Delete(wav); }
    }

    [Fact]
    public async Task Preview_MarksGapsApartFromRecordedColumns_AndListsThumbnails()
    {
        DateTime t0 = new(2024, 5, 10, 13, 0, 0, DateTimeKind.Utc);
        var (t, input, root) = await WithSegmentsAsync(t0, (0, 1));
        await using var _db = t;
        var preview = t.Get<MediaPreviewService>();

        // Two minutes split into 4 columns gives 30 s each. The first two fall in the recorded
        // minute, which decodes to silence, so they are 0. The last two fall where nothing was
        // recorded, so they get the Gap marker.
        var (peaks, sampled) = await preview.WaveformAsync(input.Id, t0, t0.AddMinutes(2), 4);
        Assert.False(sampled);
        Assert.Equal([0f, 0f, MediaPreviewService.Gap, MediaPreviewService.Gap], peaks);

        string thumb = Path.Combine(root, RecordingPaths.ThumbnailRelativePath(input.FolderName, t0.AddSeconds(30).ToLocalTime()));
        Directory.CreateDirectory(Path.GetDirectoryName(thumb)!);
        File.WriteAllBytes(thumb, [0xFF, 0xD8]);
        // A jpg whose name is not a timestamp must not be listed, as the Single below requires.
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(thumb)!, "capa.jpg"), [0xFF, 0xD8]);
        var thumbs = await preview.ThumbnailsAsync(input, t0, t0.AddMinutes(1));
        Assert.Equal((t0.AddSeconds(30), thumb), (thumbs.Single().Utc, thumbs.Single().Path));
        // The range from minute 1 to minute 2 leaves out the thumbnail stamped at 30 s.
        Assert.Empty(await preview.ThumbnailsAsync(input, t0.AddMinutes(1), t0.AddMinutes(2)));
    }
}
