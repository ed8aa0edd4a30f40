/*
 * Reads the FENRINO company catalog, an Access file opened through OLE DB, into a list of
 * companies with their connection data. Read picks the file, checks that it exists and that the
 * process runs on Windows, then ReadAccess scans the user tables in order. It returns the
 * companies from the first table whose columns include a name and either a path or a server.
 * Expected read failures come back as a result with Success false instead of an exception, and
 * RememberPath writes the file that Read falls back to when no path is given.
 */
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Runtime.Versioning;
using Solvedex.Domain.Entities;

namespace Solvedex.Persistence.Integrations;

/// <summary>
/// Catálogo de empresas de FENRINO: el archivo EMPRESA.mdh (una base Access) de la instalación de FENRINO,
/// con una fila por empresa y su conexión. Se lee la primera tabla que trae el nombre de la empresa y su
/// ruta o servidor; las columnas se reconocen por su nombre.
/// </summary>
public static class FenrinoCompanyCatalog
{
    public const string DefaultPath = @"C:\fenrino\EMPRESA.mdh";

    private static string RememberedPathFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solvedex", "fenrino-catalogo.txt");

    /// <summary>Lee el catálogo del archivo indicado o, sin archivo, del último elegido (o el de la ruta por defecto).</summary>
    public static FenrinoCatalogResult Read(string? path)
    {
        // The order of precedence is the explicit path, then the remembered path stored in the
        // local app data file, then DefaultPath.
        var file = path ?? (File.Exists(RememberedPathFile) ? File.ReadAllText(RememberedPathFile).Trim() : null) ?? DefaultPath;
        if (!File.Exists(file))
            return Fail(file, $"No se encontró el catálogo de empresas de FENRINO ({file}).");
        // The platform check comes after the existence check, so a missing file is reported first
        // on any system.
        if (!OperatingSystem.IsWindows())
            return Fail(file, "El catálogo de FENRINO (EMPRESA.mdh) es una base Access: solo se puede leer en Windows.");

        // Only database, invalid-operation and I/O exceptions are turned into a failed result. Any
        // other exception propagates to the caller.
        try
        {
            return ReadAccess(file);
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException or IOException)
        {
            return Fail(file, $"No se pudo leer el catálogo de FENRINO: {ex.Message}");
        }
    }

    /// <summary>Recuerda el catálogo elegido para las próximas lecturas en esta PC.</summary>
    public static void RememberPath(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RememberedPathFile)!);
        File.WriteAllText(RememberedPathFile, path);
    }

    private static FenrinoCatalogResult Fail(string file, string error) => new() { Success = false, Path = file, Error = error };

    [SupportedOSPlatform("windows")]
    private static FenrinoCatalogResult ReadAccess(string file)
    {
        using var connection = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={file};Locale Identifier=3082;");
        connection.Open();
        // Only entries of type TABLE are kept, which leaves out views and system tables.
        var tables = connection.GetSchema("Tables").Rows.Cast<DataRow>()
            .Where(r => string.Equals(r["TABLE_TYPE"] as string, "TABLE", StringComparison.OrdinalIgnoreCase))
            .Select(r => (string)r["TABLE_NAME"])
            .ToList();
        foreach (var table in tables)
        {
            using var command = connection.CreateCommand();
            // Closing brackets in the table name are doubled so the bracketed identifier stays
            // intact.
            command.CommandText = $"SELECT * FROM [{table.Replace("]", "]]")}]";
            using var reader = command.ExecuteReader();
            // Names are upper-cased so matching ignores case. Col returns the first column in
            // table order whose name is in the list, so with columns EMPRESA then NOMBRE, EMPRESA
            // is chosen.
            var columns = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i).ToUpperInvariant()).ToList();
            int Col(params string[] names) => columns.FindIndex(names.Contains);
            int iName = Col("NOMBRE", "EMPRESA", "RAZON", "RS"), iPath = Col("RUTA", "ARCHIVO", "PATH"), iHost = Col("SERVIDOR", "HOST", "SERVER");
            if (iName < 0 || (iPath < 0 && iHost < 0))
                continue;

            int iPort = Col("PUERTO", "PORT"), iDb = Col("BASE", "BD", "BASEDATOS", "DATABASE"), iUser = Col("USUARIO", "USER", "UID");
            int iPass = Col("CLAVE", "PASSWORD", "PWD", "CONTRASENA"), iMotor = Col("MOTOR", "ENGINE", "TIPOBD");
            // Text returns null for an absent column, a database null, or a value that is blank
            // after trimming.
            string? Text(int i) => i >= 0 && !reader.IsDBNull(i) && Convert.ToString(reader.GetValue(i))?.Trim() is { Length: > 0 } s ? s : null;

            var companies = new List<FenrinoCatalogCompany>();
            while (reader.Read())
            {
                if (Text(iName) is not { } name) continue;
                var motor = (Text(iMotor) ?? string.Empty).ToUpperInvariant();
                // The engine is matched by substrings, with SQL Server checked first. For example,
                // "MS SQL SERVER" gives SqlServer, "MARIADB" gives MySql, and an unrecognized or
                // empty value gives null.
                FenrinoDatabaseType? engine = motor.Contains("SQL SERVER") || motor.Contains("MSSQL") || motor.Contains("SQLSERVER") ? FenrinoDatabaseType.SqlServer
                    : motor.Contains("MYSQL") || motor.Contains("MARIA") ? FenrinoDatabaseType.MySql
                    : motor.Contains("ACCESS") || motor.Contains("MDB") ? FenrinoDatabaseType.Access
                    : null;
                var host = Text(iHost);
                // Rows without a name were already skipped above. A port that is not an integer
                // becomes null instead of failing the read.
                companies.Add(new FenrinoCatalogCompany
                {
                    Name = name,
                    // Without an engine column the kind is deduced: a server means MySQL, a file Access.
                    Engine = engine ?? (host is null ? FenrinoDatabaseType.Access : FenrinoDatabaseType.MySql),
                    EngineIsGuess = engine is null,
                    FilePath = Text(iPath),
                    Host = host,
                    Port = int.TryParse(Text(iPort), out var port) ? port : null,
                    DatabaseName = Text(iDb),
                    Username = Text(iUser),
                    Password = Text(iPass),
                });
            }

            // The first qualifying table ends the scan even if it had no data rows, which gives
            // Success with an empty list.
            return new FenrinoCatalogResult { Success = true, Path = file, Companies = companies };
        }

        // This is reached only when no table had both a name column and a path or server column.
        return Fail(file, "El archivo no tiene la tabla de empresas de FENRINO.");
    }
}
