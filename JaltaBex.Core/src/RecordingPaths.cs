using System.Globalization;
using System.Text;

namespace JaltaBex.Core;

/// <summary>
/// Segments are saved as <c>{inputName}/{yyyy-MM-dd}/{HH-mm}.mp3</c> (or
/// <c>{HH-mm}_2.mp3</c>, <c>{HH-mm}_3.mp3</c>… when two segments start within
/// the same minute), always in the recording computer's local time. Video
/// segments and thumbnails live in subfolders of the same day folder. The
/// path is a contract shared by several programs — keep it in one place.
/// </summary>
public static class RecordingPaths
{
    /// <summary>
    /// Folder names parse back through TryParseDayFolder with this same format; changing it leaves
    /// older day folders unreadable and outside retention.
    /// </summary>
    public const string DayFolderFormat = "yyyy-MM-dd";
    public const string VideoFolder = "video";
    public const string ThumbnailFolder = "thumbs";
    /// <summary>
    /// Leading underscore keeps this staging folder's name from ever matching the yyyy-MM-dd day
    /// pattern.
    /// </summary>
    public const string VideoStagingFolder = "_video";

    /// <summary>The <c>{yyyy-MM-dd}</c> folder for a local timestamp.</summary>
    public static string DayFolder(DateTime localTime) =>
        localTime.ToString(DayFolderFormat, CultureInfo.InvariantCulture);

    public static string SegmentRelativePath(string inputFolder, DateTime localStart, int duplicateIndex = 0)
    {
        // No seconds in the name: a day + a minute is enough to find a
        // segment. A second segment starting inside the same minute takes a
        // _2, _3… suffix.
        var minute = localStart.ToString("HH-mm", CultureInfo.InvariantCulture);
        // Index 0 and 1 both give the bare name, so the first duplicate to get a suffix is 2:
        // 07-15, 07-15_2, 07-15_3.
        if (duplicateIndex > 1) minute += "_" + duplicateIndex.ToString(CultureInfo.InvariantCulture);
        return Path.Combine(inputFolder, DayFolder(localStart), minute + ".mp3");
    }

    /// <summary>Video segment path: <c>{inputName}/{yyyy-MM-dd}/video/{HH-mm}.ts</c>, with the same duplicate suffix.</summary>
    public static string VideoSegmentRelativePath(string inputFolder, DateTime localMinute, int duplicateIndex = 0)
    {
        // Same minute-only naming and suffix rule as the audio segment, so audio and video for one
        // minute share a base name.
        var minute = localMinute.ToString("HH-mm", CultureInfo.InvariantCulture);
        if (duplicateIndex > 1) minute += "_" + duplicateIndex.ToString(CultureInfo.InvariantCulture);
        return Path.Combine(inputFolder, DayFolder(localMinute), VideoFolder, minute + ".ts");
    }

    /// <summary>Thumbnail path: <c>{inputName}/{yyyy-MM-dd}/thumbs/{HH-mm-ss}.jpg</c>.</summary>
    public static string ThumbnailRelativePath(string inputFolder, DateTime localTime) =>
        Path.Combine(inputFolder, DayFolder(localTime), ThumbnailFolder,
            localTime.ToString("HH-mm-ss", CultureInfo.InvariantCulture) + ".jpg");

    /// <summary>Parses a day folder's name back into its date.</summary>
    public static bool TryParseDayFolder(string folderName, out DateOnly date) =>
        DateOnly.TryParseExact(folderName, DayFolderFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Makes an entry&#x27;s name safe to use as a file-system folder name:
    /// keeps letters and digits (accents stripped to the base letter), turns
    /// spaces, dashes and underscores into a single "_", and drops everything else.
    /// </summary>
    public static string ToFolderName(string name)
    {
        // Decompose accents first so combining marks can be dropped while the
        // base letter is kept.
        var decomposed = name.Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();

        foreach (var c in decomposed)
        {
            // After FormD, "ã" is "a" plus a combining tilde; skipping the mark keeps "a", so
            // "Rádio São" becomes "Radio_Sao".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;

            // char.IsLetterOrDigit admits non-Latin letters as well, so the result is not limited
            // to ASCII.
            if (char.IsLetterOrDigit(c))
                sb.Append(c);
            else if (c is ' ' or '-' or '_')
            {
                // Collapse separators into one underscore, never leading or doubled.
                if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
            }
        }

        // A trailing separator can still leave one "_" at the end, so it is trimmed here.
        var cleaned = sb.ToString().Trim('_');
        // An empty or all-symbol name falls back to "Entrada" so a folder name is never empty.
        return cleaned.Length == 0 ? "Entrada" : cleaned;
    }
}
