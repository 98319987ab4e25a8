/*
 * Applying the migrations to a new database file must create a table for every entity type the
 * context maps, plus a TranscriptSearch table. It must also leave no pending migration and no
 * model change the migrations lack.
 */
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace JaltaBex.Tests.Data;

public class SchemaTests
{
    // App.OnStartup: MigrateAsync num arquivo vazio cria toda tabela que o contexto mapeia e nada fica pendente.
    [Fact]
    public async Task Migrations_create_every_mapped_table_and_leave_nothing_pending()
    {
        await using var t = await TestDb.CreateAsync();
        await using var db = t.NewContext();
        // sqlite_master lists the tables. Aliasing name as Value lets SqlQueryRaw<string> read the
        // column.
        var tables = await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
        var mapped = db.Model.GetEntityTypes().Select(e => e.GetTableName()!).Distinct();
        Assert.Empty(mapped.Except(tables));
        Assert.Contains("TranscriptSearch", tables);
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
    }
}
