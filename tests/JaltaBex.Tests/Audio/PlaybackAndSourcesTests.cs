using JaltaBex.Audio;
using JaltaBex.Core;
using Xunit;

namespace JaltaBex.Tests.Audio;

public class PlaybackAndSourcesTests
{
    [Fact]
    public void Hls_ChoosesTheVariantForTheQuality_WithMapsForASeparateAudioGroup()
    {
        var master = new Uri("https://tv.example/live/master.m3u8");
        const string playlist = """
            #EXTM3U
            #EXT-X-STREAM-INF:BANDWIDTH=5000000,RESOLUTION=1920x1080
            hd/index.m3u8
            #EXT-X-STREAM-INF:BANDWIDTH=2500000,RESOLUTION=1280x720
            md/index.m3u8
            #EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360
            sd/index.m3u8
            """;
        // Relative variant paths are resolved against the master playlist URI.
        Assert.Equal("https://tv.example/live/md/index.m3u8", HlsVariants.Choose(master, playlist, StreamVideoQuality.UpTo720)!.Url);
        Assert.Equal("https://tv.example/live/sd/index.m3u8", HlsVariants.Choose(master, playlist, StreamVideoQuality.Lowest)!.Url);
        Assert.Equal("https://tv.example/live/hd/index.m3u8", HlsVariants.Choose(master, playlist, StreamVideoQuality.Best)!.Url);

        // Giving the 720p entry an AUDIO group makes the choice keep the master URL and carry maps
        // instead.
        string grouped = playlist.Replace("RESOLUTION=1280x720", "RESOLUTION=1280x720,AUDIO=\"aac\"");
        HlsChoice choice = HlsVariants.Choose(master, grouped, StreamVideoQuality.UpTo720)!;
        // Program 1 is the 720p entry's position in the playlist, counting from zero.
        Assert.Equal((master.AbsoluteUri, "0:p:1:v:0", "0:p:1:a:0"), (choice.Url, choice.VideoMap, choice.AudioMap));
        // Uma só versão não é escolha: o endereço fica como está.
        Assert.Null(HlsVariants.Choose(master, "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1\na.m3u8", StreamVideoQuality.Best));
    }

    [Fact]
    public void Retention_RemovesOnlyExpiredDaysAndOldVideo()
    {
        string root = Path.Combine(Path.GetTempPath(), "jaltabex-ret-" + Guid.NewGuid().ToString("N"));
        try
        {
            var today = new DateOnly(2024, 5, 10);
            // Builds root/Radio/<day folder>/sub… for a given day.
            string Day(DateOnly d, params string[] sub) => Path.Combine([root, "Radio", d.ToString(RecordingPaths.DayFolderFormat), .. sub]);
            foreach (var dir in new[] { Day(today.AddDays(-31), "video"), Day(today.AddDays(-30), "thumbs"), Day(today.AddDays(-5), "video"), Day(today.AddDays(-3), "video"), Path.Combine(root, "Radio", RecordingPaths.VideoStagingFolder) })
                Directory.CreateDirectory(dir);
            File.WriteAllText(Day(today.AddDays(-5), "07-00.mp3"), "");

            Assert.Equal([Day(today.AddDays(-31))], RetentionCleaner.DeleteExpiredDayFolders(root, today, 10));
            Assert.True(Directory.Exists(Day(today.AddDays(-30))));
            // Thumbnail folders are removed together with video ones. Order() is needed because
            // the result order is not fixed.
            Assert.Equal([Day(today.AddDays(-30), "thumbs"), Day(today.AddDays(-5), "video")],
                RetentionCleaner.DeleteExpiredVideoFolders(root, today, 4).Order());
            // The MP3 in the same day stays, and so does the video three days back.
            Assert.True(File.Exists(Day(today.AddDays(-5), "07-00.mp3")) && Directory.Exists(Day(today.AddDays(-3), "video")));
            // The staging folder is not a day folder and has to survive both passes.
            Assert.True(Directory.Exists(Path.Combine(root, "Radio", RecordingPaths.VideoStagingFolder)));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void AbSource_SwitchesToTheShiftedOriginal_AtTheSamePosition()
    {
        float[] recorded = [1, 2, 3, 4, 5, 6];
        float[] original = [10, 20, 30];
        // The original is shifted by 2 frames, so recorded position p reads original[p - 2].
        var source = new AbSampleProvider(recorded, original, 8000, originalOffset: 2) { Position = 1 };
        float[] buffer = new float[3];
        Assert.Equal(3, source.Read(buffer, 0, 3));
        Assert.Equal([2f, 3f, 4f], buffer);
        source.UseOriginal = true;
        // Position 4 maps to original[2] = 30. Position 5 lies past the original and gives 0. The
        // count still follows the recorded length.
        Assert.Equal(2, source.Read(buffer, 0, 3));
        Assert.Equal([30f, 0f], buffer[..2]);
        // At position 6 the recorded array is exhausted, so Read returns 0.
        Assert.Equal(0, source.Read(buffer, 0, 3));
    }

    [Fact]
    public void Playout_WaitsForItsDepth_StampsByPlayedFrames_AndPausesOnUnderrun()
    {
        var buffer = new PlayoutBuffer(100, 1, TimeSpan.FromSeconds(1));
        DateTime now = new(2024, 5, 10, 12, 0, 0, DateTimeKind.Utc);
        float[] output = new float[1000];

        buffer.Push(new float[50]);
        // 50 frames are below the one-second depth, so nothing is played yet.
        Assert.Equal(0, buffer.Pull(now, output).Frames);
        buffer.Push(Enumerable.Range(0, 100).Select(i => (float)i).ToArray());
        // With 150 frames the depth is reached and playback starts. No time has elapsed yet, so no
        // frames come out.
        Assert.Equal(0, buffer.Pull(now, output).Frames);
        Assert.True(buffer.IsPlaying);

        PlayoutChunk chunk = buffer.Pull(now.AddSeconds(0.5), output);
        // Half a second yields 50 frames, which is 100 frames per second. The stamp is the play
        // time minus the one-second depth.
        Assert.Equal(new PlayoutChunk(50, now.AddSeconds(-1), false), chunk);
        chunk = buffer.Pull(now.AddSeconds(2), output);
        // Two seconds in, 150 frames are due but only 100 remain. This counts as one underrun and
        // pauses playback. The stamp has moved 0.5 s, for the 50 frames already played.
        Assert.Equal(new PlayoutChunk(100, now.AddSeconds(-0.5), true), chunk);
        Assert.False(buffer.IsPlaying);
        Assert.Equal(1, buffer.Underruns);
    }
}
