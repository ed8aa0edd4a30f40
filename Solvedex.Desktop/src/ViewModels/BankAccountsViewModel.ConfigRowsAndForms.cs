/*
 * Loads and edits the bank configuration screen. Four service queries run in parallel: banks, bank
 * accounts, Fenrino origins and the configuration rows keyed by chart-account code. Their results
 * fill the observable collections, and each row can then be saved, reset or unlinked on its own.
 * Two simple forms (bank and bank account) are filled from the current selection, sent as save
 * requests, then cleared before a full LoadAsync reload. Every service call goes through
 * UseServiceAsync, and failures end up in ErrorMessage, with ArgumentException text shown as-is.
 * Bulk actions are wrapped by StartBulk and EndBulkAsync, which drive the progress fields and
 * reload movements once at the end.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class BankAccountsViewModel : ObservableObject
{
    /// <summary>
    /// True only while BulkProgressMaximum is positive, so EndBulkAsync ends the bulk state by
    /// resetting the maximum to 0.
    /// </summary>
    public bool IsBulkRunning => BulkProgressMaximum > 0;
    /// <summary>
    /// The value is clamped to the maximum, so the counter never passes the total: a value of 12
    /// with a maximum of 10 reads "10 de 10".
    /// </summary>
    public string BulkProgressCounter => $"{Math.Min(BulkProgressValue, BulkProgressMaximum)} de {BulkProgressMaximum}";

    /// <summary>
    /// The two apply blocks below have separate try/catch, so a failure loading banks still lets
    /// the configuration rows load. If both fail, the second ErrorMessage overwrites the first.
    /// IsBusy covers the whole method.
    /// </summary>
    public async Task LoadConfigScreenAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Each t* variable holds the milliseconds since the clock started at which one query
        // finished. tAplicar instead adds up only the time spent filling the UI collections. The
        // lambdas write these values and the log reads them after the awaits.
        long tBancos = 0, tCuentas = 0, tOrigenes = 0, tFilas = 0, tAplicar = 0;

        try
        {
            // Las cuatro consultas se lanzan en paralelo; se registra cuándo termina cada una desde el inicio.
            var banksTask = Task.Run(async () =>
            {
                var r = await UseServiceAsync(s => s.ListBanksAsync());
                tBancos = clock.ElapsedMilliseconds;
                return r;
            });
            var accountsTask = Task.Run(async () =>
            {
                var r = await UseServiceAsync(s => s.ListBankAccountsAsync());
                tCuentas = clock.ElapsedMilliseconds;
                return r;
            });
            var origenesTask = Task.Run(async () =>
            {
                var r = await UseServiceAsync(s => s.ListFenrinoOrigenesAsync());
                tOrigenes = clock.ElapsedMilliseconds;
                return r;
            });
            var accountRowsTask = Task.Run(async () =>
            {
                var r = await UseServiceAsync(s => s.ListBankAccountConfigRowsAsync());
                tFilas = clock.ElapsedMilliseconds;
                return r;
            });

            // Bancos y cuentas se aplican apenas terminan, sin esperar a los orígenes ni a las filas de configuración.
            try
            {
                // WhenAll rethrows a failure from either task into the catch below. Once it
                // returns, both tasks have completed, so reading .Result does not block.
                await Task.WhenAll(banksTask, accountsTask);
                var tJuntas = clock.ElapsedMilliseconds;
                // The collections are cleared and refilled instead of replaced, so bindings keep
                // the same instances. The derived selection lists are then notified by hand
                // because nothing else raises change notifications for them.
                Banks.Clear(); foreach (var b in banksTask.Result) Banks.Add(b);
                OnPropertyChanged(nameof(ActiveBanksForSelection));
                OnPropertyChanged(nameof(ConfigBankFilterOptions));
                RefreshDisplayedBanks();
                BankAccounts.Clear(); foreach (var a in accountsTask.Result) BankAccounts.Add(a);
                OnPropertyChanged(nameof(ActiveBankAccountsForSelection));
                tAplicar += clock.ElapsedMilliseconds - tJuntas;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al cargar bancos/cuentas bancarias");
                ErrorMessage = "No se pudo cargar la lista de bancos/cuentas.";
            }

            try
            {
                // The origins and rows queries were already started above, so they ran alongside
                // the banks and accounts work. This await only collects them, even when the first
                // block failed.
                await Task.WhenAll(origenesTask, accountRowsTask);
                var tJuntas = clock.ElapsedMilliseconds;
                ApplyConfigRows(origenesTask.Result, accountRowsTask.Result);
                tAplicar += clock.ElapsedMilliseconds - tJuntas;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al cargar la configuración de cuentas bancarias");
                ErrorMessage = "No se pudo cargar la configuración de cuentas bancarias.";
            }

            // The row count is read from ConfigRows after ApplyConfigRows, so it is the number of
            // rows actually shown, or the previous count if applying failed.
            Log.Information("Configuración de Cuentas: {Rows} filas en {Ms} ms (en paralelo, cada una desde el inicio: bancos {Bancos} ms, cuentas bancarias {Cuentas} ms, orígenes {Origenes} ms, cuentas del plan {Filas} ms; armar la lista {Ui} ms)", ConfigRows.Count, clock.ElapsedMilliseconds, tBancos, tCuentas, tOrigenes, tFilas, tAplicar);
        }
        finally
        {
            // Runs even if a block throws something outside the inner catches, so the busy
            // indicator never stays on.
            IsBusy = false;
        }
    }

    /// <summary>Trae los Orígenes del Fenrino y recarga la sugerencia.</summary>
    [RelayCommand]
    private async Task ImportOrigenesFromFenrinoAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            // The sync result reports counts of created, updated, removed and deactivated origins,
            // plus the codes that were deactivated.
            var sync = await UseServiceAsync(s => s.ImportFenrinoOrigenesAsync());

            // Si no hubo cambios se consulta el estado de la integración para mostrar el motivo real.
            if (!sync.AnyChange)
            {
                // A DI scope is opened only on this no-change path to ask whether the integration
                // is enabled. The using disposes it when the branch returns.
                using var scope = _scopeFactory.CreateScope();
                var config = scope.ServiceProvider.GetRequiredService<Solvedex.Application.Abstractions.IIntegrationConfigurationService>();
                var enabled = await config.IsFenrinoEnabledAsync();
                // An enabled integration means the call worked and simply found nothing new; a
                // disabled one points the user to the integration settings instead.
                ErrorMessage = enabled
                    ? "La integración con Fenrino respondió pero no trajo ningún Origen nuevo — puede ser que ya estuvieran todos sincronizados (nada cambió), que la tabla de Orígenes esté vacía en esa base, o que sea una base Access (.mdb) corriendo en un servidor que no es Windows (ese driver solo funciona ahí)."
                    : "No se importó ningún Origen porque la integración con Fenrino no está configurada o está deshabilitada — revísala en Configuración → Integraciones.";
                // Nothing changed, so the suggestion list is not reloaded.
                return;
            }

            // Each fragment carries its own leading punctuation because they are concatenated
            // straight after "actualizados".
            var extras = new List<string>();
            if (sync.Removed > 0) extras.Add($", {sync.Removed} quitados (ya no están en FENRINO)");
            // With deactivated codes A and B this adds "; inactivos porque una cuenta los usa: A,
            // B".
            if (sync.Deactivated > 0) extras.Add($"; inactivos porque una cuenta los usa: {string.Join(", ", sync.DeactivatedCodes)}");
            // With Created 3, Updated 1 and Removed 2 this reads "3 nuevos, 1 actualizados, 2
            // quitados (ya no están en FENRINO).".
            StatusMessage = $"Orígenes sincronizados con Fenrino: {sync.Created} nuevos, {sync.Updated} actualizados{string.Concat(extras)}.";
            // Origins are fetched again after a successful sync so the suggestions match what was
            // just imported.
            var origenes = await UseServiceAsync(s => s.ListFenrinoOrigenesAsync());
            ReplaceOrigenSuggestions(origenes);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al importar Orígenes desde Fenrino");
            ErrorMessage = "No se pudo conectar con Fenrino para traer los Orígenes.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Separa el texto "código - descripción" del Origen; sin separador, todo el texto es el código.</summary>
    private static (string? Code, string? Description) ParseOrigenText(string? text)
    {
        // Null, empty or whitespace text yields (null, null), which is then saved as a row with no
        // origin code.
        if (string.IsNullOrWhiteSpace(text)) return (null, null);

        var trimmed = text.Trim();
        // The search is ordinal for space-hyphen-space. After Trim the text cannot start with a
        // space, so a positive index means the separator was found after some code text.
        var separator = trimmed.IndexOf(" - ", StringComparison.Ordinal);
        if (separator > 0)
        {
            var code = trimmed[..separator].Trim();
            // Skips the three separator characters: "101 - Caja chica" gives code "101" and
            // description "Caja chica". An empty description becomes null.
            var description = trimmed[(separator + 3)..].Trim();
            return (code, description.Length > 0 ? description : null);
        }

        // Text without the separator, such as "101", becomes the whole code with no description.
        return (trimmed, null);
    }

    /// <summary>Guarda el Banco elegido, el Nro. Cuenta y el Origen de la fila (identificada por su código contable) — crea la <see cref="BankAccount"/> al primer guardado de la fila o actualiza la existente; si el Origen no estaba en la sugerencia se vuelve a cargar la sugerencia.</summary>
    [RelayCommand]
    private async Task SaveConfigRowAsync(BankAccountConfigRowEditModel row)
    {
        ErrorMessage = string.Empty;
        row.RowErrorMessage = string.Empty;

        // A row with neither an existing bank account nor a chosen bank cannot be saved. A row
        // that is already linked may be saved without BankId.
        if (row.BankAccountId == null && row.BankId == null)
        {
            ErrorMessage = $"Selecciona un banco para la cuenta {row.ChartAccountCode} antes de guardar.";
            // The row message also shows the chart-account code and the SelectedBank name, to help
            // tell apart which row lost its selection.
            row.RowErrorMessage = $"Falta elegir un banco. [fila real: {row.ChartAccountCode} | SelectedBank: {(row.SelectedBank?.Name ?? "null")}]";
            return;
        }

        // IsSaving is reset in finally. JustSaved is cleared here and set again only after the
        // service call succeeds.
        row.IsSaving = true;
        row.JustSaved = false;

        try
        {
            // The parsed code and description go into the request as the origin code and the
            // description to use if that origin is new.
            var (code, description) = ParseOrigenText(row.OrigenText);
            var saved = await UseServiceAsync(s => s.SaveBankAccountConfigRowAsync(new SaveBankAccountConfigRowRequest
            {
                ChartAccountCode = row.ChartAccountCode,
                BankId = row.BankId,
                AccountType = row.AccountType,
                Currency = row.Currency,
                FenrinoOrigenCode = code,
                FenrinoOrigenDescriptionIfNew = description,
                AccountNumber = row.AccountNumber?.Trim() ?? string.Empty,
                Cci = row.Cci?.Trim() ?? string.Empty,
                Alias = row.Alias?.Trim() ?? string.Empty
            }));

            // ApplyFrom receives Banks so the saved row can resolve its bank against the loaded
            // list.
            row.ApplyFrom(saved, Banks);
            row.JustSaved = true;
            // Se recarga la lista de cuentas para que las listas de selección reflejen la cuenta recién guardada.
            var accounts = await UseServiceAsync(s => s.ListBankAccountsAsync());
            BankAccounts.Clear();
            foreach (var a in accounts) BankAccounts.Add(a);
            OnPropertyChanged(nameof(ActiveBankAccountsForSelection));

            // FenrinoOrigenes is checked before any reload. A code already in the list triggers no
            // extra query; a new one reloads the suggestions so it shows up right away.
            if (code != null && !FenrinoOrigenes.Any(o => o.Code == code))
            {
                // Origen nuevo: se recarga la sugerencia para que ya esté disponible.
                var origenes = await UseServiceAsync(s => s.ListFenrinoOrigenesAsync());
                ReplaceOrigenSuggestions(origenes);
            }
        }
        catch (ArgumentException ex)
        {
            // Validation errors from the service are shown verbatim on the screen and on the row
            // without logging. Any other failure is logged and replaced by a generic message.
            ErrorMessage = ex.Message;
            row.RowErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar configuración de cuenta bancaria {Cuenta}", row.ChartAccountCode);
            var msg = $"No se pudo guardar la cuenta {row.ChartAccountCode}.";
            ErrorMessage = msg;
            row.RowErrorMessage = msg;
        }
        finally
        {
            row.IsSaving = false;
        }
    }

    /// <summary>Descarta los cambios sin guardar de una fila y la deja igual a lo guardado en la base de datos.</summary>
    [RelayCommand]
    private async Task ResetConfigRowAsync(BankAccountConfigRowEditModel row)
    {
        try
        {
            // The whole row list is fetched again and the row is picked by chart-account code. If
            // it is missing the row stays as it is, and failures are only logged, with no message
            // to the user.
            var all = await UseServiceAsync(s => s.ListBankAccountConfigRowsAsync());
            var fresh = all.FirstOrDefault(r => r.ChartAccountCode == row.ChartAccountCode);
            if (fresh != null) row.ApplyFrom(fresh, Banks);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al descartar cambios de la fila {Cuenta}", row.ChartAccountCode);
        }
    }

    /// <summary>Descarta la vinculación de la fila (borra su <see cref="BankAccount"/>) pero conserva la cuenta contable.</summary>
    [RelayCommand]
    private async Task DeleteConfigRowAsync(BankAccountConfigRowEditModel row)
    {
        // Only rows linked to a bank account can be unlinked; the pattern also captures the id for
        // the lambdas below.
        if (row.BankAccountId is not { } bankAccountId) return;

        ErrorMessage = string.Empty;
        row.RowErrorMessage = string.Empty;
        row.IsSaving = true;

        try
        {
            // The lambda returns true only so the delete fits the result-returning shape of
            // UseServiceAsync.
            await UseServiceAsync(async s => { await s.DeleteBankAccountConfigRowAsync(bankAccountId); return true; });

            var all = await UseServiceAsync(s => s.ListBankAccountConfigRowsAsync());
            var fresh = all.FirstOrDefault(r => r.ChartAccountCode == row.ChartAccountCode);
            // The chart account survives the delete, so its row is reloaded to show the unlinked
            // state.
            if (fresh != null) row.ApplyFrom(fresh, Banks);

            // La cuenta borrada sale también de la lista de cuentas bancarias.
            var stale = BankAccounts.FirstOrDefault(a => a.Id == bankAccountId);
            if (stale != null) BankAccounts.Remove(stale);
            OnPropertyChanged(nameof(ActiveBankAccountsForSelection));
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
            row.RowErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar la vinculación de la cuenta {Cuenta}", row.ChartAccountCode);
            var msg = $"No se pudo eliminar la vinculación de {row.ChartAccountCode}.";
            ErrorMessage = msg;
            row.RowErrorMessage = msg;
        }
        finally
        {
            row.IsSaving = false;
        }
    }

    [RelayCommand]
    private void EditSelectedBank()
    {
        if (SelectedBank is null) return;
        // A non-null BankFormEditingId makes the next save an update of this bank. Optional fields
        // that are null become empty strings for the text boxes.
        BankFormEditingId = SelectedBank.Id;
        BankFormName = SelectedBank.Name;
        BankFormShortCode = SelectedBank.ShortCode ?? string.Empty;
        BankFormRuc = SelectedBank.Ruc ?? string.Empty;
        BankFormLegalName = SelectedBank.LegalName ?? string.Empty;
    }

    [RelayCommand]
    private void ClearBankForm()
    {
        // With a null editing id the next SaveBankAsync creates a new bank.
        BankFormEditingId = null;
        BankFormName = BankFormShortCode = BankFormRuc = BankFormLegalName = string.Empty;
    }

    [RelayCommand]
    private async Task SaveBankAsync()
    {
        ErrorMessage = string.Empty;

        // The short code is required and is checked before any call. The other optional fields are
        // sent as null when blank.
        if (string.IsNullOrWhiteSpace(BankFormShortCode))
        {
            ErrorMessage = "El código corto es obligatorio (ej. BCP, BBVA, Scotiabank, Caja Ica).";
            return;
        }

        try
        {
            await UseServiceAsync(s => s.SaveBankAsync(new SaveBankRequest
            {
                Id = BankFormEditingId,
                Name = BankFormName,
                ShortCode = string.IsNullOrWhiteSpace(BankFormShortCode) ? null : BankFormShortCode,
                Ruc = string.IsNullOrWhiteSpace(BankFormRuc) ? null : BankFormRuc,
                LegalName = string.IsNullOrWhiteSpace(BankFormLegalName) ? null : BankFormLegalName
            }));

            // The form is cleared and everything is reloaded. A LoadAsync failure also lands in
            // the catches below.
            ClearBankForm();
            await LoadAsync();
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar banco");
            ErrorMessage = "No se pudo guardar el banco.";
        }
    }

    [RelayCommand]
    private async Task DeactivateSelectedBankAsync()
    {
        // These selected-bank commands do nothing when no bank is selected. Activate and
        // deactivate treat every failure as a logged generic error.
        if (SelectedBank is null) return;
        try
        {
            await UseServiceAsync(s => s.DeactivateBankAsync(SelectedBank.Id));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al desactivar banco");
            ErrorMessage = "No se pudo desactivar el banco.";
        }
    }

    [RelayCommand]
    private async Task ActivateSelectedBankAsync()
    {
        if (SelectedBank is null) return;
        try
        {
            await UseServiceAsync(s => s.ActivateBankAsync(SelectedBank.Id));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al activar banco");
            ErrorMessage = "No se pudo activar el banco.";
        }
    }

    [RelayCommand]
    private async Task DeleteSelectedBankAsync()
    {
        if (SelectedBank is null) return;
        try
        {
            // Unlike activate and deactivate, a delete rejected with ArgumentException shows the
            // service's own message.
            await UseServiceAsync(s => s.DeleteBankAsync(SelectedBank.Id));
            await LoadAsync();
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar banco");
            ErrorMessage = "No se pudo eliminar el banco.";
        }
    }

    [RelayCommand]
    private void EditSelectedBankAccount()
    {
        if (SelectedBankAccount is null) return;
        // Copies the selected account into the form. A null CCI or chart-account code becomes an
        // empty string, and the editing id marks the save as an update.
        AccountFormEditingId = SelectedBankAccount.Id;
        AccountFormBankId = SelectedBankAccount.BankId;
        AccountFormNumber = SelectedBankAccount.AccountNumber;
        AccountFormCci = SelectedBankAccount.Cci ?? string.Empty;
        AccountFormAlias = SelectedBankAccount.Alias;
        AccountFormType = SelectedBankAccount.AccountType;
        AccountFormCurrency = SelectedBankAccount.Currency;
        AccountFormChartAccountCode = SelectedBankAccount.ChartAccountCode ?? string.Empty;
    }

    [RelayCommand]
    private void ClearBankAccountForm()
    {
        // A cleared form defaults to a savings account in PEN with no bank chosen.
        AccountFormEditingId = null;
        AccountFormBankId = null;
        AccountFormNumber = AccountFormCci = AccountFormAlias = string.Empty;
        AccountFormType = BankAccountType.Ahorros;
        AccountFormCurrency = "PEN";
        AccountFormChartAccountCode = string.Empty;
    }

    [RelayCommand]
    private async Task SaveBankAccountAsync()
    {
        ErrorMessage = string.Empty;

        // The bank is required, which also makes AccountFormBankId.Value below safe.
        if (AccountFormBankId is null)
        {
            ErrorMessage = "Selecciona un banco para la cuenta.";
            return;
        }

        try
        {
            // A blank CCI or chart-account code is sent as null, and the chart-account code is
            // trimmed.
            await UseServiceAsync(s => s.SaveBankAccountAsync(new SaveBankAccountRequest
            {
                Id = AccountFormEditingId,
                BankId = AccountFormBankId.Value,
                AccountNumber = AccountFormNumber,
                Cci = string.IsNullOrWhiteSpace(AccountFormCci) ? null : AccountFormCci,
                Alias = AccountFormAlias,
                AccountType = AccountFormType,
                Currency = AccountFormCurrency,
                ChartAccountCode = string.IsNullOrWhiteSpace(AccountFormChartAccountCode) ? null : AccountFormChartAccountCode.Trim()
            }));

            ClearBankAccountForm();
            await LoadAsync();
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar cuenta bancaria");
            ErrorMessage = "No se pudo guardar la cuenta bancaria.";
        }
    }

    [RelayCommand]
    private async Task DeactivateSelectedBankAccountAsync()
    {
        if (SelectedBankAccount is null) return;
        try
        {
            await UseServiceAsync(s => s.DeactivateBankAccountAsync(SelectedBankAccount.Id));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al desactivar cuenta bancaria");
            ErrorMessage = "No se pudo desactivar la cuenta bancaria.";
        }
    }

    [RelayCommand]
    private async Task ActivateSelectedBankAccountAsync()
    {
        if (SelectedBankAccount is null) return;
        try
        {
            await UseServiceAsync(s => s.ActivateBankAccountAsync(SelectedBankAccount.Id));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al activar cuenta bancaria");
            ErrorMessage = "No se pudo activar la cuenta bancaria.";
        }
    }

    /// <summary>
    /// Sets the progress title and total, which turns IsBulkRunning on when total is above 0. It
    /// also opens a change-notification batch. The caller must pass the returned handle to
    /// EndBulkAsync, which closes it and performs the single reload.
    /// </summary>
    private IDisposable StartBulk(string title, int total)
    {
        BulkProgressTitle = title;
        BulkProgressValue = 0;
        BulkProgressMaximum = total;
        return _changeNotifier.BeginBatch();
    }

    private async Task EndBulkAsync(IDisposable batch)
    {
        // Setting the maximum back to 0 turns IsBulkRunning off and hides the counter.
        BulkProgressMaximum = 0;
        BulkProgressValue = 0;
        BulkProgressTitle = string.Empty;

        // El aviso de cambio que dispara el cierre del lote no provoca otra recarga:
        // la carga única se hace aquí al final.
        _suppressExternalReload = true;

        // Disposing the batch fires the pending change notice while _suppressExternalReload is
        // set. The finally clears the flag even if Dispose throws, so later external changes still
        // trigger reloads.
        try
        {
            batch.Dispose();
        }
        finally
        {
            _suppressExternalReload = false;
        }

        try
        {
            // Transactions always reload, and voucher lines reload only when LoadsVoucherAnalysis
            // is on. A reload failure is logged but not shown to the user.
            await LoadTransactionsAsync();
            if (LoadsVoucherAnalysis)
            {
                await LoadVoucherLinesAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Movimientos: no se pudo recargar después de la acción en lote");
        }
    }
}
