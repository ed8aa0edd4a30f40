namespace Solvedex.Application.Abstractions;

/// <summary>
/// User-chosen payment-match (and exchange-rate) evidence applied on top of the
/// automatic ones.
/// </summary>
public sealed record JournalPreviewOverrides(
    string? FlujoEfectivoCode,
    string? MedioPagoCode,
    decimal? ManualExchangeRate,
    decimal? PartialBankAmount = null);
