/*
 * Checks RecordingPaths against one fixed local instant. Audio segments are named by hour and
 * minute inside a day folder. Video segments add a duplicate index and a "video" subfolder, and
 * thumbnails add seconds under "thumbs". Folder names lose their accents, turn runs of other
 * characters into one underscore with none at the ends, and fall back to "Entrada" when nothing is
 * left.
 */
using JaltaBex.Core;
using Xunit;

namespace JaltaBex.Tests.Core;

public class RecordingPathsTests
{
    /// <summary>
    /// The seconds are not zero, so the test shows that only thumbnail names keep them.
    /// </summary>
    static readonly DateTime At = new(2026, 7, 24, 7, 15, 42);

    [Fact]
    public void Paths_use_the_day_folder_and_the_minute()
    {
        Assert.Equal(Path.Combine("Radio", "2026-07-24", "07-15.mp3"), RecordingPaths.SegmentRelativePath("Radio", At));
        Assert.Equal(Path.Combine("TV", "2026-07-24", "video", "07-15_2.ts"), RecordingPaths.VideoSegmentRelativePath("TV", At, 2));
        Assert.Equal(Path.Combine("TV", "2026-07-24", "thumbs", "07-15-42.jpg"), RecordingPaths.ThumbnailRelativePath("TV", At));
        Assert.True(RecordingPaths.TryParseDayFolder("2026-07-24", out var day) && day == new DateOnly(2026, 7, 24));
        // The video staging folder sits beside the day folders, so its name must not parse as a
        // day.
        Assert.False(RecordingPaths.TryParseDayFolder(RecordingPaths.VideoStagingFolder, out _));
    }

    // Comentário de SegmentRelativePath: "Index 0 and 1 both give the bare name ... 07:15, 07:15_2, 07:15_3".
    [Fact]
    public void Duplicate_index_one_gives_the_bare_name() =>
        Assert.Equal(Path.Combine("Radio", "2026-07-24", "07-15.mp3"), RecordingPaths.SegmentRelativePath("Radio", At, 1));

    [Theory]
    [InlineData(" Rádio São João - FM!_", "Radio_Sao_Joao_FM")]
    [InlineData("#@!", "Entrada")]
    public void Folder_name_is_safe(string name, string expected) => Assert.Equal(expected, RecordingPaths.ToFolderName(name));
}
