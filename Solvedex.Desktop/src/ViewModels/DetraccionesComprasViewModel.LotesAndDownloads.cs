/*
 * Manages purchase detracción payment batches (lotes): it reopens a saved lote, finds the bank
 * debit that paid it and links that debit to each payable, keeps a yearly lote counter, and drives
 * the SUNAT SOL opening and downloads. OpenLoteGuardadoAsync sets _loteActual, which
 * LoadCargoCandidatesAsync and VincularCargoAsync both read. After linking, the lote is saved back
 * as JSON and the candidate list is reloaded. Lotes are JSON files under _baseFolder/period/lotes,
 * and the last number used per year lives in the file returned by LotesPath. UI actions go through
 * delegate properties set from outside, and the SOL commands return early while their delegate is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels
{
    public partial class DetraccionesComprasViewModel : ObservableObject
    {
        /// <summary>
        /// Used by DownloadYearAsync, which does nothing while this is null, and passed on to
        /// DetraccionAnual.DownloadAsync.
        /// </summary>
        public SolFetchManyHandler RequestSolFetchManyAsync { get; set; }

        /// <summary>
        /// Passed unchanged to DetraccionAnual.DownloadAsync; DownloadYearAsync does not check it
        /// for null.
        /// </summary>
        public RunWithProgressHandler RunWithProgressAsync { get; set; }

        private async Task OpenLoteGuardadoAsync(DetraccionLoteGuardado lote)
        {
            LoteRows.Clear();
            // Case-insensitive lookup over the current rows by Clave; with duplicate claves the
            // first row wins. Lote items whose clave is not among _rows are skipped, so LoteRows
            // can hold fewer rows than the title's item count.
            ILookup<string, DetraccionCompraRow> rowsByClave = _rows.ToLookup(r => r.Item.Clave, StringComparer.OrdinalIgnoreCase);
            foreach (DetraccionLoteItem item in lote.Items)
            {
                DetraccionCompraRow row = rowsByClave[item.Clave].FirstOrDefault();
                if (row != null)
                {
                    LoteRows.Add(row);
                }
            }

            // N0 with the invariant culture rounds to whole soles with comma grouping: a total of
            // 1234.56 shows as "S/ 1,235".
            LoteTitle = $"Lote {lote.Lote} · {lote.Items.Count} detracción(es) · S/ {lote.Total.ToString("N0", CultureInfo.InvariantCulture)}";
            LoteTotalText = "S/ " + lote.Total.ToString("N0", CultureInfo.InvariantCulture);
            LoteNumero = lote.Lote;
            LoteArchivo = lote.Archivo;
            LoteArchivoListo = true;
            LoteEsNuevo = false;
            LoteMessage = string.Empty;
            LoteMessageIsError = false;
            // Must be set before LoadCargoCandidatesAsync below, which reads _loteActual to decide
            // what to search for.
            _loteActual = lote;
            LoteVinculado = !lote.PorVincular;
            await LoadCargoCandidatesAsync();
            // Raised only after the bank candidates have been loaded.
            LoteRequested?.Invoke();
        }

        [RelayCommand]
        private async Task LoadCargoCandidatesAsync()
        {
            // Options and selection are cleared before the early returns, so a cargo chosen for a
            // previous lote never stays selected.
            CargoOptions.Clear();
            CargoElegido = null;
            if (_loteActual == null)
            {
                CargoNota = "Primero genera el archivo y paga en SOL.";
                return;
            }
            if (!_loteActual.PorVincular)
            {
                CargoNota = "Este lote ya está vinculado a su cargo del banco.";
                return;
            }

            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                // Reads up to 2000 pending account-payable bank movements, with no filter in the
                // second argument.
                IReadOnlyList<TransactionCandidateDto> movements = await scope.ServiceProvider
                    .GetRequiredService<IReconciliationService>()
                    .GetPendingMovementsAsync(ReconciliationTargetType.AccountPayable, null, 2000, default);
                // Candidates are matched against the amount still to link (TotalPorVincular) and
                // the lote's generation date, not against the full lote total.
                List<DetraccionCargoCandidate> candidates = DetraccionCargoMatcher.Find(_loteActual.TotalPorVincular, _loteActual.Generado, movements, 8);
                foreach (DetraccionCargoCandidate candidate in candidates)
                {
                    CargoOptions.Add(new DetraccionCargoOption(candidate));
                }

                // When AutoPick returns null, CargoElegido stays null and the note below asks the
                // user to choose.
                DetraccionCargoCandidate pick = DetraccionCargoMatcher.AutoPick(candidates);
                if (pick != null)
                {
                    // Matched by the same candidate instance that produced each option in the loop
                    // above; First throws if pick is not one of them.
                    CargoElegido = CargoOptions.First(o => o.Candidate == pick);
                }

                string nota;
                if (candidates.Count != 0)
                {
                    nota = CargoElegido != null
                        ? "Solvedex eligió el cargo: revísalo y pulsa Vincular."
                        : "Elige el cargo del banco que pagó el lote.";
                }
                else
                {
                    // The date shown is one day before Generado: a lote generated on 15/03 reports
                    // "desde el 14/03".
                    nota = $"Aún no hay en Bancos un cargo de S/ {_loteActual.TotalPorVincular.ToString("N2", CultureInfo.InvariantCulture)} desde el {_loteActual.Generado.AddDays(-1):dd/MM}. Importa el estado de cuenta y vuelve a buscar.";
                }
                CargoNota = nota;
            }
            catch (Exception ex)
            {
                // A failed read does not throw: the options stay empty and the note carries the
                // exception message.
                Log.Warning(ex, "Detracciones: no se pudieron leer los movimientos del banco");
                CargoNota = "No se pudieron leer los movimientos del banco: " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task VincularCargoAsync()
        {
            if (_loteActual == null)
            {
                return;
            }
            DetraccionCargoCandidate cargo = CargoElegido?.Candidate;
            // Needs a chosen cargo and no other operation running; otherwise it returns without a
            // message.
            if (cargo == null || IsBusy)
            {
                return;
            }

            // Counts only items not yet linked, and is used only in the confirmation text.
            int pendientes = _loteActual.Items.Count(i => !i.Vinculado);
            // With no Confirm delegate, linking goes ahead without asking.
            if (Confirm != null)
            {
                string question = $"Se vinculará el cargo del banco del {cargo.Movement.TransactionDate:dd/MM/yyyy} ({cargo.Movement.BankAccountLabel}) "
                    + $"con {pendientes} detracción(es) del lote {_loteActual.Lote} en Cuentas por Pagar.\n\n"
                    + "El asiento sale después desde Bancos. ¿Vincular?";
                if (!Confirm(question))
                {
                    return;
                }
            }

            // IsBusy blocks re-entry through the check above; the finally block always clears it.
            IsBusy = true;
            BusyText = "Vinculando el cargo del banco con los comprobantes…";
            int linked = 0;
            List<string> problems = new List<string>();
            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                // Pending payables are imported from FENRINO before anything is searched. If the
                // import fails, the method returns before creating any link, so a batch is never
                // half-linked against stale balances.
                var import = await scope.ServiceProvider.GetRequiredService<IAccountPayableService>().ImportFromFenrinoAsync(default);
                if (!import.Succeeded)
                {
                    SetStatus("No se pudieron traer los pendientes de FENRINO (" + import.ErrorMessage + "). No se vinculó nada.", true);
                    return;
                }

                IReconciliationService reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
                // Only items that get an entry in docs take part in the distribution below, and
                // tcs holds the rate used for each of them (null when currencies match).
                Dictionary<DetraccionLoteItem, OpenDocumentSearchResultDto> docs = new Dictionary<DetraccionLoteItem, OpenDocumentSearchResultDto>();
                Dictionary<DetraccionLoteItem, decimal?> tcs = new Dictionary<DetraccionLoteItem, decimal?>();
                decimal? tcDelCargo = null;
                string bankCurrency = cargo.Movement.BankCurrency;

                foreach (DetraccionLoteItem item in _loteActual.Items.Where(i => !i.Vinculado))
                {
                    IEnumerable<OpenDocumentSearchResultDto> found = await reconciliation.SearchOpenDocumentsAsync(item.Ruc, ReconciliationTargetType.AccountPayable, default, null);
                    // The first open document wins when its trimmed PartyCode equals the item's
                    // RUC and its number matches the item's serie and numero.
                    OpenDocumentSearchResultDto doc = found.FirstOrDefault(d =>
                        string.Equals(d.PartyCode.Trim(), item.Ruc, StringComparison.OrdinalIgnoreCase)
                        && DetraccionCargoMatcher.SameNumber(d.DocumentNumber, item.Serie, item.Numero));
                    if (doc == null)
                    {
                        problems.Add(item.Documento + ": no está en Cuentas por Pagar (¿está en FENRINO y con saldo?)");
                        continue;
                    }

                    decimal? tc = null;
                    if (DocumentCurrency.Differs(doc.CurrencyCode, bankCurrency))
                    {
                        tc = item.TipoCambio;
                        // The lifted comparison is false for null, so this rejects a missing rate
                        // as well as a zero or negative one.
                        if (!(tc > 0m))
                        {
                            problems.Add(item.Documento + ": está en dólares y falta el tipo de cambio; vincúlalo en Bancos");
                            continue;
                        }
                        // All foreign-currency items linked to one cargo must share one rate. The
                        // first such item fixes tcDelCargo: if it used 3.75, a later item at 3.80
                        // is skipped and reported.
                        if (tcDelCargo.HasValue && tcDelCargo != tc)
                        {
                            problems.Add(item.Documento + ": en dólares con otro tipo de cambio; vincúlalo en Bancos");
                            continue;
                        }
                        tcDelCargo = tc;
                    }
                    docs[item] = doc;
                    tcs[item] = tc;
                }

                // Each matched item is offered its open amount in bank currency: the absolute
                // balance minus what is already linked, floored at zero, then converted with its
                // rate. A balance of -500 with 200 already linked gives 300.
                List<(DetraccionLoteItem, decimal)> reparto = DetraccionCargoMatcher.Distribute(
                    _loteActual.Items.Where(docs.ContainsKey),
                    cargo.Movement.Remaining,
                    i => DocumentCurrency.ToBank(
                        Math.Max(0m, Math.Abs(docs[i].Balance) - docs[i].AlreadyLinkedAmount),
                        docs[i].CurrencyCode,
                        bankCurrency,
                        tcs[i]));

                foreach ((DetraccionLoteItem item, decimal amount) in reparto)
                {
                    try
                    {
                        // Links are created one by one. A failure is recorded as a problem and the
                        // loop continues, and links already created stay in place.
                        await reconciliation.CreateLinkAsync(new CreateReconciliationLinkRequest
                        {
                            BankTransactionId = cargo.Movement.TransactionId,
                            TargetType = ReconciliationTargetType.AccountPayable,
                            DocumentId = docs[item].DocumentId,
                            Amount = amount,
                            ExchangeRate = tcs[item],
                            Notes = "Detracción " + item.Documento + " · lote " + _loteActual.Lote
                        }, default);
                        item.MontoVinculado += amount;
                        // Half a cent of tolerance: with Monto 100.00 and MontoVinculado 99.996,
                        // the item counts as linked.
                        item.Vinculado = item.MontoVinculado >= item.Monto - 0.005m;
                        if (!item.Vinculado)
                        {
                            // A partly linked item stays pending and is reported with how much is
                            // linked so far.
                            problems.Add($"{item.Documento}: van S/ {item.MontoVinculado:N2} de S/ {item.Monto:N2}");
                        }
                        linked++;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Detracciones: no se pudo vincular {Documento}", item.Documento);
                        problems.Add(item.Documento + ": " + ex.Message);
                    }
                }

                // The lote file is written, with the movement id and the current time, only when
                // at least one link succeeded.
                if (linked > 0)
                {
                    _loteActual.MovimientoId = cargo.Movement.TransactionId;
                    _loteActual.Vinculado = DateTime.Now;
                    await WriteJsonAsync(LotePath(_loteActual.Periodo, _loteActual.Lote), _loteActual);
                }
                // Recomputed from the lote after the updates above, so a partial link leaves it
                // false.
                LoteVinculado = !_loteActual.PorVincular;

                string mensaje = linked > 0
                    ? $"Listo: {linked} detracción(es) vinculadas al cargo del {cargo.Movement.TransactionDate:dd/MM}. Procésalo en Bancos para que el asiento llegue a FENRINO."
                    : "No se vinculó ninguna detracción.";
                if (problems.Count > 0)
                {
                    // At most three problems are shown, with an ellipsis when there are more: five
                    // problems show three joined by "; " and then "…".
                    mensaje = mensaje + " Pendientes: " + string.Join("; ", problems.Take(3)) + (problems.Count > 3 ? "…" : string.Empty) + ".";
                }
                // Shown as an error when nothing was linked or when any item is still pending,
                // even if some links succeeded.
                SetStatus(mensaje, linked == 0 || problems.Count > 0);
                Log.Information("Detracciones: lote {Lote} vinculado al movimiento {Movement}: {Linked} vínculos, {Problems} pendientes",
                    _loteActual.Lote, cargo.Movement.TransactionId, linked, problems.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Detracciones: error al vincular el cargo del lote");
                SetStatus("No se pudo vincular: " + ex.Message, true);
            }
            finally
            {
                IsBusy = false;
                BusyText = string.Empty;
            }

            // The lote message and its error flag are kept across the refresh and put back
            // afterwards, so whatever the refresh sets there is overwritten. This refresh is
            // skipped when the method returns early from inside the try, as on an import failure.
            string keepMessage = LoteMessage;
            bool keepError = LoteMessageIsError;
            UpdateSteps(_sunatLoaded);
            await LoadCargoCandidatesAsync();
            LoteMessage = keepMessage;
            LoteMessageIsError = keepError;
        }

        private async Task<List<DetraccionLoteGuardado>> LoadLotesAsync(string period)
        {
            string folder = Path.Combine(_baseFolder, period, "lotes");
            List<DetraccionLoteGuardado> result = new List<DetraccionLoteGuardado>();
            // A period with no lotes folder yields an empty list, not an error.
            if (!Directory.Exists(folder))
            {
                return result;
            }
            foreach (string file in Directory.EnumerateFiles(folder, "*.json"))
            {
                DetraccionLoteGuardado lote = await ReadJsonAsync<DetraccionLoteGuardado>(file);
                // Files that read as null or contain no items are ignored.
                if (lote != null && lote.Items.Count > 0)
                {
                    result.Add(lote);
                }
            }
            // Returned oldest first by generation date.
            return result.OrderBy(l => l.Generado).ToList();
        }

        private string LotePath(string period, string lote)
        {
            return Path.Combine(_baseFolder, period, "lotes", lote + ".json");
        }

        private async Task<string> NextLoteAsync()
        {
            int year = DateTime.Today.Year;
            // Missing counter file gives an empty map, so the first lote of a year uses number 1.
            Dictionary<string, int> used = await ReadJsonAsync<Dictionary<string, int>>(LotesPath()) ?? new Dictionary<string, int>();
            int last = used.TryGetValue(year.ToString(CultureInfo.InvariantCulture), out int value) ? value : 0;
            // Only computes the next number; nothing is reserved until SaveLoteUsedAsync records
            // it.
            return DetraccionPagoMasivo.Lote(year, last + 1);
        }

        private async Task SaveLoteUsedAsync(string lote)
        {
            // The first two characters are read as the year after 2000 and the rest as the number:
            // "24007" gives year 2024 and number 7. Shorter or non-numeric text throws.
            int year = 2000 + int.Parse(lote.Substring(0, 2), CultureInfo.InvariantCulture);
            int number = int.Parse(lote.Substring(2), CultureInfo.InvariantCulture);
            Dictionary<string, int> used = await ReadJsonAsync<Dictionary<string, int>>(LotesPath()) ?? new Dictionary<string, int>();
            string key = year.ToString(CultureInfo.InvariantCulture);
            // The stored counter only moves up: recording an older lote number leaves the higher
            // value in place.
            if (!used.TryGetValue(key, out int last) || number > last)
            {
                used[key] = number;
            }
            await WriteJsonAsync(LotesPath(), used);
        }

        [RelayCommand]
        private async Task AbrirSolAsync()
        {
            if (RequestSolOpenAsync == null)
            {
                return;
            }
            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                (string ruc, string user, string password) = await scope.ServiceProvider
                    .GetRequiredService<ISunatSireService>()
                    .GetSolLoginPrefillAsync(default);
                // The RUC must be exactly 11 characters and the user non-empty; the password is
                // not checked.
                if (ruc.Length != 11 || user.Length == 0)
                {
                    LoteMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                    LoteMessageIsError = true;
                    return;
                }
                // A fresh capture folder is created and handed to the SOL window opener.
                string captureFolder = await scope.ServiceProvider
                    .GetRequiredService<ISunatDetraccionesService>()
                    .CreateCaptureFolderAsync(default);
                await RequestSolOpenAsync(ruc, user, password, captureFolder);
                LoteMessage = "Cuando SUNAT confirme el pago, pulsa «Bajar constancias»: Solvedex las cruza con cada factura.";
                LoteMessageIsError = false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Detracciones: no se pudo abrir SOL para el pago");
                LoteMessage = "No se pudo abrir SOL: " + ex.Message;
                LoteMessageIsError = true;
            }
        }

        [RelayCommand]
        private async Task DownloadYearAsync()
        {
            if (RequestSolFetchManyAsync == null || IsBusy)
            {
                return;
            }
            // With no periods for the selected year, nothing is asked or downloaded.
            IReadOnlyList<string> periods = DetraccionAnual.Periods(SelectedYear);
            if (periods.Count == 0)
            {
                SetStatus($"{SelectedYear} todavía no tiene periodos para bajar.", true);
                return;
            }
            // Runs only on an explicit yes; a null Confirm delegate also cancels.
            if (Confirm?.Invoke(DetraccionAnual.Pregunta(SireBook.Compras, SelectedYear, periods)) != true)
            {
                return;
            }
            try
            {
                (string text, bool isError) = await DetraccionAnual.DownloadAsync(_scopeFactory, SireBook.Compras, periods, RequestSolFetchManyAsync, RunWithProgressAsync);
                // Data is reloaded before the status is set, so the message appears over refreshed
                // rows.
                await ReloadAsync();
                SetStatus(text, isError);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Detracciones de compras: error al bajar todo el año");
                SetStatus("No se pudo bajar todo el año: " + ex.Message, true);
            }
        }

        [RelayCommand]
        private async Task DownloadAsync()
        {
            if (RequestSolFetchAsync == null || IsBusy)
            {
                return;
            }
            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                (string ruc, string user, string password) = await scope.ServiceProvider
                    .GetRequiredService<ISunatSireService>()
                    .GetSolLoginPrefillAsync(default);
                if (ruc.Length != 11 || user.Length == 0)
                {
                    SetStatus("Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.", true);
                    return;
                }
                string period = PerTributario;
                (int, string)? response = await RequestSolFetchAsync(ruc, user, password, period);
                // A null response means the fetch was cancelled, so nothing is saved.
                if (!response.HasValue)
                {
                    SetStatus("Descarga cancelada: no se consultó nada en SUNAT.", true);
                    return;
                }
                SunatOperationResult saved = await scope.ServiceProvider
                    .GetRequiredService<ISunatDetraccionesService>()
                    .SaveSunatResponseAsync(period, response.Value.Item1, response.Value.Item2, default);
                await ReloadAsync();
                // Read after ReloadAsync so the count reflects the response just saved.
                int porGrabar = ConstanciasPorGrabar;
                // Trim removes the trailing space when there are no constancias left to record.
                SetStatus(
                    saved.Succeeded
                        ? (saved.Message + " " + (porGrabar > 0 ? $"Hay {porGrabar} constancia(s) para grabar en FENRINO." : string.Empty)).Trim()
                        : saved.Message,
                    !saved.Succeeded);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Detracciones de compras: error al bajar las constancias de SUNAT");
                SetStatus("No se pudo bajar de SUNAT: " + ex.Message, true);
            }
        }
    }
}
