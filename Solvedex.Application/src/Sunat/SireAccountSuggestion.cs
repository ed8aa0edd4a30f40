namespace Solvedex.Application.Sunat;

/// <summary>
/// Propuesta concreta Cuenta/CentroCosto/Motivo/Presupuesto para un documento SUNAT.
/// </summary>
public sealed record SireAccountSuggestion(
    string Cuenta,
    string CentroCosto,
    string Motivo,
    string Presupuesto = "");
