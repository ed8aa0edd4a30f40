namespace Solvedex.Persistence;

/// <summary>
/// Construye la cadena de conexion segun el motor elegido (MySQL / SQL Server / Access),
/// a partir de campos separados servidor/puerto/usuario/contraseña/base/TLS.
///
/// El valor que devuelve no debe MOSTRARSE al usuario tal cual (contiene la
/// contraseña en texto plano).
///
/// Access usa Microsoft.ACE.OLEDB.12.0 y NO usa Host/Puerto/Usuario/Contraseña:
/// la "instancia" es un archivo .accdb/.mdb en disco. Por eso este builder usa un
/// camino aparte (<see cref="BuildAccess"/>) en vez de los campos de servidor —
/// <see cref="RequiresFilePath"/> permite a quien llama decidir cual corresponde.
///
/// TLS en SQL Server: Encrypt=True fuerza la conexion cifrada. TrustServerCertificate=True
/// evita tener que distribuir el certificado del servidor en cada PC.
/// </summary>
public static class DatabaseConnectionStringBuilder
{
    /// <summary>
    /// True si el proveedor accede a una base local por archivo (Access) en vez de
    /// por servidor — en cuyo caso hay que usar <see cref="BuildAccess"/> y no
    /// <see cref="Build"/>.
    /// </summary>
    public static bool RequiresFilePath(DatabaseProvider provider) =>
        provider == DatabaseProvider.Access;

    /// <summary>
    /// Cadena de conexion MS Access (OLE DB) apuntando a un archivo .accdb/.mdb en
    /// disco — no a un servidor. Usar este camino (en vez de <see cref="Build"/>)
    /// cuando el proveedor es <see cref="DatabaseProvider.Access"/>.
    /// </summary>
    public static string BuildAccess(string filePath) =>
        $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={filePath};";

    private static string QuoteValue(string value) =>
        $"\"{value?.Replace("\"", "\"\"")}\"";

    public static string Build(DatabaseProvider provider, string host, int port, string database,
        string username, string password, bool useSsl)
    {
        var normalizedHost = DatabaseHostHelper.NormalizeHost(host);

        return provider switch
        {
            DatabaseProvider.MySql =>
                $"Server={normalizedHost};Port={port};Database={QuoteValue(database)};Uid={QuoteValue(username)};Pwd={QuoteValue(password)};" +
                $"SslMode={(useSsl ? "Required" : "None")};AllowPublicKeyRetrieval=True;",

            DatabaseProvider.SqlServer =>
                $"Server={normalizedHost},{port};Database={QuoteValue(database)};User Id={QuoteValue(username)};Password={QuoteValue(password)};" +
                $"Encrypt=True;TrustServerCertificate=True;",

            DatabaseProvider.Access =>
                throw new NotSupportedException(
                    $"Access no usa Host/Puerto/Usuario/Contraseña — llamá a {nameof(BuildAccess)}(rutaDeArchivo) en vez de " +
                    $"{nameof(Build)}(). Usá {nameof(RequiresFilePath)}(provider) para decidir cuál corresponde antes de llegar acá."),

            _ => throw new NotSupportedException($"Motor de base de datos no soportado: {provider}")
        };
    }

    /// <summary>
    /// Cadena de conexion al servidor SIN nombrar la base objetivo, usada para
    /// crear una base de datos que todavia no existe.
    ///
    /// Distinto de <see cref="Build"/> (que arma la cadena operativa con
    /// Database=..): aca no hay base de datos aun.
    /// </summary>
    public static string BuildServerOnly(DatabaseProvider provider, string host, int port,
        string username, string password, bool useSsl)
    {
        var normalizedHost = DatabaseHostHelper.NormalizeHost(host);

        return provider switch
        {
            DatabaseProvider.MySql =>
                $"Server={normalizedHost};Port={port};Uid={QuoteValue(username)};Pwd={QuoteValue(password)};" +
                $"SslMode={(useSsl ? "Required" : "None")};AllowPublicKeyRetrieval=True;",

            DatabaseProvider.SqlServer =>
                $"Server={normalizedHost},{port};User Id={QuoteValue(username)};Password={QuoteValue(password)};" +
                $"Encrypt=True;TrustServerCertificate=True;",

            // Access no tiene "servidor sin base" — es un archivo.
            DatabaseProvider.Access =>
                throw new NotSupportedException(
                    $"Access no tiene concepto de \"servidor sin base\" — es un archivo. No hace falta este paso para " +
                    $"Access: si el archivo .accdb no existe, EF Core lo crea directo al hacer Migrate() con la cadena de {nameof(BuildAccess)}()."),

            _ => throw new NotSupportedException($"Motor de base de datos no soportado: {provider}")
        };
    }

    /// <summary>
    /// Texto plano (no se ejecuta aca) de la sentencia para crear una base
    /// nueva vacia.
    ///
    /// - MySQL: "CREATE DATABASE IF NOT EXISTS".
    /// - SQL Server: no tiene "CREATE DATABASE IF NOT EXISTS"; se usa el patron
    ///   clasico sobre sys.databases.
    /// </summary>
    public static string BuildCreateDatabaseSql(DatabaseProvider provider, string databaseName)
    {
        return provider switch
        {
            DatabaseProvider.MySql =>
                $"CREATE DATABASE IF NOT EXISTS `{databaseName?.Replace("`", "``")}`;",

            DatabaseProvider.SqlServer =>
                $"IF NOT EXISTS (SELECT * FROM sys.databases WHERE name = '{databaseName?.Replace("'", "''")}') " +
                $"BEGIN CREATE DATABASE [{databaseName?.Replace("]", "]]")}]; END",

            // Access no tiene CREATE DATABASE — es un archivo.
            DatabaseProvider.Access =>
                throw new NotSupportedException(
                    $"Access no tiene SQL de \"CREATE DATABASE\" — es un archivo. Crear el archivo .accdb (si no existe) es " +
                    $"responsabilidad de EF Core vía Migrate(), no de este método."),

            _ => throw new NotSupportedException($"Motor de base de datos no soportado: {provider}")
        };
    }
}
