using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationLinkViewModel : ObservableObject
{
    /// <summary>
    /// Completes MesV, origin T and VOU for every open-document candidate from one query to FENRINO's
    /// mdh_vou, restricted to the counterparties already shown and matched by document number. Leaves
    /// the fields null when the FENRINO integration is not enabled.
    /// </summary>
    private async Task EnrichVouDataAsync()
    {
        var distinctRucs = SearchResults
            .Select(r => r.PartyCode)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct()
            .ToList();
        // With no party codes there is nothing to query, so the previous message and fields are
        // left as they are.
        if (distinctRucs.Count == 0) return;

        var watch = System.Diagnostics.Stopwatch.StartNew();
        // While we work, an empty result means "still loading", not "no lines in FENRINO".
        VouLinesUnavailableReason = "Todavía se están leyendo las líneas de FENRINO: espera unos segundos y vuelve a intentar.";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var integrationService = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
            if (!await integrationService.IsFenrinoEnabledAsync())
            {
                VouLinesUnavailableReason =
                    "La integración con FENRINO no está habilitada (Utilitarios → Integraciones): " +
                    "sin ella no se pueden leer las líneas de los documentos ni completar MesV, Origen y VOU.";
                Serilog.Log.Information("Vincular: cruce con mdh_vou omitido (integración con FENRINO deshabilitada)");
                return;
            }

            // The fetch runs on the thread pool so that a synchronous part of the integration call
            // cannot block the UI thread.
            var lines = await Task.Run(() => integrationService.FetchFenrinoVoucherLinesByPartiesAsync(distinctRucs));
            // This message is set ahead of time and is kept for documents that stay unmatched; the
            // branches below replace it when no line or no document matched at all.
            VouLinesUnavailableReason =
                "FENRINO no tiene líneas pendientes de este documento (mismo RUC/DNI y número) en mdh_vou: " +
                "puede estar ya cancelado en FENRINO o registrado con otro número.";
            if (lines.Count == 0)
            {
                VouLinesUnavailableReason = NoVouLinesForAnyPartyReason;
                Serilog.Log.Information("Vincular: cruce con mdh_vou sin líneas ({Ruts} RUC/DNI, {Ms} ms)", distinctRucs.Count, watch.ElapsedMilliseconds);
                return;
            }

            // Rut and Numero are trimmed and compared ignoring case on both sides, so spacing or
            // letter case differences between the stored copy and FENRINO still match.
            var byRut = lines.Where(l => !string.IsNullOrWhiteSpace(l.Rut)).GroupBy(l => l.Rut.Trim(), StringComparer.OrdinalIgnoreCase);
            foreach (var rutGroup in byRut)
            {
                // Same Rut + same Numero can have the retention/adelanto lines plus the factura itself;
                // keep the factura one (biggest debit leg) and all of them, newest first, as related lines.
                var byNumber = rutGroup
                    .Where(l => !string.IsNullOrWhiteSpace(l.Numero))
                    .GroupBy(l => l.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => (Main: g.OrderByDescending(l => l.Debe).First(),
                              Related: (IReadOnlyList<FenrinoVoucherRawRow>)g.OrderByDescending(l => l.Fecha).ToList()),
                        StringComparer.OrdinalIgnoreCase);
                foreach (var candidate in SearchResults.Where(r => r.PartyCode?.Trim().Equals(rutGroup.Key, StringComparison.OrdinalIgnoreCase) == true))
                {
                    // A candidate whose number is not in FENRINO keeps whatever Vou fields it
                    // already had; they are not reset to null here.
                    if (byNumber.TryGetValue(candidate.DocumentNumber.Trim(), out var hit))
                    {
                        candidate.VouMesV = hit.Main.Mesv;
                        candidate.VouOrigenT = hit.Main.T;
                        candidate.VouVoucherNumber = hit.Main.Vou;
                        candidate.VouDocumentNumero = hit.Main.Numero;
                        candidate.VouRelatedLines = hit.Related;
                    }
                }
            }

            // Lines exist for these parties, but none matched any shown document, which points to
            // a different database from the one the copy was taken from.
            if (!SearchResults.Any(r => r.VouRelatedLines is { Count: > 0 }))
            {
                VouLinesUnavailableReason =
                    "La lista de pendientes sale de la copia de Cuentas por Cobrar/Pagar que Solvedex guardó al traer los datos de FENRINO, pero ninguno de estos documentos aparece en la base de FENRINO conectada ahora (mismo RUC/DNI y número). " +
                    "Revisa en Utilitarios → Integraciones que sea la base correcta y vuelve a traer Cuentas por Cobrar/Pagar desde FENRINO.";
            }

            RefreshDisplayedVouCandidates();
            Serilog.Log.Information("Vincular: cruce con mdh_vou: {Ruts} RUC/DNI, {Lines} líneas, {Docs} de {Total} documentos con datos de FENRINO en {Ms} ms",
                distinctRucs.Count, lines.Count, SearchResults.Count(r => r.VouRelatedLines is { Count: > 0 }), SearchResults.Count, watch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            VouLinesUnavailableReason = "No se pudieron leer las líneas de FENRINO (revisa la conexión en Integraciones; el detalle quedó en el registro).";
            Serilog.Log.Warning(ex, "No se pudo cruzar los candidatos de vinculación contra mdh_vou");
        }
    }

    // ---- Comprobante (VOU)-specific fields ------------------------------------------------

    /// <summary>Amount in DOLARES — derived from the soles amount and the exchange rate.</summary>
    public decimal VouLinkAmountDolares => VouExchangeRate > 0 ? Math.Round(VouLinkAmountSoles / VouExchangeRate, 2) : 0;

    /// <summary>Bank-account currency code (PEN / USD …); PEN when unknown.</summary>
    private string BankCurrency => BankAccount?.Currency ?? "PEN";

    /// <summary>Bank currency symbol ("S/" or "US$").</summary>
    public string BankCurrencyLabel => Solvedex.Application.Reconciliation.DocumentCurrency.IsDollarBank(BankCurrency) ? "US$" : "S/";

    // ---- Tipo de cambio oficial del día ------

    /// <summary>
    /// Reads the day's official sale rate in the background, once per dialog.
    /// </summary>
    public async Task LoadOfficialExchangeRateAsync()
    {
        // The flag is set before the await, so a second call made while the first is still running
        // also returns at once; a failed read is not retried for this dialog.
        if (_officialRateRequested) return;
        _officialRateRequested = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<Solvedex.Application.Abstractions.IExchangeRateService>();
            var date = Transaction.TransactionDate;
            var result = await Task.Run(() => service.GetSellRateAsync(date));
            if (result.Found)
            {
                OfficialExchangeRate = result.Rate;
                OfficialExchangeRateText = $"T.C. venta {result.Rate:0.000} del {result.RateDate:dd/MM/yyyy} ({result.Source})";
            }
            else
            {
                // When no rate is found, OfficialExchangeRate is left unchanged and only the text
                // tells the user to type the rate in.
                OfficialExchangeRateText = result.Error ?? "No se encontró el tipo de cambio del día: escríbelo a mano.";
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Vincular: no se pudo leer el tipo de cambio del {Date}", Transaction.TransactionDate);
            OfficialExchangeRateText = "No se pudo leer el tipo de cambio del día: escríbelo a mano.";
        }
    }

    /// <summary>True when the selected document and the bank account are in different currencies.</summary>
    public bool VouCurrencyDiffers => SelectedVouCandidate is { } candidate && Solvedex.Application.Reconciliation.DocumentCurrency.Differs(candidate.CurrencyCode, BankCurrency);

    private void InitVouForeignAmounts(OpenDocumentSearchResultDto candidate)
    {
        // Open amount is the absolute balance minus what is already linked, floored at zero, so an
        // over-linked document gives 0 and not a negative amount.
        var documentOpenAmount = Math.Max(0m, Math.Abs(candidate.Balance) - candidate.AlreadyLinkedAmount);
        var bankRemaining = BankRemainingForLink;
        // A manual rate on the movement takes priority over the official one; zero or null falls
        // through to the official rate, which may itself be null.
        var rate = Transaction.ManualExchangeRate is > 0 ? Transaction.ManualExchangeRate : OfficialExchangeRate;
        var soles = bankRemaining;
        var dollars = documentOpenAmount;

        if (rate is > 0 && documentOpenAmount > 0)
        {
            var documentInSoles = Solvedex.Application.Reconciliation.DocumentCurrency.ToBank(documentOpenAmount, candidate.CurrencyCode, BankCurrency, rate);
            // Band of ±10%: below 90% the bank cannot cover the document, so the document-side
            // amount is scaled down to what the bank has left. Example: document US$ 1,000 at
            // 3.750 is S/ 3,750; with S/ 3,000 left in the bank, 3,000 < 3,375, so the link
            // becomes US$ 800.
            if (bankRemaining < documentInSoles * 0.9m)
            {
                // No cabe en el banco: el pendiente en soles son los restantes del banco y la liga
                // en dólares se calcula a ese tipo (queda el saldo del documento pendiente para luego).
                dollars = Solvedex.Application.Reconciliation.DocumentCurrency.ToDocument(bankRemaining, candidate.CurrencyCode, BankCurrency, rate);
            }
            else if (bankRemaining > documentInSoles * 1.1m)
            {
                // El banco es mayor que el saldo: la liga real es por el valor del documento en soles.
                soles = documentInSoles;
            }
        }

        // The flag is raised while both amounts are set, so any handler that checks it can tell
        // these writes apart from user edits; it is cleared in finally so an exception cannot
        // leave it set.
        _syncingVouForeign = true;
        try
        {
            VouLinkAmountSoles = soles;
            VouDocumentAmount = dollars;
        }
        finally
        {
            _syncingVouForeign = false;
        }

        // The rate is derived from the two amounts just set rather than reused, so it always
        // agrees with them. Example: S/ 3,000 and US$ 800 give 3.7500000.
        RecomputeVouRateFromAmounts();
    }

    /// <summary>
    /// Derives the cross rate from the two entered amounts (soles over the foreign currency),
    /// rounded to 7 decimals.
    /// </summary>
    private void RecomputeVouRateFromAmounts()
    {
        var candidate = SelectedVouCandidate;
        if (candidate is null || !VouCurrencyDiffers || VouLinkAmountSoles <= 0 || VouDocumentAmount <= 0) return;

        // The rate is always quoted as soles per dollar: when the document is in dollars, the bank
        // side is soles; otherwise the document is the soles side and the bank is in dollars.
        VouExchangeRate = Solvedex.Application.Reconciliation.DocumentCurrency.IsDollar(candidate.CurrencyCode)
            ? Math.Round(VouLinkAmountSoles / VouDocumentAmount, 7)
            : Math.Round(VouDocumentAmount / VouLinkAmountSoles, 7);
    }

    public string VouBankAmountLabel => Solvedex.Application.Reconciliation.DocumentCurrency.IsDollarBank(BankCurrency) ? "DÓLARES (US$) — banco" : "SOLES (S/.)";
    public string VouDocumentAmountLabel => VouCurrencyDiffers && SelectedVouCandidate is { } c ? (Solvedex.Application.Reconciliation.DocumentCurrency.IsDollar(c.CurrencyCode) ? "DÓLARES (US$) — del documento" : "SOLES (S/.) — del documento") : "DÓLARES (US$)";
    public bool VouCurrencySame => !VouCurrencyDiffers;
    public string VouConversionText
    {
        get
        {
            var candidate = SelectedVouCandidate;
            if (candidate is null || !VouCurrencyDiffers || VouExchangeRate <= 0) return string.Empty;

            var docIsDollar = Solvedex.Application.Reconciliation.DocumentCurrency.IsDollar(candidate.CurrencyCode);
            var balance = Math.Max(0m, Math.Abs(candidate.Balance) - candidate.AlreadyLinkedAmount);
            var soles = docIsDollar ? VouLinkAmountSoles : VouDocumentAmount;
            var dollars = docIsDollar ? VouDocumentAmount : VouLinkAmountSoles;
            var docSym = Solvedex.Application.Reconciliation.DocumentCurrency.Symbol(docIsDollar);
            // Positive means the link goes past the open balance, negative leaves a remainder, and
            // zero after rounding to cents cancels the document.
            var diffDoc = Math.Round(VouDocumentAmount - balance, 2);
            var outcome = diffDoc == 0 ? "cancela el documento"
                : diffDoc < 0 ? $"queda {docSym} {-diffDoc:N2} pendiente"
                : $"pasa el saldo en {docSym} {diffDoc:N2}";
            var text = $"S/ {soles:N2} ÷ US$ {dollars:N2} = T.C. {VouExchangeRate:0.000####} · saldo del documento {docSym} {balance:N2} · {outcome}";
            if (OfficialExchangeRate is { } official && official > 0)
            {
                // Warn when the entered rate differs a lot from the day's official one:
                // usually a mis-typed amount.
                var deviation = Math.Abs(VouExchangeRate / official - 1m);
                text += $" · oficial del día {official:0.000}" + (deviation > 0.05m ? $" (difiere {deviation:P0}: revisa los importes)" : string.Empty);
            }

            return text;
        }
    }
    private void RaiseVouCurrencyProperties()
    {
        OnPropertyChanged(nameof(VouCurrencyDiffers));
        OnPropertyChanged(nameof(VouCurrencySame));
        OnPropertyChanged(nameof(VouConversionText));
        OnPropertyChanged(nameof(VouBankAmountLabel));
        OnPropertyChanged(nameof(VouDocumentAmountLabel));
    }

    [RelayCommand]
    private void UseExactVouExchangeRate()
    {
        var candidate = SelectedVouCandidate;
        if (candidate is null || !VouCurrencyDiffers) return;

        var balance = Math.Max(0m, Math.Abs(candidate.Balance) - candidate.AlreadyLinkedAmount);
        if (balance <= 0 || VouLinkAmountSoles <= 0) return;

        // Unlike RecomputeVouRateFromAmounts, this divides by the whole remaining balance, so the
        // soles entered settle the document exactly. Example: S/ 3,760 over a US$ 1,000 balance
        // gives 3.7600000.
        VouExchangeRate = Solvedex.Application.Reconciliation.DocumentCurrency.IsDollar(candidate.CurrencyCode)
            ? Math.Round(VouLinkAmountSoles / balance, 7)
            : Math.Round(balance / VouLinkAmountSoles, 7);
    }

    /// <summary>
    /// The exchange rate stored on the transaction: the entered rate when the document and the bank
    /// differ in currency, or when it differs from the day's official rate (and from 1); otherwise
    /// the transaction's own manual rate.
    /// </summary>
    private decimal? VouManualExchangeRateToSave =>
        !VouCurrencyDiffers && (OfficialExchangeRate is not { } official ||
        VouExchangeRate <= 0 || VouExchangeRate == official || VouExchangeRate == 1m)
            ? Transaction.ManualExchangeRate
            : VouExchangeRate;

    [RelayCommand]
    private void CloseVouDetail() => SelectedVouCandidate = null;

    [RelayCommand]
    private void CloseAdvancedDetail() => SelectedSearchResult = null;

    public void DeferVouEnrichment() => _deferVouEnrichment = true;

    [RelayCommand]
    private async Task LoadCatalogsAsync()
    {
        try
        {
            var catalogWatch = System.Diagnostics.Stopwatch.StartNew();
            using var scope = _scopeFactory.CreateScope();
            var companyContext = scope.ServiceProvider.GetRequiredService<ICompanyContext>();
            // The cache is keyed by company, so the FENRINO fetch runs only when there is no entry
            // for this company; the fetch opens its own scope because the factory may outlive the
            // outer one.
            var (flujos, medios) = await CatalogCache.GetAsync(companyContext.CompanyId, async () =>
            {
                // Flujo de efectivo and medio de pago rows are read from FENRINO.
                using var fetchScope = _scopeFactory.CreateScope();
                var integrationService = fetchScope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
                var feRows = await Task.Run(() => integrationService.FetchFenrinoFlujoEfectivoRowsAsync());
                var mRows = await Task.Run(() => integrationService.FetchFenrinoMedioPagoRowsAsync());
                return (feRows.Select(f => new CatalogOption(f.Code, f.Description)).ToList(),
                    mRows.Select(m => new CatalogOption(m.Code, m.Description)).ToList());
            });

            // The "none" option is always the first entry, so a code that matches no catalog row
            // can still be shown as unselected.
            FlujoEfectivoOptions.Clear();
            FlujoEfectivoOptions.Add(NoFlujoEfectivo);
            foreach (var option in flujos)
            {
                FlujoEfectivoOptions.Add(option);
            }

            MedioPagoOptions.Clear();
            MedioPagoOptions.Add(NoMedioPago);
            foreach (var option in medios)
            {
                MedioPagoOptions.Add(option);
            }

            AdvancedFlujoEfectivo = FindFlujoEfectivo(Transaction.FlujoEfectivoCode);
            AdvancedMedioPago = FindMedioPago(Transaction.MedioPagoCode);
            // Only empty selections get the default, so a choice the user has already made
            // survives a reload.
            SelectedFlujoEfectivo ??= AdvancedFlujoEfectivo;
            SelectedMedioPago ??= AdvancedMedioPago;

            var chartOfAccounts = scope.ServiceProvider.GetRequiredService<IChartOfAccountService>();
            var tCatalogs = catalogWatch.ElapsedMilliseconds;
            var accounts = await chartOfAccounts.ListActiveCodeNamesAsync();
            // Rebind the account list only when it changed.
            if (!SameAccounts(AllChartAccountOptions, accounts))
            {
                // ReplaceAll is called only when the code/name sequence changed, which avoids
                // resetting the bound combo's selection for no reason.
                AllChartAccountOptions.ReplaceAll(accounts.Select(a => new CatalogOption(a.Code, a.Name)));
            }
            Serilog.Log.Information("Vincular: Flujo/Medio de FENRINO {Catalogs} ms · plan de cuentas ({Count}) {Accounts} ms",
                tCatalogs, accounts.Count, catalogWatch.ElapsedMilliseconds - tCatalogs);
        }
        catch (Exception ex)
        {
            // Fail quietly: the combos simply stay empty.
            Serilog.Log.Warning(ex, "No se pudieron cargar los catálogos de Flujo Efectivo/Medio de Pago");
        }
    }

    private CatalogOption FindFlujoEfectivo(string code)
    {
        var wanted = CatalogDefaults.FlujoEfectivoOr(code, IsAbono);
        return wanted is null ? null : FlujoEfectivoOptions.FirstOrDefault(o => o.Code == wanted);
    }

    private CatalogOption FindMedioPago(string code)
    {
        var wanted = CatalogDefaults.MedioPagoOr(code);
        return wanted is null ? null : MedioPagoOptions.FirstOrDefault(o => o.Code == wanted);
    }

    /// <summary>True when <paramref name="current"/> is the same code/description sequence as
    /// <paramref name="fresh"/> — i.e. rebinding it would change nothing the list shows.</summary>
    private static bool SameAccounts(System.Collections.Generic.IReadOnlyList<CatalogOption> current, System.Collections.Generic.IReadOnlyList<ChartAccountCodeName> fresh)
    {
        // The comparison is by position, so a reordered list also counts as changed.
        if (current.Count != fresh.Count)
        {
            return false;
        }

        for (var i = 0; i < fresh.Count; i++)
        {
            if (current[i].Code != fresh[i].Code || current[i].Description != fresh[i].Name)
            {
                return false;
            }
        }

        return true;
    }

    [RelayCommand]
    private async Task ConfirmVouLinkAsync()
    {
        if (SelectedVouCandidate is null) return;

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        var validationError = ValidateVouDesglose();
        if (validationError is not null)
        {
            ErrorMessage = validationError;
            return;
        }

        IsBusy = true;
        try
        {
            // The link is saved first; the codes and rate are written only if linking did not
            // throw, so a failed link never leaves half-updated codes.
            await UseServiceAsync(s => CreateLinkAsync(s));

            // Store the chosen Flujo/Medio codes and the exchange rate on the movement.
            using (var codesScope = _scopeFactory.CreateScope())
            {
                await codesScope.ServiceProvider.GetRequiredService<IBankTransactionService>()
                    .SetFlujoEfectivoAndMedioPagoAsync(Transaction.Id, SelectedFlujoEfectivo?.Code, SelectedMedioPago?.Code, VouManualExchangeRateToSave);
            }
            Transaction.FlujoEfectivoCode = SelectedFlujoEfectivo?.Code;
            Transaction.MedioPagoCode = SelectedMedioPago?.Code;
            Transaction.ManualExchangeRate = VouManualExchangeRateToSave;

            StatusMessage = "Comprobante vinculado.";
            SelectedVouCandidate = null;

            // The state is reloaded before the auto-send so that IsFullyLinked reads the new
            // Links.
            await LoadAsync();
            await AutoSendIfEnabledAsync(IsFullyLinked);
            await RunSearchAsync(true);
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al vincular comprobante (VOU) para el movimiento {TransactionId}", Transaction.Id);
            ErrorMessage = "No se pudo vincular el comprobante.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool IsFullyLinked
    {
        get
        {
            if (Links.Count <= 0)
            {
                return false;
            }

            var linkedTotal = Links.Sum(l => l.Amount);

            // The half-cent tolerance treats a total that falls short only by rounding as fully
            // linked.
            return linkedTotal + 0.005m >= TransactionAbsoluteAmount;
        }
    }
}
