using System.Text.Json;
using System.Text.Json.Serialization;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Application.Utilities.SalesImport;
using Solvedex.Persistence.Banking;
using Serilog;

namespace Solvedex.Persistence.Utilities;

/// <summary>
/// Excel de Ventas: lee el Excel (o CSV) de ventas de otro sistema como tabla cruda, carga los
/// catálogos de FENRINO del origen de ventas, genera el Excel de ventas para FENRINO y guarda las
/// plantillas de mapeo en la tabla SIS_MAPEO de la base de FENRINO.
/// </summary>
public class FenrinoSalesImportService : IFenrinoSalesImportService
{
    private const string TemplatesTable = "SIS_MAPEO";

    /// <summary>
    /// Template enums are stored by name in SIS_MAPEO.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

    private readonly IIntegrationConfigurationService _integrationService;

    public FenrinoSalesImportService(IIntegrationConfigurationService integrationService)
    {
        _integrationService = integrationService;
    }

    private async Task<Solvedex.Application.Integrations.FenrinoConnection> OpenAsync(CancellationToken cancellationToken)
        => await _integrationService.OpenFenrinoConnectionAsync(cancellationToken)
           ?? throw new InvalidOperationException("La integración con FENRINO no está habilitada (Utilitarios → Integraciones).");

    public async Task<SalesSourceTable> ReadSourceAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        var sheetName = Path.GetFileNameWithoutExtension(filePath);
        List<object?[]> grid;
        // Only .xlsx and .xlsm go through ClosedXML. .csv and .txt are decoded as text, and any
        // other extension goes to the workbook grid reader.
        if (extension is ".xlsx" or ".xlsm")
        {
            // ClosedXML keeps the cell types (dates and numbers), which the value parser reads as they are.
            using var workbook = new XLWorkbook(filePath);
            // Reads the first sheet that has a used range. First throws when every sheet is empty.
            // The sheet name replaces the file-based default.
            var sheet = workbook.Worksheets.First(s => s.RangeUsed() is not null);
            sheetName = sheet.Name;
            var used = sheet.RangeUsed()!;
            // The grid starts at the used range, so index 0 is the range's first row, not
            // necessarily sheet row 1. Blank cells become null and text is trimmed.
            grid = used.Rows().Select(row => row.Cells().Select(c => c.Value.IsBlank ? null
                : c.Value.IsDateTime ? c.Value.GetDateTime()
                : c.Value.IsNumber ? c.Value.GetNumber()
                : (object?)c.Value.ToString().Trim()).ToArray()).ToList();
        }
        else
        {
            var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
            // Trailing '\r' is dropped. The delimiter is chosen per line: ';' when the line has
            // more semicolons than commas, e.g. "a;b,c;d" splits on ';'.
            grid = extension is ".csv" or ".txt"
                ? CsvRecords(SpreadsheetStatementSupport.DecodeText(bytes, int.MaxValue))
                    .Select(l => l.TrimEnd('\r'))
                    .Select(l => l.Split(l.Count(c => c == ';') > l.Count(c => c == ',') ? ';' : ',').Select(v => (object?)v.Trim().Trim('"')).ToArray())
                    .ToList()
                : SpreadsheetStatementSupport.ReadWorkbookGrid(bytes).Select(r => r.Cast<object?>().ToArray()).ToList();
        }

        // Null and empty strings count as unfilled.
        static bool Filled(object? value) => value is not null && !(value is string s && s.Length == 0);

        // A quoted cell may hold a line break, so records are split outside quotes only.
        static List<string> CsvRecords(string text) => AttachmentReader.SplitCsvRecords(text, text.Count(c => c == ';') > text.Count(c => c == ',') ? ';' : ',');

        // The header is the first row with at least three cells filled in.
        var headerRow = grid.FindIndex(r => r.Count(Filled) >= 3);
        // When no row has three filled cells, the result has only the file and sheet names.
        if (headerRow < 0)
            return new SalesSourceTable { FileName = Path.GetFileName(filePath), SheetName = sheetName };

