/*
 * Reads a journal ledger, either a pipe-separated text file or a workbook, into a grid of cells.
 * It finds its columns by header words, or by fixed position when no header row is found, and
 * turns each usable row into a PleDiarioLine while recording why other rows were skipped.
 * LoadLookupsAsync queries the FENRINO database for accounts, document types, party names,
 * exchange rates and the highest voucher number per origin and month; on any failure other than
 * cancellation it returns an offline result instead. ExportAsync writes converted vouchers to a
 * three-sheet workbook. Templates live in a per-company JSON list that SaveTemplateAsync reads in
 * full and then rewrites.
 */
using System.Globalization;
using System.Text.Json;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Application.Utilities.VouImport;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Banking;
using Serilog;

namespace Solvedex.Persistence.Utilities;

/// <summary>
/// Excel VOU → FENRINO: lee el Libro Diario (tabla 5.1 del PLE, en Excel con cabeceras o en el
/// .txt del PLE, separado por «|»), carga los catálogos de FENRINO con que se valida y numera,
/// genera el Excel en el formato de FENRINO y guarda las plantillas de orígenes.
/// </summary>
public class FenrinoVouImportService : IFenrinoVouImportService
{
    /// <summary>Columnas del PLE 5.1, en su orden oficial (así viene el .txt y un Excel sin cabeceras).</summary>
    private static readonly string[] Fields =
    [
        "PERIODO", "CUO", "CORRELATIVO", "CUENTA", "UNIDAD", "CENTRO", "MONEDA", "TIPO IDENTIDAD", "NUMERO IDENTIDAD",
        "TIPO COMPROBANTE", "SERIE", "NUMERO", "FECHA CONTABLE", "VENCIMIENTO", "EMISION", "GLOSA", "GLOSA REFERENCIAL",
        "DEBE", "HABER"
    ];

    /// <summary>Palabras de la cabecera de cada columna, de la más a la menos precisa.</summary>
    private static readonly (string Field, string[] Words)[] HeaderWords =
    [
        ("GLOSA REFERENCIAL", ["GLOSA REFERENCIAL"]),
        ("TIPO IDENTIDAD", ["TIPO DE DOCUMENTO DE IDENTIDAD", "TIPO DOC IDENTIDAD", "TIPO DOC. IDENTIDAD", "TDOCI"]),
        ("NUMERO IDENTIDAD", ["NUMERO DE DOCUMENTO DE IDENTIDAD", "DOCUMENTO DE IDENTIDAD", "RUC", "DNI"]),
        ("TIPO COMPROBANTE", ["TIPO DE COMPROBANTE", "TIPO COMPROBANTE", "TIPO DOC"]),
        ("VENCIMIENTO", ["VENCIMIENTO"]),
        ("EMISION", ["EMISION", "FECHA DE LA OPERACION", "FECHA DOC"]),
        ("FECHA CONTABLE", ["FECHA CONTABLE", "FECHA"]),
        ("CORRELATIVO", ["CORRELATIVO", "SECUENCIA"]),
        ("CENTRO", ["CENTRO DE COSTO", "CENTRO COSTO"]),
        ("UNIDAD", ["UNIDAD DE OPERACION"]),
        ("PERIODO", ["PERIODO"]),
        ("CUO", ["CUO"]),
        ("CUENTA", ["CUENTA"]),
        ("MONEDA", ["MONEDA"]),
        ("SERIE", ["SERIE"]),
        ("NUMERO", ["NUMERO DEL COMPROBANTE", "NUMERO"]),
        ("GLOSA", ["GLOSA"]),
        ("DEBE", ["DEBE"]),
        ("HABER", ["HABER"]),
    ];

    /// <summary>
    /// Shared by template reading and writing; indented output keeps the JSON file readable by
    /// hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IIntegrationConfigurationService _integrationService;
    private readonly ICompanyContext _companyContext;

    public FenrinoVouImportService(
        IIntegrationConfigurationService integrationService,
        ICompanyContext companyContext)
    {
        _integrationService = integrationService;
        _companyContext = companyContext;
    }

    /// <summary>
    /// Recomputed on every access, so the file always follows the current CompanyId of the company
    /// context and each company gets its own folder.
    /// </summary>
    private string TemplatesPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Solvedex", "plantillas", _companyContext.CompanyId.ToString("N"), "vou-import.json");

