/*
 * Builds the comparison spreadsheet for a SIRE book and manages the small JSON files kept beside
 * each tax period: per-voucher glosas, column-move rules and manually entered vouchers. Readers of
 * these files treat a missing file as empty, and on JSON, IO or access errors they log a warning
 * and return an empty collection. Writers merge with what is on disk, write a ".tmp" sibling and
 * then move it over the target. Column-move rules are read and written under ColumnMoveRulesLock,
 * and manual rows under GlosasLock, so read-merge-write sequences of these methods do not
 * interleave.
 */
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;

namespace Solvedex.Persistence.Sunat;

public partial class SunatSireService : ISunatSireService
{
    /// <summary>Defaults contables de Fenrino para el mes tributario del periodo indicado.</summary>
    public async Task<FenrinoAppDefaults> GetFenrinoDefaultsAsync(
        SireBook book, string perTributario, CancellationToken cancellationToken = default)
    {
        // Validation comes first, so the slice below only runs on periods that IsValidPeriod
        // accepts.
        if (!IsValidPeriod(perTributario))
        {
            throw new ArgumentException("Periodo no válido.", nameof(perTributario));
        }

        // Passes only the month, taken from the characters at positions 4 and 5; for example
        // "202403" gives "03".
        return await LoadFenrinoAppDefaultsAsync(book, perTributario[4..6], cancellationToken);
    }

    // ---------------------------------------------------------------------
    // Helpers locales
    // ---------------------------------------------------------------------

    private static void SetText(IXLCell cell, string? value)
    {
        // The "@" format makes Excel keep the value as text, so codes with leading zeros are not
        // turned into numbers.
        cell.Value = value ?? string.Empty;
        cell.Style.NumberFormat.Format = "@";
    }

    private static void SetDate(IXLCell cell, DateTime? value)
    {
        // A null date leaves the cell untouched, neither cleared nor formatted.
        if (!value.HasValue)
        {
            return;
        }
        cell.Value = value.Value;
        cell.Style.DateFormat.Format = "dd/mm/yyyy";
    }

