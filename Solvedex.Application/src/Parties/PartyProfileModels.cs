/*
 * Defines the data carried for a party's accounting accounts and tax profile, plus the requests
 * used to save them. The DTOs add read-only display properties derived from their stored fields:
 * currency symbols, a short account label, detraction and agent texts, the combined SUNAT text,
 * and a warning flag.
 */
namespace Solvedex.Application.Parties;

using Solvedex.Domain.Entities;

public sealed class PartyAccountingAccountDto
{
    public Guid Id { get; init; }

    public string PartyCode { get; init; } = string.Empty;

    public string? PartyName { get; init; }

    public string AccountCode { get; init; } = string.Empty;

    public string AccountName { get; init; } = string.Empty;

    public PartyAccountUsage Usage { get; init; }

    public string? Currency { get; init; }

    public string? CostCenter { get; init; }

    public string? Notes { get; init; }

    public string UsageText => PartyProfileTexts.Usage(Usage);

    /// <summary>
    /// A null or any other code maps to "S/ y US$", so an account with no currency reads as valid
    /// for both.
    /// </summary>
    public string CurrencyText => Currency switch
    {
        "USD" => "US$",
        "PEN" => "S/",
        _ => "S/ y US$",
    };

    /// <summary>
    /// For example an account code 4212 with cost center " 01 " yields "4212 · &lt;usage text&gt; ·
    /// CC 01". The cost center is trimmed and left out entirely when blank.
    /// </summary>
    public string ShortText => AccountCode + " · " + UsageText + (string.IsNullOrWhiteSpace(CostCenter) ? string.Empty : " · CC " + CostCenter!.Trim());
}

public sealed class SavePartyAccountingAccountRequest
{
    public Guid Id { get; init; }

    public string PartyCode { get; init; } = string.Empty;

    public string? PartyName { get; init; }

    public string AccountCode { get; init; } = string.Empty;

    public PartyAccountUsage Usage { get; init; }

    public string? Currency { get; init; }

    public string? CostCenter { get; init; }

    public string? Notes { get; init; }
}

public sealed class PartyTaxProfileDto
{
    public Guid Id { get; init; }

    public string PartyCode { get; init; } = string.Empty;

    public string? PartyName { get; init; }

    public bool IsDetraccionSubject { get; init; }

    public string? DetraccionCode { get; init; }

    public decimal? DetraccionPercent { get; init; }

    public string? DetraccionAccountNumber { get; init; }

    public bool IsRetentionAgent { get; init; }

    public bool IsPerceptionAgent { get; init; }

    public string? SunatState { get; init; }

    public string? SunatCondition { get; init; }

    public DateTime? SunatCheckedAt { get; init; }

    public string? Notes { get; init; }

    /// <summary>
    /// For example code "037" with 12.00 gives "Detrac. 037 12 %". "0.##" drops trailing zeros and
    /// uses the current culture's decimal separator. Blank parts are skipped, and a party not
    /// subject gives an empty string.
    /// </summary>
    public string DetraccionText => IsDetraccionSubject
        ? "Detrac. " + string.Join(" ", new[] { DetraccionCode, DetraccionPercent.HasValue ? DetraccionPercent.Value.ToString("0.##") + " %" : null }.Where(s => !string.IsNullOrWhiteSpace(s)))
        : string.Empty;

    /// <summary>
    /// Both flags give "Ag. retención · Ag. percepción"; neither gives an empty string.
    /// </summary>
    public string AgentsText => string.Join(" · ", new[]
    {
        IsRetentionAgent ? "Ag. retención" : null,
        IsPerceptionAgent ? "Ag. percepción" : null,
    }.Where(s => s is not null));

    /// <summary>
    /// Blank state or condition parts are skipped, so a single present value appears with no
    /// separator.
    /// </summary>
    public string SunatText => string.Join(" · ", new[] { SunatState, SunatCondition }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// True when a present state is not ACTIVO or a present condition is not HABIDO, after trimming
    /// and ignoring case. When both are blank the result is false.
    /// </summary>
    public bool SunatWarning =>
        (!string.IsNullOrWhiteSpace(SunatState) && !string.Equals(SunatState!.Trim(), "ACTIVO", StringComparison.OrdinalIgnoreCase)) ||
        (!string.IsNullOrWhiteSpace(SunatCondition) && !string.Equals(SunatCondition!.Trim(), "HABIDO", StringComparison.OrdinalIgnoreCase));
}

public sealed class SavePartyTaxProfileRequest
{
    public string PartyCode { get; init; } = string.Empty;

    public string? PartyName { get; init; }

    public bool IsDetraccionSubject { get; init; }

    public string? DetraccionCode { get; init; }

    public decimal? DetraccionPercent { get; init; }

    public string? DetraccionAccountNumber { get; init; }

    public bool IsRetentionAgent { get; init; }

    public bool IsPerceptionAgent { get; init; }

    public string? SunatState { get; init; }

    public string? SunatCondition { get; init; }

    public string? Notes { get; init; }
}
