/*
 * Reads an audio input's available recorded segments from the database and uses them in three
 * ways: a per-day coverage map for a local calendar month, an export plan that clips and merges
 * the recorded ranges and lists the gaps, and a writer that decodes each segment into an MP3. The
 * writer fills gaps with silence, so the file always has the full requested length. ExportAsync
 * ties these together: it checks the format, rebuilds the plan, checks the destination drive, and
 * then writes on a worker thread to a ".part" file. That file is renamed only on success and
 * deleted on failure. Each query opens its own short-lived context from the factory.
 */
namespace JaltaBex.Audio;

using Microsoft.EntityFrameworkCore;

using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;



/// <summary>Monta e grava exportações em MP3 a partir do acervo local.</summary>
public class AudioExportService(IDbContextFactory<AuditorDbContext> dbFactory, SettingsService settings)
{
    /// <summary>Um FAT32 não aceita arquivos de 4 GiB ou mais (4 GiB − 1 é o maior arquivo válido).</summary>
    public const long Fat32MaxBytes = 4L * 1024 * 1024 * 1024 - 1;
    /// <summary>
    /// PlanAsync merges holes shorter than this between recorded ranges, and does not report gaps
    /// shorter than this.
    /// </summary>
    static readonly TimeSpan MinGap = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// A day counts as Full when its covered seconds come within two minutes of the day's real
    /// length.
    /// </summary>
    static readonly TimeSpan FullDayTolerance = TimeSpan.FromMinutes(2);

    /// <summary>O que cai em cada dia de um mês civil <b>local</b>, para o calendário de mídia.</summary>
    public async Task<IReadOnlyList<DayMedia>> MonthMediaAsync(int inputId, int year, int month,
        DateTime todayLocal, CancellationToken ct = default)
    {
        // The month bounds are built in local time and then converted, so the UTC query window
        // matches local midnights.
        DateTime monthStart = new(year, month, 1, 0, 0, 0, DateTimeKind.Local);
        int days = DateTime.DaysInMonth(year, month);
        DateTime fromUtc = monthStart.ToUniversalTime();
        DateTime toUtc = monthStart.AddMonths(1).ToUniversalTime();

        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // The overlap test (start before the end, end after the start) also catches segments that
        // only partly touch the month. Ordering by start is required by the frontier logic below.
        var rows = await db.Segments.AsNoTracking()
            .Where(s => s.AudioInputId == inputId && s.Status == SegmentStatus.Available
                && s.StartUtc < toUtc && s.EndUtc > fromUtc)
            .OrderBy(s => s.StartUtc)
            .Select(s => new { s.StartUtc, s.EndUtc })
            .ToListAsync(ct);

        double[] secondsPerDay = new double[days];
        // Seconds before the frontier are already counted, so overlapping rows add only their new
        // part. For example, rows 10:00–10:30 and 10:20–10:40 add 30 and then 10 minutes.
        DateTime frontier = DateTime.MinValue;
        foreach (var row in rows)
        {
            DateTime cursor = row.StartUtc < frontier ? frontier : row.StartUtc;
            if (row.EndUtc <= cursor)
            {
                continue;
            }
            frontier = row.EndUtc;
            // Splits a row at each local midnight and credits every slice to its own local day. A
            // 23:30–00:30 row gives 1800 s to each day. Slices that fall outside the month are
            // dropped.
            while (cursor < row.EndUtc)
            {
                DateTime local = cursor.ToLocalTime();
                DateTime dayStart = local.Date;
                // The next local midnight is converted to UTC, so slices follow the real day
                // length on daylight-saving changes.
                DateTime nextStartUtc = dayStart.AddDays(1).ToUniversalTime();
                DateTime sliceEnd = row.EndUtc < nextStartUtc ? row.EndUtc : nextStartUtc;
                if (dayStart.Year == year && dayStart.Month == month)
                {
                    secondsPerDay[dayStart.Day - 1] += (sliceEnd - cursor).TotalSeconds;
                }
                cursor = sliceEnd;
            }
        }

        DayMedia[] result = new DayMedia[days];
        for (int d = 0; d < days; d++)
        {
            DateTime date = monthStart.AddDays(d);
            // The day length is measured in UTC, so it is 23 or 25 hours on transition days, and
            // Full is judged against that length.
            double daySeconds = (date.AddDays(1).ToUniversalTime() - date.ToUniversalTime()).TotalSeconds;
            // Future days win over any data. After that, zero seconds means Missing, coverage
            // within the tolerance means Full, and anything else is Partial.
            result[d] = date.Date > todayLocal.Date ? DayMedia.Future
                : secondsPerDay[d] <= 0 ? DayMedia.Missing
                : secondsPerDay[d] >= daySeconds - FullDayTolerance.TotalSeconds ? DayMedia.Full
                : DayMedia.Partial;
        }
        return result;
    }