    /// <summary>Excel de comparación SUNAT vs. FENRINO.</summary>
    public Task ExportComparisonAsync(
        SireBook book, string perTributario, IReadOnlyList<SireComparisonRow> rows,
        string filePath, CancellationToken cancellationToken = default)
    {
        // The synchronous workbook work runs on the thread pool; the token only stops the work if
        // it is cancelled before the delegate starts.
        return Task.Run(() =>
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add(book == SireBook.Ventas ? "SIRE Ventas" : "SIRE Compras");

            // Column positions below are hard-coded to match this order (1 = "Estado" … 28 =
            // "Observaciones"), so adding or moving a header means renumbering the cell writes
            // too.
            string[] headers =
            [
                "Estado", "Tipo", "Serie", "Número", "RUC/DNI", "Razón social",
                "Fecha emisión", "Moneda",
                "Total SUNAT", "Total FENRINO", "Diferencia", "IGV SUNAT", "IGV FENRINO",
                "Voucher FENRINO", "CAR SUNAT", "XML", "PDF", "CDR", "Detalle",
                "Base SUNAT", "Base FENRINO", "Dif. IGV", "T.C. SUNAT", "T.C. FENRINO",
                "N.º en FENRINO", "Mes FENRINO", "Doc. referencia", "Observaciones",
            ];
            for (var i = 0; i < headers.Length; i++)
            {
                sheet.Cell(1, i + 1).Value = headers[i];
            }

            var header = sheet.Range(1, 1, 1, headers.Length);
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#14807A");
            header.Style.Font.FontColor = XLColor.White;

            // Row 1 holds the headers, so data starts at row 2, and after the loop row is one past
            // the last written row.
            var row = 2;
            foreach (var item in rows)
            {
                sheet.Cell(row, 1).Value = item.StatusText;
                sheet.Cell(row, 2).Value = item.TipoCp;
                sheet.Cell(row, 3).Value = item.Serie;
                sheet.Cell(row, 4).Value = item.Numero;
                sheet.Cell(row, 5).Value = item.DocumentoContraparte;
                sheet.Cell(row, 6).Value = item.RazonSocial;
                // Missing dates leave the cell blank instead of writing a default date.
                if (item.FechaEmision is { } emision)
                {
                    sheet.Cell(row, 7).Value = emision;
                    sheet.Cell(row, 7).Style.DateFormat.Format = "dd/mm/yyyy";
                }

                sheet.Cell(row, 8).Value = item.Moneda;
                SetAmount(sheet.Cell(row, 9), item.TotalSunat);
                SetAmount(sheet.Cell(row, 10), item.TotalFenrino);
                SetAmount(sheet.Cell(row, 11), item.DiferenciaTotal);
                SetAmount(sheet.Cell(row, 12), item.IgvSunat);
                SetAmount(sheet.Cell(row, 13), item.IgvFenrino);
                sheet.Cell(row, 14).Value = item.VoucherFenrino;
                sheet.Cell(row, 15).Value = item.Car;
                sheet.Cell(row, 16).Value = item.HasXml ? "Sí" : "";
                sheet.Cell(row, 17).Value = item.HasPdf ? "Sí" : "";
                sheet.Cell(row, 18).Value = item.HasCdr ? "Sí" : "";
                sheet.Cell(row, 19).Value = item.Detalle;
                SetAmount(sheet.Cell(row, 20), item.BaseSunat);
                SetAmount(sheet.Cell(row, 21), item.BaseFenrino);
                SetAmount(sheet.Cell(row, 22), item.DiferenciaIgv);
                // Exchange rates get three decimals rather than the two used for amounts, and a
                // null rate leaves the cell blank.
                if (item.TipoCambioSunat is { } tcSunat)
                {
                    sheet.Cell(row, 23).Value = (double)tcSunat;
                    sheet.Cell(row, 23).Style.NumberFormat.Format = "0.000";
                }
                if (item.TipoCambioFenrino is { } tcFenrino)
                {
                    sheet.Cell(row, 24).Value = (double)tcFenrino;
                    sheet.Cell(row, 24).Style.NumberFormat.Format = "0.000";
                }
                sheet.Cell(row, 25).Value = item.NumeroFenrino;
                sheet.Cell(row, 26).Value = item.MesFenrino;
                sheet.Cell(row, 27).Value = item.RefDocumento;
                sheet.Cell(row, 28).Value = item.ObservacionesText;
                row++;
            }

            // With no rows, row - 1 is 1, so the filter still covers the header row alone.
            sheet.Range(1, 1, Math.Max(1, row - 1), headers.Length).SetAutoFilter();
            sheet.SheetView.FreezeRows(1);
            // Column widths are fitted only to rows 1 through min(row, 300); with 1,000 data rows,
            // only the header and the first 299 data rows are measured.
            sheet.Columns().AdjustToContents(1, Math.Min(row, 300));
            // These caps only shrink columns: a fitted width of 80 in column 6 becomes 45, while
            // 30 stays 30.
            sheet.Column(6).Width = Math.Min(sheet.Column(6).Width, 45);
            sheet.Column(19).Width = Math.Min(sheet.Column(19).Width, 70);
            sheet.Column(28).Width = Math.Min(sheet.Column(28).Width, 70);

            workbook.SaveAs(filePath);
        }, cancellationToken);
    }

    private static void SetAmount(IXLCell cell, decimal? value)
    {
        if (!value.HasValue)
        {
            return;
        }
        // The decimal is converted to double for the cell, and the format shows thousands
        // separators and two decimals.
        cell.Value = (double)value.Value;
        cell.Style.NumberFormat.Format = "#,##0.00";
    }

    // ---------------------------------------------------------------------
    // Glosas (SIRE) — memoria por comprobante
    // ---------------------------------------------------------------------

    private static Dictionary<string, SireGlosaEntry> ReadGlosas(string folder)
    {
        // Glosas live per period folder, keyed by voucher key with ordinal, case-sensitive
        // comparison.
        var path = Path.Combine(folder, GlosasFileName);
        if (!File.Exists(path))
        {
            return new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal);
        }

        try
        {
            // A file containing JSON null deserializes to null and yields an empty dictionary.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, SireGlosaEntry>>(File.ReadAllText(path, Encoding.UTF8));
            var normalized = new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal);
            if (loaded is null)
            {
                return normalized;
            }

            // Primero las claves ya canónicas (gana si hubiera colisión), luego las legadas.
            foreach (var (key, value) in loaded)
            {
                if (string.Equals(SireComparer.NormalizeStoredKey(key), key, StringComparison.Ordinal))
                {
                    normalized[key] = value;
                }
            }

            // Legacy keys are mapped to their canonical form with TryAdd, so an entry already
            // stored under the canonical key is kept, and among several legacy keys with the same
            // canonical form the first one enumerated wins.
            foreach (var (key, value) in loaded)
            {
                var canonical = SireComparer.NormalizeStoredKey(key);

                if (!string.Equals(canonical, key, StringComparison.Ordinal))
                {
                    normalized.TryAdd(canonical, value);
                }
            }

            return normalized;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudo leer {Path}", path);
            return new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Overwrites the glosa and chosen-value properties of each row that has a stored entry; rows
    /// without one only fall back to the FENRINO glosa.
    /// </summary>
    private static void AttachGlosas(IEnumerable<SireComparisonRow> rows, string folder, bool ventas)
    {
        var glosas = ReadGlosas(folder);
        foreach (var row in rows)
        {
            // An empty key never matches, so such rows always take the fallback path.
            if (row.Key.Length == 0 || !glosas.TryGetValue(row.Key, out var entry))
            {
                // Sin glosa en memoria: se toma la de FENRINO si la fila aún no tiene una.
                if (row.Glosa.Length == 0 && row.GlosaFenrino.Length > 0)
                {
                    row.Glosa = row.GlosaFenrino;
                    row.GlosaOrigen = "FENRINO";
                }

                continue;
            }
            // A stored entry replaces whatever glosa the row had, including one from FENRINO.
            row.Glosa = entry.Glosa ?? string.Empty;
            row.GlosaOrigen = entry.Origen ?? string.Empty;
            row.CuentaElegida = string.IsNullOrWhiteSpace(entry.Cuenta) ? null : entry.Cuenta.Trim();
            // A stored "-" becomes an empty string while a blank value becomes null, so callers
            // can tell an explicit "none" from no choice at all; the budget below follows the same
            // rule.
            row.CentroCostoElegido = string.IsNullOrWhiteSpace(entry.CentroCosto) ? null
                : entry.CentroCosto.Trim() == "-" ? string.Empty : entry.CentroCosto.Trim();
            row.PresupuestoElegido = string.IsNullOrWhiteSpace(entry.Presupuesto) ? null
                : entry.Presupuesto.Trim() == "-" ? string.Empty : entry.Presupuesto.Trim();
            row.PorItems = entry.PorItems == true;
            row.ItemsElegidos = entry.Items is { Count: > 0 } it ? it : null;
            // Only a positive exchange rate is kept; zero, negative or missing gives null.
            row.TipoCambioElegido = (entry.TipoCambio is > 0m) ? entry.TipoCambio : null;

            // Elecciones propias del SIRE: se aplican sin importar de dónde vino el comprobante.
            row.Excluido = entry.Excluido == true;
            row.TipoBienElegido = string.IsNullOrWhiteSpace(entry.TipoBien) ? null : entry.TipoBien.Trim();

            // An explicit move list wins; otherwise the older NoGravado flag is turned into the
            // book's default moves, and with neither the row gets no moves.
            var movimientos = entry.Movimientos
                ?? (entry.NoGravado == true ? SireColumnMoves.Default(ventas) : null);
            // The flag is reset before moves are applied, so a row without moves ends up with it
            // false.
            row.NoGravadoElegido = false;
            if (movimientos is not null)
            {
                row.SetMovimientos(movimientos, ventas);
            }

            // A cash payment is attached only when its Grupo is non-empty.
            row.PagoCaja = entry.PagoCaja is { Grupo.Length: > 0 } pagoCaja ? pagoCaja : null;
        }
    }

    private async Task<string> ColumnMoveRulesPathAsync(SireBook book, string perTributario, CancellationToken cancellationToken)
    {
        var periodFolder = await GetPeriodFolderAsync(book, perTributario, cancellationToken);

        // Las reglas se comparten entre periodos: el archivo vive tres niveles por encima de la
        // carpeta del periodo (o en ella misma si no hay tantos niveles).
        return Path.Combine(
            Directory.GetParent(periodFolder)?.Parent?.Parent?.FullName ?? periodFolder,
            $"movimientos_columnas_{book.FolderName()}.json");
    }

    private static Dictionary<string, List<SireColumnMove>> ReadColumnMoveRules(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                // Keys are document numbers compared case-insensitively, so lookups ignore letter
                // case.
                return new(StringComparer.OrdinalIgnoreCase);
            }

            var rules = JsonSerializer.Deserialize<Dictionary<string, List<SireColumnMove>>>(File.ReadAllText(path));
            // The deserialized dictionary is rebuilt with the case-insensitive comparer, because
            // deserialization alone does not apply it.
            return rules is null ? new(StringComparer.OrdinalIgnoreCase) : new(rules, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudo leer {Path}", path);
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<SireColumnMove>>> LoadColumnMoveRulesAsync(
        SireBook book, string perTributario, CancellationToken cancellationToken = default)
    {
        var path = await ColumnMoveRulesPathAsync(book, perTributario, cancellationToken);

        await ColumnMoveRulesLock.WaitAsync(cancellationToken);
        try
        {
            // Returns a fresh copy typed as read-only lists, built while the lock is held so a
            // concurrent save is not half-read.
            return ReadColumnMoveRules(path).ToDictionary(kv => kv.Key, kv => (IReadOnlyList<SireColumnMove>)kv.Value, StringComparer.OrdinalIgnoreCase);
        }
        finally
        {
            ColumnMoveRulesLock.Release();
        }
    }

    public async Task SaveColumnMoveRulesAsync(
        SireBook book, string perTributario, IReadOnlyDictionary<string, IReadOnlyList<SireColumnMove>> rules, CancellationToken cancellationToken = default)
    {
        // An empty request leaves the file untouched, so there is no way to clear all rules with
        // one empty call.
        if (rules.Count == 0)
        {
            return;
        }

        var path = await ColumnMoveRulesPathAsync(book, perTributario, cancellationToken);

        await ColumnMoveRulesLock.WaitAsync(cancellationToken);
        try
        {
            // The current file is re-read inside the lock so changes saved by another caller since
            // loading are not lost.
            var rulesData = ReadColumnMoveRules(path);

            // Fusión por clave: las demás reglas se conservan.
            // Una lista vacía o nula elimina la regla.
            foreach (var (nroDoc, rule) in rules)
            {
                // Keys are trimmed before use, so " 123 " and "123" update the same rule, and
                // blank keys are ignored.
                if (nroDoc.Trim().Length == 0)
                {
                    continue;
                }

                if (rule is { Count: > 0 })
                {
                    // The list is copied so later changes to the caller's list do not alter the
                    // saved data.
                    rulesData[nroDoc.Trim()] = [.. rule];
                }
                else
                {
                    rulesData.Remove(nroDoc.Trim());
                }
            }

            // Writing to a temporary file and moving it over the target means a failed write
            // leaves the previous rules file as it was.
            var temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(rulesData, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, cancellationToken);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            ColumnMoveRulesLock.Release();
        }
    }

    // ---------------------------------------------------------------------
    // Análisis — comprobantes ingresados manualmente (override "Manual")
    // ---------------------------------------------------------------------

    private static List<SireProposalRow> ReadManuales(string folder)
    {
        var path = Path.Combine(folder, ManualesFileName);
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            // Manual is forced true on every loaded row because it is not taken on trust from the
            // file.
            var list = JsonSerializer.Deserialize<List<SireProposalRow>>(File.ReadAllText(path, Encoding.UTF8)) ?? [];
            foreach (var row in list)
            {
                row.Manual = true;
            }

            // Se descartan las filas sin id.
            return list.Where(r => (r.ManualId ?? string.Empty).Length > 0).ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudo leer {Path}", path);
            return [];
        }
    }

    /// <summary>
    /// Replaces the whole file with the given list; callers hold GlosasLock around the
    /// read-modify-write.
    /// </summary>
    private static async Task WriteManualesAsync(string folder, List<SireProposalRow> rows, CancellationToken cancellationToken)
    {
        var path = Path.Combine(folder, ManualesFileName);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(
            temp,
            JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8,
            cancellationToken);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Clave para evitar duplicar el mismo comprobante ingresado dos veces.</summary>
    private static string ManualMatchKey(SireProposalRow r) =>
        $"{r.TipoCp.Trim().TrimStart('0')}|{r.Serie.Trim().ToUpperInvariant()}|{r.Numero.Trim().TrimStart('0')}|{r.NroDocIdentidad.Trim()}";

    public async Task<IReadOnlyList<SireProposalRow>> GetManualRowsAsync(
        SireBook book, string perTributario, CancellationToken cancellationToken = default)
    {
        // An invalid period yields an empty list instead of an exception, unlike the save path.
        if (!IsValidPeriod(perTributario))
        {
            return [];
        }

        var folder = await GetPeriodFolderAsync(book, perTributario, cancellationToken);
        return ReadManuales(folder);
    }

    public async Task SaveManualRowAsync(
        SireBook book, string perTributario, SireProposalRow row, CancellationToken cancellationToken = default)
    {
        if (!IsValidPeriod(perTributario))
        {
            throw new ArgumentException("Periodo no válido.", nameof(perTributario));
        }

        if (row.ManualId.Length == 0)
        {
            // A new row gets a 32-character hexadecimal id without hyphens, which later saves use
            // to recognise it as the same row.
            row.ManualId = Guid.NewGuid().ToString("N");
        }

        row.Manual = true;
        // An existing period on the row is kept, even if it differs from perTributario.
        if (row.Periodo.Length == 0)
        {
            row.Periodo = perTributario;
        }

        var folder = await GetPeriodFolderAsync(book, perTributario, cancellationToken);
        await GlosasLock.WaitAsync(cancellationToken);
        try
        {
            var rows = ReadManuales(folder);
            var key = ManualMatchKey(row);
            // The row's own id is excluded, so re-saving an edited row does not clash with its
            // stored copy, while a different row with the same match key is rejected.
            if (rows.Any(r => r.ManualId != row.ManualId && ManualMatchKey(r) == key))
            {
                throw new InvalidOperationException(
                    $"Ya agregaste {row.TipoCp} {row.Serie}-{row.Numero} de {row.NroDocIdentidad} en este periodo.");
            }

            // Remove then add means an edited row moves to the end of the list.
            rows.RemoveAll(r => r.ManualId == row.ManualId); // editar = reemplazar
            rows.Add(row);
            await WriteManualesAsync(folder, rows, cancellationToken);
        }
        finally
        {
            GlosasLock.Release();
        }
    }
}
