/*
 * Loads a bank account's voucher lines and narrows them into a displayed list, and loads, imports,
 * deletes and replaces the account's bank transactions. It also prepares a journal entry for one
 * transaction and can send it on right away. Each service call runs in its own
 * dependency-injection scope. The commands share IsBusy, ErrorMessage and StatusMessage, and most
 * of them end by calling LoadTransactionsAsync so the grid shows what the service now holds.
 * RefreshDisplayedVoucherLines depends on VoucherLines and its option lists, which
 * LoadVoucherLinesAsync fills before calling it.
 */
using System.Globalization;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Filtering;
using Solvedex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// State and data access for the Bancos section — account movements, statement import,
/// journal preparation and the per-account voucher lines.
/// </summary>
public partial class BankAccountsViewModel
{
    /// <summary>
    /// Clears only the day, month and year parts of the voucher date filter. Month index 0 falls
    /// outside 1..12, so it applies no month filter. This method does not call
    /// RefreshDisplayedVoucherLines itself.
    /// </summary>
    [RelayCommand]
    private void ClearVoucherDateFilter()
    {
        VoucherDayFilterText = string.Empty;
        VoucherMonthFilterIndex = 0;
        VoucherYearFilterText = string.Empty;
    }

    /// <summary>
    /// NumberStyles.None accepts plain digits only, after trimming outer whitespace. So "12" gives
    /// 12, while "-3", "1,000" and "" give null, and null means that date part is not filtered.
    /// </summary>
    private static int? ParseDateFilterNumber(string text)
        => int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// Builds one lazy chain of Where clauses over the full VoucherLines, applying only the filters
    /// that have a value, so a line must pass every active filter. The chain is enumerated once,
    /// when DisplayedVoucherLines is refilled.
    /// </summary>
    private void RefreshDisplayedVoucherLines()
    {
        IEnumerable<BankVoucherLineDto> query = VoucherLines;

        if (!string.IsNullOrWhiteSpace(VoucherFechaFilterText))
            query = query.Where(l => DateFilter.Matches(l.Fecha, VoucherFechaFilterText));
        if (!string.IsNullOrWhiteSpace(VoucherVouFilterText))
            query = query.Where(l => (l.Vou ?? string.Empty).Contains(VoucherVouFilterText.Trim(), StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VoucherDocFilterText))
            query = query.Where(l => l.Doc.Contains(VoucherDocFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VoucherNumeroFilterText))
            query = query.Where(l => l.Numero.Contains(VoucherNumeroFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VoucherGlosaFilterText))
            query = query.Where(l => l.Glosa.Contains(VoucherGlosaFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VoucherRucFilterText))
            query = query.Where(l => (l.Rut ?? string.Empty).Contains(VoucherRucFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VoucherRazonSocialFilterText))
            query = query.Where(l => (l.PartyName ?? string.Empty).Contains(VoucherRazonSocialFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VoucherDebeFilterText))
            query = query.Where(l => AmountFilter.Matches(l.Debe, VoucherDebeFilterText));
        if (!string.IsNullOrWhiteSpace(VoucherHaberFilterText))
            query = query.Where(l => AmountFilter.Matches(l.Haber, VoucherHaberFilterText));

        if (SelectedVoucherMesOption?.Value is not null)
            query = query.Where(l => l.Mes == SelectedVoucherMesOption.Value);
        if (SelectedVoucherOrigenOption?.Value is not null)
            query = query.Where(l => l.Origen == SelectedVoucherOrigenOption.Value);
        if (SelectedVoucherRegistroOption?.Value is not null)
            query = query.Where(l => l.Registro == SelectedVoucherRegistroOption.Value);

        // Whenever any date part is filtered, lines with no Fecha are excluded.
        if (ParseDateFilterNumber(VoucherDayFilterText) is { } day)
            query = query.Where(l => l.Fecha is { } f && f.Day == day);
        if (VoucherMonthFilterIndex is >= 1 and <= 12)
        {
            // The month index is compared directly with the date's month number, so 3 keeps March
            // dates.
            var month = VoucherMonthFilterIndex;
            query = query.Where(l => l.Fecha is { } f && f.Month == month);
        }
        if (ParseDateFilterNumber(VoucherYearFilterText) is { } rawYear)
        {
            // Two-digit years are taken as 2000-based, so "24" becomes 2024 and "5" becomes 2005.
            // "1999" stays as typed, and so does "124".
            var year = rawYear < 100 ? 2000 + rawYear : rawYear;
            query = query.Where(l => l.Fecha is { } f && f.Year == year);
        }

        // The bound collection is emptied and refilled in place rather than replaced.
        DisplayedVoucherLines.Clear();
        foreach (var item in query)
            DisplayedVoucherLines.Add(item);
    }

