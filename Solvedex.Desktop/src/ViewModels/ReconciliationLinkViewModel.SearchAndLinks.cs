using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Filtering;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Gestiona los vínculos de un movimiento bancario contra documentos abiertos
/// (facturas con saldo pendiente, anticipos disponibles, etc.).
/// </summary>
public partial class ReconciliationLinkViewModel : ObservableObject
{
    /// <summary>Si se completó el monto total del movimiento, lo envía solo al flujo de FENRINO.</summary>
    private async Task AutoSendIfEnabledAsync(bool isComplete)
    {
        // This does nothing unless the movement is fully linked and direct dispatch is enabled.
        // Each outcome only sets messages: Sent, then Prepared but not sent (queued for retry),
        // then not prepared.
        if (!isComplete || !DirectFenrinoDispatch.IsEnabled)
        {
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        var outcome = await DirectFenrinoDispatch.PrepareAndSendAsync(
            scope.ServiceProvider,
            Transaction.Id);

        if (outcome.Sent)
        {
            StatusMessage = $"Vinculado y enviado a FENRINO — comprobante {outcome.Voucher}.";
            // ErrorMessage is cleared only on success. On the failure paths StatusMessage is left
            // as set by the caller.
            ErrorMessage = string.Empty;
        }
        else if (outcome.Prepared)
        {
            ErrorMessage = $"Vinculado y preparado, pero no se pudo enviar a FENRINO: {outcome.Error} "
                + "Quedó en la Cola de Integración para reintentarlo.";
        }
        else
        {
            ErrorMessage = $"Quedó vinculado, pero no se pudo preparar el asiento para enviarlo a FENRINO: {outcome.Error}";
        }
    }

    // Las operaciones de lectura/escritura corren en un scope propio.

    private async Task<T> UseServiceAsync<T>(Func<IReconciliationService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
        // The scope is disposed only after the action is awaited, so the service is not used after
        // disposal.
        return await action(service);
    }

    /// <summary>Las lecturas pesadas (búsqueda ranqueada, vínculos) pasan por aquí,
    /// fuera del hilo de la interfaz.</summary>
    private Task<T> ReadInBackgroundAsync<T>(Func<IReconciliationService, Task<T>> action)
    {
        // Task.Run moves both scope creation and the query off the UI thread. The scope lives
        // until the awaited action finishes.
        return Task.Run(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            return await action(service);
        });
    }

    /// <summary>
    /// Corte de emisión para buscar: por defecto el mes del movimiento (lo posterior se
    /// ve sólo bajo demanda). Con "incluir posteriores" devuelve null.
    /// </summary>
    private DateTime? IssuedBefore => IncludeLaterPeriods
        ? null
        : new DateTime(Transaction.TransactionDate.Year, Transaction.TransactionDate.Month, 1)
            .AddMonths(1);

    /// <summary>Etiqueta del check de ampliación de período.</summary>
    public string PeriodCutoffLabel => $"Incluir documentos emitidos después de "
        + $"{new DateTime(Transaction.TransactionDate.Year, Transaction.TransactionDate.Month, 1).AddMonths(1).AddDays(-1):dd/MM/yyyy} (más lento)";

    /// <summary>Nota de la lista: cuántos se muestran y, si aplica, el corte de período
    /// (documentos hasta el mes del movimiento).</summary>
    public string CandidatesHint
    {
        get
        {
            // IssuedBefore minus one day turns the exclusive bound back into the last included
            // date shown to the user.
            var cutoffNote = IncludeLaterPeriods || IssuedBefore is null
                ? string.Empty
                : $" Solo emitidos hasta el {(IssuedBefore.Value.AddDays(-1)):dd/MM/yyyy} (mes del movimiento).";

            return CandidatesHintBase + cutoffNote;
        }
    }

    private string CandidatesHintBase
    {
        get
        {
            if (LooksLikeDateSearch(SearchText))
            {
                return $"Documentos con emisión o vencimiento «{SearchText.Trim()}» ({SearchResults.Count}).";
            }

            if (string.IsNullOrWhiteSpace(SearchText))
            {
                return ShowAllPending
                    ? $"Pendientes de {(RestrictedTargetType == ReconciliationTargetType.Supplier ? "proveedores" : "clientes")} ({SearchResults.Count}, hasta 500), "
                      + $"primero los de saldo igual o parecido a {TransactionAbsoluteAmount:N2} y con el nombre de la descripción del banco. Usa los filtros para acotar."
                    : SearchResults.Count > 0
                        ? $"Solo los documentos de los clientes sugeridos ({SearchResults.Count}). Para otro, escribe su {PartyCodeLabel} o nombre en el filtro, o pulsa «Cargar todos los pendientes»."
                        : $"No hay clientes sugeridos para este movimiento. Escribe el {PartyCodeLabel}, nombre o número en el filtro, o pulsa «Cargar todos los pendientes».";
            }

            return $"Resultado de buscar «{SearchText.Trim()}» en todos los pendientes ({SearchResults.Count}).";
        }
    }

