/*
 * Supporting pieces for the single-movement reconciliation modal: placeholder catalog options, a
 * list of words that cannot identify a person, the inputs that trigger a panel preview, link
 * creation, and accumulation of preview journal lines into debit and credit totals. Three static
 * caches live for the whole process and are shared by every modal instance: catalog options per
 * company for 10 minutes, and honorarium and SIRE candidates per period for 5 minutes. The two
 * candidate caches expose Clear to force the next call to reload. The SIRE panel checkboxes are
 * persisted as JSON under the user's application data folder.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Modal for reconciling a single banking movement against an initial or accounting document.
/// Displays the movement data (read-only) and lets the user link by document or by
/// accounting entry, accepting multiple links until the remaining balance is zero.
/// </summary>
public partial class ReconciliationLinkViewModel : ObservableObject
{
    /// <summary>
    /// Placeholder whose code is a dash, used when no cash-flow option is chosen.
    /// </summary>
    internal static readonly CatalogOption NoFlujoEfectivo = new("-", "(Sin flujo de efectivo)");

    internal static readonly CatalogOption NoMedioPago = new("-", "(Sin medio de pago)");

    // Words that don't identify a person: types, channels, SUNAT noise. If a
    // surname is among them ("BANCO de credito", "De Lima Perez"), substring
    // matching would let one word vouch for someone else. Digits are dropped
    // too: a number in a description can't be matched against a name.
    private static readonly HashSet<string> DescriptionNoiseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SA", "SAC", "SRL", "EIRL", "SCRL", "SAA", "DEPOSITO", "DEPOSITOS", "ABONO", "ABONOS",
        "TRANSFERENCIA", "TRANSF", "PAGO", "PAGOS", "INMEDIATO", "EFECTIVO", "INGRESO", "RETIRO",
        "OFICINA", "CTA", "CUENTA", "VEN", "DEL", "LAS", "LOS", "BANCA", "MOVIL", "BMV", "REC",
        "DOMICIL", "CARGO", "COMISION", "INTERBANCARIA", "TRAN", "TRF", "OPE", "OPERACION",
        "CAJERO", "AGENTE", "VENTANILLA", "CHEQUE", "YAPE", "PLIN", "CEL", "APP", "WEB", "BCP",
        "BBVA", "IBK", "SCOTIABANK"
    };

    // Inputs that change what exactly one panel row would add.
    private static readonly TimeSpan VouPreviewDelay = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// Compared ordinally, so entries must match the property names produced by nameof exactly.
    /// </summary>
    private static readonly HashSet<string> VouPreviewInputs = new(StringComparer.Ordinal)
    {
        nameof(VouLinkAmountSoles), nameof(VouExchangeRate), nameof(VouDocumentAmount),
        nameof(VouGlosa), nameof(SelectedFlujoEfectivo), nameof(SelectedMedioPago),
    };

    /// <summary>
    /// Links the selected candidate document for the effective amount. The exchange rate is sent
    /// only when the currencies differ and is null otherwise. The call passes no cancellation
    /// token, and service exceptions propagate to the caller; true is returned only after the call
    /// completes.
    /// </summary>
    private async Task<bool> CreateLinkAsync(IReconciliationService s)
    {
        await s.CreateLinkAsync(new()
        {
            BankTransactionId = Transaction.Id,
            TargetType = RestrictedTargetType,
            DocumentId = SelectedVouCandidate.DocumentId,
            Amount = VouEffectiveLinkAmount,
            Notes = VouGlosa,
            ExchangeRate = VouCurrencyDiffers ? VouExchangeRate : null,
            Deductions = VouDeductionRequests(),
        }, default);

        return true;
    }

    private void AddPreviewLine(string account, string detail, decimal amount, bool credit)
    {
        // Zero amounts add no row and leave both totals unchanged.
        if (amount == 0m)
        {
            return;
        }

        // A credit fills only the Haber column and a debit only the Debe column. For example, a
        // credit of 100 adds the row (null, 100) and raises PanelPreviewHaber by 100.
        PanelPreviewLines.Add(new PanelPreviewLine(
            account,
            detail,
            credit ? (decimal?)null : amount,
            credit ? amount : (decimal?)null));

        if (credit)
        {
            PanelPreviewHaber += amount;
            return;
        }

        PanelPreviewDebe += amount;
    }

    /// <summary>
    /// Only the document's currency code is compared with the bank currency; the tuple's native and
    /// amount values are ignored.
    /// </summary>
    private bool DocumentDiffersFromBankCurrency((PanelDocumentRow doc, decimal native, decimal amt) p) => DocumentCurrency.Differs(p.doc.Document.CurrencyCode, BankCurrency);

    private static class CatalogCache
    {
        private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);
        private static readonly object Gate = new();
        private static readonly Dictionary<Guid, (DateTime At, List<CatalogOption> Flujos, List<CatalogOption> MediosPago)> Items = [];

        public static async Task<(List<CatalogOption> Flujos, List<CatalogOption> MediosPago)> GetAsync(
            Guid companyId, Func<Task<(List<CatalogOption>, List<CatalogOption>)>> load)
        {
            lock (Gate)
            {
                // Expiry is measured in UTC, so a hit must be younger than 10 minutes.
                if (Items.TryGetValue(companyId, out var hit) && DateTime.UtcNow - hit.At < Ttl)
                {
                    return (hit.Flujos, hit.MediosPago);
                }
            }

            // The load runs outside the lock so it does not block other callers. Two concurrent
            // misses can both load, and the last write wins.
            var loaded = await load();

            // The result is cached only when both lists are non-empty, so an empty result is
            // returned but retried on the next call.
            if (loaded.Item1.Count > 0 && loaded.Item2.Count > 0)
            {
                lock (Gate)
                {
                    Items[companyId] = (DateTime.UtcNow, loaded.Item1, loaded.Item2);
                }
            }

            return loaded;
        }
    }

    private static class HonorarioCandidateCache
    {
        private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
        private static readonly object Gate = new();
        private static readonly Dictionary<string, (DateTime At, IReadOnlyList<HonorarioComparisonRow> Rows)> Items = [];

        public static async Task<IReadOnlyList<HonorarioComparisonRow>> GetAsync(IServiceScopeFactory scopeFactory, string periodo)
        {
            lock (Gate)
            {
                // Expiry is measured in local time here, unlike CatalogCache.
                if (Items.TryGetValue(periodo, out var hit) && DateTime.Now - hit.At < Ttl)
                {
                    return hit.Rows;
                }
            }

            // Starts empty so that a failure below still yields an empty list.
            var rows = (IReadOnlyList<HonorarioComparisonRow>)[];
            try
            {
                using var scope = scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>();
                var comparison = await service.CompareAsync(periodo);

                // The exclusion keys file is optional: a missing file or a JSON null gives an
                // empty, case-insensitive set.
                var exclPath = Path.Combine(await service.GetAreaFolderAsync("honorarios"), "excluidos.json");
                var excluidos = File.Exists(exclPath)
                    ? new HashSet<string>(JsonSerializer.Deserialize<List<string>>(await File.ReadAllTextAsync(exclPath)) ?? [], StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Already paid → already counted.
                var datos = await HonorarioDatosStore.LoadAsync(scopeFactory);
                // Keeps only rows found in SUNAT alone that are not excluded and have no recorded
                // cash payment.
                rows = comparison.Rows
                    .Where(r => r.Status == HonorarioMatchStatus.InSunatOnly
                        && !excluidos.Contains(r.ExclusionKey)
                        && (!datos.TryGetValue(r.ExclusionKey, out var d) || d.PagoCaja is null))
                    .ToList();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller gets an empty list.
                Log.Warning(ex, "Vinculación: no se pudieron leer los recibos por honorarios del {Periodo}", periodo);
            }

            lock (Gate)
            {
                // Even an empty or failed result is cached for 5 minutes, unlike CatalogCache;
                // Clear is the way to force a retry sooner.
                Items[periodo] = (DateTime.Now, rows);
            }

            return rows;
        }

        /// <summary>
        /// Drops every period at once.
        /// </summary>
        public static void Clear()
        {
            lock (Gate)
            {
                Items.Clear();
            }
        }
    }

    [SuppressMessage(
        "Design",
        "CA1812:Avoid uninstantiated internal classes",
        Justification = "Instantiated through System.Text.Json deserialization.")]
    private sealed record SirePanelPrefs(bool IncludeSire, bool SoloSire)
    {
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Solvedex",
            "vinculacion-sire.json");

        /// <summary>
        /// A missing file, a JSON null or any read or parse error all fall back to both flags
        /// false.
        /// </summary>
        public static SirePanelPrefs Load()
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<SirePanelPrefs>(File.ReadAllText(FilePath)) ?? new SirePanelPrefs(false, false)
                    : new SirePanelPrefs(false, false);
            }
            catch
            {
                return new SirePanelPrefs(false, false);
            }
        }

        public static void Save(SirePanelPrefs prefs)
        {
            try
            {
                // Creates the folder before writing; failures are logged rather than thrown.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Vinculación: no se pudo guardar la preferencia de SIRE");
            }
        }
    }

    private static class SireCandidateCache
    {
        private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
        private static readonly object Gate = new();
        /// <summary>
        /// Entries are keyed by book and period together, so the same period in different books is
        /// cached separately.
        /// </summary>
        private static readonly Dictionary<(SireBook, string), (DateTime At, IReadOnlyList<SireComparisonRow> Rows)> Items = [];

        public static async Task<IReadOnlyList<SireComparisonRow>> GetAsync(IServiceScopeFactory scopeFactory, SireBook book, string periodo)
        {
            lock (Gate)
            {
                if (Items.TryGetValue((book, periodo), out var hit) && DateTime.Now - hit.At < Ttl)
                {
                    return hit.Rows;
                }
            }

            // Unlike the honorarium cache, exceptions here propagate and nothing is cached for
            // that key.
            using var scope = scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var download = await service.LoadSavedProposalAsync(book, periodo);
            var rows = (IReadOnlyList<SireComparisonRow>)[];
            // The comparison runs only when a saved proposal has rows; otherwise an empty list is
            // cached for the 5-minute window.
            if (download.Rows.Count > 0)
            {
                rows = (await service.CompareWithFenrinoAsync(book, periodo, download.Rows)).Rows;
            }

            lock (Gate)
            {
                Items[(book, periodo)] = (DateTime.Now, rows);
            }

            return rows;
        }

        public static void Clear()
        {
            lock (Gate)
            {
                Items.Clear();
            }
        }
    }
}
