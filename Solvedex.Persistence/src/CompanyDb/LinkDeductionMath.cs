using Solvedex.Domain.Entities;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Matemática pura (sin EF) de retenciones/percepciones de enlaces. Se mantiene en una
/// clase aparte para que pueda probarse con pruebas unitarias sin conexión a la base de datos.
/// </summary>
internal static class LinkDeductionMath
{
    /// <summary>
    /// Naturaleza "normal" de la cuenta puente de un documento: CxC es deudora
    /// (débito positivo); CxP es acreedora (crédito positivo).
    /// </summary>
    public static bool NormalIsCredit(ReconciliationTargetType targetType)
        => targetType == ReconciliationTargetType.AccountPayable;

    /// <summary>
    /// Monto con signo según naturaleza de la cuenta puente: positivo si el crédito
    /// coincide con la naturaleza "normal" de <paramref name="targetType"/>, negativo
    /// si es opuesto. Usado para retenciones/percepciones (siempre créditos positivos).
    /// </summary>
    public static decimal Signed(ReconciliationTargetType targetType, bool isCredit, decimal amount)
        => isCredit == NormalIsCredit(targetType) ? amount : -amount;

    /// <summary>
    /// Monto total aplicado contra el saldo de un documento: el efectivo
    /// <c>Amount</c> más/menos las retenciones/percepciones ya con signo (CxP ↔
    /// obligación; CxC ↔ contracargo/comisión).
    /// </summary>
    public static decimal DocumentCoverage(BankReconciliationLink link)
        => link.Amount + link.Deductions.Sum(d => Signed(link.TargetType, d.IsCredit, d.Amount));
}
