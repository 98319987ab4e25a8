using System.Security.Cryptography;
using System.Text;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Api;

/// <summary>Uma chave recém-criada: o registro e o segredo, que só aparece esta vez.</summary>
public sealed record CreatedApiKey(ApiKey Key, string Secret);

/// <summary>
/// A integração no banco: a configuração (linha única, Id 1), as chaves da API (só o SHA-256 do
/// segredo fica guardado) e o histórico de chamadas e importações.
/// </summary>
public sealed class IntegrationService
{
    /// <summary>Início de todo segredo: "Authorization: Bearer am_…".</summary>
    public const string SecretPrefix = "am_";

    /// <summary>Caracteres do segredo mostrados na lista, para distinguir as chaves.</summary>
    private const int PrefixLength = 8;

    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;

    public IntegrationService(IDbContextFactory<AuditorDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>Chaves, configuração ou histórico mudaram (a tela de integração relê).</summary>
    public event EventHandler? Changed;

    /// <summary>A configuração foi gravada (a API e a pasta de importação aplicam na hora).</summary>
    public event EventHandler? SettingsChanged;

    public async Task<IntegrationSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Sem a linha 1 ainda, devolve os padrões sem gravar (quem grava é SaveSettingsAsync): o host e a
        // pasta de importação leem ao mesmo tempo na primeira execução.
        return await db.IntegrationSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct)
            ?? new IntegrationSettings();
    }

    /// <summary>Grava a configuração; um valor inválido vira <see cref="ArgumentException"/> com o motivo.</summary>
    public async Task SaveSettingsAsync(IntegrationSettings settings, CancellationToken ct = default)
    {
        if (settings.Port is < 1024 or > 65535)
            throw new ArgumentException("A porta deve ser um número entre 1024 e 65535.");
        if (settings.ImportFolder.Length > 0 && !Path.IsPathFullyQualified(settings.ImportFolder))
            throw new ArgumentException("Informe um caminho completo para a pasta de importação.");

        settings.Id = 1;
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            if (await db.IntegrationSettings.AnyAsync(x => x.Id == 1, ct))
                db.IntegrationSettings.Update(settings);
            else
                db.IntegrationSettings.Add(settings);
            await db.SaveChangesAsync(ct);
        }

        SettingsChanged?.Invoke(this, EventArgs.Empty);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>As chaves, ativas primeiro, as mais novas antes.</summary>
    public async Task<List<ApiKey>> GetKeysAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var keys = await db.ApiKeys.AsNoTracking().ToListAsync(ct);
        return keys.OrderBy(k => k.RevokedUtc.HasValue).ThenByDescending(k => k.CreatedUtc).ToList();
    }

    /// <summary>Cria uma chave com um segredo aleatório; o segredo volta só aqui.</summary>
    public async Task<CreatedApiKey> CreateKeyAsync(string name, CancellationToken ct = default)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0)
            throw new ArgumentException("Dê um nome à chave (o sistema que vai usá-la).");
        if (name.Length > 60)
            throw new ArgumentException("O nome da chave pode ter até 60 caracteres.");

        var secret = SecretPrefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        var key = new ApiKey
        {
            Name = name,
            Hash = Hash(secret),
            Prefix = secret[..PrefixLength],
            CreatedUtc = DateTime.UtcNow,
        };

        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            db.ApiKeys.Add(key);
            await db.SaveChangesAsync(ct);
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return new CreatedApiKey(key, secret);
    }

    /// <summary>Revoga a chave: ela continua na lista, mas deixa de abrir a API.</summary>
    public async Task RevokeKeyAsync(int id, CancellationToken ct = default)
    {
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            await db.ApiKeys.Where(k => k.Id == id && k.RevokedUtc == null)
                .ExecuteUpdateAsync(u => u.SetProperty(k => k.RevokedUtc, DateTime.UtcNow), ct);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A chave ativa com este segredo (e marca o último uso), ou nulo: segredo ausente,
    /// desconhecido ou revogado.
    /// </summary>
    public async Task<ApiKey?> ValidateKeyAsync(string? secret, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(secret)) return null;
        var hash = Hash(secret.Trim());

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var key = await db.ApiKeys.FirstOrDefaultAsync(k => k.Hash == hash && k.RevokedUtc == null, ct);
        if (key is null) return null;

        key.LastUsedUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        return key;
    }

    /// <summary>Registra uma chamada da API ou uma importação da pasta.</summary>
    public async Task LogAsync(IntegrationLog entry, CancellationToken ct = default)
    {
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            db.IntegrationLogs.Add(entry);
            await db.SaveChangesAsync(ct);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// As <paramref name="count"/> entradas mais recentes do histórico, de uma origem
    /// (<c>null</c> = todas) e, com <paramref name="importsOnly"/>, só as importações.
    /// </summary>
    public async Task<List<IntegrationLog>> GetRecentLogAsync(int count, IntegrationOrigin? origin, bool importsOnly,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var query = db.IntegrationLogs.AsNoTracking();
        if (origin is { } o) query = query.Where(x => x.Origin == o);
        if (importsOnly) query = query.Where(x => x.Action == "Importação");
        return await query.OrderByDescending(x => x.WhenUtc).ThenByDescending(x => x.Id).Take(count).ToListAsync(ct);
    }

    /// <summary>SHA-256 do segredo em hex, como fica no banco.</summary>
    private static string Hash(string secret) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
}
