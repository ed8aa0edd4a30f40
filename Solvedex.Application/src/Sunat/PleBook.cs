namespace Solvedex.Application.Sunat;

/// <summary>Libros del PLE que arma Solvedex (ver <see cref="PleBooks"/> para código y nombre).</summary>
public enum PleBook
{
    CajaEfectivo,
    CajaCuentaCorriente,
    Diario,
    DiarioSimplificado,
    PlanContable,
    PlanContableSimplificado,
    Mayor,

    DiarioSimplifiado = DiarioSimplificado,
    Plan = PlanContable,
    PlanSimplificado = PlanContableSimplificado,
}

/// <summary>Gravedad de una observación del PLE.</summary>
public enum PleIssueSeverity
{
    Info,
    Advertencia,
    Error,

    Warning = Advertencia,
}
