namespace Solvedex.Application.Integrations;

/// <summary>
/// Motor de la base de FENRINO: decide comillas de nombres y marcas de parámetro.
/// Access va primero: es el dialecto por defecto, el de marcas posicionales «?» en las consultas
/// armadas por FenrinoSqlBuilder y FenrinoUpdateBuilder.
/// </summary>
public enum FenrinoSqlDialect
{
    Access,
    MySql,
    SqlServer,
}
