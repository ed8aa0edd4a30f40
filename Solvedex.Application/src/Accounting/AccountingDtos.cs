using Solvedex.Domain.Entities;

namespace Solvedex.Application.Accounting;

/// <summary>
/// Vista de una regla de contabilización.
///
/// <para>No es la entidad: lo que se muestra y lo que se manda a FENRINO tienen que ser
/// lo mismo, y la cuenta tiene que mostrarse completa aunque la regla se haya guardado
/// antes de que el plan de cuentas estuviera importado.</para>
/// </summary>
public class AccountingRuleDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string DescriptionContains { get; init; } = string.Empty;

    public string AccountCode { get; init; } = string.Empty;

    public int Priority { get; init; }

    public bool IsActive { get; init; }

    /// <summary>
    /// Código de flujo de efectivo de la regla, o <c>null</c> si no lo tiene
    /// (<see cref="HasFlujoEfectivoOrMedioPago"/>).
    /// </summary>
    public string? FlujoEfectivoCode { get; init; }

    /// <summary>
    /// Código de medio de pago de la regla, o <c>null</c> si no lo tiene.
    /// </summary>
    public string? MedioPagoCode { get; init; }

    /// <summary>
    /// La regla lleva código de flujo de efectivo o de medio de pago.
    /// </summary>
    public bool HasFlujoEfectivoOrMedioPago
        => FlujoEfectivoCode is not null || MedioPagoCode is not null;

    /// <summary>
    /// Id de la regla original si esta línea es una copia local de una regla compartida;
    /// <c>null</c> si es de esta empresa. Las reglas compartidas viven en la base de
    /// infraestructura y cada empresa guarda una copia; este dato sirve para propagar
    /// cambios y no duplicar al recibirlas.
    /// </summary>
    public Guid? SharedRuleId { get; init; }

    /// <summary>La regla es compartida por el grupo (copia local de una regla compartida).</summary>
    public bool IsShared => SharedRuleId is not null;

    /// <summary>
    /// Código corto del banco o <c>null</c> si la regla vale en todos los bancos.
    /// </summary>
    public string? BankShortCode { get; init; }

    public BankAccountType? BankAccountTypeFilter { get; init; }

    /// <summary>
    /// <c>true</c> si la regla agrupa todos sus movimientos en un único asiento.
    /// </summary>
    public bool GroupIntoSingleEntry { get; init; }

    /// <summary>
    /// Regla guardada sin cuenta contable: hay que ubicarla en el plan de cuentas antes
    /// de exportar sus movimientos.
    /// </summary>
    public bool AccountCodePending => string.IsNullOrWhiteSpace(AccountCode);

    /// <summary>«Todos los bancos» o «banco · tipo de cuenta», tal como se lee en la tabla.</summary>
    public string ScopeText
    {
        get
        {
            var bank = string.IsNullOrWhiteSpace(BankShortCode) ? "Todos los bancos" : BankShortCode;
            // Example: BankShortCode "BCP" with type Ahorros gives "BCP · Ahorros"; with no type
            // filter it is just "BCP".
            return BankAccountTypeFilter is { } type ? $"{bank} · {AccountTypeName(type)}" : bank;
        }
    }

    /// <summary>
    /// Any enum value not listed, including ones added later, shows as "Otra".
    /// </summary>
    public static string AccountTypeName(BankAccountType type) => type switch
    {
        BankAccountType.Corriente => "Corriente",
        BankAccountType.Ahorros => "Ahorros",
        BankAccountType.CTS => "CTS",
        _ => "Otra",
    };
}

public class SaveAccountingRuleRequest
{
    public Guid? Id { get; init; }

    public required string Name { get; init; }

    public required string DescriptionContains { get; init; }

    public required string AccountCode { get; init; }

    public int Priority { get; init; }

    public string? FlujoEfectivoCode { get; init; }

    public string? MedioPagoCode { get; init; }

    /// <summary>
    /// <c>true</c> si la regla se guarda en la base de infraestructura para que la compartan todas las
    /// empresas del grupo. Cada empresa recibe su propia copia (mismo nombre, mismo texto, su
    /// propio plan de cuentas).
    /// </summary>
    public bool IsShared { get; init; }