    /// <summary>
    /// Both lists are cleared first, so lines from a previously selected account never stay
    /// visible, whether no account is selected or the read fails.
    /// </summary>
    [RelayCommand]
    private async Task LoadVoucherLinesAsync()
    {
        VoucherLines.Clear();
        DisplayedVoucherLines.Clear();
        if (SelectedAccountForTransactions is not { } accountId)
        {
            // With no account selected there is nothing to load, but the empty-state text still
            // has to refresh.
            OnPropertyChanged(nameof(VoucherLinesEmptyMessage));
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // The read runs off the calling thread, inside a scope that is created and disposed
            // within that task. The collections are filled only after the await returns.
            var lines = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IBankVoucherAnalysisService>().ListVoucherLinesAsync(accountId);
            });
            foreach (var item in lines)
                VoucherLines.Add(item);

            // Distinct filter options straight from the loaded data, prefixed with a "show all" (null-valued) entry.
            VoucherMesFilterOptions = [new VoucherFilterOption("Todos", null), .. VoucherLines.Select(l => l.Mes).Distinct().OrderBy(m => m).Select(m => new VoucherFilterOption(m, m))];
            // Only the Mes and Origen option lists are rebuilt from the loaded lines. The Registro
            // selection keeps its value.
            VoucherOrigenFilterOptions = [new VoucherFilterOption("Todos", null), .. VoucherLines.Select(l => l.Origen).Distinct().OrderBy(o => o).Select(o => new VoucherFilterOption(o, o))];
            OnPropertyChanged(nameof(VoucherMesFilterOptions));
            OnPropertyChanged(nameof(VoucherOrigenFilterOptions));
            // Reset the selection to "show all": backing fields set directly, then notified unconditionally.
            selectedVoucherMesOption = VoucherMesFilterOptions[0];
            selectedVoucherOrigenOption = VoucherOrigenFilterOptions[0];
            OnPropertyChanged(nameof(SelectedVoucherMesOption));
            OnPropertyChanged(nameof(SelectedVoucherOrigenOption));