    /// <summary>
    /// Planeja a exportação de <paramref name="startUtc"/> a <paramref name="endUtc"/> (UTC): trechos
    /// gravados, lacunas e tamanho estimado.
    /// </summary>
    public async Task<ExportPlan> PlanAsync(int inputId, DateTime startUtc, DateTime endUtc, int bitrateKbps,
        CancellationToken ct = default)
    {
        // An empty or reversed interval is rejected before any query runs.
        if (endUtc <= startUtc)
        {
            throw new ArgumentException("O fim precisa ser depois do início.");
        }

        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        List<Segment> segments = await db.Segments.AsNoTracking()
            .Where(s => s.AudioInputId == inputId && s.Status == SegmentStatus.Available
                && s.StartUtc < endUtc && s.EndUtc > startUtc)
            .OrderBy(s => s.StartUtc)
            .ToListAsync(ct);

        // Recortes ao intervalo, juntando os que quase não têm buraco entre eles.
        List<TimeRange> inside = new();
        foreach (Segment s in segments)
        {
            // Clips the segment to the requested interval.
            DateTime start = s.StartUtc < startUtc ? startUtc : s.StartUtc;
            DateTime end = s.EndUtc > endUtc ? endUtc : s.EndUtc;
            // Because segments arrive sorted by start, one that overlaps the last range or begins
            // less than MinGap after it extends that range instead. The end only ever grows. For
            // example, 0–60 s and 61–120 s become 0–120 s.
            if (inside.Count > 0 && start - inside[^1].EndUtc < MinGap)
            {
                if (end > inside[^1].EndUtc)
                {
                    inside[^1] = inside[^1] with { EndUtc = end };
                }
                continue;
            }
            inside.Add(new TimeRange(start, end));
        }

        List<TimeRange> gaps = new();
        // Walks from the interval start through the merged ranges. Any hole of at least MinGap,
        // including one at either end, becomes a gap.
        DateTime frontier = startUtc;
        foreach (TimeRange r in inside)
        {
            if (r.StartUtc - frontier >= MinGap)
            {
                gaps.Add(new TimeRange(frontier, r.StartUtc));
            }
            frontier = r.EndUtc;
        }
        if (endUtc - frontier >= MinGap)
        {
            gaps.Add(new TimeRange(frontier, endUtc));
        }

        double totalSeconds = (endUtc - startUtc).TotalSeconds;
        // The estimate covers the whole interval, gaps included, because Write fills the gaps with
        // silence. For example, 3600 s at 128 kbps gives 57,600,000 bytes.
        long estimatedBytes = (long)(totalSeconds * bitrateKbps * 1000.0 / 8.0);

        // The plan keeps the unclipped segments, which Write decodes, alongside the clipped
        // ranges.
        return new ExportPlan(segments, inside, gaps, totalSeconds, estimatedBytes);
    }

