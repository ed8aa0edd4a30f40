using System.Globalization;
using System.IO;
using System.Text.Json;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Interfaces;
using Serilog;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Bandeja de detracciones del Registro Sunat: los depósitos que lista SUNAT frente a
/// la constancia de detracción que FENRINO tiene registrada (<c>mdh_vou.SNUMERO</c> de
/// la línea detraída).
/// </summary>
public class SunatDetraccionesService : ISunatDetraccionesService
{
    /// <summary>
    /// Review only flags documents with no constancy, in soles, and a total strictly above this
    /// amount. A total of exactly 700 is not flagged.
    /// </summary>
    private const decimal ReviewThreshold = DetraccionCompraBuilder.MontoMinimo;

    private readonly IIntegrationConfigurationService _integrationService;
    private readonly ISunatSireService _sireService;
    private readonly ICompanyContext _companyContext;

    /// <summary>Archivo de la respuesta SUNAT guardada dentro de la carpeta del mes.</summary>
    private const string SunatFileName = "sunat_detracciones.json";

    public SunatDetraccionesService(
        IIntegrationConfigurationService integrationService,
        ISunatSireService sireService,
        ICompanyContext companyContext)
    {
        _integrationService = integrationService;
        _sireService = sireService;
        _companyContext = companyContext;
    }

    /// <summary>
    /// Voucher de FENRINO con la línea detraída de compra o venta, más el IGV
    /// (<c>mdh_vou</c>). El número del documento se desarma en serie y correlativo a
    /// partir de <c>NUMERO</c>.
    /// </summary>
    public async Task<DetraccionListResult> ReadFenrinoAsync(
        SireBook book,
        string perTributario,
        CancellationToken cancellationToken = default)
    {
        // The period must be six characters, year then month, as in "202403". Anything else is
        // rejected before FENRINO is opened.
        if (perTributario.Length != 6)
        {
            return new DetraccionListResult { Succeeded = false, Message = "Periodo no válido." };
        }

        try
        {
            await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null)
            {
                return new DetraccionListResult
                {
                    Succeeded = false,
                    FenrinoAvailable = false,
                    Message = "La integración con FENRINO no está habilitada (Utilitarios → Integraciones).",
                };
            }

            // Takes the last two characters as the month, e.g. "202403" gives "03". Rows are
            // matched on MESV only, so the year plays no part in the query.
            var mesv = perTributario[4..];

            // Toda la línea origen del mes: una sola query, se cruza en memoria.
            var rows = new List<Line>();
            // The whole month is loaded once. Grouping and matching are then done in memory, with
            // no query per document.
            await using (var command = connection.CreateCommand(
                $"SELECT * FROM mdh_vou WHERE MESV = {connection.Param(0)}", mesv))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                // Ordinals throws if TL, DOC or NUMERO is missing. The outer catch turns that into
                // Succeeded = false with FenrinoAvailable = true.
                var ordinals = new Ordinals(reader);
                while (await reader.ReadAsync(cancellationToken))
                {
                    rows.Add(ordinals.Read(reader));
                }
            }

