using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Cuenta del Plan Contable. En modo externo es read-only.
/// </summary>
public class ChartOfAccount : AuditableEntity
{
    /// <summary>
    /// Code is the join key used by other entities' AccountCode and ChartAccountCode strings.
    /// </summary>
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Parent account code forming the hierarchy; null at the top level.
    /// </summary>
    public string? ParentCode { get; set; }

    /// <summary>Naturaleza contable de la cuenta.</summary>
    public AccountNature Nature { get; set; } = AccountNature.Debtor;

    /// <summary>Origen de los datos de esta cuenta.</summary>
    public DataSource Source { get; set; } = DataSource.Erp;

    /// <summary>True si esta cuenta admite registrar movimientos.</summary>
    public bool PermiteMovimientos { get; set; } = true;

    /// <summary>True si la cuenta está activa para nuevos movimientos.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Identifier of the account in the external system, used for resync.
    /// </summary>
    public string? ExternalId { get; set; }

    /// <summary>Última sincronización exitosa con adapter.</summary>
    public DateTime? LastSyncedAt { get; set; }

    /// <summary>NNN_NIVEL — nivel jerárquico (e.g. "6" = saldos de mayor, "8" = cuentas de orden).</summary>
    public string? FenrinoLevelCode { get; set; }

    /// <summary>NNN_TIPO — tipo de cuenta (1=movimiento, 2=título, 3=cta patrimonio, 4=cta resultado).</summary>
    public string? FenrinoTypeCode { get; set; }

    /// <summary>BNN_BMalance — columna del balance general (1=debe, 2=haber, 3=pérdida ganancia).</summary>
    public string? FenrinoColumnECode { get; set; }

    /// <summary>BMT_CuentaR amarracion DEBE (Anexo 16).</summary>
    public string? FenrinoAmarreDebeCode { get; set; }

    /// <summary>BMT_CuentaR amarracion HABER (Anexo 16).</summary>
    public string? FenrinoAmarreHaberCode { get; set; }

    /// <summary>BMT_B_Comp — cuenta utilizada en compras (SUNAT SM050).</summary>
    public string? FenrinoBComp { get; set; }

    /// <summary>BMT_ame — cuenta para amortización acumulada (SUNAT SM052).</summary>
    public string? FenrinoAmeCode { get; set; }

    /// <summary>BMT_CuentaE — cuentas precedentes (0=activos, 1=pasivos, 2=resultado) (SUNAT SM053).</summary>
    public string? FenrinoCuentaE { get; set; }

    /// <summary>Código numérico del tipo de cuenta para reportes financieros (FENRINO B_TipoCuenta). 0=no definido.</summary>
    public AccountTypeCode TipoCuenta { get; set; } = AccountTypeCode.Unspecified;

    /// <summary>Forma de presentación en los estados financieros (FENRINO C_F).</summary>
    public FinancialStatementPresentation Presentacion { get; set; } = FinancialStatementPresentation.NotApplicable;
}
