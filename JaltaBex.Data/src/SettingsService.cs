/*
 * Keeps one settings row (Id 1), opening a new database context for each call. GetAsync returns an
 * untracked copy of that row, or inserts and returns defaults when the row is missing. SaveAsync
 * validates first, forces Id 1, then updates or inserts the row. Only after the commit succeeds
 * does it raise Changed with the same instance.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using Microsoft.EntityFrameworkCore;


namespace JaltaBex.Data;


/// <summary>
/// Configuração central. Uma linha só (id 1), criada com padrões na primeira leitura.
/// Gravar dispara <see cref="Changed"/> para quem precisa aplicar a nova configuração na hora.
/// </summary>
public class SettingsService
{
    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;


    public SettingsService(IDbContextFactory<AuditorDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>Notificação síncrona, disparada depois de gravar.</summary>
    public event EventHandler<AppSettings>? Changed;

    public async Task<AppSettings> GetAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Because the row is untracked, the backup path filled in below changes only the returned
        // object, and it is not stored until SaveAsync runs.
        var settings = await db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        // A blank BackupRoot is derived from the parent of ExportsRoot: "D:\Dados\Exportacoes\" is
        // trimmed to "D:\Dados\Exportacoes", whose parent "D:\Dados" gives "D:\Dados\Backup"; with
        // no parent, the default storage root is used instead.
        if (settings is not null)
        {
            // Configuração gravada sem pasta de backup: preenche com o caminho padrão.
            if (string.IsNullOrWhiteSpace(settings.BackupRoot))
                settings.BackupRoot = DefaultBackupRoot(settings);
            return settings;
        }
        // On a first read the defaults are stored at once, so the next call finds the row and
        // skips this branch.
        settings = CreateDefaults();
        db.Settings.Add(settings);
        await db.SaveChangesAsync(ct);
        return settings;
    }


    public async Task SaveAsync(AppSettings settings, CancellationToken ct = default)
    {
        var problems = Validate(settings);
        if (problems.Count > 0)
            throw new ArgumentException(string.Join(Environment.NewLine, problems));

        // Whatever Id the caller set, the object always overwrites the single row.
        settings.Id = 1;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        if (await db.Settings.AnyAsync(x => x.Id == 1, ct))
            db.Settings.Update(settings);
        else
            db.Settings.Add(settings);
        await db.SaveChangesAsync(ct);
        // Handlers run before SaveAsync completes, so a throwing handler surfaces as a SaveAsync
        // failure even though the row is already stored.
        Changed?.Invoke(this, settings);
    }

    /// <summary>
    /// Problemas em texto de usuário. Retenção mínima é 30 dias (prazo legal).
    /// </summary>
    public static IReadOnlyList<string> Validate(AppSettings s)
    {
        // Every problem is collected rather than stopping at the first, and SaveAsync joins them
        // with newlines.
        var problems = new List<string>();

        // Relative paths such as "Gravacoes" fail IsPathFullyQualified, as do drive-relative ones
        // like "C:Gravacoes" on Windows.
        if (string.IsNullOrWhiteSpace(s.RecordingsRoot) || !Path.IsPathFullyQualified(s.RecordingsRoot))
            problems.Add("Informe um caminho completo para a pasta de gravações.");
        if (string.IsNullOrWhiteSpace(s.SpotsRoot) || !Path.IsPathFullyQualified(s.SpotsRoot))
            problems.Add("Informe um caminho completo para a pasta de áudios de verificação.");
        if (string.IsNullOrWhiteSpace(s.ExportsRoot) || !Path.IsPathFullyQualified(s.ExportsRoot))
            problems.Add("Informe um caminho completo para a pasta de exportações.");
        if (string.IsNullOrWhiteSpace(s.BackupRoot) || !Path.IsPathFullyQualified(s.BackupRoot))
            problems.Add("Informe um caminho completo para a pasta de backup.");
        if (s.RetentionDays < 30)
            problems.Add("A retenção mínima é de 30 dias (prazo legal).");
        // The range is checked first, and the audio comparison only applies inside 1–365. With
        // RetentionDays 90, a video value of 120 is rejected; with RetentionDays 20, already
        // flagged above, video may still reach 30.
        if (s.VideoRetentionDays is < 1 or > 365)
            problems.Add("A retenção do vídeo deve ficar entre 1 e 365 dias.");
        else if (s.VideoRetentionDays > Math.Max(s.RetentionDays, 30))
            problems.Add($"A retenção do vídeo não pode ser maior que a do áudio (a pasta do dia sai inteira quando o áudio vence).");
        if (s.DiskAlertGb < 1)
            problems.Add("O alerta de disco deve ser de pelo menos 1 GB.");
        if (!RecordingFormat.IsValid(s.DefaultSampleRate, s.DefaultBitrateKbps))
            problems.Add("Combinação de taxa de amostragem e bitrate não suportada pelo MP3.");
        // The match is exact and case-sensitive, so "Base" is rejected.
        if (s.TranscriptionModel is not ("tiny" or "base" or "small"))
            problems.Add("Modelo de transcrição inválido.");

        return problems;
    }

    /// <summary>Padrões: as pastas ficam dentro da área de dados padrão.</summary>
    public static AppSettings CreateDefaults()
    {
        var root = DataPaths.DefaultStorageRoot();
        return new AppSettings
        {
            RecordingsRoot = Path.Combine(root, "Gravacoes"),
            SpotsRoot = Path.Combine(root, "Spots"),
            ExportsRoot = Path.Combine(root, "Exportacoes"),
            BackupRoot = Path.Combine(root, "Backup"),
        };
    }

    /// <summary>Caminho do backup quando a configuração gravada ainda não o traz (ou ele ficou em branco).</summary>
    public static string DefaultBackupRoot(AppSettings s) =>
        Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(s.ExportsRoot)) is { Length: > 0 } home ? home : DataPaths.DefaultStorageRoot(), "Backup");
}
