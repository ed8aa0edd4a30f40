using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using System.Diagnostics;

namespace Solvedex.Persistence.Sunat;

public partial class SunatSireService : ISunatSireService
{
    /// <summary>
    /// Documentos del registro FENRINO del periodo tributario para el libro indicado.
    ///
    /// La conexión FENRINO se lee <b>una sola vez por consulta</b> (todas las líneas del mes): el
    /// voucher comparte muchas líneas entre documentos, y releerlo para cada uno volvía la consulta
    /// varios minutos más lenta. Sin FENRINO disponible devuelve <c>null</c>.
    /// </summary>
    private async Task<IReadOnlyList<FenrinoRegisterDoc>?> ReadFenrinoRegisterAsync(
        SireBook book, string perTributario, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        // Una sola apertura por consulta.
        var conn = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
        try
        {
            // The open time is logged even when no connection comes back.
            _phases.Add("abrir FENRINO", sw.ElapsedMilliseconds, 1);
            if (conn is not null)
            {
                // The month is characters 4 and 5 of the period. A period of 202405 gives 05, so
                // the period must have at least six characters.
                var mes = perTributario[4..6];
                var lines = new List<VouLine>();
                sw.Restart();
                await using (var cmd = conn.CreateCommand("SELECT * FROM mdh_vou WHERE MESV = " + conn.Param(0), mes))
                await using (var r = await cmd.ExecuteReaderAsync(cancellationToken))
                {
                    // The column ordinals are resolved once per reader, not once per row.
                    var o = new VouOrdinals(r);
                    while (await r.ReadAsync(cancellationToken)) lines.Add(o.Read(r));
                }
                _phases.Add($"FENRINO leer mdh_vou del mes ({lines.Count} líneas)", sw.ElapsedMilliseconds, 1);

                // Razón social FENRINO por RUC, para el cotejo con la traída.
                sw.Restart();
                // RUC lookups ignore case. When a RUC appears more than once, the last row read
                // supplies the name.
                var razonRuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    await using var cmd = conn.CreateCommand("SELECT RUT, RS FROM mdh_pc");
                    await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
                    while (await r.ReadAsync(cancellationToken))
                    {
                        var ruc = Str(r, 0);
                        // Rows with an empty RUC are skipped so they cannot be matched to
                        // documents without a RUC.
                        if (ruc.Length > 0) razonRuc[ruc] = Str(r, 1);
                    }
                }
                // Si mdh_pc falla (nombre distinto), seguimos sin razón social.
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "SIRE: no se pudieron leer las razones sociales de mdh_pc");
                }
                _phases.Add($"FENRINO leer mdh_pc ({razonRuc.Count})", sw.ElapsedMilliseconds, 1);

