using JaltaBex.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

/// <summary>Configuração do envio automático de relatórios e último envio registrado.</summary>
public class ReportPublishSettingsService(IDbContextFactory<AuditorDbContext> dbFactory)
{
    /// <summary>Retorna a configuração (Id = 1; se ainda não existir no banco, devolve uma instância padrão).</summary>
    public async Task<ReportPublishSettings> GetAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // AsNoTracking is used because the result is only returned and never saved through this
        // context.
        var settings = await db.ReportPublish.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        // A missing row returns an unsaved default; its Id is not guaranteed to be 1 until
        // SaveAsync creates the record.
        return settings ?? new ReportPublishSettings();
    }

    /// <summary>
    /// Grava as configurações (Id = 1; cria o registro se ainda não existir no banco).
    /// `password` é opcional: se 'null', preserva o já guardado.
    /// Se host/porta/protocolo mudarem, a impressão do servidor confiável é invalidada.
    /// </summary>
    public async Task<ReportPublishSettings> SaveAsync(ReportPublishSettings s, string? password, CancellationToken ct = default)
    {
        Normalize(s);
        var erros = Validate(s);
        if (erros.Count > 0) throw new ArgumentException(string.Join(Environment.NewLine, erros));

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var entity = await db.ReportPublish.FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (entity is null)
        {
            entity = new ReportPublishSettings();
            db.ReportPublish.Add(entity);
        }
        else if (entity.Host != s.Host || entity.Port != s.Port || entity.Protocol != s.Protocol)
        {
            // Compares against the stored row before the fields below are overwritten, so this
            // check must stay ahead of the assignments.
            entity.TrustedFingerprint = null; // servidor mudou: exigir aceite de novo
        }

        entity.Enabled = s.Enabled;
        entity.Protocol = s.Protocol;
        entity.Host = s.Host;
        entity.Port = s.Port;
        entity.Username = s.Username;
        entity.RemoteFolder = s.RemoteFolder;
        entity.WebBaseUrl = s.WebBaseUrl;
        entity.RetentionDays = s.RetentionDays;

        // Ligar (ou mudar o horário) marca a última janela já vencida como processada, para a 1ª execução
        // não recuperar o passado; editar outros campos preserva o estado.
        if (s.AutoEnabled && (!entity.AutoEnabled || entity.AutoTime != s.AutoTime))
        {
            // Uses local time because AutoTime is a local wall-clock time; the marker is therefore
            // a local DateTime, unlike LastPublishUtc.
            entity.AutoLastCycleEndLocal = LatestDueCycleEnd(DateTime.Now, s.AutoTime);
            entity.AutoLastError = null;
        }
        entity.AutoEnabled = s.AutoEnabled;
        entity.AutoTime = s.AutoTime;

        if (password is not null) // null = não mexer na senha guardada
            entity.ProtectedPassword = password.Length == 0 ? null : SecretProtector.Protect(password);

        await db.SaveChangesAsync(ct);
        return entity;
    }

    /// <summary>Liga/desliga o envio de relatórios.</summary>
    public async Task SetEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var e = await db.ReportPublish.FirstOrDefaultAsync(x => x.Id == 1, ct);
        // Creates row 1 here too, so Enabled can be switched before any full save.
        if (e is null) db.ReportPublish.Add(e = new ReportPublishSettings());
        e.Enabled = enabled;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Aceita a impressão digital do servidor atual (trust-on-first-use).</summary>
    public async Task TrustAsync(string fingerprint, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Like the other direct updates, this does nothing until SaveAsync or SetEnabledAsync has
        // created row 1.
        await db.ReportPublish.Where(x => x.Id == 1)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.TrustedFingerprint, fingerprint), ct);
    }

    /// <summary>
    /// Registra a tentativa de envio automático (escrita atômica; não reabre os outros campos).
    /// `cycleEndLocal` marca a janela como processada ('null' deixa o marcador como está); `error` 'null' limpa.
    /// </summary>
    public async Task RecordAutoRunAsync(DateTime? cycleEndLocal, string? error, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Trims the message to 500 characters; null passes through unchanged and clears the stored
        // error.
        var msg = error is { Length: > 500 } ? error[..500] : error;
        // ExecuteUpdate changes nothing when row 1 does not exist yet, so a run recorded before
        // the first save leaves no trace.
        if (cycleEndLocal is { } end)
            await db.ReportPublish.Where(x => x.Id == 1)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.AutoLastCycleEndLocal, end)
                                          .SetProperty(x => x.AutoLastError, msg), ct);
        else
            await db.ReportPublish.Where(x => x.Id == 1)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.AutoLastError, msg), ct);
    }

    /// <summary>
    /// Última janela diária (terminando no horário local configurado) já vencida em `nowLocal`, com
    /// carência de 15 min após o horário.
    /// </summary>
    private static DateTime LatestDueCycleEnd(DateTime nowLocal, TimeOnly time)
    {
        var dt = DateOnly.FromDateTime(nowLocal).ToDateTime(time);
        // Steps back a day until the slot plus the 15-minute grace is not after now. Example: time
        // 08:00, now 08:10 gives yesterday 08:00; now 08:20 gives today 08:00.
        while (dt + TimeSpan.FromMinutes(15) > nowLocal)
            dt = dt.AddDays(-1);
        return dt;
    }

    /// <summary>Registra o horário e o link do último envio bem-sucedido.</summary>
    public async Task RecordPublishAsync(string? url, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Stored in UTC, while the auto-run marker uses local time.
        var now = DateTime.UtcNow;
        await db.ReportPublish.Where(x => x.Id == 1)
            .ExecuteUpdateAsync(u => u
                .SetProperty(x => x.LastPublishUtc, now)
                .SetProperty(x => x.LastPublishUrl, url), ct);
    }

    /// <summary>
    /// Normaliza a entrada (tolera atalhos comuns de digitação):
    /// - Host: remove `ftp://`, etc. que o cliente cole por engano, e a barra final.
    /// - RemoteFolder: barras normalizadas, começa com `/`, termina sem.
    /// - WebBaseUrl: remove a barra final.
    /// </summary>
    public static void Normalize(ReportPublishSettings s)
    {
        s.Host = (s.Host ?? "").Trim();
        foreach (var p in new[] { "ftp://", "ftps://", "sftp://", "ftpes://" })
            if (s.Host.StartsWith(p, StringComparison.OrdinalIgnoreCase)) s.Host = s.Host[p.Length..];
        s.Host = s.Host.TrimEnd('/');

        s.Username = string.IsNullOrWhiteSpace(s.Username) ? null : s.Username.Trim();

        var folder = (s.RemoteFolder ?? "").Trim().Replace('\\', '/');
        // Empty or blank input becomes "/"; "pasta\sub\" becomes "/pasta/sub".
        s.RemoteFolder = "/" + folder.Trim('/');

        s.WebBaseUrl = string.IsNullOrWhiteSpace(s.WebBaseUrl) ? null : s.WebBaseUrl.Trim().TrimEnd('/');
    }

    /// <summary>Lista os erros de validação (vazio = OK). A senha nunca é validada aqui — não faz parte do objeto.</summary>
    public static IReadOnlyList<string> Validate(ReportPublishSettings s)
    {
        var erros = new List<string>();
        if (string.IsNullOrWhiteSpace(s.Host))
            erros.Add("Informe o endereço do servidor (ex.: ftp.exemplo.example).");
        else if (Uri.CheckHostName(s.Host) == UriHostNameType.Unknown)
            erros.Add($"Endereço do servidor inválido: \"{s.Host}\".");
        if (s.Port is < 1 or > 65535)
            erros.Add("A porta deve ficar entre 1 e 65535.");
        if (s.RetentionDays is < 1 or > 999)
            erros.Add("Os dias que o relatório fica no servidor devem ficar entre 1 e 999.");
        // Only an absolute http or https URL is accepted; null, meaning no web link, passes.
        if (s.WebBaseUrl is { } u && !(Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"))
            erros.Add("O endereço web deve começar com http:// ou https:// (ex.: https://exemplo.example/relatorios).");
        return erros;
    }
}