    /// <summary>Código recortado del banco (su nombre corto, indexado). <c>null</c>: "todos los bancos".</summary>
    public string? BankShortCode { get; init; }

    public BankAccountType? BankAccountTypeFilter { get; init; }

    public bool GroupIntoSingleEntry { get; init; }

    public bool IsActive { get; init; } = true;
}

public class SaveAccountingRuleResult
{
    public bool Succeeded { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Con qué ha llegado a las otras empresas.
    /// </summary>
    public SharedRuleSyncResult? Shared { get; init; }
}

/// <summary>Qué ha conseguido un guardar/traer compartido, en empresas que no son la actual.</summary>
public class SharedRuleSyncResult
{
    /// <summary>Empresas en las que aparecían copias de esta regla y se ha actualizado la copia.</summary>
    public int CompaniesUpdated { get; init; }

    /// <summary>Reglas que se han creado en esta empresa al traerlas.</summary>
    public int RulesCreated { get; init; }

    public int RulesUpdated { get; init; }

    /// <summary>
    /// <c>true</c> si es una traída de reglas compartidas. En ese caso el resumen sin novedades
    /// se redacta como traída.
    /// </summary>
    public bool IsPull { get; init; }

    /// <summary>
    /// <c>true</c> si el guardado ha sido BORRAR la regla. Entonces el resumen cuenta las
    /// empresas en las que se ha <i>quitado</i> y no las «actualizado».
    /// </summary>
    public bool IsDelete { get; init; }

    /// <summary>
    /// Copias que se han quitado en la otra empresa porque la regla ya no existe o ha dejado de
    /// compartirse.
    /// </summary>
    public int CopiesRemoved { get; init; }

    /// <summary>
    /// Avisos particulares del guardado que aun siendo un éxito hay que mostrar. Lo lleva el
    /// resumen, que es lo que se enseña tras el éxito.
    /// </summary>
    public string? Notice { get; init; }

    /// <summary>
    /// <c>true</c> si hay empresas que se pondrán al día solas la próxima vez que se abran
    /// sus reglas o se traigan las reglas compartidas con ellas disponibles.
    /// </summary>
    public bool CompaniesWillCatchUp { get; init; }

    /// <summary>Empresas en las que se han creado cuentas pendientes de elegir al actualizarse la regla.</summary>
    public IReadOnlyList<string> CompaniesPendingAccount { get; init; } = [];

    /// <summary>Empresas en las que no se ha podido actualizar, con el porqué.</summary>
    public IReadOnlyList<string> CompaniesFailed { get; init; } = [];

    /// <summary>Resumen legible, para el mensaje tras guardar o traer.</summary>
    public string Summary
    {
        get
        {
            // Parts are joined with ". " and end with a period, e.g. "actualizada en 2 empresa(s)
            // más. no se pudo actualizar: X."
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Notice))
                parts.Add(Notice);
            // Checked before the create/update counts so removed copies are reported first.
            if (CopiesRemoved > 0)
                parts.Add($"{CopiesRemoved} copia(s) quitada(s) porque la regla se eliminó o dejó de compartirse en otra empresa");
            if (RulesCreated + RulesUpdated > 0)
                parts.Add($"{RulesCreated} regla(s) nueva(s) y {RulesUpdated} actualizada(s) en esta empresa");
            // CompaniesUpdated is reused for deletions; IsDelete only changes the wording, not
            // what is counted.
            if (CompaniesUpdated > 0)
                parts.Add(IsDelete
                    ? $"eliminada también en {CompaniesUpdated} empresa(s) más"
                    : $"actualizada en {CompaniesUpdated} empresa(s) más");
            if (CompaniesPendingAccount.Count > 0)
                parts.Add($"sin cuenta contable (elígela allí) en: {string.Join(", ", CompaniesPendingAccount)}");
            if (CompaniesFailed.Count > 0)
                parts.Add($"no se pudo actualizar: {string.Join("; ", CompaniesFailed)}");
            if (CompaniesWillCatchUp)
                parts.Add("esas empresas se pondrán al día solas la próxima vez que se abra Reglas en ellas o se use «Traer reglas compartidas» con ellas disponibles");
            // Una traída de la casa sin novedades no hay que presentarla como un error:
            // «no hay otras empresas que actualizar» cuando la única empresa ERES TÚ.
            if (parts.Count == 0)
                return IsPull
                    ? "no hay reglas compartidas nuevas ni cambios en tus otras empresas."
                    : "no había otras empresas que actualizar.";
            return string.Join(". ", parts) + ".";
        }
    }
}