                 sw.Restart();
                 var tl = book.FenrinoTl();
                 // Sales totals sit in accounts starting with 12 or 13, and purchase totals in
                 // accounts starting with 42, 43 or 46.
                 var totalPrefixes = book == SireBook.Ventas ? new[] { "12", "13" } : new[] { "42", "43", "46" };
                 // The voucher groups are indexed once by origin and voucher, so each document
                 // finds its sibling lines without scanning the whole month again.
                 var vouGroups = lines.GroupBy(l => (l.T, l.Vou)).ToDictionary(g => g.Key, g => g.ToList());
                var docs = new List<FenrinoRegisterDoc>();
                // A document is identified by origin, voucher, type, number and RUC. Lines of one
                // voucher that differ in any of these become separate documents.
                // The register line (TL = C or V, with a document number) carries the document.
                foreach (var d in lines.Where(l => l.Tl == tl && l.Numero.Length > 0)
                            .GroupBy(l => (l.T, l.Vou, l.Doc, l.Numero, l.Rut)))
                {
                    // The line with the largest absolute IGV plus net amount stands for the whole
                    // document. Every header field and the fallback total are read from it.
                    var main = d.OrderByDescending(l => Math.Abs(l.Igv) + Math.Abs(l.NetoSum)).First();

                    var (serie, numero) = SplitNumero(main);
                    // Total = importe del documento, tomado de sus líneas de cuenta dentro del voucher.
                    decimal total = 0m;
                    string totalNota = string.Empty;
                    if (vouGroups.TryGetValue((main.T, main.Vou), out var all))
                    {
                        var ctasdoc = all.Where(l => totalPrefixes.Contains(l.CuentaPrefix))
                                             .ToList();
                        total = ctasdoc.Sum(l => Math.Abs(l.Debe - l.Haber));
                        // Si la suma de las líneas de cuenta no cuadra con el registro, se queda con la
                        // línea cuyo importe coincide con el del registro y deja nota de las demás.
                        var registroTotal = Math.Abs(main.NetoSum) + Math.Abs(main.Igv);
                        // Only a voucher with two or more account lines and a positive register
                        // amount is reconciled, and only when the gap exceeds 0.05. Example:
                        // account lines of 118.00 and 50.00 sum to 168.00 against a register
                        // amount of 118.00, so the 118.00 line becomes the total and the 50.00
                        // line goes into the note.
                        if (ctasdoc.Count > 1 && registroTotal > decimal.Zero && Math.Abs(total - registroTotal) > 0.05m)
                        {
                            VouLine? cuenta = ctasdoc.FirstOrDefault(l =>
                                Math.Abs(Math.Abs(l.Debe - l.Haber) - registroTotal) <= 0.05m);
                            if (cuenta != null)
                            {
                                var extra = ctasdoc.Where(l => l != cuenta).ToList();
                                total = Math.Abs(cuenta.Debe - cuenta.Haber);
                                totalNota = $"El voucher tiene {extra.Count} línea(s) más de la cuenta {string.Join("/", extra.Select(l => l.Cuenta.Trim()).Distinct())} " +
                                            $"con este documento por {extra.Sum(l => Math.Abs(l.Debe - l.Haber)).ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} (no se suman al total)";
                            }
                        }
                    }
                    // A zero total means the voucher group was not found or its account lines net
                    // to zero. In that case the total falls back to the register amount, and the
                    // flag records that it did not come from an account line.
                    var totalFromAccountLine = total != decimal.Zero;
                    if (!totalFromAccountLine) total = Math.Abs(main.NetoSum) + Math.Abs(main.Igv);
                    // When the voucher group is missing, only the document's own lines are passed
                    // in to pick the account.
                    var (cuentaReg, ccReg, ptReg, cuentasDist) = MainAccountOf(book, main, all ?? d.ToList());
                    docs.Add(new FenrinoRegisterDoc
                    {
                        Mesv = main.Mesv, Origen = main.T, Voucher = main.Vou,
                        TipoDoc = main.Doc, NumeroRaw = main.Numero,
                        Serie = serie, Numero = numero, Rut = main.Rut,
                        RazonSocial = razonRuc.TryGetValue(main.Rut, out var rs) ? rs : string.Empty,
                        FechaDoc = main.FechaDoc, Igv = main.Igv,
                        Total = total,
                        TotalFromAccountLine = totalFromAccountLine,
                        NotaTotal = totalNota,
                        Moneda = main.Moneda,
                        BaseGravada = SireComparer.DetectBase(main.Igv, main.Netos),
                        TipoCambio = main.Tc,
                        FechaVencimiento = main.FechaVen,
                        RefTipo = main.RefTipo, RefNumero = main.RefNumero, RefFecha = main.RefFecha,
                        // Fuente FENRINO: cuenta/centro de costos/presupuesto del registro.
                        Cuenta = cuentaReg, CentroCosto = ccReg, Presupuesto = ptReg, CuentasDistintas = cuentasDist
                    });
                }
                _phases.Add($"FENRINO armar el registro ({docs.Count} docs)", sw.ElapsedMilliseconds, 1);
                return docs;
            }
            // Sin FENRINO abierto no hay registro que devolver.
            return null;
        }
        finally
        {
            // The connection is released on every path, including the early null return and any
            // exception.
            if (conn != null) await conn.DisposeAsync();
        }
    }
}
