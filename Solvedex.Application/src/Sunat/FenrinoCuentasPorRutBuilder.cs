/*
 * Summarises, for one book code, which account each third party's vouchers post to most often.
 * Calcular groups lines by voucher in first-seen order and keeps only vouchers that contain a line
 * of the requested book. For each kept voucher it picks a RUT and the first line whose account
 * starts with one of the book's prefixes, then tallies accounts and cost centres per RUT. Prefijos
 * supplies the account prefixes for each book code.
 */
namespace Solvedex.Application.Sunat;

public sealed record FenrinoCuentaPorRut(string Rut, string Nombre, string Cuenta, string CentroCosto, int Veces, int Comprobantes);
public sealed record FenrinoVouLinea(string Voucher, string Cuenta, string Rut, string Tl, string CentroCosto);

public static class FenrinoCuentasPorRutBuilder
{
    /// <summary>
    /// Book codes are trimmed and upper-cased, so " c " yields prefixes 6 and 3. An unknown code
    /// yields an empty list, and Calcular then returns an empty result.
    /// </summary>
    public static IReadOnlyList<string> Prefijos(string tl) => tl.Trim().ToUpperInvariant() switch
    {
        "C" => new[] { "6", "3" },
        "V" => new[] { "7" },
        "H" => new[] { "6" },
        _ => Array.Empty<string>()
    };

    public static Dictionary<string, FenrinoCuentaPorRut> Calcular(IEnumerable<FenrinoVouLinea> lineas, string tl, IReadOnlyDictionary<string, string>? nombres = null)
    {
        var libro = tl.Trim().ToUpperInvariant();
        var prefijos = Prefijos(libro);
        var resultado = new Dictionary<string, FenrinoCuentaPorRut>(StringComparer.OrdinalIgnoreCase);
        if (prefijos.Count == 0) return resultado;

        // grupos keeps vouchers in order of first appearance, so the index g later serves as a
        // recency rank. porVoucher only finds the list to append to, and voucher keys compare
        // case-sensitively.
        var grupos = new List<List<FenrinoVouLinea>>();
        var porVoucher = new Dictionary<string, List<FenrinoVouLinea>>(StringComparer.Ordinal);
        foreach (var l in lineas)
        {
            if (!porVoucher.TryGetValue(l.Voucher, out var grupo)) { grupo = new List<FenrinoVouLinea>(); porVoucher[l.Voucher] = grupo; grupos.Add(grupo); }
            grupo.Add(l);
        }

        var cuentasPorTercero = new Dictionary<string, Dictionary<string, (int Veces, int Orden, Dictionary<string, int> CentrosCosto)>>(StringComparer.OrdinalIgnoreCase);
        var comprobantesPorTercero = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var g = 0; g < grupos.Count; g++)
        {
            var lineasGrupo = grupos[g];
            if (!lineasGrupo.Any(l => string.Equals(l.Tl.Trim(), libro, StringComparison.OrdinalIgnoreCase))) continue;
            var cuenta = lineasGrupo.FirstOrDefault(l => prefijos.Any(p => l.Cuenta.Trim().StartsWith(p, StringComparison.Ordinal)));
            // The third party is taken from a line that has a RUT and an account starting with 42
            // or 12. Failing that, it falls back to the first line with any RUT. A voucher with no
            // RUT at all is dropped.
            var tercero = lineasGrupo.FirstOrDefault(l => l.Rut.Trim().Length > 0 && (l.Cuenta.Trim().StartsWith("42", StringComparison.Ordinal) || l.Cuenta.Trim().StartsWith("12", StringComparison.Ordinal))) ?? lineasGrupo.FirstOrDefault(l => l.Rut.Trim().Length > 0);
            var rut = tercero?.Rut.Trim();
            if (string.IsNullOrEmpty(rut)) continue;
            // Vouchers are counted per RUT before the account check, so Comprobantes can exceed
            // Veces when some vouchers have no prefix account.
            comprobantesPorTercero[rut] = comprobantesPorTercero.GetValueOrDefault(rut) + 1;
            if (cuenta is null) continue;

            var cuentaCodigo = cuenta.Cuenta.Trim();
            if (!cuentasPorTercero.TryGetValue(rut, out var cuentas)) cuentasPorTercero[rut] = cuentas = new Dictionary<string, (int, int, Dictionary<string, int>)>(StringComparer.OrdinalIgnoreCase);
            // The tuple is a copy, but its cost-centre dictionary is shared, so the increment
            // below updates the stored dictionary in place. Orden is rewritten to g on every hit,
            // ending as the last voucher index that used the account.
            var origen = cuentas.TryGetValue(cuentaCodigo, out var existente) ? existente : (Veces: 0, Orden: g, CentrosCosto: new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
            var centro = cuenta.CentroCosto.Trim();
            if (centro.Length > 0) origen.CentrosCosto[centro] = origen.CentrosCosto.GetValueOrDefault(centro) + 1;
            cuentas[cuentaCodigo] = (origen.Veces + 1, g, origen.CentrosCosto);
        }

        // Only RUTs with at least one prefix account get an entry. RUTs counted only in
        // comprobantesPorTercero are left out.
        foreach (var (rut, cuentas) in cuentasPorTercero)
        {
            // Ties on Veces go to the account used in the later voucher. For example, 601 (2 uses,
            // last in voucher 3) and 631 (2 uses, last in voucher 5) yield 631.
            var principal = cuentas.OrderByDescending(kv => kv.Value.Veces).ThenByDescending(kv => kv.Value.Orden).Select(kv => new { Cuenta = kv.Key, kv.Value }).First();
            // The most frequent cost centre wins, and the stable sort keeps the first-recorded
            // centre on a tie. If no centre was recorded, the result is an empty string.
            var centroCosto = principal.Value.CentrosCosto.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault() ?? string.Empty;
            // The lookup uses the trimmed RUT with whatever comparer nombres has. A missing name
            // becomes an empty string.
            var nombre = nombres is not null && nombres.TryGetValue(rut, out var nombreOriginal) ? nombreOriginal.Trim() : string.Empty;
            resultado[rut] = new FenrinoCuentaPorRut(rut, nombre, principal.Cuenta, centroCosto, principal.Value.Veces, comprobantesPorTercero.GetValueOrDefault(rut));
        }

        return resultado;
    }
}
