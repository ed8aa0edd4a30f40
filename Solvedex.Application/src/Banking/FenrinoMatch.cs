namespace Solvedex.Application.Banking;

/// <summary>
/// Grado de coincidencia de un movimiento bancario con lo registrado en FENRINO.
/// </summary>
public enum FenrinoMatchKind
{
    None,
    Full,
    Partial,

    // Names FenrinoAlreadyPosted and BankFenrinoCheckService use for the matcher's two states
    // (the check's log counts TieradoPe as conciliados and TieradoCaja as parciales).
    FenrinoReceipt = Full,
    TieradoPe = Full,
    TieradoCaja = Partial,
}

/// <summary>
/// Resultado del cruce de un movimiento bancario con los asientos de FENRINO.
/// </summary>
/// <param name="Kind">Que coincidencia se encontro (ninguna, completa o parcial).</param>
/// <param name="Amount">Importe cruzado.</param>
/// <param name="Vouchers">Vouchers de FENRINO implicados en el cruce.</param>
/// <param name="ByOperationNumber">True cuando el calce vino por el numero de operacion.</param>
/// <param name="Mesc">Mes contable del registro en FENRINO.</param>
/// <param name="SameDate">True cuando la fecha coincide con la del movimiento.</param>
public sealed record FenrinoMatch(
    FenrinoMatchKind Kind,
    decimal Amount,
    IReadOnlyList<string> Vouchers,
    bool ByOperationNumber,
    string Mesc = "",
    bool SameDate = true)
{
    public const string FullText = "Ya está conciliado";
    public const string PartialText = "Conciliado parcial";
    public const string MissingText = "No está conciliado";

    /// <summary>
    /// Any kind other than Full or Partial, including None, is shown as not reconciled.
    /// </summary>
    public string DetailText => Kind switch
    {
        FenrinoMatchKind.Full => FullText,
        FenrinoMatchKind.Partial => PartialText,
        _ => MissingText,
    };
}
