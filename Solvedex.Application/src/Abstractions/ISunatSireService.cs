/*
 * Works with SUNAT's SIRE registers for the open company, where nearly every call is keyed by a
 * SireBook and a tax period string (perTributario). Proposal rows come from a download or the
 * saved copy, can be merged with hand-added rows, and are compared with FENRINO as SireProposalRow
 * lists. Exports and CPE file downloads then take SireComparisonRow lists. Column-move rules,
 * manual rows and glosas are each saved per book and period.
 */
using Solvedex.Application.Sunat;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// SIRE de SUNAT (RVIE/RCE): credenciales, propuestas, comparación con FENRINO, glosas,
/// comprobantes agregados a mano y archivos CPE.
/// </summary>
public interface ISunatSireService
{
    Task<SunatCredentialsInfo> GetCredentialsAsync(CancellationToken cancellationToken = default);
    Task SaveCredentialsAsync(SaveSunatCredentialsRequest request, CancellationToken cancellationToken = default);
    Task<SunatOperationResult> TestConnectionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the stored RUC, SOL user and SOL password together as one tuple, for filling in a
    /// login form.
    /// </summary>
    Task<(string Ruc, string SolUser, string SolPassword)> GetSolLoginPrefillAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous and with no cancellation token, unlike the other members.
    /// </summary>
    bool HasPortalCpeToken();
    Task<SunatOperationResult> SetPortalCpeTokenAsync(string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the periods available for the book; the period strings given to the other calls are
    /// per book.
    /// </summary>
    Task<IReadOnlyList<SirePeriod>> GetPeriodsAsync(SireBook book, CancellationToken cancellationToken = default);
    /// <summary>Carpeta local del libro y periodo, creada si falta.</summary>
    Task<string> GetPeriodFolderAsync(SireBook book, string perTributario, CancellationToken cancellationToken = default);
    /// <summary>
    /// The progress sink receives text messages and may be null.
    /// </summary>
    Task<SireDownloadResult> DownloadProposalAsync(SireBook book, string perTributario, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>La última propuesta ya descargada del periodo, con los agregados a mano.</summary>
    Task<SireDownloadResult> LoadSavedProposalAsync(SireBook book, string perTributario, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the proposal rows as an argument, so the caller decides whether manual rows from
    /// WithManualRowsAsync are included.
    /// </summary>
    Task<SireComparisonResult> CompareWithFenrinoAsync(SireBook book, string perTributario, IReadOnlyList<SireProposalRow> proposal, CancellationToken cancellationToken = default);
    /// <summary>
    /// Covers a whole year for one book; downloadMissing and the optional progress sink are set by
    /// the caller.
    /// </summary>
    Task<SireYearSummaryResult> GetYearSummaryAsync(SireBook book, int year, bool downloadMissing, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle null separately from an empty list.
    /// </summary>
    Task<IReadOnlyList<FenrinoRegisterDoc>?> GetYearRegisterAsync(SireBook book, CancellationToken cancellationToken = default);

    Task<FenrinoAppDefaults> GetFenrinoDefaultsAsync(SireBook book, string perTributario, CancellationToken cancellationToken = default);
    Task ExportComparisonAsync(SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows, string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The three missing-row exports take the same inputs as ExportComparisonAsync but return a
    /// SireMissingExportResult, while the plain comparison export returns nothing.
    /// </summary>
    Task<SireMissingExportResult> ExportMissingAsync(SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows, string filePath, CancellationToken cancellationToken = default);
    Task<SireMissingExportResult> ExportMissingSireFormatAsync(SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows, string filePath, CancellationToken cancellationToken = default);
    Task<SireMissingExportResult> ExportMissingFenrinoAppAsync(SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows, string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Rules are keyed by string, and each key holds an ordered list of column moves;
    /// SaveColumnMoveRulesAsync stores them for the same book and period.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<SireColumnMove>>> LoadColumnMoveRulesAsync(SireBook book, string perTributario, CancellationToken cancellationToken = default);
    Task SaveColumnMoveRulesAsync(SireBook book, string perTributario, IReadOnlyDictionary<string, IReadOnlyList<SireColumnMove>> rules, CancellationToken cancellationToken = default);

    /// <summary>
    /// Manual rows are stored per book and period, and RemoveManualRowAsync finds one by its
    /// manualId string.
    /// </summary>
    Task<IReadOnlyList<SireProposalRow>> GetManualRowsAsync(SireBook book, string perTributario, CancellationToken cancellationToken = default);
    Task SaveManualRowAsync(SireBook book, string perTributario, SireProposalRow row, CancellationToken cancellationToken = default);
    Task RemoveManualRowAsync(SireBook book, string perTributario, string manualId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns FENRINO accounts in a dictionary keyed by string.
    /// </summary>
    Task<IReadOnlyDictionary<string, FenrinoCuentaPorRut>> GetFenrinoAccountsByRutAsync(string tl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the combined rows together with the number of manual rows that were added to the
    /// proposal.
    /// </summary>
    Task<(IReadOnlyList<SireProposalRow> Rows, int ManualIncluded)> WithManualRowsAsync(SireBook book, string perTributario, IReadOnlyList<SireProposalRow> proposal, CancellationToken cancellationToken = default);

    /// <summary>Guarda lo pedido de cada comprobante; un campo en null deja el valor guardado.</summary>
    Task SaveGlosasAsync(SireBook book, string perTributario, IReadOnlyDictionary<string, SireGlosaEntry> glosas, CancellationToken cancellationToken = default);
    /// <summary>Guarda solo las glosas de los comprobantes que aún no tienen una; devuelve la vigente de cada clave.</summary>
    Task<SireGlosaSaveResult> SaveMissingGlosasAsync(SireBook book, string perTributario, IReadOnlyDictionary<string, SireGlosaEntry> glosas, CancellationToken cancellationToken = default);
    /// <summary>Glosas ya declaradas en el registro de FENRINO, como ejemplos.</summary>
    Task<SirePreviousGlosas> GetPreviousGlosasFromRegisterAsync(SireBook book, CancellationToken cancellationToken = default);

    /// <summary>
    /// The xml, pdf and cdr flags choose which of the three CpeFileKind files are fetched for each
    /// row.
    /// </summary>
    Task<CpeDownloadResult> DownloadCpeFilesAsync(SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows, bool xml, bool pdf, bool cdr, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a list of local file paths to import into the given book and period.
    /// </summary>
    Task<CpeImportResult> ImportCpeFilesAsync(SireBook book, string perTributario, IReadOnlyList<string> paths, CancellationToken cancellationToken = default);
}
