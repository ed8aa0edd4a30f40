using Solvedex.Domain.Entities;

namespace Solvedex.Application.Banking;

public class BankDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ShortCode { get; init; }
    public string? Ruc { get; init; }
    public string? LegalName { get; init; }
    public bool IsActive { get; init; }
    public int AccountCount { get; init; }
}

public class SaveBankRequest
{
    public Guid? Id { get; init; }
    public required string Name { get; init; }
    public string? ShortCode { get; init; }
    public string? Ruc { get; init; }
    public string? LegalName { get; init; }
}

public class BankAccountDto
{
    public Guid Id { get; init; }
    public   Guid BankId { get; init; }
    public string BankName { get; init; } = string.Empty;
    public string AccountNumber { get; init; } = string.Empty;
    public string? Cci { get; init; }
    public string Alias { get; init; } = string.Empty;
    /// <summary>
    /// The currency defaults to "PEN" when none is given.
    /// </summary>
    public string Currency { get; init; } = "PEN";
    public BankAccountType AccountType { get; init; }
    public bool IsActive { get; init; }
    public string? ChartAccountCode { get; init; }
    public string? ChartAccountName { get; init; }
    /// <summary>
    /// The "code - name" label is used only when both parts are present. Otherwise it falls back to
    /// Alias, which may also be empty.
    /// </summary>
    public string AccountingAccountLabel
        => string.IsNullOrWhiteSpace(ChartAccountCode) || string.IsNullOrWhiteSpace(ChartAccountName)
            ? Alias
            : $"{ChartAccountCode} - {ChartAccountName}";
    public string? FenrinoOrigenCode { get; init; }
    public string? FenrinoOrigenDescription { get; init; }
}

public class SaveBankAccountRequest
{
    public Guid? Id { get; init; }
    public required Guid BankId { get; init; }
    public required string AccountNumber { get; init; }
    public string? Cci { get; init; }
    public required string Alias { get; init; }
    public string Currency { get; init; } = "PEN";
    public BankAccountType AccountType { get; init; }

    /// <summary>Codigo de cuenta contable al que se amarra la cuenta bancaria.</summary>
    public string? ChartAccountCode { get; init; }
}

public class FenrinoOrigenDto
{
    public string Code { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public bool IsActive { get; init; } = true;
}

public class SaveFenrinoOrigenRequest
{
    public required string Code { get; init; }
    public required string Description { get; init; }
}

public class ImportFenrinoOrigenesResult
{
    public int Created { get; init; }
    public int Updated { get; init; }
    public int Removed { get; init; }

    /// <summary>Origenes que dejaron de aparecer y se marcaron inactivos.</summary>
    public int Deactivated { get; init; }
    public IReadOnlyList<string> DeactivatedCodes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// DeactivatedCodes does not count toward AnyChange. Only the four counters do.
    /// </summary>
    public bool AnyChange => Created + Updated + Removed + Deactivated > 0;
}

/// <summary>
/// Fila de la tabla configurable que une la cuenta contable con su banco y su
/// cuenta bancaria. La cuenta bancaria es null cuando la cuenta contable aun no
/// tiene una asignada.
/// </summary>
public class BankAccountConfigRowDto
{
    public required string ChartAccountCode { get; init; }
    public required string ChartAccountName { get; init; }
    /// <summary>
    /// BankAccountId and BankId are null while the accounting account has no bank account assigned.
    /// In that case the text fields stay empty.
    /// </summary>
    public Guid? BankAccountId { get; init; }
    public Guid? BankId { get; init; }
    public string AccountNumber { get; init; } = string.Empty;
    public string? Cci { get; init; }
    public string Alias { get; init; } = string.Empty;
    public string Currency { get; init; } = "PEN";
    public BankAccountType AccountType { get; init; }
    /// <summary>
    /// The row defaults to active.
    /// </summary>
    public bool IsActive { get; init; } = true;
    public string? FenrinoOrigenCode { get; init; }
    public string? FenrinoOrigenDescription { get; init; }
}

/// <summary>
/// Solicitud para crear o modificar una fila completa de la tabla
/// configurable de cuenta contable, banco y cuenta bancaria.
/// </summary>
public class SaveBankAccountConfigRowRequest
{
    public required string ChartAccountCode { get; init; }
    public Guid? BankId { get; init; }
    public BankAccountType AccountType { get; init; }
    public string? FenrinoOrigenCode { get; init; }
    /// <summary>
    /// This description is only used when FenrinoOrigenCode names an origin that does not exist
    /// yet.
    /// </summary>
    public string? FenrinoOrigenDescriptionIfNew { get; init; }
    public string? AccountNumber { get; init; }
    public string? Cci { get; init; }
    public string? Alias { get; init; }
    public string Currency { get; init; } = "PEN";
}
