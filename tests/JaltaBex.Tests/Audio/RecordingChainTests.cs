using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Licensing;
using JaltaBex.Data;
using JaltaBex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Wave;
using Xunit;
using ChannelMode = JaltaBex.Core.ChannelMode;

namespace JaltaBex.Tests.Audio;

public class RecordingChainTests
{
    [Fact]
    public void SegmentWriter_CutsMp3SegmentsAtTheMinute_AndQueuesEachClosedOne()
    {
        string root = Path.Combine(Path.GetTempPath(), "jaltabex-seg-" + Guid.NewGuid().ToString("N"));
        try
        {
            var input = new AudioInput { Id = 7, FolderName = "Radio_X", SampleRate = 22050, BitrateKbps = 48, ChannelMode = ChannelMode.Mono };
            var queue = new SegmentQueue();
            var writer = new SegmentWriter(input, root, queue.Writer);
            // Starting at 10:00:30 local makes the first segment half a minute long.
            DateTime start = new DateTime(2024, 5, 10, 10, 0, 30, DateTimeKind.Local).ToUniversalTime();
            // One second of tone per Write. 90 writes run to 10:02:00 local.
            float[] second = Enumerable.Range(0, 22050).Select(i => 0.5f * MathF.Sin(i * 0.1f)).ToArray();
            for (int s = 0; s < 90; s++)
                writer.Write(second, second.Length, start.AddSeconds(s));

            // 10:00:30 a 10:01 e 10:01 a 10:02: dois segmentos fechados no minuto, nenhum aberto.
            Assert.Null(writer.CurrentSegmentStartUtc);
            Assert.True(queue.Reader.TryRead(out Segment? first));
            Assert.True(queue.Reader.TryRead(out Segment? next));
            Assert.False(queue.Reader.TryRead(out _));
            Assert.Equal(RecordingPaths.SegmentRelativePath("Radio_X", start.ToLocalTime()), first!.RelativePath);
            Assert.Equal((start, start.AddSeconds(30)), (first.StartUtc, first.EndUtc));
            Assert.Equal((start.AddSeconds(30), start.AddSeconds(90)), (next!.StartUtc, next.EndUtc));
            Assert.Equal(7, next.AudioInputId);

            // O arquivo é MP3 no formato da entrada: 22,05 kHz, mono, 48 kbps, com 60 s de quadros.
            using (var file = File.OpenRead(Path.Combine(root, next.RelativePath)))
            {
                var frames = new List<Mp3Frame>();
                while (Mp3Frame.LoadFromStream(file) is { } f) frames.Add(f);
                // Qualified because the ChannelMode alias in this file points to the application's
                // enum, not NAudio's.
                Assert.All(frames, f => Assert.Equal((22050, NAudio.Wave.ChannelMode.Mono), (f.SampleRate, f.ChannelMode)));
                // Only some frames, not all, are required to report 48 kbps.
                Assert.Contains(frames, f => f.BitRate == 48000);
                // The upper bound of 61 s leaves room for encoder padding.
                Assert.InRange(frames.Sum(f => f.SampleCount) / 22050.0, 60, 61);
            }

            // Um buraco no mesmo minuto abre outro arquivo com o sufixo _2.
            writer.Write(second, second.Length, start.AddSeconds(95));
            writer.Break();
            writer.Write(second, second.Length, start.AddSeconds(100));
            writer.Close();
            // The first read is the one-second segment closed by Break. The second is the _2 file
            // closed by Close.
            Assert.True(queue.Reader.TryRead(out _));
            Assert.True(queue.Reader.TryRead(out Segment? b));
            Assert.Equal(RecordingPaths.SegmentRelativePath("Radio_X", start.AddSeconds(100).ToLocalTime(), 2), b!.RelativePath);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// xUnit enforces Timeout only on async tests, hence the async signature and the Task.Run.
    /// </summary>
    [Fact(Timeout = 20000)]
    public async Task SegmentWriter_AfterTheMinuteCut_TheNextSegmentStartsAtTheMinute()
    {
        string root = Path.Combine(Path.GetTempPath(), "jaltabex-seg-" + Guid.NewGuid().ToString("N"));
        try
        {
            var input = new AudioInput { Id = 7, FolderName = "Radio_X", SampleRate = 22050, BitrateKbps = 48, ChannelMode = ChannelMode.Mono };
            var queue = new SegmentQueue();
            var writer = new SegmentWriter(input, root, queue.Writer);
            // Um início fora da grade dos quadros: o corte do minuto cai a menos de meio quadro antes do minuto.
            DateTime minute = new DateTime(2024, 5, 10, 10, 1, 0, DateTimeKind.Local).ToUniversalTime();
            DateTime start = minute.AddSeconds(-30).AddTicks(300);
            float[] second = new float[22050];
            await Task.Run(() =>
            {
                // Thirty one-second writes end 300 ticks past the minute.
                for (int s = 0; s < 30; s++) writer.Write(second, second.Length, start.AddSeconds(s));
                // Um bloco colado, com o relógio 5 ms adiantado, continua a linha do tempo.
                writer.Write(second, second.Length, start.AddSeconds(30).AddMilliseconds(-5));
                // Silêncio até um instante já escrito não acrescenta nada.
                writer.FillSilenceUntil(start.AddSeconds(20));
                writer.Close();
            });

            Assert.True(queue.Reader.TryRead(out Segment? first));
            Assert.True(queue.Reader.TryRead(out Segment? next));
            Assert.False(queue.Reader.TryRead(out _));
            // The first segment keeps its off-grid start.
            Assert.Equal(start, first!.StartUtc);
            // The next segment starts exactly on the minute, not 300 ticks after it.
            Assert.Equal(minute, next!.StartUtc);
            Assert.Equal(RecordingPaths.SegmentRelativePath("Radio_X", minute.ToLocalTime()), next.RelativePath);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void SampleConverter_TakesTheChannelsOfTheMode()
    {
        // 16 bits estéreo: esquerdo +0,5, direito -0,25, e meio quadro que fica para depois.
        byte[] pcm = [.. BitConverter.GetBytes((short)16384), .. BitConverter.GetBytes((short)-8192), 1, 2];
        float[] Run(WaveFormat format, byte[] bytes, ChannelMode mode)
        {
            var c = new SampleConverter(format, mode);
            // Six bytes hold one whole stereo 16-bit frame. The two trailing bytes do not count.
            float[] output = new float[c.FrameCount(bytes.Length) * c.OutputChannels];
            Assert.Equal(output.Length / c.OutputChannels, c.Convert(bytes, output));
            return output;
        }
        var stereo16 = new WaveFormat(48000, 16, 2);
        // Mono is the mean of both channels: (0.5 + -0.25) / 2 = 0.125.
        Assert.Equal([0.125f], Run(stereo16, pcm, ChannelMode.Mono));
        Assert.Equal([0.5f], Run(stereo16, pcm, ChannelMode.Left));
        Assert.Equal([-0.25f], Run(stereo16, pcm, ChannelMode.Right));
        Assert.Equal([0.5f, -0.25f], Run(stereo16, pcm, ChannelMode.Stereo));
        // 24 bits mono, negativo: em estéreo o canal único vai para os dois lados.
        Assert.Equal([-0.5f, -0.5f], Run(new WaveFormat(48000, 24, 1), [0x00, 0x00, 0xC0], ChannelMode.Stereo));
    }

    [Fact]
    public void VideoSegmentWriter_MovesTheListedSegmentsAndSettledThumbnails()
    {
        string root = Path.Combine(Path.GetTempPath(), "jaltabex-vid-" + Guid.NewGuid().ToString("N"));
        try
        {
            var input = new AudioInput { Id = 3, FolderName = "TV" };
            var queue = new VideoSegmentQueue();
            DateTime ten = new DateTime(2024, 5, 10, 10, 0, 0, DateTimeKind.Local);
            // The real clock is used, so thumbnail settling depends on file write times.
            var writer = new VideoSegmentWriter(input, root, queue.Writer, TimeProvider.System)
            {
                // O vídeo de fato começou 5 s depois do início do primeiro arquivo.
                FirstVideoUtc = () => ten.AddSeconds(5).ToUniversalTime(),
            };
            // Begin returns the list file. Only segments named in it count as finished, so the
            // 10:01:00 file stays in staging.
            string list = writer.Begin();
            string Staged(string name) => Path.Combine(writer.StagingFolder, name);
            File.WriteAllText(Staged("20240510-100000.ts"), "a");
            File.WriteAllText(Staged("20240510-100030.ts"), "b");
            File.WriteAllText(Staged("20240510-100100.ts"), "ainda gravando");
            // Each line holds the file name, start seconds and end seconds.
            File.WriteAllText(list, "20240510-100000.ts,0.000000,30.000000\n20240510-100030.ts,30.000000,60.000000\n");
            File.WriteAllText(Staged("20240510-100010.jpg"), "");
            // Backdated a minute so this thumbnail counts as settled. The one written next does
            // not.
            File.SetLastWriteTimeUtc(Staged("20240510-100010.jpg"), DateTime.UtcNow.AddMinutes(-1));
            File.WriteAllText(Staged("20240510-100020.jpg"), "");

            writer.Poll();
            Assert.True(queue.Reader.TryRead(out VideoSegment? first));
            Assert.True(queue.Reader.TryRead(out VideoSegment? second));
            Assert.False(queue.Reader.TryRead(out _));
            // The first segment starts at FirstVideoUtc (10:00:05), not at its file's 10:00:00
            // name.
            Assert.Equal((ten.AddSeconds(5).ToUniversalTime(), ten.AddSeconds(30).ToUniversalTime()), (first!.StartUtc, first.EndUtc));
            Assert.Equal(RecordingPaths.VideoSegmentRelativePath("TV", ten), first.RelativePath);
            // O segundo arquivo do mesmo minuto leva o sufixo _2.
            Assert.Equal(RecordingPaths.VideoSegmentRelativePath("TV", ten.AddSeconds(30), 2), second!.RelativePath);
            Assert.True(File.Exists(Path.Combine(root, second.RelativePath)) && File.Exists(Staged("20240510-100100.ts")));
            // Só a miniatura assentada sai no recolhimento; a recém-escrita espera o fim.
            Assert.Equal(Path.Combine(root, RecordingPaths.ThumbnailRelativePath("TV", ten.AddSeconds(10))), writer.LatestThumbnail);
            Assert.True(File.Exists(Staged("20240510-100020.jpg")));

            // Finish also takes the unsettled thumbnail and deletes the list file.
            writer.Finish();
            Assert.Equal(Path.Combine(root, RecordingPaths.ThumbnailRelativePath("TV", ten.AddSeconds(20))), writer.LatestThumbnail);
            Assert.False(File.Exists(list));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// A settable clock lets each metadata line be stamped at a chosen time.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTime Now = new(2024, 5, 10, 13, 0, 0, DateTimeKind.Utc);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void FfmpegLog_ReadsFormatStationTitlesAndWhyItStopped()
    {
        var clock = new Clock();
        var log = new FfmpegLog(clock);
        DateTime t0 = clock.Now;
        foreach (string line in new[]
        {
            "Input #0, mp3, from 'http://radio.example/stream':",
            "  Metadata:",
            "    icy-name        : Rádio Exemplo",
            "    StreamTitle     : Primeira",
            "  Stream #0:0: Audio: mp3 (mp3float), 44100 Hz, stereo, fltp, 128 kb/s",
        })
            log.Add(line);
        clock.Now = t0.AddMinutes(3);
        // The title change is stamped at t0 + 3 min.
        log.Add("[http @ 0x55d0c3a1b2c0] Metadata update for StreamTitle: Segunda");

        // The sample rate is shown with a decimal comma (44100 Hz as 44,1 kHz), and stereo in the
        // app's wording.
        Assert.Equal(("mp3 · 44,1 kHz · estéreo · 128 kb/s", "Rádio Exemplo"), (log.Format, log.StationName));
        Assert.Null(log.VideoFormat);
        // A time before the update gives the first title, and a time after it gives the second.
        Assert.Equal(("Primeira", "Segunda"), (log.TitleAt(t0.AddMinutes(2)), log.TitleAt(t0.AddMinutes(4))));
        Assert.False(log.RtspTcpRejected);

        log.Add("  Stream #0:1: Video: h264 (High), yuv420p(tv, bt709), 1280x720 [SAR 1:1 DAR 16:9], 30 fps, 30 tbr");
        log.Add("[rtsp @ 0x1] method SETUP failed: 461 Unsupported Transport");
        log.Add("[http @ 0x2] HTTP error 404 Not Found");
        // VideoStartUtc takes the clock time at which the video stream line was read.
        Assert.Equal(("h264 · 1280x720 · 30 fps", (DateTime?)clock.Now), (log.VideoFormat, log.VideoStartUtc));
        Assert.True(log.RtspTcpRejected);
        // With both the RTSP rejection and the HTTP 404 logged, Explain reports the 404.
        Assert.Equal("Endereço não encontrado no servidor (404): confira a URL da fonte.", log.Explain());
    }

    /// <summary>
    /// Every limit is settable. Raise fires Changed so the manager re-evaluates the policy.
    /// </summary>
    private sealed class TestPolicy : IRecordingPolicy
    {
        public int MaxInputs { get; set; } = 8;
        public bool AutoStart { get; set; } = true;
        public TimeSpan? SessionLimit { get; set; }
        public string LimitMessage => "limite do plano";
        public int DemoStarts;
        public event EventHandler? Changed;
        public void DemoRecordingStarted() => DemoStarts++;
        public void Raise() => Changed?.Invoke(this, EventArgs.Empty);
    }

    [Fact]
    public async Task RecorderManager_StartsRecordableInputs_AndObeysThePolicy()
    {
        await using var t = await TestDb.CreateAsync();
        var policy = new TestPolicy();
        t.Services.AddSingleton<IRecordingPolicy>(policy);
        t.Services.AddSingleton<SettingsService>();
        t.Services.AddSingleton<InputService>();
        t.Services.AddSingleton<SegmentQueue>();
        t.Services.AddSingleton<Microsoft.Extensions.Logging.ILoggerFactory>(NullLoggerFactory.Instance);
        t.Services.AddSingleton<RecorderManager>();
        var a = await t.AddInputAsync("Rádio A");
        var b = await t.AddInputAsync("Rádio B");
        var off = await t.AddInputAsync("Rádio C");
        await t.Get<InputService>().SetEnabledAsync(off.Id, false);

        var manager = t.Get<RecorderManager>();
        var ended = new TaskCompletionSource<AudioInput>();
        manager.SessionEnded += (_, input) => ended.TrySetResult(input);
        await manager.StartAsync(CancellationToken.None);
        // The disabled input is skipped. The others keep their creation order.
        Assert.Equal([a.Id, b.Id], manager.Recorders.Select(r => r.Input.Id));

        // A licença cai para uma entrada com limite de sessão: a última da ordem para, a outra ganha prazo.
        policy.MaxInputs = 1;
        // A 300 ms session limit lets the session end well within the 10 s wait.
        policy.SessionLimit = TimeSpan.FromMilliseconds(300);
        policy.Raise();
        Assert.Equal(a.Id, (await ended.Task.WaitAsync(TimeSpan.FromSeconds(10))).Id);
        // B stopped for the input limit and A at its session limit, so none remain.
        Assert.Empty(manager.Recorders);

        // Uma entrada religada pelo botão volta a gravar; parar o serviço para todas.
        policy.SessionLimit = null;
        // Null means the input started. B now fills the single allowed slot.
        Assert.Null(await manager.ReloadInputAsync(b.Id));
        // A is refused with the policy's LimitMessage, because MaxInputs is still 1.
        Assert.Equal("limite do plano", await manager.ReloadInputAsync(a.Id));
        await manager.StopAsync(CancellationToken.None);
        Assert.Empty(manager.Recorders);
    }
}
