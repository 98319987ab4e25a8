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
            DateTime start = new DateTime(2024, 5, 10, 10, 0, 30, DateTimeKind.Local).ToUniversalTime();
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
                Assert.All(frames, f => Assert.Equal((22050, NAudio.Wave.ChannelMode.Mono), (f.SampleRate, f.ChannelMode)));
                Assert.Contains(frames, f => f.BitRate == 48000);
                Assert.InRange(frames.Sum(f => f.SampleCount) / 22050.0, 60, 61);
            }

            // Um buraco no mesmo minuto abre outro arquivo com o sufixo _2.
            writer.Write(second, second.Length, start.AddSeconds(95));
            writer.Break();
            writer.Write(second, second.Length, start.AddSeconds(100));
            writer.Close();
            Assert.True(queue.Reader.TryRead(out _));
            Assert.True(queue.Reader.TryRead(out Segment? b));
            Assert.Equal(RecordingPaths.SegmentRelativePath("Radio_X", start.AddSeconds(100).ToLocalTime(), 2), b!.RelativePath);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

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
        Assert.Equal([a.Id, b.Id], manager.Recorders.Select(r => r.Input.Id));

        // A licença cai para uma entrada com limite de sessão: a última da ordem para, a outra ganha prazo.
        policy.MaxInputs = 1;
        policy.SessionLimit = TimeSpan.FromMilliseconds(300);
        policy.Raise();
        Assert.Equal(a.Id, (await ended.Task.WaitAsync(TimeSpan.FromSeconds(10))).Id);
        Assert.Empty(manager.Recorders);

        // Uma entrada religada pelo botão volta a gravar; parar o serviço para todas.
        policy.SessionLimit = null;
        Assert.Null(await manager.ReloadInputAsync(b.Id));
        Assert.Equal("limite do plano", await manager.ReloadInputAsync(a.Id));
        await manager.StopAsync(CancellationToken.None);
        Assert.Empty(manager.Recorders);
    }
}
