/*
 * Builds a yearly status of one book by loading each month's saved SUNAT proposal, downloading it
 * first when the caller allows, and comparing it with the register. It also writes Excel files of
 * chosen comparison rows in three layouts. Hand-added rows are removed from the period's manual
 * file under the shared GlosasLock. Earlier glosas are collected from the cached year register as
 * suggestions. Chosen XML, PDF and CDR files are copied into the period's comprobantes folder when
 * they match a row of the saved proposal. Every period operation resolves its folder through
 * GetPeriodFolderAsync, which loads the company credentials to find the RUC.
 */
using System.Globalization;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Resumen anual, faltantes en Excel, agregados a mano, glosas ya declaradas e importación de
/// XML/PDF de comprobantes.
/// </summary>
public partial class SunatSireService : ISunatSireService
{
    /// <summary>
    /// The es-PE culture is used only to build the month names shown in progress messages and in
    /// the summary rows.
    /// </summary>
    private static readonly CultureInfo Peru = CultureInfo.GetCultureInfo("es-PE");

    /// <summary>
    /// Cruce SUNAT ↔ FENRINO de cada mes del año hasta el mes en curso. Con <paramref name="downloadMissing"/>
    /// se bajan de SUNAT las propuestas que aún no están en esta PC; sin él, solo se usa lo guardado.
    /// </summary>
    public async Task<SireYearSummaryResult> GetYearSummaryAsync(
        SireBook book, int year, bool downloadMissing, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var today = DateTime.Today;
        // Sets the last month to process. A past year runs all 12 months, the current year stops
        // at today's month, and a later year gives 0, so the loop never runs and the result has no
        // months. For example, during month 5 of the current year, months 1 to 5 are summarized.
        var lastMonth = year < today.Year ? 12 : year == today.Year ? today.Month : 0;
        var months = new List<SireMonthSummary>();
        var downloaded = 0;
        for (var mes = 1; mes <= lastMonth; mes++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Builds the six-digit "AAAAMM" period that the rest of the service expects, with
            // invariant digits. For example, mes 3 adds "03" after the four-digit year.
            var perTributario = year.ToString("0000", CultureInfo.InvariantCulture) + mes.ToString("00", CultureInfo.InvariantCulture);
            var nombre = Peru.TextInfo.ToTitleCase(Peru.DateTimeFormat.GetMonthName(mes));
            progress?.Report($"{book.DisplayName()}: {nombre} {year}…");

            // The saved proposal is tried first. A download happens only when the local one fails
            // and downloadMissing is set, and only a successful download counts toward the
            // "bajados ahora" figure.
            var proposal = await LoadSavedProposalAsync(book, perTributario, cancellationToken);
            if (!proposal.Succeeded && downloadMissing)
            {
                proposal = await DownloadProposalAsync(book, perTributario, progress, cancellationToken);
                if (proposal.Succeeded) downloaded++;
            }

            // A month with no proposal, whether saved or downloaded, still gets a row carrying the
            // failure message. HasProposal stays false, so the month counts in the total but not
            // in "con propuesta", and no comparison is run for it.
            if (!proposal.Succeeded)
            {
                months.Add(new SireMonthSummary
                {
                    Mes = mes, PerTributario = perTributario, Nombre = nombre,
                    Estado = "Sin propuesta", Mensaje = proposal.Message,
                });
                continue;
            }

            var comparison = await CompareWithFenrinoAsync(book, perTributario, proposal.Rows, cancellationToken);
            var s = comparison.Summary;
            // Counts as pending every row that is not a plain match: differing amounts, rows only
            // in SUNAT, rows only in the register, and rows from another month. Rows with
            // observations are not added here. For example, 2 differences and 1 SUNAT-only row
            // give "3 por revisar". The status reads "Sin FENRINO" whenever the register could not
            // be read, whatever the counts are.
            var pendientes = s.ConDiferencia + s.SoloSunat + s.SoloFenrino + s.OtroMes;
            months.Add(new SireMonthSummary
            {
                Mes = mes, PerTributario = perTributario, Nombre = nombre,
                HasProposal = true, FenrinoAvailable = comparison.FenrinoAvailable,
                Estado = !comparison.FenrinoAvailable ? "Sin FENRINO" : pendientes == 0 ? "Cuadrado" : $"{pendientes} por revisar",
                Mensaje = comparison.Message,
                Comprobantes = comparison.Rows.Count,
                Coinciden = s.Coinciden, ConDiferencia = s.ConDiferencia, SoloSunat = s.SoloSunat, SoloFenrino = s.SoloFenrino,
                OtroMes = s.OtroMes, ConObservaciones = s.ConObservaciones,
                TotalSunat = s.TotalSunat, TotalFenrino = s.TotalFenrino, IgvSunat = s.IgvSunat, IgvFenrino = s.IgvFenrino,
            });
        }

        // For example, 5 months processed with 4 proposals, 2 of them downloaded in this call, and
        // 3 months whose Cuadrado flag is set give "4 de 5 meses con propuesta (2 bajados ahora),
        // 3 cuadrados."
        var withProposal = months.Count(m => m.HasProposal);
        var message = $"{book.DisplayName()} {year}: {withProposal} de {months.Count} meses con propuesta"
                      + (downloaded > 0 ? $" ({downloaded} bajados ahora)" : string.Empty)
                      + $", {months.Count(m => m.Cuadrado)} cuadrados.";
        return new SireYearSummaryResult { Months = months, Message = message };
    }

