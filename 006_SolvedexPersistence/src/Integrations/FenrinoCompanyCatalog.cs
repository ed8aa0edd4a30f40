using System.Data.Common;
using System.Data.OleDb;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.CompanyDb;

namespace Solvedex.Persistence.Integrations;

/// <summary>Una empresa del catálogo de FENRINO (EMPRESA.mdh) con los datos de su base.</summary>
public sealed class FenrinoCatalogCompany
{
    public string Name { get; init; } = string.Empty;
    public FenrinoDatabaseType Engine { get; init; }
    /// <summary>El catálogo no decía el motor y se dedujo.</summary>
    public bool EngineIsGuess { get; init; }
    public string EngineLabel => Engine switch
    {
        FenrinoDatabaseType.Access => "Access",
        FenrinoDatabaseType.SqlServer => "SQL Server",
        _ => "MySQL",
    };
    /// <summary>Archivo de la empresa cuando el motor es Access.</summary>
    public string? FilePath { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? DatabaseName { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }

    public override string ToString() => Name;
}

/// <summary>Resultado de leer el catálogo: las empresas, el archivo leído y, si falla, el motivo.</summary>
public sealed class FenrinoCatalogResult
{
    public bool Success { get; init; }
    public string? Path { get; init; }
    public IReadOnlyList<FenrinoCatalogCompany> Companies { get; init; } = [];
    public string? Error { get; init; }
}

/// <summary>
/// Lee el catálogo de empresas de FENRINO (EMPRESA.mdh, una base Access) del archivo indicado,
/// del último que eligió el usuario o del de la carpeta de FENRINO.
/// </summary>
public static class FenrinoCompanyCatalog
{
    private const string DefaultPath = @"C:\fenrino\EMPRESA.mdh";

    private static string PathFile { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solvedex", "fenrino-catalog.txt");

    /// <summary>Recuerda el archivo elegido para las próximas lecturas sin ruta.</summary>
    public static void RememberPath(string path)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathFile)!);
        File.WriteAllText(PathFile, path.Trim());
    }

    public static FenrinoCatalogResult Read(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            path = File.Exists(PathFile) ? File.ReadAllText(PathFile).Trim() : DefaultPath;

        if (!File.Exists(path))
            return new FenrinoCatalogResult { Path = path, Error = $"No se encontró el catálogo de empresas de FENRINO ({path})." };
        if (!OperatingSystem.IsWindows())
            return new FenrinoCatalogResult { Path = path, Error = "El catálogo de FENRINO (Access) solo se puede leer en Windows." };

        try
        {
            var companies = new List<FenrinoCatalogCompany>();
            using var connection = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={path};Mode=Read;");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM EMPRESA";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var name = Text(reader, "NOMBRE");
                if (string.IsNullOrEmpty(name))
                    continue;
                var file = Text(reader, "RUTA");
                var port = int.TryParse(Text(reader, "PUERTO"), out var p) ? p : (int?)null;
                var engine = EngineOf(Text(reader, "MOTOR"));
                companies.Add(new FenrinoCatalogCompany
                {
                    Name = name,
                    Engine = engine ?? GuessEngine(file, port),
                    EngineIsGuess = engine is null,
                    FilePath = file,
                    Host = Text(reader, "SERVIDOR"),
                    Port = port,
                    DatabaseName = Text(reader, "BASE"),
                    Username = Text(reader, "USUARIO"),
                    Password = Text(reader, "CLAVE"),
                });
            }

            return new FenrinoCatalogResult { Success = true, Path = path, Companies = companies };
        }
        catch (Exception ex)
        {
            return new FenrinoCatalogResult { Path = path, Error = $"No se pudo leer el catálogo de FENRINO ({path}): {ex.Message}" };
        }
    }

    /// <summary>El motor que dice el catálogo, o null si no lo dice.</summary>
    private static FenrinoDatabaseType? EngineOf(string? engine)
    {
        var e = engine?.ToUpperInvariant() ?? string.Empty;
        if (e.Contains("ACCESS")) return FenrinoDatabaseType.Access;
        if (e.Contains("SQL SERVER") || e.Contains("SQLSERVER") || e.Contains("MSSQL")) return FenrinoDatabaseType.SqlServer;
        if (e.Contains("MYSQL") || e.Contains("MARIA")) return FenrinoDatabaseType.MySql;
        return null;
    }

    /// <summary>Sin motor en el catálogo: con archivo es Access, con el puerto 1433 SQL Server y, si no, MySQL.</summary>
    private static FenrinoDatabaseType GuessEngine(string? file, int? port) =>
        !string.IsNullOrEmpty(file) ? FenrinoDatabaseType.Access
        : port == 1433 ? FenrinoDatabaseType.SqlServer : FenrinoDatabaseType.MySql;

    private static string? Text(DbDataReader reader, string column)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), column, StringComparison.OrdinalIgnoreCase))
                return reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i))?.Trim();
        }
        return null;
    }
}

