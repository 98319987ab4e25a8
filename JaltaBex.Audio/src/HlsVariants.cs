/*
 * Picks one variant from an HLS master playlist according to a requested video quality.
 * ChooseAsync checks the URL, downloads up to 512 KiB of the playlist and passes it to Choose,
 * which calls Parse to turn each stream entry into a variant before ranking them by height or,
 * failing that, by bandwidth. Every rejection or network failure ends in null rather than an
 * exception. The static HttpClient is shared by all calls.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using JaltaBex.Core;

namespace JaltaBex.Audio;

public static class HlsVariants
{
    private const int MaxPlaylistBytes = 512 * 1024;
    private static readonly Regex Attribute = new(
        "([A-Z0-9-]+)=(\"[^\"]*\"|[^,]*)",
        RegexOptions.CultureInvariant);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task<HlsChoice?> ChooseAsync(
        string url, string username, string password,
        StreamVideoQuality quality, CancellationToken ct)
    {
        // Only absolute http or https URLs pass, after surrounding whitespace is trimmed.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? master) ||
            master.Scheme is not ("http" or "https"))
        {
            return null;
        }
        // AbsolutePath excludes the query string, so a URL such as list.m3u8?token=x still counts
        // as a playlist.
        if (!IsPlaylistUrl(master)) return null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, master);
            request.Headers.UserAgent.ParseAdd("JaltaBex/1.0");
            if (!string.IsNullOrEmpty(username))
            {
                // Credentials are sent only when a username is given. An empty password still
                // yields the form "user:".
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(
                        $"{username}:{password}")));
            }
            using HttpResponseMessage response = await Http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // A missing Content-Type becomes an empty string, which passes the filter below, so
            // the body is still parsed.
            string type = response.Content.Headers.ContentType?.MediaType ?? "";
            // Algumas origens HLS respondem HTTP 200 com audio/mpegurl. O audio/mpeg
            // reproduzido continua como stream direto, sem esta sonda HTTP desnecessária.
            if ((type.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) &&
                    !type.Contains("mpegurl", StringComparison.OrdinalIgnoreCase)) ||
                type.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) return null;
            await using Stream stream = await response.Content.ReadAsStreamAsync(ct)
                .ConfigureAwait(false);
            // Reading stops when the buffer is full or the stream ends, so anything past 512 KiB
            // is ignored.
            var bytes = new byte[MaxPlaylistBytes];
            int total = 0, read;
            while (total < bytes.Length &&
                   (read = await stream.ReadAsync(bytes.AsMemory(total), ct).ConfigureAwait(false)) > 0)
                total += read;
            string body = Encoding.UTF8.GetString(bytes, 0, total);
            // After redirects, the request URI is the final address, and relative variant paths
            // are resolved against it.
            master = response.RequestMessage?.RequestUri ?? master;
            return Choose(master, body, quality);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return null;
        }
    }

    public static HlsChoice? Choose(Uri master, string playlist, StreamVideoQuality quality)
    {
        List<HlsVariant> variants = Parse(master, playlist);
        // Only variants that declared a usable height are ranked by height.
        List<HlsVariant> muxed = variants.Where(v => v.Height > 0).ToList();
        HlsVariant selected;
        if (muxed.Count >= 2)
        {
            // Height-based choice. Best takes the tallest variant, with ties broken by bandwidth.
            // A fixed quality takes the tallest variant not above its height, or the lowest when
            // all are taller. Example: heights 1080, 720, 480 with UpTo720 give 720.
            selected = quality switch
            {
                StreamVideoQuality.Best => muxed.OrderByDescending(v => v.Height)
                    .ThenByDescending(v => v.Bandwidth).First(),
                StreamVideoQuality.Lowest => Lowest(muxed),
                _ => muxed.Where(v => v.Height <= (int)quality)
                    .OrderByDescending(v => v.Height)
                    .ThenByDescending(v => v.Bandwidth)
                    .FirstOrDefault() ?? Lowest(muxed)
            };
        }
        else
        {
            // With fewer than two sized variants, ranking falls back to video variants with no
            // height, and sized ones are left out. Fewer than two of these gives no choice at all.
            List<HlsVariant> unsized = variants.Where(v => v.Height == 0 && v.HasVideo).ToList();
            if (unsized.Count < 2) return null;
            List<HlsVariant> ordered = unsized.OrderBy(v => v.Bandwidth).ToList();
            selected = quality switch
            {
                StreamVideoQuality.Best => ordered[^1],
                StreamVideoQuality.Lowest => ordered[0],
                _ => ordered.LastOrDefault(v => v.Bandwidth <= EstimatedMaxBandwidth(quality)) ?? ordered[0]
            };
        }
        // A variant with an audio group keeps the master URL and names its streams by the
        // variant's index. Otherwise its own URI is played directly.
        if (selected.AudioGroup is not null)
        {
            return new HlsChoice(master.AbsoluteUri, $"0:p:{selected.Index}:v:0",
                $"0:p:{selected.Index}:a:0", selected, variants.Count);
        }
        return new HlsChoice(selected.Uri, null, null, selected, variants.Count);
    }

    private static long EstimatedMaxBandwidth(StreamVideoQuality quality) =>
        quality == StreamVideoQuality.UpTo360 ? 1_200_000 : 3_500_000;

    /// <summary>
    /// The extension check is case-insensitive, so .M3U8 also matches.
    /// </summary>
    public static bool IsPlaylistUrl(Uri uri) => uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The list must not be empty. Both callers pass at least two variants.
    /// </summary>
    private static HlsVariant Lowest(List<HlsVariant> video) =>
        video.OrderBy(v => v.Height).ThenBy(v => v.Bandwidth).First();

    public static List<HlsVariant> Parse(Uri master, string playlist)
    {
        var result = new List<HlsVariant>();
        // A body without the #EXTM3U header, after a leading BOM and blank space are skipped,
        // yields no variants.
        if (!playlist.TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith("#EXTM3U", StringComparison.Ordinal))
            return result;
        // Trimming each line also removes the carriage return from CRLF line endings.
        List<string> lines = playlist.Split('\n').Select(l => l.Trim()).ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal)) continue;
            Dictionary<string, string> attrs = Attributes(lines[i]["#EXT-X-STREAM-INF:".Length..]);
            // The URI is the first later line that is neither empty nor a tag.
            string? uri = lines.Skip(i + 1).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
            if (uri is null || !Uri.TryCreate(master, uri, out Uri? resolved)) continue;
            int width = 0, height = 0;
            // RESOLUTION must split into exactly two parts. A malformed value leaves the width or
            // height at 0.
            if (attrs.TryGetValue("RESOLUTION", out string? res) && res.Split('x') is [var w, var h])
            {
                int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out width);
                int.TryParse(h, NumberStyles.Integer, CultureInfo.InvariantCulture, out height);
            }
            // A missing or unparsable BANDWIDTH leaves the value at 0.
            long.TryParse(attrs.GetValueOrDefault("BANDWIDTH"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long bandwidth);
            // The index is the variant's position among the accepted entries, so skipped entries
            // leave no gaps.
            result.Add(new HlsVariant(result.Count, resolved.AbsoluteUri, width, height, bandwidth,
                attrs.GetValueOrDefault("AUDIO"), attrs.GetValueOrDefault("CODECS")));
        }
        return result;
    }

    /// <summary>
    /// Quoted values may contain commas. RESOLUTION=640x360,CODECS="a,b" gives 640x360 and a,b.
    /// With a repeated name, the first value is kept.
    /// </summary>
    private static Dictionary<string, string> Attributes(string text) =>
        Attribute.Matches(text).GroupBy(m => m.Groups[1].Value)
            .ToDictionary(g => g.Key, g => g.First().Groups[2].Value.Trim('"'), StringComparer.Ordinal);
}
