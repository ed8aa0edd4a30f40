using System.Globalization;
using Solvedex.Application.Reconciliation;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Busca en Bancos el cargo con que se pagó un lote de detracciones y reparte ese cargo entre
/// las compras del lote.
/// </summary>
public static class DetraccionCargoMatcher
{
    /// <summary>
    /// Cargos cuyo saldo por vincular es el total pendiente del lote, desde el día antes de
    /// generarlo; primero los que dicen detracción y, entre iguales, el más cercano a esa fecha.
    /// </summary>
    public static List<DetraccionCargoCandidate> Find(
        decimal total, DateTime generado, IEnumerable<TransactionCandidateDto> movements, int max)
    {
        var desde = generado.Date.AddDays(-1);
        return movements
            .Where(m => Math.Abs(m.Remaining - total) < 0.01m && m.TransactionDate.Date >= desde)
            .Select(m =>
            {
                var looks = LooksLikeDetraccion(m.Description);
                var reason = "importe exacto S/ " + total.ToString("N2", CultureInfo.InvariantCulture)
                             + (looks ? " · dice detracción" : string.Empty);
                return new DetraccionCargoCandidate(m, looks, reason);
            })
            .OrderByDescending(c => c.LooksLikeDetraccion)
            .ThenBy(c => c.Movement.TransactionDate)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// El cargo que se puede elegir solo: el único que dice detracción o, si ninguno lo dice, el
    /// único que hay. Si hay duda, null.
    /// </summary>
    public static DetraccionCargoCandidate? AutoPick(IReadOnlyList<DetraccionCargoCandidate> candidates)
    {
        var likely = candidates.Where(c => c.LooksLikeDetraccion).ToList();
        return likely.Count == 1 ? likely[0]
            : likely.Count == 0 && candidates.Count == 1 ? candidates[0]
            : null;
    }

    /// <summary>El número de un documento («F001-00001234») es el de esa serie y número.</summary>
    public static bool SameNumber(string documentNumber, string serie, string numero)
    {
        var text = documentNumber.Trim();
        var dash = text.LastIndexOf('-');
        var doc = dash < 0
            ? FenrinoAppExport.DocumentNumber(string.Empty, text)
            : FenrinoAppExport.DocumentNumber(text[..dash], text[(dash + 1)..]);
        return string.Equals(doc, FenrinoAppExport.DocumentNumber(serie, numero), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reparte el monto en el orden del lote: cada compra toma lo que le falta cubrir, sin pasar
    /// de su tope (el saldo de su documento) ni de lo que queda del cargo.
    /// </summary>
    public static List<(DetraccionLoteItem Item, decimal Amount)> Distribute(
        IEnumerable<DetraccionLoteItem> items, decimal total, Func<DetraccionLoteItem, decimal?> cap)
    {
        var result = new List<(DetraccionLoteItem, decimal)>();
        var left = total;
        foreach (var item in items)
        {
            if (left <= 0m)
                break;
            var amount = Math.Round(Math.Min(Math.Min(item.Pendiente, cap(item) ?? item.Pendiente), left), 2);
            if (amount <= 0m)
                continue;
            result.Add((item, amount));
            left -= amount;
        }

        return result;
    }

    private static bool LooksLikeDetraccion(string description)
    {
        var key = DetraccionComparer.NormalizeName(description);
        return key.Contains("DETRAC", StringComparison.Ordinal) || key.Contains("SPOT", StringComparison.Ordinal);
    }
}
