/*
 * Stores and validates network stream sources with Entity Framework, creating a short-lived
 * context from the factory for each call. SaveAsync normalizes and validates input through
 * Validate, rejects duplicate names, clears cached test results when the address or credentials
 * change, and then raises Changed. SaveTestResultAsync writes connection test results directly,
 * without loading the entity. DeleteAsync refuses to remove a source that any audio input still
 * references.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

public class StreamSourceService(IDbContextFactory<AuditorDbContext> dbFactory)
{
    public static readonly string[] Schemes = ["http", "https", "rtmp", "rtmps", "rtsp", "mms", "mmsh"];

    /// <summary>
    /// Raised only after a successful SaveAsync, with the saved source's Id as the argument.
    /// </summary>
    public event EventHandler<int>? Changed;

    public async Task<List<StreamSourceSummary>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var items = await db.StreamSources.AsNoTracking().OrderBy(s => s.Name).ToListAsync(ct);
        // Loads every input that references a source in one query and groups the input names by
        // source id; a source with no inputs gets an empty group from the lookup.
        var usage = (await db.AudioInputs.AsNoTracking()
                .Where(i => i.StreamSourceId != null)
                .Select(i => new { i.StreamSourceId, i.Name })
                .ToListAsync(ct))
            .ToLookup(i => i.StreamSourceId!.Value, i => i.Name);
        return items.Select(s => new StreamSourceSummary(s, usage[s.Id].Order().ToList())).ToList();
    }

    public async Task<StreamSource?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.StreamSources.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id, ct);
    }

    public async Task<StreamSource> SaveAsync(StreamSource source, string? password, CancellationToken ct = default)
    {
        source.Name = source.Name.Trim();
        source.Url = source.Url.Trim();
        // A blank username is stored as null, so the change check in the update branch compares
        // null to null.
        source.Username = string.IsNullOrWhiteSpace(source.Username) ? null : source.Username.Trim();

        var errors = Validate(source);
        if (errors.Count > 0)
            throw new ArgumentException(string.Join(Environment.NewLine, errors));

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // The name must be unique among the other rows; excluding the source's own Id lets a
        // source be saved again under the same name.
        if (await db.StreamSources.AnyAsync(s => s.Name == source.Name && s.Id != source.Id, ct))
            throw new ArgumentException($"Já existe uma fonte chamada \"{source.Name}\".");

        StreamSource entity;
        // Id 0 marks a new source; any other Id must exist, because FirstAsync throws when it
        // finds no match.
        if (source.Id == 0)
        {
            entity = new StreamSource();
            db.StreamSources.Add(entity);
        }
        else
        {
            // Fields are copied onto the tracked entity rather than attaching the caller's object,
            // so ProtectedPassword and the test fields keep their stored values unless they are
            // set below.
            entity = await db.StreamSources.FirstAsync(s => s.Id == source.Id, ct);

            // O cache (teste + análise) só vale para este endereço: mudou, descarta.
            if (entity.Url != source.Url || entity.Username != source.Username || password != null)
            {
                entity.LastTestUtc = null;
                entity.LastTestOk = null;
                entity.LastTestMessage = null;
                entity.MediaKind = StreamMediaKind.Unknown;
                entity.MediaInfo = null;
            }
        }

        entity.Name = source.Name;
        entity.Url = source.Url;
        entity.Username = source.Username;
        entity.BufferSeconds = source.BufferSeconds;
        entity.YouTubeQuality = source.YouTubeQuality;
        entity.VideoQuality = source.VideoQuality;
        // Senha: null = mantém a atual; string vazia = apaga.
        if (password != null)
            entity.ProtectedPassword = password.Length == 0 ? null : SecretProtector.Protect(password);

        await db.SaveChangesAsync(ct);
        // The entity's Id is valid here, because SaveChangesAsync has already filled in the
        // generated key for a new row.
        Changed?.Invoke(this, entity.Id);
        return entity;
    }

    /// <summary>
    /// Registra o resultado do teste de conexão. Com
    /// <paramref name="kind"/> preenchido também grava o tipo de
    /// mídia e o resumo da análise.
    /// </summary>
    public async Task SaveTestResultAsync(int id, bool ok, string message,
        StreamMediaKind kind = StreamMediaKind.Unknown, string? mediaInfo = null, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var now = DateTime.UtcNow;
        // Caps stored text, so a 620-character message keeps its first 500 characters and media
        // info keeps at most 300.
        var text = message.Length > 500 ? message[..500] : message;
        var info = mediaInfo is { Length: > 300 } ? mediaInfo[..300] : mediaInfo;
        await db.StreamSources.Where(s => s.Id == id).ExecuteUpdateAsync(u => u
            .SetProperty(s => s.LastTestUtc, now)
            .SetProperty(s => s.LastTestOk, ok)
            .SetProperty(s => s.LastTestMessage, text), ct);
        // Unknown leaves the earlier media kind and info unchanged; the two updates run as
        // separate statements.
        if (kind != StreamMediaKind.Unknown)
            await db.StreamSources.Where(s => s.Id == id).ExecuteUpdateAsync(u => u
                .SetProperty(s => s.MediaKind, kind)
                .SetProperty(s => s.MediaInfo, info), ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Collects the names of referencing inputs so the error can list them.
        var used = await db.AudioInputs.Where(i => i.StreamSourceId == id).Select(i => i.Name).ToListAsync(ct);
        if (used.Count > 0)
            throw new InvalidOperationException(
                $"A fonte é usada pela(s) entrada(s) {string.Join(", ", used)}. Troque a fonte delas antes de apagar.");
        await db.StreamSources.Where(s => s.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Static and free of database access, it returns every problem it finds; an empty list means
    /// the source is valid.
    /// </summary>
    public static IReadOnlyList<string> Validate(StreamSource source)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(source.Name))
            errors.Add("Informe o nome da fonte.");

        // The user-info check runs only when the address parses, so an invalid URL produces a
        // single address error.
        if (!Uri.TryCreate(source.Url?.Trim(), UriKind.Absolute, out var uri) ||
            !Schemes.Contains(uri.Scheme))
            errors.Add("Endereço inválido. Use http(s)://, rtmp(s)://, rtsp:// ou mms://, ex.: https://servidor:8000/radio.aac");
        else if (!string.IsNullOrEmpty(uri.UserInfo))
            errors.Add("Não coloque usuário e senha no endereço: use os campos Usuário e Senha (a senha fica criptografada).");

        // Both limits are inclusive: 2 and 120 pass, while 1 and 121 fail.
        if (source.BufferSeconds is < 2 or > 120)
            errors.Add("O buffer deve ficar entre 2 e 120 segundos.");

        return errors;
    }
}