    public async Task<PleDiarioSource> ReadSourceAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // The whole file is loaded into memory. Text lines have a trailing carriage return trimmed
        // so that CRLF and LF files give the same cells; any extension other than .txt is read as
        // a workbook.
        var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
        var grid = string.Equals(Path.GetExtension(filePath), ".txt", StringComparison.OrdinalIgnoreCase)
            ? SpreadsheetStatementSupport.DecodeText(bytes, int.MaxValue)
                .Split('\n').Select(l => l.TrimEnd('\r').Split('|')).ToList()
            : SpreadsheetStatementSupport.ReadWorkbookGrid(bytes);

        // With a header row the columns are found by name; without one, in the order of the PLE.
        var headerRow = -1;
        var columns = new Dictionary<string, int>(StringComparer.Ordinal);
        // The search stops at the first qualifying row; rows above it are not read as data.
        for (var r = 0; r < grid.Count && headerRow < 0; r++)
        {
            var names = grid[r].Select(SpreadsheetStatementSupport.NormalizeHeader).ToList();
            // A row counts as the header only if, after normalization, one cell is exactly CUO and
            // others contain DEBE and HABER.
            if (!names.Any(n => n == "CUO") || !names.Any(n => n.Contains("DEBE")) || !names.Any(n => n.Contains("HABER")))
                continue;
            headerRow = r;
            foreach (var (field, words) in HeaderWords)
            {
                // Exact matches are tried before substring matches, and a column already claimed
                // by an earlier field is passed over, so the order of HeaderWords decides
                // conflicts. Example: headers GLOSA at 15 and GLOSA REFERENCIAL at 16 give GLOSA
                // REFERENCIAL 16, then GLOSA 15. If only GLOSA REFERENCIAL exists, GLOSA finds no
                // exact match and its substring match is taken, so GLOSA stays unmapped.
                var index = words.Select(w => names.FindIndex(n => n == w))
                    .Concat(words.Select(w => names.FindIndex(n => n.Contains(w, StringComparison.Ordinal))))
                    .FirstOrDefault(i => i >= 0 && !columns.ContainsValue(i), -1);
                if (index >= 0) columns[field] = index;
            }
        }

        if (headerRow < 0)
        {
            // Without a header row, columns follow the order in Fields starting at column 0, and
            // every row from the first one is treated as data.
            for (var i = 0; i < Fields.Length; i++) columns[Fields[i]] = i;
        }
        else if (!new[] { "CUO", "CUENTA", "DEBE", "HABER" }.All(columns.ContainsKey))
        {
            // With a header row, only these four fields are required; any other unmapped field
            // reads as empty text.
            throw new InvalidOperationException(
                "El archivo no tiene las columnas CUO, cuenta, debe y haber del Libro Diario (PLE 5.1).");
        }

        // Returns trimmed text. It gives an empty string when the field is unmapped or the row is
        // shorter than the mapped index, which is common in ragged text lines.
        string Cell(string[] cells, string field)
            => columns.TryGetValue(field, out var index) && index < cells.Length ? (cells[index] ?? string.Empty).Trim() : string.Empty;

        var lines = new List<PleDiarioLine>();
        var skipped = new List<string>();
        for (var r = headerRow + 1; r < grid.Count; r++)
        {
            var cells = grid[r];
            // Fully blank rows are dropped silently, without a message in the skipped list.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            var cuo = Cell(cells, "CUO");
            var debe = SpreadsheetStatementSupport.ParseAmount(Cell(cells, "DEBE"));
            var haber = SpreadsheetStatementSupport.ParseAmount(Cell(cells, "HABER"));
            // A row needs a CUO, an account and at least one parsable amount. The reason uses the
            // 1-based row number, so grid index 4 is reported as row 5. A missing amount later
            // becomes 0.
            if (cuo.Length == 0 || Cell(cells, "CUENTA").Length == 0 || (debe is null && haber is null))
            {
                skipped.Add($"fila {r + 1}: sin CUO, cuenta o importes.");
                continue;
            }

            lines.Add(new PleDiarioLine
            {
                SourceRow = r + 1,
                Periodo = Cell(cells, "PERIODO"),
                Cuo = cuo,
                Secuencia = Cell(cells, "CORRELATIVO"),
                Cuenta = Cell(cells, "CUENTA"),
                CentroCosto = Cell(cells, "CENTRO"),
                MonedaOrigen = Cell(cells, "MONEDA").ToUpperInvariant(),
                TipoDocIdentidad = Cell(cells, "TIPO IDENTIDAD"),
                NumeroDocIdentidad = Cell(cells, "NUMERO IDENTIDAD"),
                TipoComprobante = Cell(cells, "TIPO COMPROBANTE"),
                Serie = Cell(cells, "SERIE"),
                Numero = Cell(cells, "NUMERO"),
                FechaContable = SpreadsheetStatementSupport.ParseDate(Cell(cells, "FECHA CONTABLE")),
                FechaVencimiento = SpreadsheetStatementSupport.ParseDate(Cell(cells, "VENCIMIENTO")),
                FechaEmision = SpreadsheetStatementSupport.ParseDate(Cell(cells, "EMISION")),
                Glosa = Cell(cells, "GLOSA"),
                GlosaReferencial = Cell(cells, "GLOSA REFERENCIAL"),
                Debe = debe ?? 0m,
                Haber = haber ?? 0m,
            });
        }

