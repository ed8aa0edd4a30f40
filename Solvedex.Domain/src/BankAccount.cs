using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Cuenta bancaria de la empresa. Múltiples cuentas por banco posibles.
/// </summary>
public class BankAccount : AuditableEntity
{
    /// <summary>
    /// Several accounts may share one BankId, so AccountNumber rather than BankId tells them apart.
    /// </summary>
    public Guid Id { get; set; }
    public Guid BankId { get; set; }

    /// <summary>Número de cuenta bancaria.</summary>
    public string AccountNumber { get; set; } = string.Empty;

    /// <summary>CCI (Código de Cuenta Interbancaria).</summary>
    public string? Cci { get; set; }

    /// <summary>Alias o nombre descriptivo visible al usuario.</summary>
    public string Alias { get; set; } = string.Empty;

    /// <summary>Moneda de la cuenta.</summary>
    public string Currency { get; set; } = "PEN";

    /// <summary>
    /// Compared against AccountingRule.BankAccountTypeFilter when choosing which rules apply.
    /// </summary>
    public BankAccountType AccountType { get; set; } = BankAccountType.Corriente;

    /// <summary>
    /// Inactive accounts are kept so that past movements still resolve their account.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Código de cuenta contable (de BancosCuentasOrden.CuentaContable) usado al generar asientos.
    /// </summary>
    public string? ChartAccountCode { get; set; }

    /// <summary>CodigoOrigen in FENRINO BorrBancoCuentaOrden — links this account to its FENRINO header.</summary>
    public string? FenrinoOrigenCode { get; set; }
}