    internal static bool LooksLikeDateSearch(string? text) => DateFilter.LooksLikeDate(text);

    [RelayCommand]
    private async Task LoadAllPendingAsync()
    {
        ShowAllPending = true;
        // SearchAsync ya recalcula el hint al terminar.
        await SearchAsync();
    }

    // ----- Glosa manual editable -----

    /// <summary>Carga la glosa efectiva del movimiento al abrir el panel.</summary>
    public void InitializeManualGlosa() => ManualGlosa = Transaction.EffectiveGlosa;

    /// <summary>
    /// Guarda la glosa editada por el usuario. Si queda igual a la glosa
    /// automática (normalizada), limpia la marca para que la glosa automática
    /// vuelva a mandar.
    /// </summary>
    [RelayCommand]
    private async Task SaveManualGlosaAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var bankService = scope.ServiceProvider.GetRequiredService<IBankTransactionService>();

            // The manual text is compared to DefaultGlosa after trimming and with ordinal
            // comparison, so only a difference in case or content counts. A match stores null,
            // which clears the manual override.
            var manual = string.Equals(
                ManualGlosa.Trim(),
                Transaction.DefaultGlosa.Trim(),
                StringComparison.Ordinal)
                ? null
                : ManualGlosa;

            await bankService.SetManualGlosaAsync(Transaction.Id, manual);

