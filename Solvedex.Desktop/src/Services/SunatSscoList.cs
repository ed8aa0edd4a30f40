using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Solvedex.Desktop.Networking;
using Serilog;

namespace Solvedex.Desktop.Services;

/// <summary>
/// The SUNAT list of contributors with no operational capacity ("Sujetos sin capacidad
/// operativa"): RUCs whose invoices do not give the buyer input VAT credit nor support
/// cost or expense. It is a public Excel file, downloaded into a local copy that is
/// refreshed when older than 24 hours.
/// The parser is not tied to exact cell positions: it looks for the document column (an
/// 8-12 digit string) and the name column (a long text one), so the column order
/// SUNAT uses cannot break it.
/// </summary>
public static class SunatSscoList
{
    public const string SourceUrl = "https://www.sunat.gob.pe/padronesnotificaciones/ssco/sujesincapacidadOperativa.xlsx";

    public const string PageUrl = "https://www.sunat.gob.pe/padronesnotificaciones/sujeSinCapacidadOperativa.html";

    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Only one caller at a time checks, downloads and parses. Others wait and then reuse the
    /// cached result.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static IReadOnlyDictionary<string, SscoEntry>? _entries;

    private static DateTime _loadedFileTime;

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Solvedex", "SUNAT", "ssco");

    private static string FilePath => Path.Combine(Folder, "sujesincapacidadOperativa.xlsx");

    /// <summary>When the local copy of the list was downloaded (file timestamp), if any.</summary>
    public static DateTime? DownloadedAt =>
        File.Exists(FilePath) ? File.GetLastWriteTime(FilePath) : null;

    /// <summary>
    /// The document numbers in the list, keyed by document number. Refreshes the file when
    /// it is missing or older than 24 hours, serialized so concurrent callers share one
    /// download. Returns null only when there is nothing at all to read (offline and no
    /// local copy).
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, SscoEntry>?> GetAsync(
        CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // With no local copy the age is infinite, which forces a download attempt.
            var age = DownloadedAt is { } d ? DateTime.Now - d : TimeSpan.MaxValue;
            if (age > MaxAge)
            {
                await DownloadAsync(cancellationToken);
            }

            if (!File.Exists(FilePath))
            {
                return null;
            }

            // A refresh replaces the file, so the cache is rebuilt only when it changed.
            var fileTime = File.GetLastWriteTimeUtc(FilePath);
            // The UTC write time identifies the loaded file. A replaced file has a new time, so it
            // is parsed again.
            if (_entries is not null && fileTime == _loadedFileTime)
            {
                return _entries;
            }

            // Parsing a large workbook runs off the caller's thread, so a UI thread stays
            // responsive.
            var parsed = await Task.Run(() => Parse(FilePath), cancellationToken);
            _entries = parsed;
            _loadedFileTime = fileTime;
            Log.Information(
                "SUNAT SSCO: {Count} contribuyentes en la relación (copia del {Date:dd/MM/yyyy HH:mm})",
                parsed.Count, File.GetLastWriteTime(FilePath));
            return parsed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "SUNAT SSCO: no se pudo leer la relación de sujetos sin capacidad operativa");
            // On any failure the last parsed list is returned, which is null if nothing was ever
            // parsed.
            return _entries;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Builds the warning to show when any of these parties (11-digit RUC) is in the SUNAT
    /// list, or null when the list is unavailable or none is listed.
    /// <paramref name="paying"/> adds that the payment does not change that.
    /// </summary>
    public static async Task<string?> WarningForAsync(
        IEnumerable<(string Document, string Name)> parties,
        bool paying)
    {
        var list = await GetAsync();
        if (list is null)
        {
            return null;
        }

        var hits = parties
            .Select(p => (Doc: new string((p.Document ?? string.Empty).Where(char.IsDigit).ToArray()),
                          Name: (p.Name ?? string.Empty).Trim()))
            .Where(p => p.Doc.Length == 11 && list.ContainsKey(p.Doc))
            .GroupBy(p => p.Doc)
            .Select(g => g.First())
            .ToList();
        if (hits.Count is 0)
        {
            return null;
        }

        var lines = string.Join(Environment.NewLine, hits.Select(h =>
        {
            var entry = list[h.Doc];
            // The name on the document takes precedence. The list's name fills in only when the
            // party's name is blank.
            var name = h.Name.Length > 0 ? h.Name : entry.Name;
            return $"• {h.Doc} {name}" + (entry.Detail.Length > 0 ? $" ({entry.Detail})" : string.Empty);
        }));
        return $"⚠ ATENCIÓN: SUNAT tiene en la lista de Sujetos sin Capacidad Operativa a:{Environment.NewLine}{lines}{Environment.NewLine}{Environment.NewLine}" +
               "Sus comprobantes no dan derecho a crédito fiscal ni sustentan costo o gasto" +
               (paying ? " (el pago no cambia eso)." : ".");
    }

    /// <summary>Downloads the workbook into the local folder.</summary>
    private static async Task DownloadAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var http = new HttpClient(Ipv4FirstHttpHandler.Create())
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Solvedex");
            var bytes = await http.GetByteArrayAsync(SourceUrl, cancellationToken);
            // A XLSX is a ZIP: the PK header rejects an HTML error page saved as .xlsx.
            if (bytes.Length < 100 || bytes[0] != (byte)'P' || bytes[1] != (byte)'K')
            {
                Log.Warning(
                    "SUNAT SSCO: la descarga no es un Excel ({Bytes} bytes); se usa la copia anterior",
                    bytes.Length);
                return;
            }

