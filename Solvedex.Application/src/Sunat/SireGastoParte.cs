namespace Solvedex.Application.Sunat;

/// <summary>
/// Parte del gasto de un comprobante repartida a una cuenta.
/// </summary>
public sealed record SireGastoParte(
    string Cuenta,
    string CentroCosto,
    string Presupuesto,
    decimal Importe,
    string Glosa = "");

/// <summary>
/// Reparte el gasto de un comprobante entre cuentas por el valor de venta de sus items
/// (gasto x peso del grupo / peso total). Cada item usa la ultima eleccion registrada para su
/// linea o, si falta, los valores por defecto.
/// </summary>
public static class SireItemAllocator
{
    /// <summary>
    /// Reparte por grupos: los items con la misma eleccion (cuenta+CC+presupuesto+glosa) se suman
    /// en una sola parte. Si el total o algun grupo queda en cero o negativo, se reintenta con el
    /// valor absoluto de cada item; el redondeo deja la diferencia en la parte de mayor valor
    /// absoluto. Null si no hay items, el gasto es cero o no se puede repartir.
    /// </summary>
    public static List<SireGastoParte>? Allocate(
        decimal gasto,
        IReadOnlyList<CpeItem> items,
        IReadOnlyList<SireItemChoice> choices,
        string cuentaPorDefecto,
        string ccPorDefecto,
        string prePorDefecto) =>
        items.Count == 0 || gasto == 0m
            ? null
            : Group(gasto, items, choices, cuentaPorDefecto, ccPorDefecto, prePorDefecto, false)
              ?? Group(gasto, items, choices, cuentaPorDefecto, ccPorDefecto, prePorDefecto, true);

    private static List<SireGastoParte>? Group(
        decimal gasto,
        IReadOnlyList<CpeItem> items,
        IReadOnlyList<SireItemChoice> choices,
        string cuentaPorDefecto,
        string ccPorDefecto,
        string prePorDefecto,
        bool absolute)
    {
        // When a line has several choices, the last one registered wins.
        var porLinea = (choices ?? Array.Empty<SireItemChoice>())
            .GroupBy(c => c.Linea)
            .ToDictionary(g => g.Key, g => g.Last());
        var grupos = new Dictionary<(string Cuenta, string CC, string Pre, string Glosa), decimal>();
        // Keeps groups in the order they first appear, so the output order follows the items.
        var orden = new List<(string Cuenta, string CC, string Pre, string Glosa)>();
        for (var idx = 0; idx < items.Count; idx++)
        {
            var valor = absolute ? Math.Abs(items[idx].ValorVenta) : items[idx].ValorVenta;
            // Zero-value items carry no weight and never create a group.
            if (valor == 0m) continue;
            // Choice lines are 1-based, so item index 0 matches line 1.
            porLinea.TryGetValue(idx + 1, out var eleccion);
            var cuenta = (eleccion?.Cuenta ?? string.Empty).Trim() is { Length: > 0 } sc ? sc : cuentaPorDefecto.Trim();
            var cc = (eleccion?.CentroCosto ?? string.Empty).Trim() is { Length: > 0 } scc ? scc : ccPorDefecto.Trim();
            var pre = (eleccion?.Presupuesto ?? string.Empty).Trim() is { Length: > 0 } sp ? sp : prePorDefecto.Trim();
            var glosa = SireGlosaPrompt.Clean(eleccion?.Glosa);
            // The note is part of the key, so one account with different notes stays as separate
            // parts.
            var clave = (cuenta, cc, pre, glosa);
            if (!grupos.ContainsKey(clave))
            {
                grupos[clave] = 0m;
                orden.Add(clave);
            }
            grupos[clave] += valor;
        }
        var totalPeso = grupos.Values.Sum();
        // A zero or negative total or group makes this return null, so Allocate retries with
        // absolute values. If that pass also fails (every item is zero), the caller gets null.
        if (totalPeso <= 0m || grupos.Values.Any(v => v <= 0m)) return null;
        var partes = orden.Select(k => new SireGastoParte(
            k.Cuenta,
            k.CC,
            k.Pre,
            Math.Round(gasto * grupos[k] / totalPeso, 2, MidpointRounding.AwayFromZero),
            k.Glosa)).ToList();
        // Rounding each part to two decimals can leave a few cents off the expense.
        var diferencia = gasto - partes.Sum(p => p.Importe);
        if (diferencia != 0m)
        {
            // Ties keep item order, so the first largest share gets the difference. For example,
            // 100 split over three equal groups gives 33.33 each, and the first one becomes 33.34
            // so the parts sum to 100.
            var mayor = partes.Select((p, i) => (p, i)).OrderByDescending(x => Math.Abs(x.p.Importe)).First();
            partes[mayor.i] = mayor.p with { Importe = mayor.p.Importe + diferencia };
        }

        return partes;
    }
}
