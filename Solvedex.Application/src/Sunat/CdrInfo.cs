/*
 * Derives acceptance, whether there are observations, and a user-facing explanation from the
 * response code and the observation list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Solvedex.Application.Sunat;

public sealed class CdrInfo
{
    public string Codigo { get; init; } = string.Empty;
    public string Descripcion { get; init; } = string.Empty;
    // SUNAT 4000 en adelante: aceptados con observaciones.
    public bool ConObservaciones => Observaciones.Count > 0 || (int.TryParse(Codigo, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) && code >= 4000);
    public string Referencia { get; init; } = string.Empty;
    public DateTime? Fecha { get; init; }
    public string Hora { get; init; } = string.Empty;
    public List<string> Observaciones { get; } = new();
    /// <summary>
    /// A Codigo that is not an integer counts as rejected; "0" is accepted without observations,
    /// "2800" is rejected and "4000" is accepted with observations.
    /// </summary>
    public bool Aceptado => int.TryParse(Codigo, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) && (code == 0 || code >= 4000);
    /// <summary>
    /// Aceptado is checked first, so a rejected code gets the rejection text even when
    /// Observaciones is not empty.
    /// </summary>
    public string Explicacion => !Aceptado
        ? "SUNAT rechazó el comprobante: no es válido. El emisor debe emitir uno nuevo; no lo registres como compra con crédito fiscal."
        : !ConObservaciones
            ? "SUNAT aceptó el comprobante: es válido (para el comprador, sirve para el crédito fiscal si cumple los demás requisitos)."
            : "SUNAT aceptó el comprobante, pero con observaciones. Es válido; revisa las observaciones por si hay que corregir algo en los siguientes.";
}
