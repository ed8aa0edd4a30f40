/*
 * Turns the SUNAT page of received fee receipts into typed rows and reconciles them with the
 * FENRINO receipts. The parser looks for the first grid row whose headers name the receipt number,
 * the issuer RUC and the gross amount. It then reads the rows after it, dropping any that lack
 * those three values. The comparer pairs receipts by a normalised RUC, series and number key and
 * grades each pair by amounts.
 */
using System.Globalization;
using Solvedex.Application.Sunat;
using Solvedex.Persistence.Banking;

namespace Solvedex.Persistence.Sunat;

/// <summary>Un recibo por honorarios electrónico recibido, tal como lo lista SUNAT.</summary>
internal sealed record SunatRhe(
    string Tipo, string Serie, string Numero, DateTime? Fecha, string Estado, string Ruc, string Nombre,
    string Concepto, string Moneda, decimal Bruto, decimal Retencion, decimal Neto, decimal? Pendiente)
{
    /// <summary>
    /// For example, series E001 with number 123 gives "E001-123"; with no series only the number
    /// shows.
    /// </summary>
    public string Recibo => Serie.Length > 0 ? $"{Serie}-{Numero}" : Numero;

    /// <summary>
    /// Any state text containing ANUL or REVERT, in any case, counts as cancelled.
    /// </summary>
    public bool Anulado => Estado.Contains("ANUL", StringComparison.OrdinalIgnoreCase) || Estado.Contains("REVERT", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Lee la página de SUNAT con los recibos por honorarios recibidos del mes: la tabla cuya cabecera trae el
/// número del recibo, el emisor y la renta bruta. Sin esa tabla devuelve el aviso de la página, si lo hay.
/// </summary>
internal static class SunatRheParser
{
    public static (IReadOnlyList<SunatRhe> Rows, string Message) Parse(string html)
    {
        var grid = SpreadsheetStatementSupport.ReadHtmlGrid(html);
        for (var h = 0; h < grid.Count; h++)
        {
            var headers = grid[h].Select(SpreadsheetStatementSupport.NormalizeHeader).ToArray();
            // Returns the leftmost header that contains any of the names, so the order of the
            // names does not rank them. The result is -1 when no header fits.
            int Col(params string[] names) => Array.FindIndex(headers, x => names.Any(n => x.Contains(n, StringComparison.Ordinal)));

            var iNumero = Col("NRO. DOC", "NRO DOC", "NUMERO", "NRO. DEL");
            var iRuc = Col("RUC", "NRO. DOC. EMISOR", "DOCUMENTO EMISOR");
            var iBruto = Col("RENTA BRUTA", "MONTO BRUTO", "HONORARIO");
            // A row lacking any of the three key columns is not the header, and the next grid row
            // is tried in its place.
            if (iNumero < 0 || iRuc < 0 || iBruto < 0)
                continue;

            int iTipo = Col("TIPO DE DOC", "TIPO"), iFecha = Col("FECHA DE EMISION", "FECHA"), iEstado = Col("ESTADO");
            int iNombre = Col("APELLIDOS", "RAZON SOCIAL", "NOMBRE", "EMISOR");
            int iConcepto = Col("DESCRIPCION", "CONCEPTO"), iMoneda = Col("MONEDA");
            int iRetencion = Col("RETENCION", "IMPUESTO A LA RENTA"), iNeto = Col("RENTA NETA", "MONTO NETO");
            int iPendiente = Col("PENDIENTE");

            var rows = new List<SunatRhe>();
            foreach (var cells in grid.Skip(h + 1))
            {
                string Cell(int i) => i >= 0 && i < cells.Length ? cells[i].Trim() : string.Empty;
                var numero = Cell(iNumero);
                var ruc = new string(Cell(iRuc).Where(char.IsDigit).ToArray());
                var bruto = SpreadsheetStatementSupport.ParseAmount(Cell(iBruto));
                // A row is kept only if the number is non-empty, the RUC has exactly 11 digits
                // once non-digits are removed, and the gross amount parses.
                if (numero.Length == 0 || ruc.Length != 11 || bruto is null)
                    continue;

                // "E001-00000123" splits into series E001 and number 123. A number without a dash
                // gets an empty series and only loses its leading zeros.
                var parts = numero.Split('-', 2);
                // A missing type becomes RH, a missing currency PEN and a missing withholding 0. A
                // missing net is derived from the other two: gross 1000 minus withholding 80 gives
                // 920.
                rows.Add(new SunatRhe(
                    Cell(iTipo).Length > 0 ? Cell(iTipo) : "RH",
                    parts.Length == 2 ? parts[0].ToUpperInvariant() : string.Empty,
                    (parts.Length == 2 ? parts[1] : parts[0]).TrimStart('0'),
                    SpreadsheetStatementSupport.ParseDate(Cell(iFecha)),
                    Cell(iEstado), ruc, Cell(iNombre), Cell(iConcepto),
                    SpreadsheetStatementSupport.ParseCurrency(Cell(iMoneda)) ?? "PEN",
                    bruto.Value,
                    SpreadsheetStatementSupport.ParseAmount(Cell(iRetencion)) ?? 0m,
                    SpreadsheetStatementSupport.ParseAmount(Cell(iNeto)) ?? bruto.Value - (SpreadsheetStatementSupport.ParseAmount(Cell(iRetencion)) ?? 0m),
                    SpreadsheetStatementSupport.ParseAmount(Cell(iPendiente))));
            }

            // Returns on the first qualifying header even when no row survives, so no further
            // header row is looked for.
            return (rows, string.Empty);
        }

        // Sin tabla: el primer renglón de la página que parece un aviso.
        var message = SpreadsheetStatementSupport.HtmlToPlainText(html)
            .Split('\n')
            .FirstOrDefault(l => l.Contains("no existen", StringComparison.OrdinalIgnoreCase)
                                 || l.Contains("no se encontr", StringComparison.OrdinalIgnoreCase)
                                 || l.Contains("error", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        // The notice line is matched case-insensitively; when no line matches, the message is
        // empty.
        return (Array.Empty<SunatRhe>(), message.Trim());
    }
}

/// <summary>
/// Cruza los recibos de SUNAT con los de FENRINO por RUC y número: coinciden si bruto y retención cuadran
/// (±0.01), con diferencia si no; los que están en un solo lado quedan como faltantes. Sin lista de SUNAT
/// (aún no bajada) solo se listan los de FENRINO.
/// </summary>
internal static class HonorarioComparer
{
    /// <summary>
    /// Both sides are normalised alike. The RUC is trimmed, the series is trimmed and upper-cased,
    /// and the number is trimmed and stripped of leading zeros. So ("e001", "000123") and ("E001",
    /// "123") give the same key.
    /// </summary>
    private static string Key(string ruc, string serie, string numero) =>
        $"{ruc.Trim()}|{serie.Trim().ToUpperInvariant()}|{numero.Trim().TrimStart('0')}";

    public static List<HonorarioComparisonRow> Compare(List<SunatRhe>? sunat, IReadOnlyList<FenrinoHonorarioDoc> fenrino)
    {
        // Each matched receipt is removed from this working copy, so a FENRINO receipt pairs with
        // at most one SUNAT receipt. Whatever remains at the end becomes OnlyInFenrino.
        var pending = fenrino.ToList();
        var rows = new List<HonorarioComparisonRow>();
        foreach (var rhe in sunat ?? [])
        {
            var key = Key(rhe.Ruc, rhe.Serie, rhe.Numero);
            // The first FENRINO receipt with the key wins. A second SUNAT receipt with the same
            // key then finds nothing and is graded as unmatched.
            var match = pending.FirstOrDefault(f => Key(f.Rut, f.Serie, f.Numero) == key);
            if (match is not null) pending.Remove(match);

            // An unmatched cancelled receipt becomes CanceledInSunat; a matched one is graded on
            // amounts like any other. Gross and withholding must both be within 0.01: 1000.00
            // against 1000.01 matches, while 1000.02 is Different.
            var status = match is null
                ? rhe.Anulado ? HonorarioMatchStatus.CanceledInSunat : HonorarioMatchStatus.OnlyInSunat
                : Math.Abs(match.Monto - rhe.Bruto) <= 0.01m && Math.Abs(match.Retencion - rhe.Retencion) <= 0.01m
                    ? HonorarioMatchStatus.Match
                    : HonorarioMatchStatus.Different;
            rows.Add(new HonorarioComparisonRow
            {
                Status = status,
                Tipo = rhe.Tipo,
                Recibo = rhe.Recibo,
                Fecha = rhe.Fecha,
                Ruc = rhe.Ruc,
                Nombre = rhe.Nombre,
                Concepto = rhe.Concepto,
                MonedaSunat = rhe.Moneda,
                BrutoSunat = rhe.Bruto,
                BrutoFenrino = match?.Monto,
                RetencionSunat = rhe.Retencion,
                RetencionFenrino = match?.Retencion,
                NetoSunat = rhe.Neto,
                Pendiente = rhe.Pendiente,
                EstadoSunat = rhe.Estado,
                Voucher = match is null ? string.Empty : $"{match.Origen}-{match.Voucher}",
                Detalle = status == HonorarioMatchStatus.Different
                    ? $"Bruto {match!.Monto.ToString("N2", CultureInfo.InvariantCulture)} / retención {match.Retencion.ToString("N2", CultureInfo.InvariantCulture)} en FENRINO."
                    : string.Empty,
            });
        }

        // With no SUNAT list every FENRINO receipt is listed as is, still unchecked against SUNAT.
        rows.AddRange(pending.Select(f => new HonorarioComparisonRow
        {
            Status = HonorarioMatchStatus.OnlyInFenrino,
            Tipo = f.TipoDoc,
            Recibo = f.Serie.Length > 0 ? $"{f.Serie}-{f.Numero}" : f.NumeroRaw,
            Fecha = f.FechaDoc,
            Ruc = f.Rut,
            Nombre = f.Nombre,
            BrutoFenrino = f.Monto,
            RetencionFenrino = f.Retencion,
            Voucher = $"{f.Origen}-{f.Voucher}",
        }));
        // Rows follow the SUNAT order first, then the leftover FENRINO receipts in their given
        // order.
        return rows;
    }
}