    /// <summary>Mensagem quando o destino não comporta o arquivo; <see langword="null"/> se couber.</summary>
    public static string? CheckDestination(string destinationPath, long estimatedBytes)
    {
        try
        {
            // A relative path is resolved against the current directory before its root is taken.
            string? root = Path.GetPathRoot(Path.GetFullPath(destinationPath));
            if (string.IsNullOrEmpty(root))
            {
                return "Destino inválido.";
            }
            DriveInfo drive = new(root);
            if (!drive.IsReady)
            {
                return "A unidade de destino não está disponível.";
            }
            // The size limit applies only when the drive reports FAT32.
            if (drive.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase)
                && estimatedBytes > Fat32MaxBytes)
            {
                return "O arquivo passaria de 4 GB, limite de unidades FAT32 (pendrives). "
                    + "Reduza o período ou o bitrate, ou use outra unidade.";
            }
            // Requires a margin of 50,000,000 bytes beyond the estimate.
            if (drive.AvailableFreeSpace < estimatedBytes + 50_000_000)
            {
                return $"Espaço insuficiente no destino: são necessários "
                    + $"{StorageInfo.FormatGb(estimatedBytes)}.";
            }
            return null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Failures while parsing the path or querying the drive become a message instead of
            // propagating.
            return $"Destino inválido: {ex.Message}";
        }
    }

    /// <summary>
    /// Grava o MP3 em <paramref name="destinationPath"/> a partir de <paramref name="startUtc"/>/ 
    /// <paramref name="endUtc"/> (UTC). Um arquivo parcial fica em <c>destinationPath + ".part"</c>,
    /// depois é renomeado.
    /// </summary>
    public async Task ExportAsync(AudioInput input, DateTime startUtc, DateTime endUtc, string destinationPath,
        int bitrateKbps, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The input's sample rate and output channel count drive both the decoding and the MP3
        // format.
        int rate = input.SampleRate;
        int channels = RecordingFormat.OutputChannels(input.ChannelMode);
        if (!RecordingFormat.IsValid(rate, bitrateKbps))
        {
            throw new ArgumentException("Combinação de taxa de amostragem e bitrate não suportada pelo MP3.");
        }

        // Revalida à exportação, todos custam pouco.
        ExportPlan plan = await PlanAsync(input.Id, startUtc, endUtc, bitrateKbps, ct);
        // The plan is recomputed here, so the size check uses current data.
        string? destError = CheckDestination(destinationPath, plan.EstimatedBytes);
        if (destError != null)
        {
            throw new IOException(destError);
        }

        AppSettings appSettings = await settings.GetAsync(ct);
        string recordingsRoot = appSettings.RecordingsRoot;

        // A pasta do destino pode ter vindo do diálogo sem existir.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);

        string partialPath = destinationPath + ".part";
        try
        {
            // Write returns false on cancellation instead of throwing. Rethrowing here as
            // OperationCanceledException sends that case through the cleanup below as well.
            bool completed = await Task.Run(
                () => Write(plan, recordingsRoot, startUtc, endUtc, partialPath, rate, channels, bitrateKbps,
                    progress, ct), ct);
            if (!completed)
            {
                throw new OperationCanceledException(ct);
            }
            // The finished file replaces any existing file at the destination.
            File.Move(partialPath, destinationPath, overwrite: true);
        }
        catch
        {
            // An IOException while deleting is ignored, so the original exception is still
            // rethrown.
            try
            {
                File.Delete(partialPath);
            }
            catch (IOException)
            {
            }
            throw;
        }
    }

    static bool Write(ExportPlan plan, string recordingsRoot, DateTime startUtc, DateTime endUtc, string path,
        int rate, int channels, int bitrateKbps, IProgress<double>? progress, CancellationToken ct)
    {
        // Total de quadros do intervalo; o arquivo tem sempre essa duração, com silêncio nas lacunas.
        long total = (long)Math.Round((endUtc - startUtc).TotalSeconds * rate);
        // The number of frames already sent to the encoder. Both local helpers share and advance
        // it.
        long written = 0;
        // Holds one second of interleaved 16-bit PCM, which is the chunk limit in both helpers. At
        // 44100 Hz stereo that is 176,400 bytes.
        byte[] pcm = new byte[rate * channels * 2];

        var writer = new NAudio.Lame.LameMP3FileWriter(path,
            new NAudio.Wave.WaveFormat(rate, 16, channels), bitrateKbps, null);
        try
        {
            void WriteSilence(long frames)
            {
                // Zeroed bytes are silence. Clearing is needed because WriteSamples reuses the
                // same buffer.
                Array.Clear(pcm);
                while (frames > 0 && !ct.IsCancellationRequested)
                {
                    int n = (int)Math.Min(frames, rate);
                    writer.Write(pcm, 0, n * channels * 2);
                    frames -= n;
                    written += n;
                }
            }

            void WriteSamples(float[] samples, long fromFrame, long toFrame)
            {
                for (long f = fromFrame; f < toFrame;)
                {
                    int n = (int)Math.Min(toFrame - f, rate);
                    for (int i = 0; i < n * channels; i++)
                    {
                        // Each float sample is scaled by 32767, clamped to the short range, and
                        // stored low byte first.
                        short s = (short)Math.Clamp(samples[f * channels + i] * short.MaxValue, short.MinValue, short.MaxValue);
                        pcm[i * 2] = (byte)s;
                        pcm[i * 2 + 1] = (byte)(s >> 8);
                    }
                    writer.Write(pcm, 0, n * channels * 2);
                    f += n;
                    written += n;
                }
            }

            foreach (Segment s in plan.Segments)
            {
                if (ct.IsCancellationRequested)
                {
                    return false;
                }
                // The segment's frame offset from the interval start. It is negative when the
                // segment begins before startUtc.
                long segStart = (long)Math.Round((s.StartUtc - startUtc).TotalSeconds * rate);
                if (segStart >= total)
                {
                    break;
                }

                float[] samples;
                try
                {
                    // Decoded to the export's rate and channel count, so frame counts line up with
                    // total.
                    samples = AudioDecoder.DecodeSegment(Path.Combine(recordingsRoot, s.RelativePath), rate, channels);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    // Arquivo ilegível: o trecho vira silêncio.
                    continue;
                }
                long framesAvailable = samples.Length / channels;

                // A segment that ends at or before what is already written adds nothing.
                if (segStart + framesAvailable <= written)
                {
                    continue;
                }

                if (segStart > written)
                {
                    // Fills the hole before the segment with silence, capped at the interval end.
                    WriteSilence(Math.Min(segStart, total) - written);
                }

                // fromFrame skips frames already covered by overlap or lying before the interval,
                // and toFrame cuts at the interval end. For example, with segStart -100 and
                // written 0, fromFrame is 100.
                long fromFrame = Math.Max(written - segStart, 0);
                long toFrame = Math.Min(framesAvailable, total - segStart);
                if (toFrame > fromFrame)
                {
                    WriteSamples(samples, fromFrame, toFrame);
                }

                // Progress is reported after each segment as a fraction of total frames.
                progress?.Report((double)written / total);
                if (written >= total)
                {
                    break;
                }
            }

            // Trailing silence pads the file to exactly total frames.
            if (written < total)
            {
                WriteSilence(total - written);
            }
            // Checked after padding because WriteSilence stops early once cancellation is
            // requested.
            if (ct.IsCancellationRequested)
            {
                return false;
            }
            progress?.Report(1.0);
            return true;
        }
        finally
        {
            // Disposing closes the file, which must happen before ExportAsync moves it.
            writer?.Dispose();
        }
    }

    /// <summary>Nome sugerido: pasta, data e período, no horário local.</summary>
    public static string DefaultFileName(AudioInput input, DateTime startUtc, DateTime endUtc)
    {
        DateTime a = startUtc.ToLocalTime();
        DateTime b = endUtc.ToLocalTime();
        // The end part drops its date when both ends fall on the same local day, for example
        // "…_20240102_080000-093000.mp3".
        string end = a.Date == b.Date ? b.ToString("HHmmss") : b.ToString("yyyyMMdd_HHmmss");
        return $"{input.FolderName}_{a:yyyyMMdd_HHmmss}-{end}.mp3";
    }
}
