using System.Data.Common;
using Solvedex.Application.Banking;
using Solvedex.Application.Integrations;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Reads and writes integration settings and reads tables of the external accounting system; most
/// methods are async and accept a cancellation token.
/// </summary>
public interface IIntegrationConfigurationService
{
    Task<IReadOnlyList<IntegrationConfigurationDto>> ListAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(
        SaveIntegrationConfigurationRequest request,
        CancellationToken cancellationToken = default);

    Task<TestConnectionResult> TestFenrinoConnectionAsync(
        CancellationToken cancellationToken = default);

    Task<bool> IsFenrinoEnabledAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns what would be imported from the plan-de-cuentas source: how many rows
    /// map and how many are unmapped.
    /// </summary>
    Task<FenrinoPlanPreviewResult> PreviewFenrinoChartOfAccountsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every <c>(CMAP, Descripcion, Tono, Grado)</c> row of the plan de cuentas.
    /// </summary>
    Task<IReadOnlyList<(string Code, string Name, string? LevelCode, string? TypeCode)>>
        FetchFenrinoChartOfAccountsRowsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Every <c>(Cod, Des)</c> row of the document origins (<c>Origenes</c>).
    /// </summary>
    Task<IReadOnlyList<(string Codigo, string Descripcion)>> FetchFenrinoOrigenesRowsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every <c>(Cod, Des)</c> row of the payment methods (<c>MedioPago</c>).
    /// Mirrors <see cref="FetchFenrinoOrigenesRowsAsync"/>.
    /// </summary>
    Task<IReadOnlyList<(string Code, string Description)>> FetchFenrinoMedioPagoRowsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every <c>(Cod, Des)</c> row of the cash-flow concepts (<c>FlujoEfectivo</c>).
    /// Mirrors <see cref="FetchFenrinoOrigenesRowsAsync"/>.
    /// </summary>
    Task<IReadOnlyList<(string Code, string Description)>> FetchFenrinoFlujoEfectivoRowsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Read-only lookup of voucher lines by exact accounting-account code.
    /// </summary>
    Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoVoucherLinesAsync(
        string chartAccountCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every <c>DetVou</c> line hitting the given bank chart account, optionally bounded
    /// by a voucher-date window.
    /// </summary>
    Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoBankLinesAsync(
        string chartAccountCode,
        DateTime? from = null,
        DateTime? to = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads the lines of one voucher identified by origen and vou; mesv is an optional extra key
    /// part, defaulting to null.
    /// </summary>
    Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoVoucherDetailAsync(
        string origen,
        string vou,
        CancellationToken cancellationToken = default,
        string? mesv = null);

    /// <summary>
    /// Batch existence check: which of the given vouchers exist. Returns the keys in the
    /// <c>origen|mesv|vou</c> format produced by <see cref="VoucherKey"/>.
    /// </summary>
    Task<IReadOnlySet<string>> FetchExistingFenrinoVoucherKeysAsync(
        string origen,
        IReadOnlyList<string> vous,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Open receivables / payables and their aplicaciones for the accounts matching the
    /// given prefix.
    /// </summary>
    Task<IReadOnlyList<FenrinoOpenItemRow>> FetchFenrinoOpenItemsRowsAsync(
        string accountCodePrefix,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every <c>(CliPro.Rut, CliPro.Nom)</c> row of the <c>CliPro</c> table for the
    /// given type.
    /// </summary>
    Task<IReadOnlyList<(string Rut, string Nom)>> FetchFenrinoPartiesRowsAsync(
        int tipo,
        CancellationToken cancellationToken = default);

    /// <summary>All <c>DetVou</c> lines for one partner RUT.</summary>
    Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoVoucherLinesByPartyAsync(
        string rut,
        CancellationToken cancellationToken = default);

    /// <summary>All <c>DetVou</c> lines for several partner RUTs.</summary>
    Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoVoucherLinesByPartiesAsync(
        IReadOnlyList<string> ruts,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Null means no display name is available for the accounting system.
    /// </summary>
    Task<string?> GetAccountingSystemDisplayNameAsync(CancellationToken cancellationToken = default);

    Task<FenrinoConnection> OpenFenrinoConnectionAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Local Access file path for the writer; null when disabled or unconfigured.
    /// </summary>
    Task<string?> GetFenrinoAccessFilePathAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds the key used to compare vouchers, so "007", "7" and " 7 " all map to the same key
    /// part. Example: ("01","03","00120") becomes "1|3|120".
    /// </summary>
    public static string VoucherKey(string origen, string mesv, string vou)
    {
        return $"{NoLeadingZeros(origen)}|{NoLeadingZeros(mesv)}|{NoLeadingZeros(vou)}";
    }

    /// <summary>
    /// Trims whitespace and leading zeros; a value made only of zeros becomes "0" so it is not
    /// confused with an empty one, while null or blank input gives an empty string.
    /// </summary>
    private static string NoLeadingZeros(string value)
    {
        var trimmed = (value ?? string.Empty).Trim().TrimStart('0');
        return trimmed.Length == 0 && (value ?? string.Empty).Trim().Length > 0
            ? "0"
            : trimmed;
    }
}
