using JaltaBex.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace JaltaBex.Tests.Support;

/// <summary>
/// Arquivo SQLite temporário migrado pelas migrações do projeto, com a fábrica de contexto registrada como em
/// App.BuildHost (<c>AddDbContextFactory</c> + <see cref="DataPaths.ConnectionString"/>). <see cref="Services"/>
/// é a coleção onde o teste registra os serviços que usa; <see cref="Folder"/> é uma pasta temporária própria,
/// apagada no Dispose. Uso: <c>await using var db = await TestDb.CreateAsync();</c>
/// </summary>
public sealed class TestDb : IAsyncDisposable, IDisposable
{
    public string Folder { get; }
    public string File { get; }
    public string ConnectionString => DataPaths.ConnectionString(File);
    public ServiceCollection Services { get; } = new();
    ServiceProvider? _provider;

    TestDb()
    {
        Folder = Path.Combine(Path.GetTempPath(), "jaltabex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        File = Path.Combine(Folder, "auditor.db");
        Services.AddDbContextFactory<AuditorDbContext>(o => o.UseSqlite(DataPaths.ConnectionString(File)), ServiceLifetime.Singleton);
    }

    /// <summary>Cria o arquivo e roda <c>Database.MigrateAsync()</c>, como App.OnStartup.</summary>
    public static async Task<TestDb> CreateAsync(bool migrate = true)
    {
        var t = new TestDb();
        if (migrate)
        {
            // Contexto próprio para a migração: o provedor só é montado depois que o teste registra seus serviços.
            await using (var db = new AuditorDbContext(new DbContextOptionsBuilder<AuditorDbContext>().UseSqlite(t.ConnectionString).Options))
                await db.Database.MigrateAsync();
        }
        return t;
    }

    /// <summary>O provedor é montado no primeiro acesso; registre os serviços antes.</summary>
    public IServiceProvider Provider => _provider ??= Services.BuildServiceProvider();

    public IDbContextFactory<AuditorDbContext> Factory => Provider.GetRequiredService<IDbContextFactory<AuditorDbContext>>();

    /// <summary>Atalho: resolve um serviço registrado em <see cref="Services"/>.</summary>
    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public AuditorDbContext NewContext() => Factory.CreateDbContext();

    public async ValueTask DisposeAsync()
    {
        if (_provider is not null) await _provider.DisposeAsync();
        Cleanup();
    }

    public void Dispose()
    {
        _provider?.Dispose();
        Cleanup();
    }

    void Cleanup()
    {
        // Conexões em pool prendem o arquivo; solta as deste banco antes de apagar a pasta. Só o pool deste:
        // fechar as conexões dos testes paralelos faz o backup deles achar o banco travado.
        using (var connection = new SqliteConnection(ConnectionString)) SqliteConnection.ClearPool(connection);
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
