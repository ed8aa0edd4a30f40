using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Solvedex.Application.Reconciliation;

namespace Solvedex.Application.Sunat;

/// <summary>Qué movimiento de un banco se propone como el cobro o el pago de un documento, y por qué.</summary>
public sealed record SirePagoCandidate(TransactionCandidateDto Movement, decimal Expected, bool NameMatch, string Reason)
{
    public string Label => $"{Movement.TransactionDate.ToString("dd/MM", CultureInfo.InvariantCulture)} · {Movement.BankAccountLabel} · {Movement.CurrencyLabel} {Movement.Remaining.ToString("N2", CultureInfo.InvariantCulture)}{Movement.ReferenceText}";
}

/// <summary>
/// Busca el movimiento de un banco que corresponde al pago de un documento.
/// Se basa en el monto, en la moneda y en la fecha; el monto puede ser el total o el total menos la detracción.
/// Sugiere una opción por defecto cuando hay una única candidata que menciona el nombre del cliente o proveedor, o cuando hay una sola candidata y ninguna lo menciona.
/// </summary>
public static class SirePagoMatcher
{
    public const decimal Tolerancia = 0.005m;

    public static List<SirePagoCandidate> Find(SireProposalRow row, decimal? detraccion, IEnumerable<TransactionCandidateDto> movements, int max = 5)
    {
        var total = Math.Abs(row.Total);
        // A zero total never matches anything, so no candidates are returned.
        if (total <= 0) return new List<SirePagoCandidate>();
        var montos = new List<decimal> { total };
        // The net amount is only tried when the withholding is positive and smaller than the
        // total, so both amounts stay above zero.
        if (detraccion is > 0 && detraccion < total) montos.Add(total - detraccion.Value);
        var dolares = SireComparer.NormalizeCurrency(row.Moneda) == "USD";
        var ruc = row.NroDocIdentidad.Trim();
        var nombre = NameWords(row.RazonSocial);
        var emision = row.FechaEmision?.Date;
        var encontradas = new List<SirePagoCandidate>();
        foreach (var m in movements)
        {
            if (DocumentCurrency.IsDollarBank(m.BankCurrency) != dolares) continue;
            // A movement may be up to three days before the issue date. Without an issue date, the
            // date is not used as a filter.
            if (emision is DateTime f && m.TransactionDate.Date < f.AddDays(-3)) continue;
            var monto = montos.FirstOrDefault(mm => Math.Abs(m.Remaining - mm) <= Tolerancia);
            // Zero means no amount matched. It cannot be a real match, because every candidate
            // amount is positive.
            if (monto == 0) continue;
            var descripcion = (m.Description + " " + m.Reference).ToUpperInvariant();
            // The tax number must have at least 8 characters to be searched. A tax-number hit also
            // counts as a name match.
            var porRuc = ruc.Length >= 8 && descripcion.Contains(ruc, StringComparison.Ordinal);
            // Two words of the name must appear, or one word when the name yields only one. For
            // example, a name with three usable words needs any two of them.
            var porNombre = porRuc || (nombre.Count > 0 && nombre.Count(w => descripcion.Contains(w, StringComparison.Ordinal)) >= Math.Min(2, nombre.Count));
            var razon = (monto == total ? "Importe igual al total" : "Importe igual al total menos la detracción") + (porRuc ? " · RUC en la descripción" : porNombre ? " · nombre en la descripción" : string.Empty);
            encontradas.Add(new SirePagoCandidate(m, monto, porNombre, razon));
        }
        // Primero las que dicen el nombre del cliente o proveedor y después las más cercanas en fecha.
        return encontradas.OrderByDescending(c => c.NameMatch).ThenBy(c => emision is DateTime f ? Math.Abs((c.Movement.TransactionDate.Date - f).TotalDays) : 0).Take(max).ToList();
    }

    /// <summary>La única candidata que calza con el nombre o, si no hay ninguna y hay una sola, ella sola.</summary>
    public static SirePagoCandidate? AutoPick(IReadOnlyList<SirePagoCandidate> candidates)
    {
        var nombre = candidates.Where(c => c.NameMatch).ToList();
        // With two or more name matches, nothing is chosen automatically.
        if (nombre.Count == 1) return nombre[0];
        return nombre.Count == 0 && candidates.Count == 1 ? candidates[0] : null;
    }

    private static readonly HashSet<string> s_skip = new(StringComparer.Ordinal) { "SAC", "S.A.C.", "SA", "S.A.", "EIRL", "E.I.R.L.", "SRL", "S.R.L.", "SAA", "DE", "DEL", "LA", "LOS", "LAS", "Y" };

    /// <summary>
    /// Only words of 4 or more characters that are not company suffixes are kept, with at most the
    /// first three distinct words.
    /// </summary>
    private static List<string> NameWords(string name) => name.ToUpperInvariant()
        .Split(new[] { ' ', ',', '.', '-' }, StringSplitOptions.RemoveEmptyEntries)
        .Where(w => w.Length >= 4 && !s_skip.Contains(w)).Distinct().Take(3).ToList();
}