/// <summary>
/// Una regla de contabilización y los movimientos pendientes que le caen.
/// </summary>
public class RuleMatchGroupDto
{
    public required AccountingRuleDto Rule { get; init; }

    public required IReadOnlyList<RuleMatchCandidateDto> Candidates { get; init; }
}

/// <summary>
/// Un movimiento pendiente que casa con una regla.
/// </summary>
public class RuleMatchCandidateDto
{
    public Guid BankTransactionId { get; init; }

    public DateTime TransactionDate { get; init; }

    public string Description { get; init; } = string.Empty;

    public decimal Debit { get; init; }

    public decimal Credit { get; init; }

    public string Currency { get; init; } = string.Empty;
}

/// <summary>
/// Movimientos pendientes que no casan con ninguna regla pero comparten la misma descripción:
/// posibles reglas nuevas.
/// </summary>
public class NewRuleSuggestionDto
{
    public string Description { get; init; } = string.Empty;

    public int Count { get; init; }

    public decimal TotalDebit { get; init; }

    /// <summary>
    /// Los movimientos que forman la sugerencia.
    /// </summary>
    public IReadOnlyList<Guid> BankTransactionIds { get; init; } = [];
}

/// <summary>Cuenta del plan contable, tal como se muestra y se edita.</summary>
public class ChartOfAccountDto
{
    public Guid Id { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>Para la jerarquía: «102» cuelga de «1».</summary>
    public string? ParentCode { get; init; }

    public AccountNature Nature { get; init; }

    public bool PermiteMovimientos { get; init; } = true;

    public bool IsActive { get; init; }

    public DataSource Source { get; init; }

    /// <summary>Profundidad en el árbol, para sangrarlo.</summary>
    public int Depth { get; init; }

    /// <summary>Nivel de la cuenta según FENRINO. <c>null</c> si no consta.</summary>
    public string? FenrinoLevelCode { get; init; }

    public string? FenrinoTypeCode { get; init; }

    /// <summary>Sólo agrupa cuentas y NO admite movimientos.</summary>
    public bool IsHeaderAccount => FenrinoLevelCode == "B" || FenrinoLevelCode == "S" || FenrinoLevelCode == "1" || FenrinoLevelCode == "2";

    /// <summary>Columna del balance a la que va un saldo positivo, según el plan original.</summary>
    public AccountTypeCode TipoCuenta { get; init; }

    /// <summary>En qué fila de qué documento se imprime: activo corriente/no corriente, pasivo, etc.</summary>
    public FinancialStatementPresentation Presentacion { get; init; }
}

public class SaveChartOfAccountRequest
{
    public Guid? Id { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string? ParentCode { get; init; }

    public AccountNature Nature { get; init; }

    public AccountTypeCode TipoCuenta { get; init; }

    public bool PermiteMovimientos { get; init; } = true;
}

public class ImportChartOfAccountsResult
{
    /// <summary>Cuentas nuevas.</summary>
    public int Imported { get; init; }

    /// <summary>Cuentas que ya estaban y se han actualizado.</summary>
    public int Updated { get; init; }

