/*
 * Covers four jobs of the SIRE comparison view model: reading FENRINO's chart of accounts, saving
 * per-party main and counterpart accounts, writing exchange rate, budget and goods-type data onto
 * pending documents, and loading the cash-payment panel's options. Party accounts are saved
 * through IPartyProfileService one party at a time. Afterwards, pending rows of parties whose main
 * account was set lose their hand-picked account and cost center, which is stored with
 * SaveGlosasAsync before the ledger is reloaded. Document data follows the same order:
 * SaveGlosasAsync persists it first, then the rows are updated while _fillingGridEdits is raised.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>Lee en vivo el plan de cuentas de FENRINO, para elegir la cuenta de la columna o de la hoja.</summary>
    public async Task<IReadOnlyList<CatalogOption>> LoadChartOptionsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        // Only active accounts that allow postings are kept, both for the returned options and for
        // the type cache.
        var accounts = (await scope.ServiceProvider.GetRequiredService<IChartOfAccountService>().ListAsync())
            .Where(account => account.IsActive && account.PermiteMovimientos).ToList();
        // The cache is rebuilt from scratch on every load, so codes that were deactivated since
        // the last load drop out. Keys are trimmed; a missing type is stored as an empty string.
        _chartTypeByCode.Clear();
        foreach (var account in accounts)
        {
            _chartTypeByCode[account.Code.Trim()] = (account.FenrinoTypeCode ?? string.Empty).Trim().ToUpperInvariant();
        }
        // Ordinal ordering compares character by character, so "101" sorts before "11".
        return accounts.OrderBy(account => account.Code, StringComparer.Ordinal)
            .Select(account => new CatalogOption(account.Code, account.Name)).ToList();
    }

    // --- Cuentas contables de clientes y proveedores -------------------------------------

    /// <summary>
    /// Por cada cliente o proveedor elegido, guarda la cuenta principal o la de contrapartida
    /// que tomarán sus comprobantes, y refresca los datos de cada comprobante en la grilla.
    /// </summary>
    public async Task<SirePartyAccountsResult> ApplyPartyAccountsAsync(SirePartyAccountsRequest request,
        IReadOnlyList<SirePartyTarget> targets, IProgress<string>? progress = null)
    {
        var errors = new List<string>();
        // These count account records rather than parties, so one party with both SetMain and
        // SetCounterpart can add two.
        int saved = 0, already = 0;
        var changedMain = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
        int step = 0;
        foreach (var party in targets)
        {
            progress?.Report($"{++step} de {targets.Count}: {party.Name}");
            // The ledger snapshot is read once per party and passed unchanged to both saves, so
            // the counterpart save never sees the main save's result.
            var existing = _partyLedger.TryGetValue(party.Rut, out var cuentas) ? cuentas : [];
            try
            {
                if (request.SetMain)
                {
                    if (await SaveOneAsync(service, party, existing, MainUsage, request.MainAccount,
                            request.MainCurrency, request.CostCenter.Trim(), request.Replace)) saved++;
                    else already++;
                    // The RUT is recorded even when the account already matched, so that party's
                    // pending rows are still reset below.
                    changedMain.Add(party.Rut);
                }
                if (request.SetCounterpart)
                {
                    if (await SaveOneAsync(service, party, existing, CounterpartUsage, request.CounterpartAccount,
                            request.CounterpartCurrency, costCenter: null, request.Replace)) saved++;
                    else already++;
                }
            }
            catch (InvalidOperationException error)
            {
                errors.Add($"{party.Name} ({party.Rut}): {error.Message}");
            }
            catch (Exception error)
            {
                Serilog.Log.Error(error, "SIRE: no se pudo guardar la cuenta contable de {Rut}", party.Rut);
                errors.Add($"{party.Name} ({party.Rut}): {error.Message}");
            }
        }

        // Los comprobantes por llevar de esos clientes o proveedores pierden la cuenta y el
        // centro de costo elegidos a mano, para que tomen la cuenta anotada.
        var rowsUpdated = 0;
        // Only a main-account change resets rows; counterpart-only requests leave hand picks
        // alone.
        if (changedMain.Count > 0)
        {
            var entries = new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal);
            foreach (var row in _allRows.Where(r => r.CanLlevar && changedMain.Contains(RutOf(r))))
            {
                // Counts every pending row of those parties, including rows that had nothing
                // chosen by hand.
                rowsUpdated++;
                if (row.CuentaElegida is not null || row.CentroCostoElegido is not null)
                {
                    row.CuentaElegida = null;
                    row.CentroCostoElegido = null;
                    // Rows without a key are cleared in memory only, because the glosa store is
                    // keyed by row.Key.
                    if (row.Key.Length > 0)
                        entries[row.Key] = new SireGlosaEntry(row.Glosa, row.GlosaOrigen,
                            string.Empty, string.Empty, null, null, null, null, null, null, null, null, null);
                }
            }
            if (entries.Count > 0)
            {
                // A failure here is reported as a message rather than thrown, and the party
                // accounts already saved stay saved.
                try
                {
                    await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
                        .SaveGlosasAsync(Book, PerTributario, entries);
                }
                catch (Exception error)
                {
                    Serilog.Log.Warning(error, "SIRE: no se pudo quitar la cuenta elegida a mano de {Count} comprobante(s)", entries.Count);
                    errors.Add($"No se pudo actualizar la cuenta elegida antes en «Llevar a FENRINO»: {error.Message}");
                }
            }
        }

        // The ledger is reloaded so later lookups and the selected row's accounts reflect the
        // records just written.
        await LoadPartyLedgerAsync();
        RefreshDocAccounts(SelectedRow);
        // Example: 3 saved, 1 already present, 2 targets, 5 rows and no errors gives "Cuentas
        // contables: 3 guardada(s), 1 ya estaba(n) para 2 …; 5 comprobante(s) por llevar usarán
        // esa cuenta." The error flag is set whenever any party failed.
        SetStatus($"Cuentas contables: {saved} guardada(s){(already > 0 ? $", {already} ya estaba(n)" : string.Empty)}" +
                  $" para {targets.Count} {PartyWordPlural}; {rowsUpdated} comprobante(s) por llevar usarán esa cuenta" +
                  $"{(errors.Count > 0 ? $". {errors.Count} con error." : ".")}", errors.Count > 0);
        Serilog.Log.Information("SIRE {Book} {Period}: cuentas de {Parties} {Word} → {Saved} guardadas, {Already} ya estaban, {Rows} comprobantes, {Errors} errores",
            Book, PerTributario, targets.Count, PartyWordPlural, saved, already, rowsUpdated, errors.Count);
        return new SirePartyAccountsResult(saved, already, rowsUpdated, errors);
    }

    /// <summary>
    /// Returns true when it wrote or deleted anything and false when a matching record already
    /// existed with nothing to remove. The caller counts false as "already".
    /// </summary>
    private static async Task<bool> SaveOneAsync(IPartyProfileService service, SirePartyTarget party,
        List<PartyAccountingAccountDto> existing, Domain.Entities.PartyAccountUsage usage,
        string accountCode, string currency, string? costCenter, bool replace)
    {
        string code = accountCode.Trim();
        string cur = (currency ?? string.Empty).Trim().ToUpperInvariant();
        // The code is compared case-insensitively. A blank requested currency matches a record in
        // any currency.
        var current = existing.FirstOrDefault(e => e.Usage == usage && string.Equals(e.AccountCode, code, StringComparison.OrdinalIgnoreCase)
            && (cur.Length == 0 || string.Equals((e.Currency ?? string.Empty).Trim(), cur, StringComparison.OrdinalIgnoreCase)));
        // Deleting other codes of the same usage happens only with replace and no currency. When a
        // currency is given, every other record is kept.
        var shadows = replace && cur.Length == 0
            ? existing.Where(e => e.Usage == usage && !string.Equals(e.AccountCode, code, StringComparison.OrdinalIgnoreCase)).ToList()
            : [];

        // The cost center is compared only when one is passed. The counterpart save passes null,
        // so any cost center matches. Example: existing main 4211 PEN with center "A", request
        // 4211 PEN "A" without replace leaves shadows empty and returns false.
        if (current is not null && (costCenter is null || string.Equals((current.CostCenter ?? string.Empty).Trim(), costCenter, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var other in shadows)
            {
                await service.DeleteAccountAsync(other.Id);
            }
            return shadows.Count > 0;
        }

        // Prefer updating the matching record; with replace, reuse the first record of this usage
        // (in that currency, when one is given) so its Id and notes are kept; otherwise Guid.Empty
        // asks for a new record.
        var target = current ?? (replace ? existing.FirstOrDefault(e => e.Usage == usage
            && (cur.Length == 0 || string.Equals((e.Currency ?? string.Empty).Trim(), cur, StringComparison.OrdinalIgnoreCase))) : null);
        // Example: existing main 4212 only, request 4211 with no currency and replace. Then
        // current is null, shadows is [4212] and target is that 4212 record, so it is rewritten as
        // 4211 under the same Id.
        await service.SaveAccountAsync(new SavePartyAccountingAccountRequest
        {
            Id = target?.Id ?? Guid.Empty,
            PartyCode = party.Rut,
            PartyName = party.Name,
            AccountCode = code,
            Usage = usage,
            Currency = cur,
            CostCenter = costCenter,
            Notes = target?.Notes ?? "Asignada desde SIRE"
        });
        // The reused target is skipped, otherwise the record just saved would be deleted.
        foreach (var shadow in shadows.Where(e => e.Id != target?.Id))
        {
            await service.DeleteAccountAsync(shadow.Id);
        }
        return true;
    }

    /// <summary>
    /// Los comprobantes de la grilla (los elegidos, si no se pasan) que aún se pueden llevar
    /// y tienen clave, sin repetir.
    /// </summary>
    public List<SireComparisonRow> DocDataTargets(IReadOnlyList<SireComparisonRow>? rows = null) =>
        [.. (rows ?? SelectedMissing()).Where(r => r.CanLlevar && r.Key.Length > 0).Distinct()];

    /// <summary>
    /// A null argument leaves that field untouched. An empty string string is returned when there
    /// are no eligible rows or nothing to set.
    /// </summary>
    public async Task<string> ApplyDocDataAsync(IReadOnlyList<SireComparisonRow> rows,
        decimal? tipoCambio, string? presupuesto, string? tipoBien)
    {
        var targets = DocDataTargets(rows);
        if (targets.Count == 0 || (tipoCambio is null && presupuesto is null && tipoBien is null)) return string.Empty;

        string? pre = presupuesto?.Trim();
        // The budget item is checked only when FENRINO options are loaded; with no options any
        // code passes.
        if (pre is { Length: > 0 } && GridPresupuestoOptions is { Count: > 0 } opciones
            && !opciones.Any(o => o.Code.Trim() == pre))
        {
            // Thrown before anything is written, so an unknown budget item changes neither the
            // store nor the grid.
            throw new InvalidOperationException($"La partida {pre} no está en el presupuesto de FENRINO.");
        }
        // The goods type applies only to purchases. In sales it is forced to null, so it is never
        // written or changed.
        string? tb = IsVentas ? null : tipoBien?.Trim();
        var entries = new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal);
        int conTc = 0;
        foreach (var row in targets)
        {
            // Rows that don't use an exchange rate (sales in soles) get null. conTc counts the
            // rows that did receive the rate.
            decimal? tc = tipoCambio is { } posible && UsesTipoCambio(row) ? posible : null;
            if (tc is not null) conTc++;
            // Account, cost center and cash payment are sent as null. A blank budget is stored as
            // "-", while the row itself receives the empty string.
            entries[row.Key] = new SireGlosaEntry(row.Glosa, row.GlosaOrigen,
                Cuenta: null, CentroCosto: null,
                Presupuesto: pre is null ? null : (pre.Length > 0 ? pre : "-"),
                TipoCambio: tc,
                TipoBien: tb, PagoCaja: null);
        }
        // Persisting before touching the rows means a failed save throws with the grid unchanged.
        using (var scope = _scopeFactory.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
                .SaveGlosasAsync(Book, PerTributario, entries);
        }
        // The flag is raised around the row assignments and lowered in finally, even if a setter
        // throws.
        _fillingGridEdits = true;
        try
        {
            foreach (var row in targets)
            {
                if (pre is not null) row.PresupuestoElegido = pre;
                if (tipoCambio is not null && UsesTipoCambio(row))
                    row.TipoCambioElegido = tipoCambio > 0 ? tipoCambio : null;
                if (tb is not null) row.TipoBienElegido = tb.Length > 0 ? tb : null;
            }
        }
        finally
        {
            _fillingGridEdits = false;
        }
        AnnotatePartyLedger(targets);
        var datos = new List<string>();
        // Example: rate 3.7512 over 4 rows, 3 of which use it, plus an empty budget gives "4
        // comprobante(s): tipo de cambio 3.751 en 3, sin presupuesto."
        if (tipoCambio is not null) datos.Add(conTc == 0
            ? "el tipo de cambio no se aplicó (ventas en soles)"
            : tipoCambio > 0 ? $"tipo de cambio {tipoCambio:0.000} en {conTc}" : $"tipo de cambio según la fecha en {conTc}");
        if (pre is not null) datos.Add(pre.Length > 0 ? "presupuesto " + pre : "sin presupuesto");
        if (tb is not null) datos.Add(tb.Length > 0 ? "tipo de bien " + tb : "sin tipo de bien");
        string aviso = $"{targets.Count} comprobante(s): {string.Join(", ", datos)}.";
        SetGridMessage(aviso);
        return aviso;
    }

    private static bool IsDollar(SireComparisonRow row) => CurrencyOf(row) == "USD";

    /// <summary>
    /// El tipo de cambio de cada fecha, para la columna TC: FENRINO primero y SUNAT después;
    /// el resto queda en blanco para escribirlo, y se avisa en la grilla.
    /// </summary>
    private async Task FillTipoCambioPorFechaAsync(IReadOnlyList<SireComparisonRow> rows)
    {
        // Skipped rows are those that can't be carried, don't use a rate, or have no date, and
        // dollar rows whose SUNAT record already has a positive rate.
        var targets = rows.Where(r => r.CanLlevar && UsesTipoCambio(r) && r.FechaEmision is not null
            && !(IsDollar(r) && r.Sunat?.TipoCambio is > 0)).ToList();
        if (targets.Count == 0) return;
        try
        {
            // If the defaults can't be read, they stay null and every date falls through to the
            // exchange-rate service.
            FenrinoAppDefaults? defaults = null;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                defaults = await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
                    .GetFenrinoDefaultsAsync(Book, PerTributario);
            }
            catch (Exception error)
            {
                Serilog.Log.Warning(error, "SIRE: no se pudo leer el tipo de cambio de FENRINO para la grilla");
            }
            var porFecha = new Dictionary<DateTime, decimal?>();
            foreach (var fecha in targets.Select(r => r.FechaEmision!.Value.Date).Distinct().OrderBy(d => d))
            {
                // FENRINO first; SUNAT is asked only when FENRINO has no positive rate for that
                // date, once per distinct date.
                decimal? rate = defaults?.SellRate(fecha);
                if (rate is null or <= 0)
                {
                    try
                    {
                        using var scope = _scopeFactory.CreateScope();
                        var sbs = await scope.ServiceProvider.GetRequiredService<IExchangeRateService>().GetSellRateAsync(fecha);
                        rate = sbs.Found ? sbs.Rate : null;
                    }
                    catch (Exception error)
                    {
                        Serilog.Log.Warning(error, "SIRE: no se pudo leer el tipo de cambio del {Fecha:dd/MM/yyyy}", fecha);
                    }
                }
                // Rates are rounded to three decimals, for example 3.7249 becomes 3.725. A missing
                // or non-positive rate is stored as null.
                porFecha[fecha] = rate is > 0 ? Math.Round(rate.Value, 3) : null;
            }
            foreach (var row in targets)
            {
                // Every target is overwritten, including with null when no rate was found for its
                // date.
                row.TipoCambioFecha = porFecha.GetValueOrDefault(row.FechaEmision!.Value.Date);
            }
            // A row counts as missing when it has neither a date rate nor a positive hand-entered
            // rate; "is not > 0" also holds for null.
            int sinTc = targets.Count(r => r.TipoCambioFecha is null && r.TipoCambioElegido is not > 0);
            if (sinTc > 0)
                SetGridMessage($"{sinTc} comprobante(s) sin tipo de cambio en FENRINO ni en SUNAT para su fecha: escríbelo en la columna TC.", true);
        }
        catch (Exception error)
        {
            Serilog.Log.Warning(error, "SIRE: no se pudo llenar la columna TC por fecha");
        }
    }

    /// <summary>En ventas, el tipo de cambio solo va en las de dólares; en compras, en todas.</summary>
    private bool UsesTipoCambio(SireComparisonRow row) => IsDollar(row) || !IsVentas;

    // --- Pago a caja ---------------------------------------------------------------------

    public async Task<(IReadOnlyList<CatalogOption> Origins, IReadOnlyList<CatalogOption> Bancos)> LoadPagoCajaOptionsAsync()
    {
        var setup = await LoadPagoCajaSetupAsync();
        return (setup.Origins, setup.Bancos);
    }

    /// <summary>
    /// Lo del panel Pago a caja, todo de FENRINO: los orígenes, las cuentas 10 con su nombre,
    /// el origen de cobranzas o de pagos según el libro y la cuenta de caja en cada moneda.
    /// </summary>
    public async Task<(IReadOnlyList<CatalogOption> Origins, IReadOnlyList<CatalogOption> Bancos, string Origen,
        string CuentaSoles, string CuentaDolares)> LoadPagoCajaSetupAsync()
    {
        // Unlike the TC fill, nothing is caught here, so a failure to read the defaults reaches
        // the caller.
        using var scope = _scopeFactory.CreateScope();
        var defaults = await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
            .GetFenrinoDefaultsAsync(Book, PerTributario);
        var origins = defaults.Origenes
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new CatalogOption(kv.Key, kv.Value))
            .ToList();
        // Keeps account codes that begin with "10" after trimming, sorted ordinally, with the
        // trimmed code as the option value.
        var bancos = defaults.Accounts
            .Where(kv => kv.Key.Trim().StartsWith("10", StringComparison.Ordinal))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new CatalogOption(kv.Key.Trim(), kv.Value))
            .ToList();
        // The collections origin is used for sales and the payments origin for purchases.
        return (origins, bancos, IsVentas ? defaults.OrigenCobranzas : defaults.OrigenPagos,
            defaults.CuentaPagoCajaSoles, defaults.CuentaPagoCajaDolares);
    }

    /// <summary>
    /// Suma del total por pagar, con la moneda si todas las filas tienen la misma; si las
    /// monedas están mezcladas, la moneda va en blanco.
    /// </summary>
    public static (decimal Amount, string Currency) TotalPago(IReadOnlyList<SireComparisonRow> rows)
    {
        var monedas = rows.Select(CurrencyOf).Distinct().ToList();
        // Absolute values are summed, so negative totals add to the amount. Rows without SUNAT
        // data count as 0. Example: 100 and -20.5, both PEN, give (120.50, "PEN"); an empty list
        // gives (0, "") because no currency is found.
        decimal suma = rows.Sum(r => Math.Abs(r.Sunat?.Total ?? 0));
        return (Math.Round(suma, 2), monedas.Count == 1 ? monedas[0] : string.Empty);
    }
}