        var headers = new List<string>();
        foreach (var cell in grid[headerRow])
        {
            var header = Convert.ToString(cell, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            // A blank header becomes "Columna N", with N its 1-based position. Case-insensitive
            // duplicates get a suffix, e.g. Total, total → "Total", "total (2)".
            if (header.Length == 0) header = "Columna " + (headers.Count + 1);
            var unique = header;
            for (var n = 2; headers.Contains(unique, StringComparer.OrdinalIgnoreCase); n++) unique = $"{header} ({n})";
            headers.Add(unique);
        }

        var rows = new List<IReadOnlyDictionary<string, object?>>();
        var numbers = new List<int>();
        for (var r = headerRow + 1; r < grid.Count; r++)
        {
            // Rows with no filled cell are skipped. Short rows are padded with null, and cells
            // past the last header are dropped.
            if (!grid[r].Any(Filled)) continue;
            rows.Add(headers.Select((h, i) => (h, Value: i < grid[r].Length ? grid[r][i] : null))
                .ToDictionary(x => x.h, x => x.Value));
            // RowNumbers stays parallel to Rows and holds the 1-based grid index.
            numbers.Add(r + 1);
        }

        return new SalesSourceTable
        {
            FileName = Path.GetFileName(filePath),
            SheetName = sheetName,
            Headers = headers,
            Rows = rows,
            RowNumbers = numbers,
        };
    }

