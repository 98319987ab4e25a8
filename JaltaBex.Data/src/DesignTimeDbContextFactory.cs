using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace JaltaBex.Data;

/// <summary>Usado apenas pelo design-time (dotnet ef) para criar migrações e atualizar o banco de desenvolvimento.</summary>
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<AuditorDbContext>
{
    public AuditorDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<AuditorDbContext>()
            .UseSqlite(DataPaths.ConnectionString("design.db"))
            .Options;
        return new AuditorDbContext(options);
    }
}
