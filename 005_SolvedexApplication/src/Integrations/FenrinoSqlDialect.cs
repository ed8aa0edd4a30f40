namespace Solvedex.Application.Integrations;

/// <summary>
/// Motor de la base de FENRINO: decide comillas de nombres y marcas de parámetro.
/// MySQL va primero: es el dialecto por defecto, con marcas posicionales «?».
/// </summary>
public enum FenrinoSqlDialect
{
    MySql,
    SqlServer,
    Access,
}
