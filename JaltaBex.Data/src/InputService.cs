/*
 * Creates, reads and updates audio inputs and their recording time slots, opening a fresh database
 * context from the factory for each call. SaveAsync runs Validate first, then normalizes the
 * fields that depend on the source type, and only then either inserts a new input or copies the
 * fields onto the stored one. Inserts are capped both by the fixed technical limit and by the
 * recording policy. The two Set methods update a single column directly in the database.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Licensing;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

/// <summary>CRUD das entradas + suas faixas de horário.</summary>
public class InputService(IDbContextFactory<AuditorDbContext> dbFactory, IRecordingPolicy? policy = null)
{
    /// <summary>Trava de segurança técnica (FFmpeg / carga da placa de áudio).</summary>
    public const int MaxInputs = 8;

    /// <summary>
    /// Without a policy the unlimited one is used, so PlanMaxInputs falls back to the technical cap
    /// of 8.
    /// </summary>
    private readonly IRecordingPolicy _policy = policy ?? UnlimitedRecordingPolicy.Instance;

    /// <summary>Máximo de entradas permitido pelo plano atual.</summary>
    public int PlanMaxInputs => Math.Min(_policy.MaxInputs, MaxInputs);

    public async Task<List<AudioInput>> GetAllAsync(CancellationToken ct = default)
    {
        // AsNoTracking returns detached entities, so changing them has no effect until they are
        // passed back to SaveAsync.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.AudioInputs.AsNoTracking()
            .Include(x => x.RecordingSlots)
            .Include(x => x.StreamSource)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
            .ToListAsync(ct);
    }

    public async Task<AudioInput?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Returns null when no input has this id.
        return await db.AudioInputs.AsNoTracking()
            .Include(x => x.RecordingSlots)
            .Include(x => x.StreamSource)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<AudioInput> SaveAsync(AudioInput input, CancellationToken ct = default)
    {
        // Validation runs before any database access, and every message is joined, one per line,
        // into a single ArgumentException.
        var errors = Validate(input);
        if (errors.Count > 0) throw new ArgumentException(string.Join(Environment.NewLine, errors));

        // Slots are kept only in Slots mode; any other mode saves an empty slot list even if
        // the caller sent some.
        var slots = input.RecordingMode == RecordingMode.Slots
            ? input.RecordingSlots.Select((w, i) => new RecordingSlot { Days = w.Days, Start = w.Start, End = w.End, SortOrder = i }).ToList()
            : new List<RecordingSlot>();

        // a fonte de transmissão (em streaming) é um vínculo — normaliza o DeviceId a partir dele
        if (input.SourceType != AudioSourceType.Stream)
        {
            // Only Stream inputs keep the link to a stream source; every other type loses it here.
            input.StreamSourceId = null;
        }
        else
        {
            // Validate has already rejected a Stream input without StreamSourceId, so the value is
            // present, and DeviceId is derived from it.
            input.DeviceId = AudioInput.StreamDeviceId(input.StreamSourceId!.Value);
        }

        // Clearing the navigation stops Add from also tracking the related stream source; only the
        // foreign key is written.
        input.StreamSource = null; // só o id é persistido; a leitura recarrega o vínculo
        if (input.SourceType == AudioSourceType.Video)
        {
            // Validate has already required both names to be non-blank for Video, so Trim does not
            // meet null here.
            input.VideoDevice = input.VideoDevice!.Trim();
            input.CaptureAudioDevice = input.CaptureAudioDevice!.Trim();
            input.DeviceId = AudioInput.VideoDeviceId(input.VideoDevice);
            // A blank display name falls back to the trimmed video device name.
            if (string.IsNullOrWhiteSpace(input.DeviceName)) input.DeviceName = input.VideoDevice!;
        }
        else
        {
            input.VideoDevice = null; // só faz sentido no tipo placa de captura
            input.CaptureAudioDevice = null;
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct);

        // This check only runs for Stream inputs, since the other types had their StreamSourceId
        // cleared above.
        if (input.StreamSourceId is { } sourceId &&
            !await db.StreamSources.AnyAsync(s => s.Id == sourceId, ct))
        {
            throw new ArgumentException("A fonte de streaming escolhida não existe mais.");
        }

        // An Id of 0 marks a new input to insert; any other id must already exist.
        if (input.Id == 0)
        {
            input.RecordingSlots = slots;
            // The hard cap is checked before the plan limit. With a plan limit of 3 and 3 inputs
            // stored, the policy's LimitMessage is thrown; with 8 stored, the technical message
            // wins.
            var total = await db.AudioInputs.CountAsync(ct);
            if (total >= MaxInputs)
                throw new InvalidOperationException($"O limite é de {MaxInputs} entradas.");
            if (total >= _policy.MaxInputs)
                throw new InvalidOperationException(_policy.LimitMessage);

            // pasta de gravação gerada a partir do nome, única entre as entradas
            var baseFolder = RecordingPaths.ToFolderName(input.Name);
            var folder = baseFolder;
            // Each attempt queries the database: if "radio" and "radio_2" are both taken, the
            // folder becomes "radio_3".
            for (var n = 2; await db.AudioInputs.AnyAsync(x => x.FolderName == folder, ct); n++)
                folder = $"{baseFolder}_{n}";
            input.FolderName = folder;

            // An empty table gives a null max, so the first input gets SortOrder 1.
            input.SortOrder = (await db.AudioInputs.MaxAsync(x => (int?)x.SortOrder, ct) ?? 0) + 1;
            input.CreatedUtc = DateTime.UtcNow;
            db.AudioInputs.Add(input);
        }
        else
        {
            // FirstAsync throws if the id no longer exists. FolderName, SortOrder and CreatedUtc
            // are not copied, so they keep their stored values.
            var stored = await db.AudioInputs.Include(x => x.RecordingSlots).FirstAsync(x => x.Id == input.Id, ct);
            stored.RecordingMode = input.RecordingMode;
            // Clearing the slot list and adding the rebuilt one replaces every stored slot with
            // the caller's list, renumbered from 0.
            stored.RecordingSlots.Clear();
            stored.RecordingSlots.AddRange(slots);
            stored.Name = input.Name;
            stored.SourceType = input.SourceType;
            stored.DeviceId = input.DeviceId;
            stored.DeviceName = input.DeviceName;
            stored.StreamSourceId = input.StreamSourceId;
            stored.VideoDevice = input.VideoDevice;
            stored.CaptureAudioDevice = input.CaptureAudioDevice;
            stored.VideoMode = input.VideoMode;
            stored.AlertNoImage = input.AlertNoImage;
            stored.AlertBlack = input.AlertBlack;
            stored.AlertFrozen = input.AlertFrozen;
            stored.ChannelMode = input.ChannelMode;
            stored.SampleRate = input.SampleRate;
            stored.BitrateKbps = input.BitrateKbps;
            stored.IsEnabled = input.IsEnabled;
            stored.IsActive = input.IsActive;
            stored.ContinuousTranscription = input.ContinuousTranscription;
            // The tracked stored entity is returned instead of the caller's object, so it reflects
            // what was persisted.
            input = stored;
        }
        await db.SaveChangesAsync(ct);
        return input;
    }

    /// <summary>Bytes-por-dia medidos dos segmentos de vídeo dos últimos 3 dias, por entrada.</summary>
    public async Task<Dictionary<int, long>> GetMeasuredVideoBytesPerDayAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Only segments that started in the last three days count toward the measurement.
        var since = DateTime.UtcNow.AddDays(-3);
        var rows = await db.VideoSegments.AsNoTracking()
            .Where(v => v.StartUtc >= since)
            .Select(v => new { v.AudioInputId, v.SizeBytes, v.StartUtc, v.EndUtc }).ToListAsync(ct);
        var map = new Dictionary<int, long>();
        foreach (var g in rows.GroupBy(r => r.AudioInputId))
        {
            var bytes = g.Sum(r => r.SizeBytes);
            // Sizes and durations are summed per input; for example, two segments of 1 GB over 12
            // h each give 2 GB over 24 h.
            var dur = TimeSpan.FromTicks(g.Sum(r => (r.EndUtc - r.StartUtc).Ticks));
            // An input is left out of the map when MeasuredBytesPerDay returns null.
            if (VideoFormat.MeasuredBytesPerDay(bytes, dur) is { } bpd) map[g.Key] = bpd;
        }
        return map;
    }

    public async Task SetContinuousTranscriptionAsync(int id, bool enabled, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // ExecuteUpdateAsync writes straight to the table without loading the entity; an unknown
        // id updates zero rows and does not throw.
        await db.AudioInputs.Where(x => x.Id == id)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.ContinuousTranscription, enabled), ct);
    }

    public async Task SetEnabledAsync(int id, bool enabled, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        await db.AudioInputs.Where(x => x.Id == id)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.IsEnabled, enabled), ct);
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first; an empty list means the input is
    /// valid.
    /// </summary>
    public static IReadOnlyList<string> Validate(AudioInput input)
    {
        var e = new List<string>();
        if (string.IsNullOrWhiteSpace(input.Name)) e.Add("Informe o nome da entrada.");
        if (input.SourceType == AudioSourceType.Stream)
        {
            // fonte de transmissão: só o vínculo — a conexão (host, porta, senha) mora em StreamSources
            if (input.StreamSourceId is null) e.Add("Escolha a fonte de streaming.");
        }
        else if (input.SourceType == AudioSourceType.Video)
        {
            if (string.IsNullOrWhiteSpace(input.VideoDevice)) e.Add("Escolha a placa de captura (ou câmera).");
            if (string.IsNullOrWhiteSpace(input.CaptureAudioDevice)) e.Add("Escolha o áudio da placa de captura.");
            // For Video, VideoMode Off is rejected, so a quality must be chosen.
            if (input.VideoMode == VideoMode.Off) e.Add("A placa de captura sempre grava o vídeo: escolha a qualidade.");
        }
        else if (string.IsNullOrWhiteSpace(input.DeviceId))
        {
            e.Add("Escolha a fonte do áudio (dispositivo de gravação, saída do PC ou streaming).");
        }
        // The sample rate and bitrate check applies to every source type.
        if (!RecordingFormat.IsValid(input.SampleRate, input.BitrateKbps))
            e.Add("Combinação de taxa de amostragem e bitrate não suportada pelo MP3.");
        if (input.RecordingMode == RecordingMode.Slots)
        {
            if (input.RecordingSlots.Count == 0)
                e.Add("Adicione pelo menos uma faixa de horário, ou escolha gravar 24 h.");
            // Messages number slots from 1, so index 0 is reported as "Faixa 1".
            for (var i = 0; i < input.RecordingSlots.Count; i++)
                if (input.RecordingSlots[i].Days == WeekDays.None)
                    e.Add($"Faixa {i + 1}: escolha pelo menos um dia da semana.");
        }
        return e;
    }
}
