namespace Solvedex.Application.Banking;

/// <summary>Valores por defecto propagados desde Catálogos para contabilizar en Fenrino.</summary>
public static class CatalogDefaults
{
    public static string FlujoEfectivoIngreso { get; set; } = string.Empty;
    public static string FlujoEfectivoEgreso { get; set; } = string.Empty;
    public static string MedioPago { get; set; } = string.Empty;

    /// <summary>Código configurado para cobros/abonos, o egresos en caso contrario.</summary>
    public static string? FlujoEfectivoOr(string? own, bool isIngreso)
    {
        if (!string.IsNullOrWhiteSpace(own))
        {
            return own;
        }

        var fallback = isIngreso ? FlujoEfectivoIngreso : FlujoEfectivoEgreso;
        return string.IsNullOrWhiteSpace(fallback) ? null : fallback;
    }

    /// <summary>
    /// Same precedence as FlujoEfectivoOr, but with a single default regardless of direction.
    /// </summary>
    public static string? MedioPagoOr(string? own) =>
        string.IsNullOrWhiteSpace(own)
            ? (string.IsNullOrWhiteSpace(MedioPago) ? null : MedioPago)
            : own;
}