    /// <summary>Excel de los comprobantes elegidos, con las columnas del cruce.</summary>
    public async Task<SireMissingExportResult> ExportMissingAsync(
        SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows, string filePath, CancellationToken cancellationToken = default)
    {
        // Delegates to the comparison export, so the file has the comparison columns. Exported
        // always equals the number of rows passed in.
        await ExportComparisonAsync(book, perTributario, rows, filePath, cancellationToken);
        return new SireMissingExportResult
        {
            Exported = rows.Count,
            FilePath = filePath,
            Message = $"{rows.Count} comprobante(s) faltante(s) guardados en {Path.GetFileName(filePath)}.",
        };
    }

    /// <summary>Excel en el formato «Sire» de importación de compras de FENRINO.</summary>
    public Task<SireMissingExportResult> ExportMissingSireFormatAsync(
        SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows, string filePath, CancellationToken cancellationToken = default)
    {
        // ClosedXML works synchronously, so the workbook is built inside Task.Run. The token can
        // stop the task from starting but is not checked while the cells are filled.
        return Task.Run(() =>
        {
            // Build turns the comparison rows into value arrays in header order. The headers go in
            // row 1 and each built row i goes in sheet row i + 2.
            var filas = FenrinoSireFormatExport.Build(rows);
            using var workbook = new XLWorkbook();
            var hoja = workbook.Worksheets.Add("Hoja1");
            for (var col = 0; col < FenrinoSireFormatExport.Headers.Length; col++)
            {
                hoja.Cell(1, col + 1).Value = FenrinoSireFormatExport.Headers[col];
            }

            hoja.Range(1, 1, 1, FenrinoSireFormatExport.Headers.Length).Style.Font.Bold = true;
            for (var i = 0; i < filas.Count; i++)
            {
                var values = filas[i].Values;
                for (var col = 0; col < values.Length; col++)
                {
                    var celda = hoja.Cell(i + 2, col + 1);
                    // The cell format follows the runtime type of each value. Decimals become
                    // two-decimal numbers, dates get a day/month/year format, and null leaves the
                    // cell empty. Anything else goes through the text branch.
                    switch (values[col])
                    {
                        case decimal importe:
                            // Excel cells hold numbers as double, so the decimal is converted. The
                            // "0.00" format changes only how the value is displayed.
                            celda.Value = (double)importe;
                            celda.Style.NumberFormat.Format = "0.00";
                            break;
                        case DateTime fecha:
                            celda.Value = fecha;
                            celda.Style.DateFormat.Format = "dd/mm/yyyy";
                            break;
                        case null:
                            break;
                        default:
                            // Codes and numbers stay as text so their leading zeros are kept.
                            celda.Style.NumberFormat.Format = "@";
                            // Invariant conversion keeps the text the same whatever the culture of
                            // the PC.
                            celda.Value = Convert.ToString(values[col], CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }

            hoja.SheetView.FreezeRows(1);
            // Column widths are measured over at most the first 300 sheet rows, header included.
            // For example, 1,000 exported rows are sized from rows 1 to 300.
            hoja.Columns().AdjustToContents(1, Math.Min(filas.Count + 1, 300));
            workbook.SaveAs(filePath);
            return new SireMissingExportResult
            {
                Exported = filas.Count,
                FilePath = filePath,
                Message = $"{filas.Count} comprobante(s) en el formato «Sire» de FENRINO.",
            };
        }, cancellationToken);
    }

    /// <summary>Excel en el formato de importación de FENRINO (ventaAPP_MODELO o COMPRA_MODELO).</summary>
    public async Task<SireMissingExportResult> ExportMissingFenrinoAppAsync(
        SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows, string filePath, CancellationToken cancellationToken = default)
    {
        // The defaults are read asynchronously first, because the workbook job runs synchronously
        // inside Task.Run. MissingExportJob.Write builds the file and returns the result.
        var defaults = await GetFenrinoDefaultsAsync(book, perTributario, cancellationToken);
        return await Task.Run(() => new MissingExportJob(book, perTributario, rows, defaults, filePath).Write(), cancellationToken);
    }

    private sealed partial class MissingExportJob
    {
        /// <summary>
        /// These are the inputs the export job writes from; they are set once in the constructor
        /// and never changed.
        /// </summary>
        private readonly SireBook book;
        private readonly string perTributario;
        private readonly IReadOnlyList<SireComparisonRow> rows;
        private readonly FenrinoAppDefaults defaults;
        private readonly string filePath;

        internal MissingExportJob(SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows, FenrinoAppDefaults defaults, string filePath)
        {
            this.book = book;
            this.perTributario = perTributario;
            this.rows = rows;
            this.defaults = defaults;
            this.filePath = filePath;
        }
    }

    public async Task RemoveManualRowAsync(SireBook book, string perTributario, string manualId, CancellationToken cancellationToken = default)
    {
        // The period is checked before the folder is resolved, because GetPeriodFolderAsync
        // creates the folder. Without this check, an invalid value would leave a folder named
        // after it.
        if (!IsValidPeriod(perTributario))
        {
            throw new ArgumentException("Periodo no válido.", nameof(perTributario));
        }

        var folder = await GetPeriodFolderAsync(book, perTributario, cancellationToken);
        // GlosasLock serializes this read-modify-write of the manual rows with the other writers
        // that take the same lock, so concurrent edits are not lost. The file is rewritten only
        // when at least one row with that id was removed; an unknown id changes nothing.
        await GlosasLock.WaitAsync(cancellationToken);
        try
        {
            var rows = ReadManuales(folder);
            if (rows.RemoveAll(r => r.ManualId == manualId) > 0)
            {
                await WriteManualesAsync(folder, rows, cancellationToken);
            }
        }
        finally
        {
            GlosasLock.Release();
        }
    }

    /// <summary>
    /// Glosas ya declaradas en el registro del año de FENRINO: las más recientes como ejemplos y, por RUC,
    /// las últimas de cada contraparte.
    /// </summary>
    public async Task<SirePreviousGlosas> GetPreviousGlosasFromRegisterAsync(SireBook book, CancellationToken cancellationToken = default)
    {
        // A null year register is treated as empty. Blank glosas are dropped and the rest are
        // ordered newest first, with a missing document date sorting as oldest. The Take limits
        // therefore keep the most recent texts: 30 distinct examples in all and, for each trimmed
        // RUT, up to 5 distinct glosas compared case-insensitively.
        var docs = (await GetYearRegisterAsync(book, cancellationToken) ?? [])
            .Where(d => d.Glosa.Trim().Length > 0)
            .OrderByDescending(d => d.FechaDoc ?? DateTime.MinValue)
            .ToList();

        return new SirePreviousGlosas
        {
            Ejemplos = docs.Select(d => d.Glosa.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToList(),
            ByRut = docs.Where(d => d.Rut.Trim().Length > 0)
                .GroupBy(d => d.Rut.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => (IReadOnlyList<string>)g.Select(d => d.Glosa.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList(),
                    StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Copia a la carpeta «comprobantes» del periodo los XML, PDF y CDR elegidos que corresponden a un
    /// comprobante de la propuesta; los demás se cuentan como ignorados.
    /// </summary>
    public async Task<CpeImportResult> ImportCpeFilesAsync(
        SireBook book, string perTributario, IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(await GetPeriodFolderAsync(book, perTributario, cancellationToken), "comprobantes");
        Directory.CreateDirectory(folder);
        // For sales the issuer is the company itself, so keys use its own RUC. For purchases each
        // row's counterparty document number is the issuer. Only the keys of the saved proposal
        // decide which files are accepted.
        var ownRuc = (await LoadCredentialsAsync(cancellationToken)).Ruc;
        var proposal = await LoadSavedProposalAsync(book, perTributario, cancellationToken);
        var keys = proposal.Rows
            .Select(r => CpeFileName.FileKey(book == SireBook.Ventas ? ownRuc : r.NroDocIdentidad, r.TipoCp, r.Serie, r.Numero))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int read = 0, matched = 0, ignored = 0;
        // Paths that do not exist are passed over silently and are counted as neither read nor
        // ignored.
        foreach (var path in paths.Where(File.Exists))
        {
            cancellationToken.ThrowIfCancellationRequested();
            read++;
            var parsed = CpeFileName.TryParse(path);
            // A name that CpeFileName cannot parse gets a second chance only for .xml files. The
            // document number is split at the first hyphen: a value such as "f001-123" gives serie
            // "F001" and the normalized number. A file identified this way is never treated as a
            // CDR. If the read fails, the error is logged and parsed stays null, so the file is
            // counted as ignored.
            if (parsed is null && Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                // A file without the SUNAT name is identified by its own content.
                try
                {
                    var document = CpeDocumentReader.ParseDocumentFile(path);
                    var parts = document.Numero.Split('-', 2);
                    if (parts.Length == 2)
                        parsed = new CpeFileName.Parsed(document.EmisorRuc, document.TipoCodigo, parts[0].ToUpperInvariant(), SireProposalParser.NormalizeNumero(parts[1]), false);
                }
                catch (Exception ex) when (ex is System.Xml.XmlException or IOException or InvalidOperationException)
                {
                    Serilog.Log.Warning(ex, "SIRE: no se pudo leer el XML {Path}", path);
                }
            }

            var key = parsed is null ? null : CpeFileName.FileKey(parsed.RucEmisor, parsed.Tipo, parsed.Serie, parsed.Numero);
            // A file is ignored when it cannot be identified, when its key matches no proposal
            // row, or when KindOf does not classify it as XML, PDF or CDR.
            if (parsed is null || !keys.Contains(key!) || CpeFileName.KindOf(path, parsed.IsCdr) is null)
            {
                ignored++;
                continue;
            }

            // The target name is the canonical key, with "R-" in front for a CDR and the source
            // extension in lower case. The same comprobante therefore always lands on the same
            // name, and a later import of it replaces the earlier copy.
            var target = Path.Combine(folder, (parsed.IsCdr ? "R-" : string.Empty) + key + Path.GetExtension(path).ToLowerInvariant());
            File.Copy(path, target, overwrite: true);
            matched++;
        }

        // read always equals matched plus ignored, so the message adds the ignored clause only
        // when something was skipped.
        return new CpeImportResult
        {
            FilesRead = read,
            Matched = matched,
            Ignored = ignored,
            Message = $"{read} archivo(s) leídos: {matched} casados con la propuesta del periodo"
                      + (ignored > 0 ? $", {ignored} ignorados (no son de este periodo o no se reconocen)." : "."),
        };
    }
}