/// <summary>RUC y razón social de la empresa tal como los guarda FENRINO (mdh_var).</summary>
public sealed record FenrinoCompanyInfo(string Ruc, string RazonSocial);

/// <summary>Lee el RUC (VAR33) y la razón social (VAR30) de la base de una empresa del catálogo.</summary>
public static class FenrinoCompanyInfoReader
{
    /// <summary>Devuelve los datos o, si no se pudo, el motivo.</summary>
    public static async Task<(FenrinoCompanyInfo? Info, string? Problem)> ReadAsync(
        FenrinoCatalogCompany company, CancellationToken cancellationToken = default)
    {
        DbConnection connection;
        switch (company.Engine)
        {
            case FenrinoDatabaseType.Access:
                if (!OperatingSystem.IsWindows())
                    return (null, "El acceso a bases Access (.mdb) solo funciona en Windows.");
                if (FenrinoAccessFile.Diagnose(company.FilePath) is { } problem)
                    return (null, problem);
                connection = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={company.FilePath};Locale Identifier=3082;");
                break;
            case FenrinoDatabaseType.SqlServer:
                connection = new SqlConnection(new SqlConnectionStringBuilder
                {
                    DataSource = company.Port is { } port ? $"{company.Host},{port}" : company.Host ?? string.Empty,
                    InitialCatalog = company.DatabaseName ?? string.Empty,
                    UserID = company.Username ?? string.Empty,
                    Password = company.Password ?? string.Empty,
                    TrustServerCertificate = true,
                }.ConnectionString);
                break;
            default:
                connection = new MySqlConnection(new MySqlConnectionStringBuilder
                {
                    Server = DatabaseHostHelper.NormalizeHost(company.Host),
                    Port = (uint)(company.Port ?? 3306),
                    Database = company.DatabaseName ?? string.Empty,
                    UserID = company.Username ?? string.Empty,
                    Password = company.Password ?? string.Empty,
                    AllowPublicKeyRetrieval = true,
                }.ConnectionString);
                break;
        }

        await using (connection)
        {
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM mdh_var";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
                return (null, "La base de FENRINO no tiene datos de la empresa (mdh_var).");

            string Column(string name)
            {
                for (var i = 0; i < reader.FieldCount; i++)
                    if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                        return reader.IsDBNull(i) ? string.Empty : Convert.ToString(reader.GetValue(i))?.Trim() ?? string.Empty;
                return string.Empty;
            }

            return (new FenrinoCompanyInfo(Column("VAR33"), Column("VAR30")), null);
        }
    }
}

/// <summary>
/// La empresa de FENRINO que se eligió del catálogo al crear cada empresa de Solvedex, y si hay
/// que integrarla sola al abrirla, en un archivo JSON local.
/// </summary>
public static class FenrinoCatalogPicks
{
    private static readonly object Gate = new();

    private static string FilePath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solvedex", "fenrino-picks.json");

    private sealed class Pick
    {
        public string CatalogName { get; set; } = string.Empty;
        public bool AutoIntegrate { get; set; }
    }

    public static void Remember(Guid companyId, string catalogName) => Update(companyId, p => p.CatalogName = catalogName);

    public static void MarkAutoIntegrate(Guid companyId) => Update(companyId, p => p.AutoIntegrate = true);

    private static void Update(Guid companyId, Action<Pick> change)
    {
        lock (Gate)
        {
            var picks = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<Guid, Pick>>(File.ReadAllText(FilePath)) ?? []
                : [];
            if (!picks.TryGetValue(companyId, out var pick))
                picks[companyId] = pick = new Pick();
            change(pick);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(picks));
        }
    }
}
