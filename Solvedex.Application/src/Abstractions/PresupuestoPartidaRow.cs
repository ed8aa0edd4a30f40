/*
 * Holds one partida's debe and haber totals and line counts, for the month and accumulated.
 */
namespace Solvedex.Application.Abstractions;

public sealed record PresupuestoPartidaRow(
    string Codigo,
    string Nombre,
    bool EnCatalogo,
    decimal DebeMes,
    decimal HaberMes,
    decimal DebeAcumulado,
    decimal HaberAcumulado,
    int LineasMes,
    int LineasAcumulado)
{
    /// <summary>
    /// Computed as debe minus haber; for example, 500 and 120 give 380, and the result may be
    /// negative.
    /// </summary>
    public decimal NetoMes => DebeMes - HaberMes;
    public decimal NetoAcumulado => DebeAcumulado - HaberAcumulado;
}
