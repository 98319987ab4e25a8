using Microsoft.Extensions.Logging;
using JaltaBex.Core;

namespace JaltaBex.Audio;

/// <summary>
/// Deletes recordings past the retention window.
/// </summary>
public static class RetentionCleaner
{
    /// <summary>
    /// Removes every <c>YYYYMMDD</c> day folder older than <paramref name="retentionDays"/>,
    /// walking both directory levels (input/YYYYMMDD).
    /// </summary>
    public static IReadOnlyList<string> DeleteExpiredDayFolders(string recordingsRoot, DateOnly today, int retentionDays, ILogger? log = null)
    {
        var deleted = new List<string>();
        if (!Directory.Exists(recordingsRoot)) return deleted;

        // Only two levels are walked, root/input/day; folders at any other depth are never
        // touched.
        foreach (var inputDir in Directory.EnumerateDirectories(recordingsRoot))
        foreach (var dayDir in Directory.EnumerateDirectories(inputDir))
        {
            // Folders whose names don't parse as a day are left in place, so other folders under
            // an input survive.
            if (!RecordingPaths.TryParseDayFolder(Path.GetFileName(dayDir), out var day)) continue;
            if (!RetentionPolicy.IsExpired(day, today, retentionDays)) continue;
            try
            {
                // A failure is logged and skipped, so one locked folder doesn't stop the rest; the
                // next run tries it again.
                Directory.Delete(dayDir, recursive: true);
                deleted.Add(dayDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log?.LogWarning(ex, "Não foi possível apagar {Folder}", dayDir);
            }
        }
        return deleted;
    }

    /// <summary>
    /// Removes encoded video output (<c>video/</c>) and thumbnails (<c>thumbs/</c>) from day folders
    /// older than the video retention cutoff. Audio stays; the day folders themselves still age out
    /// through <see cref="DeleteExpiredDayFolders"/>.
    /// </summary>
    public static IReadOnlyList<string> DeleteExpiredVideoFolders(string recordingsRoot, DateOnly today, int videoRetentionDays, ILogger? log = null)
    {
        var deleted = new List<string>();
        if (!Directory.Exists(recordingsRoot)) return deleted;

        var cutoff = VideoFormat.CutoffDate(today, videoRetentionDays);
        foreach (var inputDir in Directory.EnumerateDirectories(recordingsRoot))
        foreach (var dayDir in Directory.EnumerateDirectories(inputDir))
        {
            if (!RecordingPaths.TryParseDayFolder(Path.GetFileName(dayDir), out var day)) continue;
            // Days on or after the cutoff keep their video; only strictly older days lose it.
            if (day >= cutoff) continue;
            // Only these two subfolders are deleted, so the audio files in the day folder remain.
            foreach (var name in new[] { "video", "thumbs" })
            {
                var sub = Path.Combine(dayDir, name);
                if (!Directory.Exists(sub)) continue;
                try
                {
                    Directory.Delete(sub, recursive: true);
                    deleted.Add(sub);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    log?.LogWarning(ex, "Não foi possível apagar {Folder}", sub);
                }
            }
        }
        return deleted;
    }
}
