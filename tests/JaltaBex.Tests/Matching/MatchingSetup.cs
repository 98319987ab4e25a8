/*
 * Builds a TestDb with the audit-side services registered as singletons. It then reads the
 * settings, which creates the default row, and rewrites their folder roots to point inside the
 * test folder. The audio helpers are deterministic. Chords fills a buffer from a seed, Recording
 * pastes a spot into a seed-99 background, Window wraps samples as a fully covered
 * RecordingWindow, and WriteWav saves samples for tests that go through files.
 */
using JaltaBex.Audio;
using JaltaBex.Data;
using JaltaBex.Matching;
using JaltaBex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace JaltaBex.Tests.Matching;

/// <summary>
/// Os serviços do lado da auditoria registrados como em App.BuildHost, sobre o banco do teste, com as
/// pastas de gravações, spots e backup dentro da pasta do teste; e áudio sintético em WAV.
/// </summary>
static class MatchingSetup
{
    public static async Task<TestDb> CreateAsync()
    {
        var t = await TestDb.CreateAsync();
        var s = t.Services;
        s.AddLogging();
        s.AddSingleton<SettingsService>();
        s.AddSingleton<InputService>();
        s.AddSingleton<ScheduleService>();
        s.AddSingleton<OpenScheduleService>();
        s.AddSingleton<AlertService>();
        // This service is built by a factory because it also takes t.File alongside the two
        // resolved services.
        s.AddSingleton(sp => new DatabaseBackupService(sp.GetRequiredService<SettingsService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DatabaseBackupService>>(), t.File));
        s.AddSingleton<SegmentQueue>();
        s.AddSingleton<VideoSegmentQueue>();
        s.AddSingleton<FingerprintService>();
        s.AddSingleton<RecordingWindowLoader>();
        s.AddSingleton<LiveReadAuditor>();
        s.AddSingleton<AuditEngine>();
        s.AddSingleton<SpotService>();
        s.AddSingleton<ImportService>();
        s.AddSingleton<SegmentPersistenceService>();
        s.AddSingleton<VideoSegmentPersistenceService>();
        s.AddSingleton<RetentionService>();
        s.AddSingleton<AuditSchedulerService>();
        s.AddSingleton<OpenScheduleScanner>();
        s.AddSingleton<BackupSchedulerService>();
        s.AddSingleton<RecorderManager>();
        s.AddSingleton<InputPurgeService>();

        await using var db = t.NewContext();
        // The first read goes through SettingsService so the default row exists before it is
        // updated through this context.
        var settings = await t.Get<SettingsService>().GetAsync();
        settings.RecordingsRoot = Path.Combine(t.Folder, "gravacoes");
        settings.SpotsRoot = Path.Combine(t.Folder, "spots");
        settings.BackupRoot = Path.Combine(t.Folder, "backup");
        // Update marks the detached settings object as modified, so SaveChanges writes the three
        // new roots.
        db.Settings.Update(settings);
        await db.SaveChangesAsync();
        return t;
    }

    /// <summary>
    /// Every sample count and WAV header value in this class uses the fingerprint sample rate.
    /// </summary>
    public const int Rate = FingerprintService.SampleRate;

    /// <summary>Acordes de três tons ao acaso trocados a cada 150 ms: um "áudio" com marcos claros, o mesmo para a mesma semente.</summary>
    public static float[] Chords(int seed, double seconds)
    {
        var rnd = new Random(seed);
        var samples = new float[(int)(seconds * Rate)];
        // A new chord starts every 0.15 s.
        var step = (int)(0.15 * Rate);
        for (var start = 0; start < samples.Length; start += step)
        {
            // Each chord takes three frequencies between 150 and 3650 Hz.
            var freqs = Enumerable.Range(0, 3).Select(_ => 150 + rnd.NextDouble() * 3500).ToArray();
            for (var i = start; i < Math.Min(samples.Length, start + step); i++)
                samples[i] = (float)(freqs.Sum(f => Math.Sin(2 * Math.PI * f * i / Rate)) * 0.2);
        }
        return samples;
    }

    /// <summary>Fundo de <paramref name="seconds"/> s com o spot colado em cada instante pedido.</summary>
    public static float[] Recording(double seconds, float[] spot, params double[] at)
    {
        // The background always uses seed 99, so any spot built from another seed differs from it.
        var samples = Chords(99, seconds);
        foreach (var t in at)
            spot.CopyTo(samples, (int)(t * Rate));
        return samples;
    }

    public static RecordingWindow Window(float[] samples, DateTime startUtc) =>
        new(samples, startUtc, Enumerable.Repeat(true, (int)Math.Ceiling((double)samples.Length / Rate)).ToArray(), Rate);

    /// <summary>Grava WAV PCM 16 bits mono.</summary>
    public static string WriteWav(string path, float[] samples)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size is 36 header bytes plus 2 bytes per sample.
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        // The fmt chunk is 16 bytes: PCM format 1, one channel, the rate, a byte rate of Rate × 2,
        // block align 2 and 16 bits per sample.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        // Samples are scaled by 32767 and clamped to the 16-bit range before the cast.
        foreach (var x in samples) w.Write((short)Math.Clamp(x * 32767, -32768, 32767));
        return path;
    }
}