    /// <summary>Líneas que no eran cuentas (cabecera, totales…) o estaban malformadas.</summary>
    public int Skipped { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// Reglas para reconstruir la jerarquía del plan de cuentas a partir de los códigos.
/// </summary>
public static class ChartOfAccountHierarchy
{
    /// <summary>
    /// La cuenta padre de <paramref name="code"/> es el prefijo más largo que también exista
    /// en el plan.
    ///
    /// <para>Así «10401» cuelga de «104» aunque no exista «1040».</para>
    /// </summary>
    public static string? FindParentCode(
        string code, IReadOnlySet<string> knownCodes)
    {
        // Tries the longest proper prefix first, so "10401" returns "104" before "10" or "1"; the
        // code itself is never its own parent.
        for (var length = code.Length - 1; length >= 1; length--)
        {
            var prefix = code[..length];
            if (knownCodes.Contains(prefix))
                return prefix;
        }
        // Top-level codes and empty codes have no parent; the loop does not run when the length is
        // 1 or less.
        return null;
    }
}

/// <summary>
/// Fila de la cola de integración tal como se muestra en pantalla y se
/// manda a FENRINO. Es un read model para la UI, no la entidad.
/// </summary>
public class IntegrationOutboxDto
{
    public Guid Id { get; init; }

    public Guid BankTransactionId { get; init; }

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Status holds the display text; CanSend, CanCancel and SendButtonLabel compare it against
    /// these exact Spanish strings, so renaming a status breaks them.
    /// </summary>
    public string Status { get; init; } = string.Empty;

    public int? ExternalVou { get; init; }

    public string? ErrorMessage { get; init; }

    public DateTime CreatedAt { get; init; }

    public DateTime? SentAt { get; init; }

    /// <summary>
    /// Sólo se puede enviar lo que está pendiente de envío o lo que falló.
    /// </summary>
    public bool CanSend => Status is "Pendiente de envío" or "Error";

    /// <summary>«Ya enviado» salvo en Error, donde es un reintento legítimo.</summary>
    public string SendButtonLabel =>
        Status == "Cancelado" ? "Cancelado"
        : CanSend ? "Enviar"
        : "Ya enviado";

    /// <summary>
    /// No se cancela lo ya cancelado, procesado o enviado.
    /// </summary>
    public bool CanCancel => Status is not ("Cancelado" or "Procesado" or "Enviado");

    /// <summary>
    /// Review state is read from the error text prefixes in OutboxReview rather than from a
    /// separate field.
    /// </summary>
    public bool NeedsReview => OutboxReview.Needs(ErrorMessage);

    /// <summary>
    /// Un «Procesado» que FENRINO ya tenía de antes se puede reabrir para revisarlo.
    /// </summary>
    public bool CanReopen =>
        Status == "Procesado"
        && ErrorMessage is not null
        && ErrorMessage.StartsWith(OutboxReview.DetectedPrefix, StringComparison.Ordinal);
}

/// <summary>
/// Los avisos que trae una fila de la cola y el único sitio donde se reconocen.
/// </summary>
public static class OutboxReview
{
    /// <summary>Si la búsqueda encontró varios vouchers, el aviso lleva estos detalles (los empieza por esto).</summary>
    public const string AmbiguousPrefix = "Por revisar:";

    /// <summary>
    /// Con esto empieza el aviso de un asiento que FENRINO ya tenía.
    /// </summary>
    public const string DetectedPrefix = "Ya estaba en FENRINO";

    /// <summary>
    /// Hay algo que comprobar en la fila: la búsqueda encontró varios vouchers o falta la
    /// cuenta contable.
    /// </summary>
    public static bool Needs(string? message)
        => message is not null
           && (message.StartsWith(AmbiguousPrefix, StringComparison.Ordinal)
               || message.StartsWith(MissingAccountPrefix, StringComparison.Ordinal));

    /// <summary>
    /// Needs relies on this prefix as well as AmbiguousPrefix; messages written elsewhere must
    /// begin with it exactly (ordinal, case-sensitive) to be flagged.
    /// </summary>
    public const string MissingAccountPrefix = "Falta la cuenta contable:";
}

/// <summary>Una línea del asiento de comparar, ya preparada para poner una detrás de otra.</summary>
public sealed record OutboxReviewLine(
    string Voucher, DateTime? Fecha, decimal Importe, string? Numero, string? Glosa, bool FromSolvedex);