    public async Task<FenrinoSalesLookups> LoadLookupsAsync(string origen, CancellationToken cancellationToken = default)
    {
        // Any failure except cancellation yields an offline lookup carrying the message instead of
        // an exception.
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            var lookups = new FenrinoSalesLookups { IsConnected = true };
            var code = FenrinoWritePlanner.NormalizeOrigin(origen);

            async Task ReadAsync(string sql, Action<Func<int, object?>> row)
            {
                await using var command = connection.CreateCommand(sql);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    row(reader.GetValue);
            }

            static string T(object? value) => FenrinoBatchWriterService.Text(value);

            await ReadAsync("SELECT RUT, RS, TIPO FROM mdh_pc", v =>
            {
                // Only parties with TIPO "2" are kept. A repeated RUT keeps the last name read.
                if (T(v(2)) == "2") lookups.PartyNames[T(v(0))] = T(v(1));
            });
            await ReadAsync("SELECT CUENTA FROM mdh_plan", v => lookups.Accounts.Add(T(v(0))));
            await ReadAsync("SELECT TD FROM mdh_td", v => lookups.DocumentTypes.Add(T(v(0))));
            await ReadAsync("SELECT FECHA, TV FROM mdh_tc", v =>
            {
                // Rates are keyed by date without time. Rows without a date are ignored, and a
                // later row for the same date overwrites the earlier one.
                if (v(0) is DateTime date) lookups.ExchangeRates[date.Date] = FenrinoBatchWriterService.Dec(v(1));
            });
            await ReadAsync("SELECT T, MESV, VOU, DOC, NUMERO FROM mdh_vou", v =>
            {
                // Origins are compared after the same normalization as the requested one. The
                // month must parse to 1–12, and the highest VOU per month wins, truncated to int.
                if (FenrinoWritePlanner.NormalizeOrigin(T(v(0))) != code) return;
                if (int.TryParse(T(v(1)), out var month) && month is >= 1 and <= 12)
                    lookups.LastVoucherByMonth[month] = Math.Max(lookups.LastVoucherByMonth.GetValueOrDefault(month), (int)FenrinoBatchWriterService.Dec(v(2)));
                // Vouchers without NUMERO are not registered as existing documents.
                if (T(v(4)).Length > 0)
                    lookups.ExistingDocuments.Add(FenrinoSalesLookups.DocumentKey(T(v(3)), T(v(4))));
            });

            // Counter numbers merge with the voucher table by maximum, e.g. table 15 and counter
            // 18 for the same month give 18.
            if ((await FenrinoBatchWriterService.ReadCountersAsync(connection, null, cancellationToken)).TryGetValue(code, out var counter))
            {
                foreach (var (mes, number) in counter.Numbers)
                {
                    if (int.TryParse(mes, out var month) && month is >= 1 and <= 12)
                        lookups.LastVoucherByMonth[month] = Math.Max(lookups.LastVoucherByMonth.GetValueOrDefault(month), number);
                }
            }

            return lookups;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warning(exception, "Excel de Ventas: no se pudieron leer los catálogos de FENRINO");
            return FenrinoSalesLookups.Offline("No se pudo leer FENRINO: " + exception.Message);
        }
    }

    public Task ExportAsync(IReadOnlyList<ConvertedSale> sales, string filePath, CancellationToken cancellationToken = default)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Ventas");
        // This order must match the values array below position by position (28 columns).
        string[] headers =
        [
            "T", "VOU", "FECHA", "DOC", "NUMERO", "RUT", "RS", "TDOCI", "MONEDA", "TC", "FECHAV", "EXPORTACION", "GRAVADA",
            "INAFECTA", "EXONERADA", "ISC", "IGV", "OTROS TRIBUTOS", "ICBPER", "TOTAL", "GLOSA", "CUENTA INGRESO", "CUENTA IGV",
            "CUENTA POR COBRAR", "CC", "RTDOC", "RNUMERO", "RFECHA"
        ];
        for (var c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];
        var r = 2;
        foreach (var s in sales)
        {
            // Missing dates become blank cells.
            XLCellValue[] values =
            [
                s.Origen, s.VoucherNumber, s.Fecha is { } f ? f : Blank.Value, s.TipoDoc, s.Numero, s.Ruc, s.RazonSocial,
                s.TipoDocIdentidad, s.Moneda, s.TipoCambio, s.FechaVencimiento is { } v ? v : Blank.Value, s.Exportacion,
                s.Gravada, s.Inafecta, s.Exonerada, s.Isc, s.Igv, s.OtrosTributos, s.ImpuestoBolsa, s.Total, s.Glosa,
                s.CuentaIngreso, s.CuentaIgv, s.CuentaPorCobrar, s.CentroCosto, s.RefTipoDoc, s.RefNumero,
                s.RefFecha is { } rf ? rf : Blank.Value
            ];
            for (var c = 0; c < values.Length; c++) sheet.Cell(r, c + 1).Value = values[c];
            r++;
        }

        sheet.Row(1).Style.Font.Bold = true;
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<SalesImportTemplate>> ListTemplatesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var templates = new List<SalesImportTemplate>();
        foreach (var (name, definition) in await FenrinoSisTable.ListAsync(connection, TemplatesTable, cancellationToken))
        {
            try
            {
                // A null result is skipped and unreadable JSON is logged and skipped. The stored
                // name replaces any name in the JSON.
                if (JsonSerializer.Deserialize<SalesImportTemplate>(definition, JsonOptions) is { } template)
                {
                    template.Name = name;
                    templates.Add(template);
                }
            }
            catch (JsonException exception)
            {
                Log.Warning(exception, "Excel de Ventas: la plantilla {Name} no se pudo leer", name);
            }
        }

        return templates;
    }

    public async Task SaveTemplateAsync(SalesImportTemplate template, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // The trimmed name is the row key. The JSON keeps the untrimmed name, which
        // ListTemplatesAsync replaces with the key.
        await FenrinoSisTable.SaveAsync(connection, TemplatesTable, template.Name.Trim(),
            JsonSerializer.Serialize(template, JsonOptions), cancellationToken);
    }

    public async Task DeleteTemplateAsync(string templateName, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await FenrinoSisTable.DeleteAsync(connection, TemplatesTable, templateName.Trim(), cancellationToken);
    }
}