            StatusMessage = "Glosa guardada.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar la glosa manual del movimiento {TransactionId}", Transaction.Id);
            ErrorMessage = "No se pudo guardar la glosa.";
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            var linkTransactionId = Transaction.Id;

            // The status refresh starts before the links are read so both run at once. It is
            // awaited at the end so its exceptions reach the same catch.
            var statusTask = RefreshCurrentStatusAsync();

            var links = await ReadInBackgroundAsync(s => s.GetLinksForTransactionAsync(linkTransactionId));

            Links.Clear();
            foreach (var link in links)
            {
                Links.Add(link);
            }

            OnPropertyChanged(nameof(ShowNoLinksMessage));

            await statusTask;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar vínculos del movimiento {TransactionId}", Transaction.Id);
            ErrorMessage = "No se pudieron cargar los vínculos ya existentes.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task SearchAsync() => RunSearchAsync(keepVouEnrichment: false);

    private async Task RunSearchAsync(bool keepVouEnrichment)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            // Con keepVouEnrichment se conserva el VOU ya calculado de cada documento
            // en lugar de recalcularlo.
            var previousVouByDocument = keepVouEnrichment
                ? SearchResults
                    .Where(r => r.VouRelatedLines != null)
                    .GroupBy(r => r.DocumentId)
                    .ToDictionary(g => g.Key, g => g.First())
                : new Dictionary<Guid, OpenDocumentSearchResultDto>();

            // Se capturan al inicio: el hilo de fondo no debe leer propiedades de la vista.
            var searchText = SearchText;
            var targetType = RestrictedTargetType;
            var amount = TransactionAbsoluteAmount;
            var bankDescription = Transaction.Description;
            var issuedBefore = IssuedBefore;

            IReadOnlyList<OpenDocumentSearchResultDto> results;
            // For a date search, up to 5000 ranked documents are requested and filtered locally by
            // issue or due date, and only then cut to 500. Cutting first would drop matching dates
            // that rank below the top 500.
            if (LooksLikeDateSearch(searchText))
            {
                // Se pide más histórico, se filtra por fecha y recién entonces se acota.
                results = (await ReadInBackgroundAsync(s => s.SearchOpenDocumentsRankedAsync(
                    targetType, amount, bankDescription, 5000,
                    issuedBefore: issuedBefore)))
                    .Where(d => DateFilter.Matches(d.IssueDate, searchText)
                                || DateFilter.Matches(d.DueDate, searchText))
                    .Take(500)
                    .ToList();
            }
            else if (!string.IsNullOrWhiteSpace(searchText))
            {
                results = await ReadInBackgroundAsync(s => s.SearchOpenDocumentsAsync(
                    searchText,
                    targetType,
                    issuedBefore: issuedBefore));
            }
            else
            {
                // With empty text and ShowAllPending off, the list starts empty. Only the
                // recommended documents merged below can fill it, which is the "suggested clients"
                // case described in CandidatesHintBase.
                results = ShowAllPending
                    ? await ReadInBackgroundAsync(s => s.SearchOpenDocumentsRankedAsync(
                        targetType, amount, bankDescription, 500, issuedBefore: issuedBefore))
                    : [];
            }

            SearchResults.Clear();
            foreach (var document in results)
            {
                // Dif is the document balance minus the absolute bank amount, so 0 means an exact
                // match. A balance of 1,180.00 against a movement of 1,000.00 gives 180.00, and a
                // balance of 900.00 gives -100.00.
                document.Dif = document.Balance - TransactionAbsoluteAmount;

                if (previousVouByDocument.TryGetValue(document.DocumentId, out var previous))
                {
                    document.VouMesV = previous.VouMesV;
                    document.VouOrigenT = previous.VouOrigenT;
                    document.VouVoucherNumber = previous.VouVoucherNumber;
                    document.VouDocumentNumero = previous.VouDocumentNumero;
                    document.VouRelatedLines = previous.VouRelatedLines;
                }

                SearchResults.Add(document);
            }

            // The order matters. The advanced filter runs once on the plain results,
            // recommendations are computed, their parties' documents are merged in, and the filter
            // runs again so the merged rows are filtered too.
            RefreshAdvancedFilteredResults();
            await RefreshRecommendedResultsAsync();
            await MergeRecommendedIntoSearchResultsAsync();
            RefreshAdvancedFilteredResults();
            // VOU antes de mostrar: el primer encuadre ya lleva la columna poblada.
            RefreshDisplayedVouCandidates();
            OnPropertyChanged(nameof(CandidatesHint));

            // After a delete, the search keeps the VOU data carried over above and skips
            // recalculating it. Otherwise the data is either awaited or, when _deferVouEnrichment
            // is set, started without waiting so the list shows first.
            if (!keepVouEnrichment)
            {
                if (_deferVouEnrichment)
                {
                    _ = EnrichVouDataAsync();
                }
                else
                {
                    await EnrichVouDataAsync();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al buscar documentos abiertos");
            ErrorMessage = "No se pudo buscar documentos.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Sin desglose, evita vincular un importe de banco mayor que el saldo del
    /// documento; en los demás casos vincula directamente.</summary>
    [RelayCommand]
    private async Task CreateLinkFromDialogAsync()
    {
        ErrorMessage = string.Empty;

        // Sin documento o sin importe, CreateLinkAsync valida y muestra el mensaje.
        if (SelectedSearchResult is null || LinkAmount <= 0m)
        {
            await CreateLinkAsync();
            return;
        }

        // Sin desglose, un banco mayor que el saldo del documento se rechaza y se pide
        // agregar una línea para el excedente.
        if (!AdvancedHasDeductions)
        {
            var remaining = AdvancedDocumentRemaining;
            // A tolerance of 0.004 absorbs rounding below half a cent. A bank amount of 100.004
            // against a balance of 100.00 is still accepted, while 100.01 is rejected.
            if (remaining.HasValue && LinkAmount > remaining.Value + 0.004m)
            {
                ErrorMessage = $"El banco ({LinkAmount:N2}) trae más que el saldo del documento ({remaining.Value:N2}). "
                    + $"Presiona «Agregar línea»: Solvedex propone el excedente de {(LinkAmount - remaining.Value):N2} para que elijas su cuenta (anticipo, otros ingresos, etc.).";
                return;
            }
        }

        await CreateLinkAsync();
    }

    /// <summary>Vincula la línea seleccionada; el desglose (retenciones/detracciones)
    /// se envía como deducciones.</summary>
    [RelayCommand]
    private async Task CreateLinkAsync()
    {
        var selected = SelectedSearchResult;
        if (selected is null)
        {
            ErrorMessage = "Selecciona un documento de la lista de búsqueda.";
            return;
        }

        if (LinkAmount <= 0m)
        {
            ErrorMessage = "El monto a vincular debe ser mayor a cero.";
            return;
        }

        // Con desglose, las retenciones/detracciones achican lo que se cobra/paga al doc.
        var effectiveAmount = AdvancedHasDeductions ? AdvancedEffectiveLinkAmount : LinkAmount;
        if (AdvancedHasDeductions && effectiveAmount <= 0m)
        {
            ErrorMessage = $"Las líneas del desglose ({AdvancedDeductionsTotal:N2}) ya cubren o pasan el saldo del documento "
                + $"({AdvancedDocumentRemaining:N2}): revisa sus montos o su lado (Debe/Haber).";
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            var request = new CreateReconciliationLinkRequest
            {
                BankTransactionId = Transaction.Id,
                TargetType = selected.TargetType,
                DocumentId = selected.DocumentId,
                Amount = effectiveAmount,
                Notes = string.IsNullOrWhiteSpace(AdvancedGlosa) ? null : AdvancedGlosa,
                Deductions = [.. AdvancedDeductions.Select(row => row.ToRequest())]
            };

            await UseServiceAsync(async s =>
            {
                await s.CreateLinkAsync(request);
                return true;
            });

            // The cash-flow and payment-method codes are written only when one is chosen, reusing
            // the movement's current manual exchange rate. This happens after the link is created,
            // so a failure here still leaves the link saved.
            if (AdvancedFlujoEfectivo is not null || AdvancedMedioPago is not null)
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IBankTransactionService>().SetFlujoEfectivoAndMedioPagoAsync(
                    Transaction.Id, AdvancedFlujoEfectivo?.Code, AdvancedMedioPago?.Code,
                    Transaction.ManualExchangeRate);
                Transaction.FlujoEfectivoCode = AdvancedFlujoEfectivo?.Code;
                Transaction.MedioPagoCode = AdvancedMedioPago?.Code;
            }

            StatusMessage = "Vínculo creado.";

            // Al crear vínculo, el desglose de retenciones del movimiento se resetea:
            // el movimiento sigue abierto para más documentos y las deducciones eran
            // propias del vínculo anterior.
            AdvancedDeductions.Clear();
            AdvancedGlosa = string.Empty;
            RefreshAdvancedComputedProperties();

            // The links are reloaded before the automatic send so IsFullyLinked reflects the link
            // just created. The search runs last so the linked document's new balance is shown.
            await LoadAsync();

            await AutoSendIfEnabledAsync(IsFullyLinked);

            await SearchAsync();
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al crear vínculo para el movimiento {TransactionId}", Transaction.Id);
            ErrorMessage = "No se pudo crear el vínculo.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Pregunta previa para desvincular. En la vista va el diálogo SÍ/NO;
    /// sin handler procede sin preguntar.</summary>
    public Func<string, bool>? ConfirmDeleteLink { get; set; }

    [RelayCommand]
    private async Task DeleteLinkAsync(ReconciliationLinkDto link)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // With no handler assigned, the delete proceeds without asking. A handler that returns
        // false cancels it before anything changes.
        if (ConfirmDeleteLink is not null && !ConfirmDeleteLink(
            $"¿Quitar el vínculo con {link.DocumentNumber} ({link.PartyName.Trim()}) por {link.Amount:N2}?{Environment.NewLine}{Environment.NewLine}"
            + $"El documento vuelve a quedar pendiente y el movimiento recupera ese importe por vincular."))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await UseServiceAsync(async s =>
            {
                await s.DeleteLinkAsync(link.Id);
                return true;
            });

            // Si se estaba editando este vínculo, se cierra la edición.
            if (ReferenceEquals(SelectedLinkForEdit, link))
            {
                SelectedLinkForEdit = null;
            }

            await LoadAsync();

            // Sin esto el panel seguía con las filas del vínculo recién eliminado
            // hasta buscar de nuevo.
            if (_panelInitialized)
            {
                _panelRows.Clear();
                _panelCheckOrder.Clear();
            }

            await RunSearchAsync(keepVouEnrichment: true);

            StatusMessage = "Vínculo eliminado.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar vínculo {LinkId}", link.Id);
            ErrorMessage = "No se pudo eliminar el vínculo.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ----- Editar vínculo existente -----

    public decimal EditLinkAmountDolares =>
        SelectedLinkForEdit is { } link && EditLinkExchangeRate > 0m
            ? Math.Round(link.Amount / EditLinkExchangeRate, 2)
            : 0m;

    [RelayCommand]
    private void StartEditLink(ReconciliationLinkDto link)
    {
        SelectedLinkForEdit = link;
        EditLinkNotes = link.Notes ?? string.Empty;
        // A missing or non-positive manual rate falls back to 1.
        EditLinkExchangeRate = Transaction.ManualExchangeRate is > 0m ? Transaction.ManualExchangeRate.Value : 1m;
        EditLinkFlujoEfectivo = FindFlujoEfectivo(Transaction.FlujoEfectivoCode);
        EditLinkMedioPago = FindMedioPago(Transaction.MedioPagoCode);

        EditLinkDeductions.Clear();
        foreach (var deduction in link.Deductions)
        {
            EditLinkDeductions.Add(new DeductionInputRow(AllChartAccountOptions)
            {
                AccountCode = deduction.AccountCode,
                Description = deduction.Description ?? string.Empty,
                Amount = deduction.Amount,
                IncludesIgv = deduction.IncludesIgv,
                IgvRate = deduction.IgvRate ?? 0.18m,
                IsCredit = deduction.IsCredit
            });
        }

        OnPropertyChanged(nameof(EditLinkAmountDolares));
    }

    [RelayCommand]
    private void AddEditDeductionRow() => EditLinkDeductions.Add(new DeductionInputRow(AllChartAccountOptions)
    {
        IsCredit = SelectedLinkForEdit?.TargetType == ReconciliationTargetType.Supplier
    });

    [RelayCommand]
    private void RemoveEditDeductionRow(DeductionInputRow row) => EditLinkDeductions.Remove(row);

    [RelayCommand]
    private void CancelEditLink() => SelectedLinkForEdit = null;

    [RelayCommand]
    private async Task SaveEditLinkAsync()
    {
        var link = SelectedLinkForEdit;
        if (link is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            var deductions = EditLinkDeductions.Select(row => row.ToRequest()).ToList();
            await UseServiceAsync(async s =>
            {
                // The link amount is not touched. Only the notes and deductions are edited here.
                await s.UpdateLinkAsync(link.Id, EditLinkNotes, deductions);
                return true;
            });

            // Flujo Efectivo / Medio de Pago / tipo de cambio viven en la cabecera del
            // movimiento bancario (no del link); aplican a todos sus vínculos.
            using (var scope = _scopeFactory.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<IBankTransactionService>().SetFlujoEfectivoAndMedioPagoAsync(
                    Transaction.Id, EditLinkFlujoEfectivo?.Code, EditLinkMedioPago?.Code, EditLinkExchangeRate);
            }
            // The local Transaction is updated to match what was saved, so a later StartEditLink
            // reads the new codes and exchange rate.
            Transaction.FlujoEfectivoCode = EditLinkFlujoEfectivo?.Code;
            Transaction.ManualExchangeRate = EditLinkExchangeRate;
            Transaction.MedioPagoCode = EditLinkMedioPago?.Code;

            StatusMessage = "Vínculo actualizado.";
            SelectedLinkForEdit = null;
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al editar vínculo {LinkId}", link.Id);
            ErrorMessage = $"No se pudo actualizar el vínculo: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void RequeryAdvancedCandidates()
    {
        // The RUC filter takes priority, and the party filter is used only when the RUC filter is
        // blank. The chosen text replaces SearchText, which also changes the hint.
        var text = AdvancedRucFilter;
        if (string.IsNullOrWhiteSpace(text))
        {
            text = AdvancedPartyFilter;
        }

        SearchText = text;
        await SearchAsync();
    }

    /// <summary>Suma a SearchResults los pendientes de los participantes de las
    /// recomendaciones similares en monto (hasta 5), con su columna Dif.</summary>
    private async Task MergeRecommendedIntoSearchResultsAsync()
    {
        try
        {
            // The set of DocumentIds already listed. have.Add returning false skips documents the
            // main search already returned, so none appears twice.
            var have = SearchResults.Select(r => r.DocumentId).ToHashSet();

            // Only parties from recommendations flagged as a similar amount are used, deduplicated
            // ignoring case and capped at 5. That bounds the extra background searches at five per
            // refresh.
            foreach (var party in RecommendedResults
                .Where(r => r.IsSimilarAmount)
                .Select(r => r.PartyName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList())
            {
                // The same issue-date cutoff as the main search is used, so merged documents
                // respect the movement's month unless later periods are included.
                var cutoff = IssuedBefore;
                var missing = await ReadInBackgroundAsync(s => s.SearchOpenDocumentsAsync(
                    party, RestrictedTargetType, issuedBefore: cutoff));
                foreach (var document in missing)
                {
                    if (have.Add(document.DocumentId))
                    {
                        document.Dif = document.Balance - TransactionAbsoluteAmount;
                        SearchResults.Add(document);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudieron sumar los documentos recomendados a la lista general");
        }
    }
}