        // Only the first six characters of Periodo are used, with the first four as year and the
        // next two as month. For example 20240100 becomes 202401 and is shown as 01/2024. Shorter
        // values are ignored, and the result is distinct and sorted.
        var periods = lines.Select(l => l.Periodo).Where(p => p.Length >= 6).Select(p => p[..6]).Distinct().OrderBy(p => p).ToList();
        var source = new PleDiarioSource
        {
            FileName = Path.GetFileName(filePath),
            CompanyName = headerRow > 0
                ? SpreadsheetStatementSupport.TextBefore(grid, headerRow).Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? string.Empty
                : string.Empty,
            PeriodLabel = string.Join(", ", periods.Select(p => p[4..6] + "/" + p[..4])),
        };
        source.Lines.AddRange(lines);
        source.SkippedRows.AddRange(skipped);
        return source;
    }

    public async Task<FenrinoVouLookups> LoadLookupsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A null connection means the integration is switched off, which is reported as
            // offline rather than as an error.
            await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null)
                return FenrinoVouLookups.Offline("La integración con FENRINO no está habilitada (Utilitarios → Integraciones).");

            var lookups = new FenrinoVouLookups { IsConnected = true };
            // Passes each row's first column and, when the query returns a second one, that value
            // too; single-column queries receive null.
            async Task ReadAsync(string sql, Action<object, object?> row)
            {
                await using var command = connection.CreateCommand(sql);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    row(reader.GetValue(0), reader.FieldCount > 1 ? reader.GetValue(1) : null);
            }

            await ReadAsync("SELECT CUENTA FROM mdh_plan", (c, _) => lookups.Accounts.Add(FenrinoBatchWriterService.Text(c)));
            await ReadAsync("SELECT TD FROM mdh_td", (c, _) => lookups.DocumentTypes.Add(FenrinoBatchWriterService.Text(c)));
            await ReadAsync("SELECT RUT, RS FROM mdh_pc", (r, n) => lookups.PartyNames[FenrinoBatchWriterService.Text(r)] = FenrinoBatchWriterService.Text(n));
            // Rows whose date is not a DateTime are ignored. The key is the date part, so a later
            // row for the same day overwrites an earlier one.
            await ReadAsync("SELECT FECHA, TV FROM mdh_tc", (f, tv) =>
            {
                if (f is DateTime date) lookups.ExchangeRates[date.Date] = FenrinoBatchWriterService.Dec(tv);
            });

            // The numbering continues after the highest voucher of each origin and month (the key's
            // second part is the month), counting the counters FENRINO keeps in mdh_to.
            var vouchers = new List<(object T, object Mes, object Vou)>();
            // All voucher rows are buffered and the reader is disposed before the numbering is
            // computed.
            await using (var command = connection.CreateCommand("SELECT T, MESV, VOU FROM mdh_vou"))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                    vouchers.Add((reader.GetValue(0), reader.GetValue(1), reader.GetValue(2)));
            }

            foreach (var (t, mes, vou) in vouchers)
            {
                var key = (FenrinoWritePlanner.NormalizeOrigin(FenrinoBatchWriterService.Text(t)), FenrinoBatchWriterService.Text(mes));
                // Keeps the highest number per normalized origin and month; a new key starts from
                // 0. Example: vouchers 3, 7 and 5 in one origin and month leave 7. The cast to int
                // drops any fraction.
                lookups.LastVoucher[key] = Math.Max(lookups.LastVoucher.GetValueOrDefault(key), (int)FenrinoBatchWriterService.Dec(vou));
            }

            // Counter entries set each origin's name and can only raise a month's number. Example:
            // a table maximum of 7 with a counter of 9 gives 9, while a counter of 4 leaves 7.
            foreach (var (origen, counter) in await FenrinoBatchWriterService.ReadCountersAsync(connection, null, cancellationToken))
            {
                lookups.Origins[origen] = counter.Name;
                foreach (var (mes, number) in counter.Numbers)
                    lookups.LastVoucher[(origen, mes)] = Math.Max(lookups.LastVoucher.GetValueOrDefault((origen, mes)), number);
            }

            return lookups;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warning(exception, "Excel VOU: no se pudieron leer los catálogos de FENRINO");
            return FenrinoVouLookups.Offline("No se pudo leer FENRINO: " + exception.Message);
        }
    }

    public Task ExportAsync(IReadOnlyList<ConvertedVoucher> vouchers, string filePath, CancellationToken cancellationToken = default)
    {
        // The workbook is built synchronously and saved before the completed task is returned.
        using var workbook = new XLWorkbook();

        // Writes the headers to row 1 and the data from row 2. Null becomes a blank cell, dates
        // and numbers stay typed, and any other value is written as invariant-culture text.
        void Sheet(string name, string[] headers, IEnumerable<object?[]> rows)
        {
            var sheet = workbook.Worksheets.Add(name);
            for (var c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];
            var r = 2;
            foreach (var row in rows)
            {
                for (var c = 0; c < row.Length; c++)
                {
                    sheet.Cell(r, c + 1).Value = row[c] switch
                    {
                        null => Blank.Value,
                        DateTime date => date,
                        decimal number => number,
                        int number => number,
                        var value => Convert.ToString(value, CultureInfo.InvariantCulture),
                    };
                }

                r++;
            }

            sheet.Row(1).Style.Font.Bold = true;
            sheet.Columns().AdjustToContents();
        }

        // One annex per RUC, compared case-insensitively, taking the name and identity type of its
        // first line; lines with an empty RUC are left out.
        var parties = vouchers.SelectMany(v => v.Lines).Where(l => l.Ruc.Length > 0)
            .GroupBy(l => l.Ruc, StringComparer.OrdinalIgnoreCase).Select(g => g.First());
        Sheet("Anexos", ["RUT", "RS", "TDOCI"],
            parties.Select(l => new object?[] { l.Ruc, l.RazonSocial, l.TipoDocIdentidad }));
        Sheet("Cabecera", ["T", "MESV", "VOU", "FECHA", "GLOSA", "CUO"],
            vouchers.Select(v => new object?[] { v.Origen, v.Mes, v.VoucherNumber, v.Fecha, v.Glosa, v.Cuo }));
        // The 17 fixed headers are followed by ten names from ColumnName(0..9). Each row appends
        // the line's Netos after its 17 fixed values, so the Netos count decides how many of those
        // columns are filled.
        Sheet("Detalle",
            ["T", "MESV", "VOU", "CUENTA", "DEBE", "HABER", "MONEDA", "TC", "DOC", "NUMERO", "RUT", "CC", "FECHAD", "FECHAV", "GLOSA", "TL", "IGV",
             .. Enumerable.Range(0, 10).Select(FenrinoWritePlanner.ColumnName)],
            vouchers.SelectMany(v => v.Lines.Select(l => new object?[]
            {
                v.Origen, v.Mes, v.VoucherNumber, l.Cuenta, l.Debe, l.Haber, l.Moneda, l.TipoCambio, l.Doc, l.Numero, l.Ruc,
                l.CentroCosto, l.FechaDoc, l.FechaVencimiento, l.Glosa, l.Libro, l.Igv,
            }.Concat(l.Netos.Cast<object?>()).ToArray())));
        workbook.SaveAs(filePath);
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<VouImportTemplate>> ListTemplatesAsync(CancellationToken cancellationToken = default)
    {
        // A missing file, or JSON that deserializes to null, gives an empty list.
        if (!File.Exists(TemplatesPath)) return [];
        await using var stream = File.OpenRead(TemplatesPath);
        return await JsonSerializer.DeserializeAsync<List<VouImportTemplate>>(stream, JsonOptions, cancellationToken) ?? [];
    }

    /// <summary>La plantilla guardada queda primera: es la que la pantalla toma al abrir.</summary>
    public async Task SaveTemplateAsync(VouImportTemplate template, CancellationToken cancellationToken = default)
    {
        // Any template with the same name, compared case-insensitively, is replaced and the new
        // one is put first. Example: saving b over [A, B] gives [b, A].
        var templates = (await ListTemplatesAsync(cancellationToken))
            .Where(t => !string.Equals(t.Name, template.Name, StringComparison.OrdinalIgnoreCase))
            .Prepend(template)
            .ToList();
        // The per-company folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(TemplatesPath)!);
        await File.WriteAllTextAsync(TemplatesPath, JsonSerializer.Serialize(templates, JsonOptions), cancellationToken);
    }
}