            // Applies the reset selections together with any text or date filters still set.
            RefreshDisplayedVoucherLines();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al leer mdh_vou para la cuenta bancaria {BankAccountId}", accountId);
            ErrorMessage = "No se pudo leer los vouchers de Fenrino — revisa que la integración esté configurada y habilitada.";
        }
        finally
        {
            IsBusy = false;
            // Runs after both success and failure, so the empty-state text always reflects the
            // final list.
            OnPropertyChanged(nameof(VoucherLinesEmptyMessage));
        }
    }

    /// <summary>
    /// Creates a fresh scope per call and keeps it alive until the action's task completes. The
    /// service instance must not be kept beyond that point.
    /// </summary>
    private async Task<T> UseTransactionServiceAsync<T>(Func<IBankTransactionService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IBankTransactionService>();
        return await action(service);
    }

    /// <summary>
    /// Prepares the journal entry for one transaction and, if DirectFenrinoDispatch.IsEnabled,
    /// sends it straight away. It reloads the transactions on success or on a failed send, and it
    /// never reloads when preparation fails.
    /// </summary>
    [RelayCommand]
    private async Task PrepareJournalAsync(BankTransactionDto transaction)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        // This handler reloads the account's transactions itself once the prepare succeeds, so the
        // change notifications raised meanwhile are coalesced into a single one.
        var batch = _changeNotifier.BeginBatch();
        // Records whether this handler already reloaded the transactions. The finally block reads
        // it to set the suppression flag and to decide on the voucher reload.
        var reloaded = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<Solvedex.Application.Abstractions.IJournalPreparationService>();
            var result = await service.PrepareAsync(transaction.Id);

            // A success text is shown first and is then replaced by the result of the send, if a
            // send is attempted.
            StatusMessage = result.Succeeded
                ? "Asiento preparado — revísalo en Contabilidad → Cola de Integración antes de enviarlo a FENRINO."
                : string.Empty;

            // Optional auto-send right after preparing (see IsEnabled).
            if (result.Succeeded && result.OutboxId is { } preparedOutboxId && DirectFenrinoDispatch.IsEnabled)
            {
                // The send uses the same scope as the preparation, so both share the scope's
                // services.
                var sent = await DirectFenrinoDispatch.SendPreparedAsync(scope.ServiceProvider, preparedOutboxId, CancellationToken.None, true);
                if (sent.Sent)
                {
                    StatusMessage = $"Enviado a FENRINO — comprobante {sent.Voucher}.";
                }
                else
                {
                    StatusMessage = string.Empty;
                    ErrorMessage = "El asiento se preparó, pero no se pudo enviar a FENRINO: " + sent.Error +
                                   " Quedó en la Cola de Integración para reintentarlo.";
                    // The entry stays prepared even though the send failed, so the grid is
                    // reloaded before returning. The finally block still runs.
                    await LoadTransactionsAsync();
                    reloaded = true;
                    return;
                }
            }

            // Reached when preparation failed, in which case no send was attempted and no reload
            // is done.
            if (!result.Succeeded)
            {
                ErrorMessage = result.ErrorMessage ?? "No se pudo preparar el asiento.";
                return;
            }

            await LoadTransactionsAsync();
            reloaded = true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al preparar el asiento del movimiento {TransactionId}", transaction.Id);
            ErrorMessage = "No se pudo preparar el asiento.";
        }
        finally
        {
            IsBusy = false;
            // The flag is true only while the batch is being disposed, and only if this handler
            // already reloaded. The inner finally resets it even if Dispose throws.
            _suppressExternalReload = reloaded;
            try { batch.Dispose(); }
            finally { _suppressExternalReload = false; }
            // The voucher lines are reloaded without awaiting, and only after a successful reload
            // and when voucher analysis is loaded for this view.
            if (reloaded && LoadsVoucherAnalysis)
                _ = LoadVoucherLinesAsync();
        }
    }

    [RelayCommand]
    private async Task LoadTransactionsAsync()
    {
        Transactions.Clear();
        // With no account selected, the displayed list and the analyzed count are still refreshed
        // so they show the empty state.
        if (SelectedAccountForTransactions is not { } accountId)
        {
            RefreshDisplayedTransactions();
            RecountAnalyzed();
            return;
        }

        IsBusy = true;
        var clock = Stopwatch.StartNew();
        try
        {
            // Reads the transactions off the calling thread. readMs captures the read time before
            // the grid is built.
            var items = await Task.Run(() => UseTransactionServiceAsync(s => s.ListTransactionsAsync(accountId)));
            var readMs = clock.ElapsedMilliseconds;
            foreach (var item in items)
                Transactions.Add(item);
            RefreshDisplayedTransactions();
            RecountReadyToSend();
            RecountAnalyzed();
            // For example, a total of 420 ms with readMs at 300 logs 120 ms for building the grid.
            Serilog.Log.Information("Movimientos: {Count} movimientos en {Ms} ms (leer {Read} ms, armar la grilla {Ui} ms)",
                items.Count, clock.ElapsedMilliseconds, readMs, clock.ElapsedMilliseconds - readMs);

            // Suggestions load in the background without being awaited, after the grid is already
            // filled.
            _ = LoadSuggestionsAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al cargar movimientos bancarios");
            ErrorMessage = "No se pudieron cargar los movimientos.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAllTransactionsAsync()
    {
        if (SelectedAccountForTransactions is not { } accountId)
        {
            ErrorMessage = "Selecciona una cuenta bancaria primero.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // deleted is the count reported by the service, which is used in the message after the
            // reload.
            var deleted = await UseTransactionServiceAsync(s => s.DeleteAllTransactionsAsync(accountId));
            await LoadTransactionsAsync();
            // The count left after reloading is taken as movements already sent to FENRINO, which
            // the delete does not remove.
            ErrorMessage = Transactions.Count == 0
                ? $"Se eliminaron {deleted} movimientos."
                : $"Se eliminaron {deleted} movimientos. Quedan {Transactions.Count} que ya se enviaron a FENRINO: esos no se borran.";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al eliminar movimientos bancarios");
            ErrorMessage = "No se pudieron eliminar los movimientos.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ImportStatementAsync((byte[] Content, string FileName) file)
    {
        if (SelectedAccountForTransactions is not { } accountId)
        {
            ErrorMessage = "Selecciona una cuenta bancaria primero.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        // Cleared before the call, so it stays null if the import throws.
        LastImportResult = null;
        try
        {
            var result = await UseTransactionServiceAsync(s => s.ImportStatementAsync(accountId, file.Content, file.FileName));
            // Stored even when the import did not succeed, so later replacement calls see this
            // result.
            LastImportResult = result;
            StatusMessage = string.Empty;
            if (result.Succeeded)
            {
                // Only a successful import reloads the grid. Its message then goes to
                // StatusMessage, while a failed import's message goes to ErrorMessage.
                await LoadTransactionsAsync();
                StatusMessage = result.Message;
            }
            else
            {
                ErrorMessage = result.Message;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al importar estado de cuenta");
            ErrorMessage = "No se pudo importar el archivo.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Set only by ImportStatementAsync. ReplaceExistingMovementsAsync takes the account, batch id
    /// and file name from it.
    /// </summary>
    public ImportStatementResult? LastImportResult { get; private set; }

    /// <summary>Raised when the user asks to see queued/pushed integration items (Cola de Integración).</summary>
    public event Action? OpenIntegrationOutboxRequested;
    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    public void RequestOpenIntegrationOutbox() => OpenIntegrationOutboxRequested?.Invoke();

    /// <summary>
    /// Returns an empty result, without calling the service, when there is no prior import with an
    /// account or when items is empty. It works on the imported account, even if another account is
    /// now selected.
    /// </summary>
    public async Task<ReplaceExistingMovementsResult> ReplaceExistingMovementsAsync(IReadOnlyList<BankImportAuditItem> items)
    {
        var last = LastImportResult;
        if (last?.BankAccountId is not { } accountId || items.Count == 0)
            return new ReplaceExistingMovementsResult();

        var result = await UseTransactionServiceAsync(s => s.ReplaceExistingMovementsAsync(
            accountId, last.ImportBatchId, last.FileName, items));

        // The grid is reloaded only if it still shows the account that was imported into.
        if (SelectedAccountForTransactions == accountId)
            await LoadTransactionsAsync();

        // Only a count of exactly 1 uses the singular text, so 0 reads "0 movimientos ...".
        StatusMessage = result.Replaced == 1
            ? "1 movimiento ya existente se reemplazó con los datos del archivo."
            : $"{result.Replaced} movimientos ya existentes se reemplazaron con los datos del archivo.";
        return result;
    }
}