            Directory.CreateDirectory(Folder);
            // Writing to a temporary file and then moving it means a failed or partial write never
            // replaces the previous good copy.
            var temp = FilePath + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes, cancellationToken);
            File.Move(temp, FilePath, overwrite: true);
            Log.Information("SUNAT SSCO: relación descargada ({Bytes:N0} bytes)", bytes.Length);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed download is only logged. GetAsync then falls back to whatever file already
            // exists.
            Log.Warning(ex, "SUNAT SSCO: no se pudo descargar la relación; se usa la copia anterior si hay");
        }
    }

    /// <summary>
    /// Finds, per sheet, the document column (8-12 digit string) and the name column (long
    /// text with letters); the rest of the row is the detail shown next to the document.
    /// Not tied to exact cell positions, so it survives SUNAT adding or moving columns.
    /// </summary>
    private static IReadOnlyDictionary<string, SscoEntry> Parse(string path)
    {
        using var workbook = new XLWorkbook(path);
        var result = new Dictionary<string, SscoEntry>(StringComparer.Ordinal);
        foreach (var ws in workbook.Worksheets)
        {
            var rows = ws.RowsUsed()
                .Select(r => r.Cells(1, Math.Max(1, ws.LastColumnUsed()?.ColumnNumber() ?? 1)).Select(Text).ToArray())
                .ToList();
            if (rows.Count is 0)
            {
                continue;
            }

            // Rows can still differ in length, which is why each access below checks c against the
            // row length.
            var maxCol = rows.Max(r => r.Length);

            // The columns are identified from the data, not from header captions that
            // SUNAT may rename: the one whose cells are documents (8-12 digits) and the
            // one whose cells are names (longer than 8, with letters).
            int docCol = -1, nameCol = -1, docHits = 0, nameHits = 0;
            for (var c = 0; c < maxCol; c++)
            {
                var d = rows.Count(r => c < r.Length && IsDocument(r[c]));
                var n = rows.Count(r => c < r.Length && r[c].Length > 8 && !IsDocument(r[c]) && r[c].Any(char.IsLetter));
                // The comparison is strict, so on a tie the leftmost column is kept.
                if (d > docHits) { docHits = d; docCol = c; }
                if (n > nameHits) { nameHits = n; nameCol = c; }
            }

            // A sheet with no document-like cells, such as a notes sheet, adds nothing.
            if (docCol < 0 || docHits < 1)
            {
                continue;
            }

            // The caption row names the extra columns in the detail.
            var header = rows.FirstOrDefault(r => r.Any(v => v.Contains("RUC", StringComparison.OrdinalIgnoreCase)
                                                             || v.Contains("DOCUMENTO", StringComparison.OrdinalIgnoreCase)));

            foreach (var row in rows)
            {
                // Only rows whose document cell holds 8 to 12 digits are entries. Caption, title
                // and footer rows drop out here.
                if (docCol >= row.Length || !IsDocument(row[docCol]))
                {
                    continue;
                }

                var doc = row[docCol].Trim();
                var name = nameCol >= 0 && nameCol < row.Length ? row[nameCol] : string.Empty;
                var detail = string.Join(" · ", row
                    .Select((v, i) => (Value: v, Index: i))
                    .Where(x => x.Index != docCol && x.Index != nameCol && x.Value.Length > 0
                                && (x.Value.Length > 4 || !x.Value.All(char.IsDigit)))
                    .Select(x => header is not null && x.Index < header.Length
                                 && header[x.Index].Length > 0 && !IsDocument(header[x.Index])
                        ? $"{header[x.Index]}: {x.Value}"
                        : x.Value));
                // When a document repeats, in the same sheet or a later one, the first occurrence
                // wins and later ones are ignored.
                result.TryAdd(doc, new SscoEntry(doc, name, detail));
            }
        }

        return result;
    }

    /// <summary>True when the cell text is a document number (8-12 digits, no spaces).</summary>
    private static bool IsDocument(string text) =>
        text.Length is >= 8 and <= 12 && text.All(char.IsDigit);

    private static string Text(IXLCell cell)
    {
        try
        {
            var v = cell.Value;
            if (v.IsNumber)
            {
                var n = v.GetNumber();
                // A RUC stored as a number would otherwise print in exponent form, for example
                // 2.0123456789E+10. Whole values under 1e15 fit a long exactly, so 20123456789.0
                // becomes "20123456789" and can match IsDocument.
                return n == Math.Floor(n) && Math.Abs(n) < 1e15
                    ? ((long)n).ToString(CultureInfo.InvariantCulture)
                    : n.ToString(CultureInfo.InvariantCulture);
            }

            if (v.IsDateTime)
            {
                return v.GetDateTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            }

            return cell.GetFormattedString(null).Trim();
        }
        catch
        {
            // A cell that cannot be read counts as empty, so one bad cell does not abort the
            // parse.
            return string.Empty;
        }
    }
}
