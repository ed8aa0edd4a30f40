/*
 * Exports the SUNAT (SIRE) vouchers of one book and period that the external accounting database
 * lacks to an Excel workbook for import, and reads per-RUT account data from that database to fill
 * the rows. Write relies on the job's book, perTributario, rows, defaults and filePath fields. It
 * builds rows through FenrinoAppExport.Build, then fills the import sheet, the "Revisar" sheet and
 * the "Léeme" sheet, saves, and returns a summary. GetFenrinoAccountsByRutAsync joins the mdh_pc
 * names and the sorted mdh_vou lines through FenrinoCuentasPorRutBuilder. Whenever the connection
 * or the required voucher data is unavailable, it returns an empty dictionary instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Sunat;

namespace Solvedex.Persistence.Sunat;

public partial class SunatSireService : ISunatSireService
{
    private sealed partial class MissingExportJob
    {
        internal SireMissingExportResult Write()
        {
            List<FenrinoAppRow> filas = FenrinoAppExport.Build(book, perTributario, rows, defaults);
            bool esVentas = book == SireBook.Ventas;
            // The header array and the type string below are read by the same column index, so
            // each header needs a matching type letter at that position.
            string[] cabecera = esVentas ? FenrinoAppExport.VentasHeaders : FenrinoAppExport.ComprasHeaders;
            // D (fecha) / T (texto) / N (número) por columna, en el orden de la cabecera.
            string tipos = esVentas
                ? "TTDTTDDTNNNNNNNNTNTTTTTTTTTDTTTTTTTTTTDDDTTTTTNNTTTTTTNN"
                : "TTDTTDDTNNNNNNNNNNTNTTTTTTTTTDTDTTTTTTTTTTTDDDTTTTTNNTTTTTTNN";
            using XLWorkbook workbook = new XLWorkbook();
            IXLWorksheet hoja = workbook.Worksheets.Add("Hoja1");
            for (int col = 0; col < cabecera.Length; col++)
            {
                // Cells are 1-based, so header index 0 goes to column 1.
                hoja.Cell(1, col + 1).Value = cabecera[col];
            }

            hoja.Range(1, 1, 1, cabecera.Length).Style.Font.Bold = true;
            // Data starts below the header. The "Revisar" sheet assumes this when it reports row
            // numbers as idx + 2.
            int filaHoja = 2;
            foreach (FenrinoAppRow fila in filas)
            {
                for (int col = 0; col < cabecera.Length; col++)
                {
                    IXLCell celda = hoja.Cell(filaHoja, col + 1);
                    // fila.Values is indexed with the header's columns, so each row needs at least
                    // as many values as the header has entries.
                    object valor = fila.Values[col];
                    switch (tipos[col])
                    {
                        // null = sin dato: celda vacía. No se escribe "".
                        case 'D':
                            if (valor is DateTime fecha)
                            {
                                celda.Value = fecha;
                                celda.Style.DateFormat.Format = "dd/mm/yyyy";
                            }

                            // continue skips the text formatting after the switch. A 'D' column
                            // whose value is not a DateTime is left empty and unformatted.
                            continue;
                        case 'N':
                            if (valor is decimal importe)
                            {
                                // The decimal is stored as a double cell value. Column 17 in
                                // Ventas or column 19 in Compras gets three decimals, and every
                                // other numeric column gets two.
                                celda.Value = (double)importe;
                                celda.Style.NumberFormat.Format = col == (esVentas ? 17 : 19) ? "0.000" : "0.00";
                            }

                            continue;
                    }

                    // Only 'T' columns reach this point. The "@" format keeps values as text, so
                    // codes such as leading-zero numbers are not turned into numbers by Excel.
                    celda.Style.NumberFormat.Format = "@";
                    if (valor != null)
                    {
                        // Invariant culture keeps the text independent of the server's locale, for
                        // example a decimal point instead of a comma.
                        celda.Value = Convert.ToString(valor, CultureInfo.InvariantCulture);
                    }
                }

                if (fila.Incomplete)
                {
                    // The colour marks an incomplete row across every header column. The "Léeme"
                    // notes refer to these rows as the yellow ones.
                    hoja.Range(filaHoja, 1, filaHoja, cabecera.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF2CC");
                }

                filaHoja++;
            }

            hoja.SheetView.FreezeRows(1);
            // filaHoja is the next empty row here, so with 10 data rows it is 12. Autofit then
            // measures rows 1 to 12, and it never measures more than 300 rows on large exports.
            hoja.Columns().AdjustToContents(1, Math.Min(filaHoja, 300));

            IXLWorksheet revisar = workbook.Worksheets.Add("Revisar");
            revisar.Cell(1, 1).Value = "Fila";
            revisar.Cell(1, 2).Value = "Comprobante";
            revisar.Cell(1, 3).Value = esVentas ? "Cliente" : "Proveedor";
            revisar.Cell(1, 4).Value = "Falta completar";
            revisar.Cell(1, 5).Value = "Qué revisar";
            revisar.Range(1, 1, 1, 5).Style.Font.Bold = true;
            int filaRevisar = 2;
            for (int idx = 0; idx < filas.Count; idx++)
            {
                FenrinoAppRow fila = filas[idx];
                // Only rows with issues are listed. A row with issues but not flagged Incomplete
                // still appears, with an empty "Falta completar" cell and no fill.
                if (fila.Issues.Count != 0)
                {
                    // This maps back to the import sheet's row: list index 0 is sheet row 2
                    // because row 1 holds the header.
                    revisar.Cell(filaRevisar, 1).Value = idx + 2;
                    revisar.Cell(filaRevisar, 2).Value = fila.Documento;
                    revisar.Cell(filaRevisar, 3).Value = fila.RazonSocial;
                    revisar.Cell(filaRevisar, 4).Value = fila.Incomplete ? "Sí" : string.Empty;
                    // The issues are joined with single spaces into one cell.
                    revisar.Cell(filaRevisar, 5).Value = string.Join(" ", fila.Issues);
                    if (fila.Incomplete)
                    {
                        revisar.Range(filaRevisar, 1, filaRevisar, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF2CC");
                    }

                    filaRevisar++;
                }
            }

            revisar.Columns().AdjustToContents(1, Math.Min(filaRevisar, 300));
            // After autofit, the issues column is capped at a width of 110 so long explanations
            // don't produce an extremely wide column.
            revisar.Column(5).Width = Math.Min(revisar.Column(5).Width, 110d);

            IXLWorksheet leeme = workbook.Worksheets.Add("Léeme");
            List<string> notas = new List<string>();
            // The period is shown as the text after its first four characters, a slash, then the
            // first four characters.
            notas.Add($"{(esVentas ? "Ventas" : "Compras")} del periodo {perTributario.Substring(4)}/{perTributario.Substring(0, 4)} que SUNAT (SIRE) tiene y FENRINO no: {filas.Count}.");
            notas.Add("Hoja «Hoja1»: formato de importación de FENRINO (" + (esVentas ? "ventaAPP_MODELO" : "COMPRA_MODELO") + "), una fila por comprobante. Impórtala desde FENRINO.");
            notas.Add("Las filas en amarillo tienen un dato obligatorio vacío (cuenta o T.C.): complétalo antes de importar. La hoja «Revisar» dice qué falta.");
            notas.Add(esVentas ? "Cuenta de ingreso: la del último comprobante del mismo cliente en FENRINO; si no tiene, la predeterminada del cliente o la de ventas por defecto." : "Cuenta de gasto y centro de costo: los del último comprobante del mismo proveedor en FENRINO; si no tiene, la cuenta predeterminada del proveedor.");
            // The origin named here comes from the defaults for the current book.
            notas.Add($"Vou.Numero sigue al último voucher del mes {perTributario.Substring(4)} en el origen {(esVentas ? defaults.OrigenVentas : defaults.OrigenCompras)} al momento de exportar; si registras otros antes de importar, revisa la numeración.");
            notas.Add("Las columnas de pago/cobranza (P.*) van vacías a propósito: el pago o la cobranza se registran por Bancos en Solvedex.");
            notas.Add("Importes en positivo; las notas de crédito llevan el documento de referencia (R.Doc, R.numero, R.Fecha).");
            if (!esVentas)
            {
                notas.Add("Compras sujetas a detracción: completa D.Numero y D.Fecha con la constancia de depósito (y T.Bien).");
            }

            // When the defaults were not read from the external database, an extra warning note is
            // added.
            if (!defaults.FromFenrino)
            {
                notas.Add("FENRINO no estaba conectado: se usaron cuentas y orígenes estándar (40111, 4212x/1212x, origen 01/02) y no hay cuenta sugerida. Revisa todo antes de importar.");
            }

            for (int idx = 0; idx < notas.Count; idx++)
            {
                leeme.Cell(idx + 1, 1).Value = notas[idx];
            }

            leeme.Column(1).Width = 140d;
            // Everything is saved in one step. A failure here propagates to the caller, and no
            // result is returned.
            workbook.SaveAs(filePath);
            int incompletas = filas.Count(f => f.Incomplete);
            // The summary counts incomplete rows separately. When FENRINO was not the source of
            // the defaults, it adds a warning.
            string message = $"{filas.Count} comprobante(s) en el formato de importación de FENRINO" + ((incompletas > 0) ? $"; {incompletas} con datos por completar (en amarillo, ver hoja «Revisar»)." : ", con las cuentas completas.") + (defaults.FromFenrino ? string.Empty : " FENRINO no estaba conectado: revisa cuentas y origen.");
            return new SireMissingExportResult
            {
                Exported = filas.Count,
                FilePath = filePath,
                Message = message
            };
        }
    }

    /// <summary>
    /// Collects per-RUT account suggestions for the book tl. The result dictionary compares keys
    /// without regard to case, and it stays empty on any connection failure, a null connection, a
    /// voucher-read failure or missing voucher columns.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, FenrinoCuentaPorRut>> GetFenrinoAccountsByRutAsync(string tl, CancellationToken cancellationToken = default)
    {
        Dictionary<string, FenrinoCuentaPorRut> porRuc = new Dictionary<string, FenrinoCuentaPorRut>(StringComparer.OrdinalIgnoreCase);
        FenrinoConnection? conn;
        try
        {
            // A thrown exception and a null result are both treated as "not connected" and yield
            // an empty dictionary.
            conn = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "FENRINO: no se pudo conectar para leer las cuentas por RUC");
            // A failed connection is only logged, so the export still runs without FENRINO data.
            return porRuc;
        }

        if (conn == null)
        {
            return porRuc;
        }

        // The connection is disposed on every path below, including the early returns.
        await using (conn)
        {
            // Business names keyed by RUT. If mdh_pc cannot be read, the map stays empty and the
            // process continues without names.
            Dictionary<string, string> razones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // mdh_pc: el maestro de proveedores/clientes de FENRINO (RUT→RS).
                await using DbCommand cmdPc = conn.CreateCommand("SELECT RUT, RS FROM mdh_pc");
                await using DbDataReader readerPc = await cmdPc.ExecuteReaderAsync(cancellationToken);
                while (await readerPc.ReadAsync(cancellationToken))
                {
                    string rutPc = Str(readerPc, 0);
                    if (rutPc.Length > 0)
                    {
                        // Rows with an empty RUT are skipped. A repeated RUT keeps the last name
                        // read.
                        razones[rutPc] = Str(readerPc, 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "FENRINO: no se pudo leer mdh_pc (nombres)");
            }

            List<(string MesV, string Origen, string Vou, string Seq, FenrinoVouLinea Linea)> lineas = new List<(string MesV, string Origen, string Vou, string Seq, FenrinoVouLinea Linea)>();
            try
            {
                await using DbCommand cmdVou = conn.CreateCommand("SELECT * FROM mdh_vou");
                await using DbDataReader readerVou = await cmdVou.ExecuteReaderAsync(cancellationToken);
                // Columns are found by name rather than position, so the query tolerates any
                // column order. TryAdd keeps the first index when a name repeats.
                Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int j = 0; j < readerVou.FieldCount; j++)
                {
                    map.TryAdd(readerVou.GetName(j), j);
                }

                int Columna(string nombre) => map.TryGetValue(nombre, out int indice) ? indice : -1;

                // Optional columns get -1 and are read as empty strings below.
                int iMesV = Columna("MESV");
                int iOrigen = Columna("T");
                int iVou = Columna("VOU");
                int iSq = Columna("MTV");
                int iCta = Columna("CUENTA");
                int iRuc = Columna("RUT");
                int iTl = Columna("TL");
                int iCc = Columna("CC");
                // VOU, CUENTA y TL son obligatorias; sin MTV las líneas se numeran en orden de lectura.
                if (iCta < 0 || iVou < 0 || iTl < 0)
                {
                    // Without these columns the lines would be meaningless, so an empty dictionary
                    // is returned.
                    return porRuc;
                }

                int seqSintetico = 0;
                while (await readerVou.ReadAsync(cancellationToken))
                {
                    string mesV = ((iMesV >= 0) ? Str(readerVou, iMesV) : string.Empty);
                    string origen = ((iOrigen >= 0) ? Str(readerVou, iOrigen) : string.Empty);
                    string vou = Str(readerVou, iVou);
                    // When MTV is missing, read order supplies the sequence. D9 pads 0 to
                    // "000000000" and 1 to "000000001", so ordinal sorting matches numeric order
                    // up to 999,999,999.
                    string seq = ((iSq >= 0) ? Str(readerVou, iSq) : seqSintetico++.ToString("D9", CultureInfo.InvariantCulture));
                    // Month, origin and voucher number together form the key that groups lines of
                    // the same voucher.
                    string subClave = $"{mesV}|{origen}|{vou}";
                    lineas.Add((mesV, origen, vou, seq, new FenrinoVouLinea(subClave, Str(readerVou, iCta), (iRuc >= 0) ? Str(readerVou, iRuc) : string.Empty, Str(readerVou, iTl), (iCc >= 0) ? Str(readerVou, iCc) : string.Empty)));
                }
            }
            catch (Exception ex)
            {
                // Any read failure discards the partially read lines and returns the empty
                // dictionary.
                Serilog.Log.Warning(ex, "FENRINO: no se pudo leer mdh_vou para las cuentas por RUC");
                return porRuc;
            }

            // Lines are ordered by month, then origin, then voucher number, then sequence. The
            // voucher is compared numerically so "9" sorts before "12". A non-numeric voucher
            // counts as 0 and sorts first within its month and origin.
            Dictionary<string, FenrinoCuentaPorRut> dictionary = FenrinoCuentasPorRutBuilder.Calcular(
                lineas.OrderBy(l => l.MesV, StringComparer.Ordinal)
                    .ThenBy(l => l.Origen, StringComparer.Ordinal)
                    .ThenBy(l => decimal.TryParse(l.Vou, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal numero) ? numero : 0m)
                    .ThenBy(l => l.Seq, StringComparer.Ordinal)
                    .Select(l => l.Linea),
                tl,
                razones);
            // The count logged is the number of RUT entries the builder produced for tl.
            Serilog.Log.Information("FENRINO: cuentas por RUC del libro {Tl}: {Count} proveedores/clientes", tl, dictionary.Count);
            return dictionary;
        }
    }
}
