/*
 * Builds one registry voucher per usable converted sale and gathers a de-duplicated list of
 * customers to create. Build walks the sales in order and skips error or excluded rows. For every
 * other sale it cannot write, it records a problem keyed by the source row and adds neither a
 * voucher nor a customer. A voucher holds a customer line, a registry line with tax and per-column
 * net amounts placed by SalesNetoLayout, revenue lines and optional tax lines. All of them are
 * built through local helpers that share the sale's currency, rate and credit-note flag.
 */
using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Application.Utilities.SalesImport;

/// <summary>
/// Turns converted sales into registry-writer vouchers, one per sale, and
/// collects the customers that have to be created.
/// </summary>
public static class SalesVoucherBuilder
{
    /// <summary>
    /// A sale ends up in at most one of Vouchers or Problems; error and excluded rows end up in
    /// neither.
    /// </summary>
    public sealed class BuildResult
    {
        public List<FenrinoVoucherToWrite> Vouchers { get; } = [];

        public List<FenrinoPartyToCreate> Parties { get; } = [];

        public List<string> Problems { get; } = [];
    }

    public static BuildResult Build(
        IEnumerable<ConvertedSale> sales,
        SalesNetoLayout layout,
        IReadOnlyDictionary<DateTime, decimal>? exchangeRates = null)
    {
        BuildResult result = new();
        // Keyed by RUC ignoring case. The first accepted sale for a customer fixes its name and
        // identity type, and later sales with the same RUC add nothing.
        Dictionary<string, FenrinoPartyToCreate> parties = new(StringComparer.OrdinalIgnoreCase);

        foreach (ConvertedSale sale in sales)
        {
            if (sale.Status == SaleRowStatus.Error || sale.IsExcluded)
            {
                continue;
            }

            DateTime? dateNullable = sale.Fecha;
            if (!dateNullable.HasValue)
            {
                result.Problems.Add($"Fila {sale.SourceRowNumber}: no tiene fecha.");
                continue;
            }

            DateTime date = dateNullable.Value;
            FenrinoVoucherToWrite voucher = new()
            {
                Key = $"Fila {sale.SourceRowNumber} ({sale.TipoDoc} {sale.Numero})",
                Origen = sale.Origen,
                Mes = date.Month.ToString("00"),
                Fecha = date.Date
            };

            // Dollar sales ("D") use their own TipoCambio. Any other currency takes the supplied
            // rate for the sale's date when it is positive, and otherwise 1.
            decimal rate = sale.Moneda == "D"
                ? sale.TipoCambio
                : exchangeRates != null && exchangeRates.TryGetValue(date.Date, out decimal externalRate)
                  && externalRate > 0 ? externalRate : 1m;
            bool isCreditNote = sale.TipoDoc == "07";

            FenrinoLineToWrite igvLine = NewLine(sale.CuentaIgv);
            // Captures the sale and rate, so every line of the voucher shares currency, rate,
            // document, dates and RUC. A missing due date falls back to the sale date.
            FenrinoLineToWrite NewLine(string cuenta)
            {
                return new FenrinoLineToWrite
                {
                    Cuenta = cuenta,
                    Glosa = sale.Glosa,
                    Moneda = sale.Moneda,
                    TipoCambio = rate,
                    Doc = sale.TipoDoc,
                    Numero = sale.Numero,
                    FechaDoc = sale.Fecha,
                    FechaVencimiento = sale.FechaVencimiento ?? sale.Fecha,
                    Rut = sale.Ruc
                };
            }

            // For a credit note ("07") every side is flipped: the customer line, normally a debit
            // of Total, becomes a credit, and the credit-side lines become debits.
            void Put(FenrinoLineToWrite line, decimal amount, bool normallyDebit)
            {
                bool debit = normallyDebit != isCreditNote;
                line.Debe = debit ? amount : 0m;
                line.Haber = debit ? 0m : amount;
            }

            // With NotesNegative, a credit note's net and tax figures on the registry line are
            // negated, so Gravada 100 is stored as -100, while Debe and Haber stay positive.
            decimal sign = isCreditNote && layout.NotesNegative ? -1m : 1m;

            // A negative layout column means there is no registry column, so that amount is
            // skipped. The helper adds rather than assigns because the bag tax can share the
            // OtrosTributos column.
            void AddNeto(int column, decimal amount)
            {
                if (amount != 0m && column >= 0)
                {
                    igvLine.Netos[column] += sign * amount;
                }
            }

            igvLine.Libro = "V";
            // An annulled sale is recorded with just its registry line and no
            // amounts; its customer is registered without an identity type.
            if (sale.IsAnulado)
            {
                voucher.Lines.Add(igvLine);
                result.Vouchers.Add(voucher);
                if (sale.Ruc.Length > 0 && !parties.ContainsKey(sale.Ruc))
                {
                    parties[sale.Ruc] = new FenrinoPartyToCreate
                    {
                        Rut = sale.Ruc,
                        RazonSocial = sale.RazonSocial,
                        TipoDocIdentidad = "0",
                        Tipo = 2
                    };
                }

                continue;
            }
            // The bag tax gets its own line only when it has its own account. Otherwise it is
            // folded into other and, like ISC, requires CuentaOtrosTributos.
            bool isBags = sale.ImpuestoBolsa != 0m && !string.IsNullOrWhiteSpace(sale.CuentaIcbper);
            decimal other = sale.Isc + sale.OtrosTributos + (isBags ? 0m : sale.ImpuestoBolsa);

            if (other != 0m && string.IsNullOrWhiteSpace(sale.CuentaOtrosTributos))
            {
                result.Problems.Add($"Fila {sale.SourceRowNumber} ({sale.Numero}): tiene ISC, otros tributos o impuesto a la bolsa y no hay «Cuenta de otros tributos».");
                continue;
            }

            List<string> unmapped = [];
            if (sale.Exportacion != 0m && layout.Exportacion < 0) unmapped.Add("exportación");
            if (sale.Inafecta != 0m && layout.Inafecta < 0) unmapped.Add("inafecto");
            if (sale.Exonerada != 0m && layout.Exonerada < 0) unmapped.Add("exonerado");
            if (sale.Isc != 0m && layout.Isc < 0) unmapped.Add("ISC");
            if (sale.OtrosTributos != 0m && layout.OtrosTributos < 0) unmapped.Add("otros tributos");
            // The bag tax counts as unmapped only when neither its own column nor the
            // OtrosTributos fallback used by AddNeto exists.
            if (sale.ImpuestoBolsa != 0m && layout.ImpuestoBolsa < 0 && layout.OtrosTributos < 0) unmapped.Add("impuesto a la bolsa");
            if (unmapped.Count > 0)
            {
                result.Problems.Add($"Fila {sale.SourceRowNumber} ({sale.Numero}): tiene {string.Join(", ", unmapped)}; la columna del registro de "
                                    + "FENRINO para ese importe no está confirmada, no se graba directo (usa «Exportar a formato Fenrino»).");
                continue;
            }

            FenrinoLineToWrite customerLine = NewLine(sale.CuentaPorCobrar);
            Put(customerLine, sale.Total, true);

            Put(igvLine, sale.Igv, false);
            igvLine.Igv = sign * sale.Igv;
            AddNeto(layout.Exportacion, sale.Exportacion);
            AddNeto(layout.Gravada, sale.Gravada);
            AddNeto(layout.Inafecta, sale.Inafecta);
            AddNeto(layout.Exonerada, sale.Exonerada);
            AddNeto(layout.Isc, sale.Isc);
            AddNeto(layout.OtrosTributos, sale.OtrosTributos);
            AddNeto(layout.ImpuestoBolsa >= 0 ? layout.ImpuestoBolsa : layout.OtrosTributos, sale.ImpuestoBolsa);

            if (sale.TipoDoc is "07" or "08")
            {
                igvLine.RefDoc = sale.RefTipoDoc;
                igvLine.RefNumero = sale.RefNumero;
                igvLine.RefFecha = sale.RefFecha;
            }

            voucher.Lines.Add(customerLine);
            voucher.Lines.Add(igvLine);

            // Revenue is the sum of the four base amounts; Gravada 100 plus Exonerada 20 gives
            // 120, credited through the split lines or through one CuentaIngreso line.
            decimal revenue = sale.Exportacion + sale.Gravada + sale.Inafecta + sale.Exonerada;
            List<SaleIncomePart> parts = [.. sale.IngresoPartes.Where(p => p.Importe != 0m)];
            bool split = false;
            if (revenue != 0m && parts.Count > 0)
            {
                // Split whole cents so the lines always add up to the revenue.
                decimal total = parts.Sum(p => p.Importe);
                if (total != 0m)
                {
                    split = true;
                    decimal allocated = 0m;
                    for (int index = 0; index < parts.Count; index++)
                    {
                        // Parts are shared in proportion to their Importe and rounded to cents,
                        // and the last part takes the remainder. Revenue 100 over three equal
                        // parts gives 33.33, 33.33 and 33.34.
                        decimal part = index == parts.Count - 1
                            ? revenue - allocated
                            : Math.Round(revenue * parts[index].Importe / total, 2, MidpointRounding.AwayFromZero);
                        allocated += part;
                        // A part that rounds to zero writes no line but is still counted in
                        // allocated.
                        if (part == 0m)
                        {
                            continue;
                        }

                        FenrinoLineToWrite partLine = NewLine(parts[index].Cuenta.Trim());
                        partLine.CentroCosto = parts[index].CentroCosto.Trim().Length > 0
                            ? parts[index].CentroCosto.Trim()
                            : sale.CentroCosto.Trim();
                        if (parts[index].Presupuesto.Trim().Length > 0)
                        {
                            partLine.Presupuesto = parts[index].Presupuesto.Trim();
                        }

                        if (parts[index].Glosa.Trim().Length > 0)
                        {
                            partLine.Glosa = parts[index].Glosa.Trim();
                        }

                        // A negative part is written as a positive amount on the opposite side.
                        Put(partLine, Math.Abs(part), part < 0);
                        voucher.Lines.Add(partLine);
                    }
                }
            }

            // This path also runs when the parts' Importe values sum to zero, because no split
            // happened.
            if (!split && revenue != 0m)
            {
                FenrinoLineToWrite revenueLine = NewLine(sale.CuentaIngreso);
                revenueLine.CentroCosto = sale.CentroCosto.Trim();
                Put(revenueLine, revenue, false);
                voucher.Lines.Add(revenueLine);
            }

            if (other != 0m)
            {
                FenrinoLineToWrite tributosLine = NewLine(sale.CuentaOtrosTributos);
                Put(tributosLine, other, false);
                voucher.Lines.Add(tributosLine);
            }

            if (isBags)
            {
                FenrinoLineToWrite bagsLine = NewLine(sale.CuentaIcbper.Trim());
                Put(bagsLine, sale.ImpuestoBolsa, false);
                voucher.Lines.Add(bagsLine);
            }

            // The validator's verdict on the finished voucher decides acceptance. A voucher with
            // problems is dropped, and its customer is not registered.
            List<string> problems = FenrinoWritePlanner.Validate(voucher);
            if (problems.Count > 0)
            {
                result.Problems.Add($"Fila {sale.SourceRowNumber} ({sale.Numero}): {string.Join(", ", problems)}.");
                continue;
            }

            result.Vouchers.Add(voucher);
            if (sale.Ruc.Length > 0 && !parties.ContainsKey(sale.Ruc))
            {
                parties[sale.Ruc] = new FenrinoPartyToCreate
                {
                    Rut = sale.Ruc,
                    RazonSocial = sale.RazonSocial,
                    TipoDocIdentidad = sale.TipoDocIdentidad,
                    Tipo = 2
                };
            }
        }

        result.Parties.AddRange(parties.Values);
        return result;
    }
}