            // Razón social por RUT desde mdh_pc; si no se puede leer, la lista sale igual sin ella.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A failure here is only logged. Rows then carry an empty RazonSocial.
            try
            {
                await using var command = connection.CreateCommand("SELECT RUT, RS FROM mdh_pc");
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var rut = Str(reader, 0);
                    // RUTs that are empty after trimming are skipped. If a RUT repeats, the last
                    // RS read wins.
                    if (rut.Length > 0)
                    {
                        names[rut] = Str(reader, 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Detracciones: no se pudieron leer las razones sociales de mdh_pc");
            }

            var tl = book.FenrinoTl();
            // Any book other than SalesRegistry uses the 42/43/46 total accounts. Only
            // SalesRegistry uses 12/13.
            var totalPrefixes = book != SireBook.SalesRegistry ? new[] { "42", "43", "46" } : new[] { "12", "13" };

            // Los vouchers donde el documento lleva la línea detraída (saldo de tipo tl
            // con DOC + NUMERO) son los que salen en la bandeja.
            var byVoucher = rows.GroupBy(l => (l.T, l.Vou)).ToDictionary(g => g.Key, g => g.ToList());
            var records = new List<FenrinoDetraccionDoc>();
            foreach (var group in rows
                         .Where(l => string.Equals(l.Tl, tl, StringComparison.OrdinalIgnoreCase) && l.Numero.Length > 0)
                         .GroupBy(l => (l.T, l.Vou, l.Doc, l.Numero, l.Rut)))
            {
                // Un documento puede venir en varias líneas detraídas: manda la de mayor importe.
                var main = group.OrderByDescending(l => Math.Abs(l.Igv) + Math.Abs(l.NetoSum)).First();
                // Takes every line of the same voucher with the same DOC and NUMERO. If the
                // voucher is somehow not indexed, it falls back to the group's own lines.
                var lines = byVoucher.TryGetValue((main.T, main.Vou), out var own)
                    ? own.Where(l => string.Equals(l.Numero, main.Numero, StringComparison.OrdinalIgnoreCase)
                                      && string.Equals(l.Doc, main.Doc, StringComparison.OrdinalIgnoreCase)).ToList()
                    : group.ToList();

                // Total del documento: sus líneas en las cuentas de total del libro, o la
                // bruta de la detraída (NETO + IGV).
                var total = lines.Where(l => totalPrefixes.Any(p => l.Cuenta.StartsWith(p, StringComparison.Ordinal)))
                    .Sum(l => Math.Abs(l.Debe - l.Haber));
                // No line fell in a total account, so the gross of the main line is used instead.
                // For example, NETO 1000 and IGV 180 gives a total of 1180.
                if (total == 0m)
                {
                    total = Math.Abs(main.NetoSum) + Math.Abs(main.Igv);
                }

                // Constancia: la primera línea del documento con SNUMERO distinto de ceros.
                var constancyLine = lines.FirstOrDefault(l => l.SNumero.Length > 0 && l.SNumero.Trim('0').Length > 0);
                var constancy = constancyLine?.SNumero ?? string.Empty;
                // SFECHA hasta 1970 no es una fecha de constancia: se ignora.
                DateTime? constancyDate = constancyLine?.SFecha is { Year: > 1970 } d ? d : null;

                // Soles: MONEDA en blanco o S.
                var soles = main.Moneda is "" or "S";

                records.Add(new FenrinoDetraccionDoc
                {
                    Mesv = main.Mesv,
                    Origen = main.T,
                    Voucher = main.Vou,
                    TipoDoc = main.Doc,
                    Serie = SireComparer.SplitFenrinoNumero(main.Numero).Serie,
                    Numero = SireComparer.SplitFenrinoNumero(main.Numero).Numero,
                    NumeroRaw = main.Numero,
                    Rut = main.Rut,
                    RazonSocial = names.TryGetValue(main.Rut, out var name) ? name : string.Empty,
                    FechaDoc = main.FechaDoc,
                    Moneda = main.Moneda,
                    Total = total,
                    Igv = main.Igv,
                    TipoCambio = main.Tc,
                    Constancia = constancy,
                    FechaConstancia = constancyDate,
                    // Revisar = sin constancia, > S/ 700 y en soles.
                    NeedsReview = constancy.Length == 0 && soles && total > ReviewThreshold,
                });
            }

            // Documents without a date sort after all dated ones. Ties are broken by origin, then
            // voucher.
            records = records.OrderBy(r => r.FechaDoc ?? DateTime.MaxValue).ThenBy(r => r.Origen).ThenBy(r => r.Voucher).ToList();
            var withConstancy = records.Count(r => r.HasConstancia);
            var review = records.Count(r => r.NeedsReview);
            // Every book other than PurchaseRegistry is named "ventas" in messages.
            var bookName = book == SireBook.PurchaseRegistry ? "compras" : "ventas";
            return new DetraccionListResult
            {
                Succeeded = true,
                FenrinoAvailable = true,
                Rows = records,
                Message = records.Count == 0
                    ? $"FENRINO no tiene {bookName} registradas en el mes {mesv}."
                    : $"FENRINO: {records.Count} {bookName} del mes, {withConstancy} con constancia de detracción y "
                      + $"{review} sin constancia por más de S/ 700 (para revisar).",
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Detracciones: no se pudo leer FENRINO");
            return new DetraccionListResult
            {
                Succeeded = false,
                FenrinoAvailable = true,
                Message = $"No se pudo leer FENRINO: {ex.Message}",
            };
        }
    }

    /// <summary>Línea detraída de FENRINO ya leída y decodificada.</summary>
    private sealed class Line
    {
        /// <summary>
        /// All text fields default to empty, so a column missing from the table reads as "" rather
        /// than null.
        /// </summary>
        public string Mesv = string.Empty, T = string.Empty, Vou = string.Empty, Cuenta = string.Empty;
        public string Moneda = string.Empty, Doc = string.Empty, Numero = string.Empty, Rut = string.Empty;
        public string Tl = string.Empty, SNumero = string.Empty;
        public decimal Debe, Haber, Igv, NetoSum, Tc;
        public DateTime? FechaDoc, SFecha;
    }

    /// <summary>
    /// Columnas localizadas por nombre en el reader. Las columnas <c>NETO*</c> se suman: la
    /// detraída puede venir partida en tramos del neto.
    /// </summary>
    private sealed class Ordinals
    {
        private readonly int _mesv, _t, _vou, _cuenta, _debe, _haber, _moneda, _doc, _numero, _rut;
        private readonly int _fechad, _tl, _igv, _snumero, _sfecha, _tc;
        private readonly int[] _netos;

        public Ordinals(System.Data.Common.DbDataReader reader)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // TryAdd keeps the first column when a name repeats, ignoring case.
                map.TryAdd(reader.GetName(i), i);
            }

            int Index(string name) => map.TryGetValue(name, out var i) ? i : -1;

            _mesv = Index("MESV");
            _t = Index("T");
            _vou = Index("VOU");
            _cuenta = Index("CUENTA");
            _debe = Index("DEBE");
            _haber = Index("HABER");
            _moneda = Index("MONEDA");
            _doc = Index("DOC");
            _numero = Index("NUMERO");
            _rut = Index("RUT");
            _fechad = Index("FECHAD");
            _tl = Index("TL");
            _igv = Index("IGV");
            _snumero = Index("SNUMERO");
            _sfecha = Index("SFECHA");
            _tc = Index("TC");
            // Every column whose name starts with NETO, including NETO itself, is added into
            // NetoSum. For example, NETO1 600 and NETO2 400 give 1000.
            _netos = map.Where(kv => kv.Key.StartsWith("NETO", StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Value).ToArray();
            // These three columns are needed to pick out detraída lines and group them. Without
            // them the read fails as a whole.
            if (_tl < 0 || _numero < 0 || _doc < 0)
            {
                throw new InvalidOperationException("La tabla mdh_vou de FENRINO no tiene las columnas TL, DOC y NUMERO.");
            }
            // A missing SNUMERO is allowed: Str returns "" for ordinal -1, so every document looks
            // unconstanced.
            if (_snumero < 0)
            {
                // Sin SNUMERO no hay constancias: las detracciones se verían todas sin constancia.
                Log.Warning("Detracciones: mdh_vou no tiene la columna SNUMERO; no se verán constancias");
            }
        }

        public Line Read(System.Data.Common.DbDataReader r) => new()
        {
            Mesv = Str(r, _mesv),
            T = Str(r, _t),
            Vou = Str(r, _vou),
            Cuenta = Str(r, _cuenta),
            Debe = Dec(r, _debe),
            Haber = Dec(r, _haber),
            Moneda = Str(r, _moneda).ToUpperInvariant(),
            Doc = Str(r, _doc),
            Numero = Str(r, _numero),
            Rut = Str(r, _rut),
            FechaDoc = Date(r, _fechad),
            Tl = Str(r, _tl).ToUpperInvariant(),
            Igv = Dec(r, _igv),
            NetoSum = _netos.Sum(i => Dec(r, i)),
            SNumero = Str(r, _snumero),
            SFecha = Date(r, _sfecha),
            Tc = Dec(r, _tc),
        };
    }

