using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Solvedex.Persistence.Master;

/// <summary>
/// Solo para las herramientas de EF Core al generar las migraciones de la Maestra: MySQL/MariaDB
/// (las migraciones quedan en este ensamblado), SQL Server (pasando "SqlServer" tras "--") o Access
/// (pasando "Access" tras "--"). Las cadenas de conexión no llegan a abrir ninguna base.
/// </summary>
public class MasterDbContextDesignTimeFactory : IDesignTimeDbContextFactory<MasterDbContext>
{
    public MasterDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<MasterDbContext>();

        if (args.Any(a => Enum.TryParse<DatabaseProvider>(a, true, out var p) && p == DatabaseProvider.SqlServer))
        {
            optionsBuilder.UseSqlServer(
                "Server=localhost,1433;Database=solvedex_master_migrations_only;User Id=sa;Password=;TrustServerCertificate=True;",
                sql => sql.MigrationsAssembly("Solvedex.Persistence.Migrations.SqlServer.Master"));
        }
        else if (args.Any(a => Enum.TryParse<DatabaseProvider>(a, true, out var p) && p == DatabaseProvider.Access))
        {
            var tempFile = Path.Combine(Path.GetTempPath(), "solvedex_master_migrations_only.accdb");
            optionsBuilder.UseJetOleDb(
                DatabaseConnectionStringBuilder.BuildAccess(tempFile),
                jet => jet.MigrationsAssembly("Solvedex.Persistence.Migrations.Access.Master"));
        }
        else
        {
            optionsBuilder.UseMySql(
                "Server=localhost;Port=3306;Database=solvedex_master_migrations_only;Uid=root;Pwd=;AllowPublicKeyRetrieval=True;",
                new MySqlServerVersion(new Version(8, 0, 0)));
        }

        return new MasterDbContext(optionsBuilder.Options);
    }
}
