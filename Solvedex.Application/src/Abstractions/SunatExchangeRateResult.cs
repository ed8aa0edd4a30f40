namespace Solvedex.Application.Abstractions;

/// <summary>
/// Resultado de una consulta de tipo de cambio. <c>Buy</c>/<c>Sell</c> son nulos
/// cuando no se obtuvo cotización.
/// </summary>
public sealed record SunatExchangeRateResult(decimal? Buy, decimal? Sell, string? Error)
{
    /// <summary>True si se obtuvo una cotización con valor positivo para la venta.</summary>
    public bool Found => Sell is > 0;
}
