namespace Solvedex.Persistence;

/// <summary>
/// Motor de base de datos elegido en appsettings.json (<c>Database:Provider</c>).
/// MariaDB habla el protocolo de MySQL y usa el mismo proveedor y la misma cadena de
/// conexión, por eso <see cref="MariaDb"/> es otro nombre de <see cref="MySql"/>.
/// </summary>
public enum DatabaseProvider
{
    MySql,
    SqlServer,
    Access,
    MariaDb = MySql
}
