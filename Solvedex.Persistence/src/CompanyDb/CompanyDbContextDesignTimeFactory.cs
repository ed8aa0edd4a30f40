/*
 * Builds a CompanyDbContext for Entity Framework Core design-time tooling, such as creating
 * migrations, without a running application. CreateDbContext first loads appsettings files through
 * LoadConfiguration. ResolveProvider then picks the database provider from the tool arguments or
 * from that configuration. The chosen provider is wired to a fixed connection string naming a
 * migrations-only database, and the SQL Server and Access branches point migrations to their own
 * assemblies.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace Solvedex.Persistence.CompanyDb;

public class CompanyDbContextDesignTimeFactory : IDesignTimeDbContextFactory<CompanyDbContext>
{
    public CompanyDbContext CreateDbContext(string[] args)
    {
        var configuration = LoadConfiguration();

        // Command-line arguments win over configuration, and with neither the provider is MySql.
        var provider = ResolveProvider(configuration, args);

        var optionsBuilder = new DbContextOptionsBuilder<CompanyDbContext>();

        if (provider == DatabaseProvider.SqlServer)
        {
            optionsBuilder.UseSqlServer(
                "Server=localhost,1433;Database=solvedex_company_migrations_only;User Id=sa;Password=;TrustServerCertificate=True;",
                sql => sql.MigrationsAssembly("Solvedex.Persistence.Migrations.SqlServer.Company"));
        }
        else if (provider == DatabaseProvider.Access)
        {
            // Ruta temporal: solo sirve para generar las migraciones; el archivo no se crea aquí.
            var tempFile = Path.Combine(
                Path.GetTempPath(),
                "solvedex_company_migrations_only.accdb");

            var conn = DatabaseConnectionStringBuilder.BuildAccess(tempFile);

            optionsBuilder.UseJetOleDb(
                conn,
                jet => jet.MigrationsAssembly("Solvedex.Persistence.Migrations.Access.Company"));
        }
        else
        {
            optionsBuilder.UseMySql(
                "Server=localhost;Port=3306;Database=solvedex_company_migrations_only;Uid=root;Pwd=;AllowPublicKeyRetrieval=True;",
                new MySqlServerVersion(new Version(8, 0, 0)));
        }

        return new CompanyDbContext(optionsBuilder.Options);
    }

    private static DatabaseProvider ResolveProvider(IConfiguration configuration, string[] args)
    {
        // Picks the first argument that parses as a provider name, ignoring case: for args such as
        // ["--verbose", "access"] the result is "access", and with no match it is null.
        var argumentProvider = args.FirstOrDefault(a =>
            Enum.TryParse<DatabaseProvider>(a, true, out _));

        if (argumentProvider != null &&
            Enum.TryParse<DatabaseProvider>(argumentProvider, true, out var parsedArg))
        {
            return parsedArg;
        }

        // A missing or unrecognised Database:Provider value makes TryParse fail, so MySql is the
        // fallback.
        return Enum.TryParse<DatabaseProvider>(
            configuration["Database:Provider"],
            true,
            out var providerFromConfig)
            ? providerFromConfig
            : DatabaseProvider.MySql;
    }

    private static IConfigurationRoot LoadConfiguration()
    {
        // Se busca appsettings.json en el directorio actual, junto al ejecutable y en la
        // salida de compilación de Solvedex.Desktop; se usa la primera carpeta que lo contenga.
        string[] roots =
        [
            Directory.GetCurrentDirectory(),
            AppContext.BaseDirectory,
            Path.Combine(Directory.GetCurrentDirectory(), "..", "Solvedex.Desktop", "bin", "Debug", "net10.0-windows"),
        ];

        // If no candidate folder holds appsettings.json, the current directory is used; both files
        // are optional, so the configuration may then be empty.
        var basePath = roots.FirstOrDefault(p =>
            File.Exists(Path.Combine(p, "appsettings.json"))) ?? Directory.GetCurrentDirectory();

        var environment = Environment.GetEnvironmentVariable("SOLVEDEX_ENVIRONMENT")
                        ?? "Development";

        // The environment file is added second, so its keys override those of appsettings.json.
        return new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile($"appsettings.{environment}.json", optional: true)
            .Build();
    }
}