    /// <summary>
    /// A missing column (ordinal -1) or a DB null yields "". Values are trimmed, so padded CHAR
    /// columns compare equal.
    /// </summary>
    private static string Str(System.Data.Common.DbDataReader reader, int ordinal) =>
        ordinal < 0 || reader.IsDBNull(ordinal)
            ? string.Empty
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    /// <summary>
    /// A missing, null or unparseable amount becomes 0 without logging. Such a row can then fall
    /// below the review threshold or trigger the NETO+IGV fallback.
    /// </summary>
    private static decimal Dec(System.Data.Common.DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return 0m;
        var raw = reader.GetValue(ordinal);
        try
        {
            return raw is string s ? SireProposalParser.ParseAmount(s) : Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return 0m;
        }
    }

    private static DateTime? Date(System.Data.Common.DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal))
        {
            return null;
        }
        // La fecha llega como DateTime o como cadena; se normaliza al día.
        var raw = reader.GetValue(ordinal);
        // Any time part is dropped, so comparisons and export work on whole days.
        if (raw is DateTime d)
        {
            return d.Date;
        }
        return SireProposalParser.ParseDate(Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty);
    }

    /// <summary>
    /// Carpeta donde vive todo lo de detracciones de la empresa: la respuesta de SUNAT de
    /// cada mes y las capturas del portal. Se deriva del RUC del SOL;
    /// sin RUC, del id de la empresa.
    /// </summary>
    public async Task<string> GetBaseFolderAsync(CancellationToken cancellationToken = default)
    {
        var credentials = await _sireService.GetCredentialsAsync(cancellationToken);
        // An 11-character RUC names the folder. Otherwise the company id is used in "N" format (32
        // hex digits, no dashes), so a company without a RUC still gets its own folder.
        var folder = credentials.Ruc.Length == 11 ? credentials.Ruc : _companyContext.CompanyId.ToString("N");
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Solvedex", "SUNAT", folder, "detracciones");
        // CreateDirectory does nothing if the folder exists, so callers can rely on the path being
        // present.
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Carpeta nueva dentro de <c>registro/</c> donde se guarda la captura de cada
    /// consulta al portal.
    /// </summary>
    public async Task<string> CreateCaptureFolderAsync(CancellationToken cancellationToken = default)
    {
        var basePath = Path.Combine(await GetBaseFolderAsync(cancellationToken), "registro");
        // The folder is named from local time to the second. Two captures in the same second share
        // one folder.
        var folder = Path.Combine(basePath, DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        // Pruning runs after the new folder is created.
        SolCaptureCleanup.Prune(basePath);
        return folder;
    }

    /// <inheritdoc />
    public async Task<SunatOperationResult> SaveSunatResponseAsync(
        string perTributario, int status, string text, CancellationToken cancellationToken = default)
    {
        // A negative status means no HTTP answer was received, and text carries the failure
        // description instead of a body.
        if (status != 200)
        {
            return SunatOperationResult.Fail(
                status < 0 ? $"SUNAT: {text}" : $"SUNAT respondió HTTP {status}.");
        }

        // Lo guardado debe poder leerse de vuelta: si no, queda una carpeta sin respuesta.
        SunatDetraccionParser.ParseResult parsed;
        try
        {
            parsed = SunatDetraccionParser.Parse(text);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // La respuesta no reconocida se guarda aparte para poder diagnosticarla.
            var errorFolder = await PeriodFolderAsync(perTributario, cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(errorFolder, "sunat_detracciones.error.txt"), text, cancellationToken);
            return SunatOperationResult.Fail(
                "SUNAT devolvió una respuesta que Solvedex no reconoce (se guardó en la carpeta del mes).");
        }

        var folder = await PeriodFolderAsync(perTributario, cancellationToken);
        // When no query type succeeded, the text goes only to the error file. An earlier good
        // sunat_detracciones.json for the month stays untouched.
        if (parsed.OkCount == 0)
        {
            await File.WriteAllTextAsync(Path.Combine(folder, "sunat_detracciones.error.txt"), text, cancellationToken);
            return SunatOperationResult.Fail("SUNAT no devolvió la consulta: " + string.Join("; ", parsed.Errors));
        }

        // This overwrites the previous response of the month. Its write time is later shown as the
        // download time in CompareAsync.
        await File.WriteAllTextAsync(Path.Combine(folder, SunatFileName), text, cancellationToken);
        // For example, "202403" prints as "03/2024".
        var message = parsed.Rows.Count == 0
            ? $"SUNAT no tiene pagos de detracciones para el periodo {perTributario[4..]}/{perTributario[..4]}."
            : $"SUNAT: {parsed.Rows.Count} depósitos de detracción del periodo.";
        if (parsed.Errors.Count > 0)
        {
            // Consulta parcial: el error de uno o más tipos se dice en el mismo mensaje.
            message += " No se pudo consultar: " + string.Join("; ", parsed.Errors) + ".";
        }
        return SunatOperationResult.Ok(message);
    }

    /// <inheritdoc />
    public async Task<DetraccionListResult> CompareAsync(
        SireBook book,
        string perTributario,
        CancellationToken cancellationToken = default)
    {
        var fenrino = await ReadFenrinoAsync(book, perTributario, cancellationToken);
        // The period is checked after the FENRINO read, so a bad period returns that read's
        // "Periodo no válido." result.
        if (perTributario.Length != 6)
        {
            return fenrino;
        }

        var folder = await PeriodFolderAsync(perTributario, cancellationToken);
        var file = Path.Combine(folder, SunatFileName);
        // Succeeded and availability are passed through from FENRINO. The download hint is added
        // only when FENRINO itself was read.
        if (!File.Exists(file))
        {
            // Sin respuesta guardada todavía, la lista de FENRINO sale igual, con un mensaje
            // accionable en vez de la consulta fallida.
            return new DetraccionListResult
            {
                Succeeded = fenrino.Succeeded,
                FenrinoAvailable = fenrino.FenrinoAvailable,
                Rows = fenrino.Rows,
                Message = fenrino.Message + (fenrino.Succeeded ? " Aún no se bajó este mes de SUNAT: pulsa «Descargar de SUNAT»." : string.Empty),
            };
        }

        IReadOnlyList<SunatDetraccion> sunat;
        try
        {
            sunat = SunatDetraccionParser.Parse(await File.ReadAllTextAsync(file, cancellationToken)).Rows;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Detracciones: no se pudo leer {File}", file);
            // An unreadable saved file degrades to the plain FENRINO list without SunatLoaded.
            return fenrino;
        }

        // The file's last write time stands in for the download moment, in local time.
        var downloadedAt = File.GetLastWriteTime(file);
        var credentials = await _sireService.GetCredentialsAsync(cancellationToken);
        var rows = DetraccionComparer.Compare(
            book,
            fenrino.Rows,
            sunat,
            credentials.Ruc,
            await ReadCompanyNameAsync(cancellationToken));

        int Count(DetraccionMatchStatus status) => rows.Count(r => r.Status == status);

        var bookName = book == SireBook.PurchaseRegistry ? "compras" : "ventas";
        var message = $"SUNAT: {sunat.Count} depósitos del periodo (bajados el {downloadedAt:dd/MM/yyyy HH:mm}). "
                      + $"En {bookName}: coinciden {Count(DetraccionMatchStatus.Ok)}, con diferencia {Count(DetraccionMatchStatus.Mismatch)}, "
                      + $"faltan en FENRINO {Count(DetraccionMatchStatus.MissingInFenrino)} y no están en SUNAT {Count(DetraccionMatchStatus.MissingInSunat)}.";
        // A FENRINO failure message is put first, so it shows even when SUNAT rows were compared.
        if (!fenrino.Succeeded)
        {
            message = fenrino.Message + " " + message;
        }

        return new DetraccionListResult
        {
            Succeeded = fenrino.Succeeded,
            FenrinoAvailable = fenrino.FenrinoAvailable,
            SunatLoaded = true,
            Rows = rows,
            Message = message,
        };
    }

    /// <summary>Depósitos de detracción que aparecen en el portal SUNAT para el mes.</summary>
    public async Task<IReadOnlyList<FenrinoDetraccionDoc>> ReadSunatDepositsAsync(
        SireBook book,
        string perTributario,
        CancellationToken cancellationToken = default)
    {
        // Any failure here yields an empty list, never an exception.
        if (perTributario.Length != 6)
        {
            return [];
        }

        var folder = await PeriodFolderAsync(perTributario, cancellationToken);
        var file = Path.Combine(folder, SunatFileName);
        if (!File.Exists(file))
        {
            return [];
        }

        try
        {
            var json = await File.ReadAllTextAsync(file, cancellationToken);
            var sunat = SunatDetraccionParser.Parse(json).Rows;
            var credentials = await _sireService.GetCredentialsAsync(cancellationToken);
            var companyName = await ReadCompanyNameAsync(cancellationToken);
            // With an empty FENRINO side, the compare yields the SUNAT deposits alone.
            return DetraccionComparer.Compare(
                book,
                [],
                sunat,
                credentials.Ruc,
                companyName);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Detracciones: no se pudo leer {File}", file);
            return [];
        }
    }

    /// <summary>Razón social fiscal FENRINO (mdh_var.VAR30).</summary>
    private async Task<string> ReadCompanyNameAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null)
            {
                return string.Empty;
            }

            await using var command = connection.CreateCommand("SELECT * FROM mdh_var");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var ordinal = -1;
            // The last column named VAR30 wins if the name repeats.
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), "VAR30", StringComparison.OrdinalIgnoreCase))
                {
                    ordinal = i;
                }
            }

            // Only the first row of mdh_var is read. A missing column or an empty table gives "".
            if (ordinal < 0 || !await reader.ReadAsync(cancellationToken))
            {
                return string.Empty;
            }

            return Str(reader, ordinal);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Detracciones: no se pudo leer la razón social de mdh_var");
            return string.Empty;
        }
    }

    /// <summary>Carpeta de la empresa donde se guarda la respuesta SUNAT de cada mes.</summary>
    private async Task<string> PeriodFolderAsync(string perTributario, CancellationToken cancellationToken)
    {
        // The folder is named with the period string exactly as passed in, e.g.
        // ".../detracciones/202403".
        var folder = Path.Combine(await GetBaseFolderAsync(cancellationToken), perTributario);
        Directory.CreateDirectory(folder);
        return folder;
    }

    public Task ExportAsync(
        SireBook book,
        string perTributario,
        IReadOnlyList<FenrinoDetraccionDoc> rows,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(book == SireBook.PurchaseRegistry ? "Detracciones compras" : "Detracciones ventas");
        // The column order here must match the cell indexes written below. The fifth header
        // depends on the book.
        string[] headers = ["Voucher", "Tipo", "Serie-Número", "Fecha doc.", book == SireBook.PurchaseRegistry ? "RUC proveedor" : "RUC cliente", "Razón social", "Mon.", "Total", "IGV", "Constancia", "Fecha constancia", "Observación", "Estado SUNAT", "Constancia SUNAT", "Fecha pago SUNAT", "Monto depósito SUNAT", "Detalle"];
        for (var i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
        }
        ws.Row(1).Style.Font.Bold = true;

        var r = 2;
        foreach (var row in rows)
        {
            ws.Cell(r, 1).Value = row.VoucherDisplay;
            ws.Cell(r, 2).Value = row.TipoDoc;
            ws.Cell(r, 3).Value = row.DocumentoDisplay;
            // Null dates and amounts leave their cells blank, never zero or a default date.
            if (row.FechaDoc is { } fd)
            {
                ws.Cell(r, 4).Value = fd;
                ws.Cell(r, 4).Style.DateFormat.Format = "dd/mm/yyyy";
            }
            ws.Cell(r, 5).Value = row.Rut;
            ws.Cell(r, 6).Value = row.RazonSocial;
            ws.Cell(r, 7).Value = row.Moneda;
            // Amounts are written as double because the cell value takes a numeric type. The
            // format shows two decimals.
            ws.Cell(r, 8).Value = (double)row.Total;
            ws.Cell(r, 8).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(r, 9).Value = (double)row.Igv;
            ws.Cell(r, 9).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(r, 10).Value = row.Constancia;
            if (row.FechaConstancia is { } fc)
            {
                ws.Cell(r, 11).Value = fc;
                ws.Cell(r, 11).Style.DateFormat.Format = "dd/mm/yyyy";
            }
            ws.Cell(r, 12).Value = row.NeedsReview ? "Sin constancia, más de S/ 700: revisar si está sujeta" : string.Empty;
            ws.Cell(r, 13).Value = row.StatusDisplay;
            ws.Cell(r, 14).Value = row.SunatConstancia;
            if (row.SunatFechaPago is { } sp)
            {
                ws.Cell(r, 15).Value = sp;
                ws.Cell(r, 15).Style.DateFormat.Format = "dd/mm/yyyy";
            }
            if (row.SunatMonto is { } sm)
            {
                ws.Cell(r, 16).Value = (double)sm;
                ws.Cell(r, 16).Style.NumberFormat.Format = "#,##0.00";
            }
            ws.Cell(r, 17).Value = row.Nota;
            r++;
        }

        // Widths are fitted after all rows are written, so they account for the data and not only
        // the headers.
        ws.Columns().AdjustToContents();
        wb.SaveAs(filePath);
        // The work is synchronous. The returned task is already complete, and the token is not
        // observed.
        return Task.CompletedTask;
    }
}
