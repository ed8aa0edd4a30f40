using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Desktop.Services;
using Solvedex.Persistence.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Lista de operaciones enviadas (o pendientes de enviar) a FENRINO, con su estado y el
/// resultado. Permite reintentar las <c>Error</c>, ya corregida la causa en
/// Configuración → FENRINO.
/// </summary>
public partial class IntegrationOutboxViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>Opción del filtro por estado. <c>Value = null</c> ⇒ todos.</summary>
    public record StatusOption(string Label, string? Value);

    [ObservableProperty] private bool isBusy;

    /// <summary>Barra de progreso que reemplaza el spinner en las operaciones largas (revertir y
    /// enviar masivo), para que el usuario vea avance. Máximo 0 ⇒ indeterminada; se reinicia al
    /// dejar de estar ocupado.</summary>
    [ObservableProperty] private int progressValue;
    /// <summary>
    /// A maximum of 0 or less switches the bar to indeterminate mode.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ProgressIndeterminate))] private int progressMax;
    public bool ProgressIndeterminate => ProgressMax <= 0;

    partial void OnIsBusyChanged(bool value)
    {
        // The progress reset happens only when busy turns false. Turning it on keeps whatever
        // maximum a long operation has already set.
        if (value) return;
        ProgressValue = 0;
        ProgressMax = 0;
        BusyText = "Procesando…";
    }

    partial void OnDescriptionFilterTextChanged(string value) => RefreshDisplayed();

    partial void OnExternalVouFilterTextChanged(string value) => RefreshDisplayed();

    partial void OnSelectedStatusOptionChanged(StatusOption value) => RefreshDisplayed();

    private void RefreshDisplayed()
    {
        IEnumerable<IntegrationOutboxDto> query = Items;

        if (!string.IsNullOrWhiteSpace(DescriptionFilterText))
            query = query.Where(i => i.Description.Contains(DescriptionFilterText, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(ExternalVouFilterText))
            query = query.Where(i => i.ExternalVou.HasValue
                && i.ExternalVou.Value.ToString().Contains(ExternalVouFilterText, StringComparison.OrdinalIgnoreCase));

        if (SelectedStatusOption.Value is not null)
            query = query.Where(i => i.Status == SelectedStatusOption.Value);

        DisplayedItems.Clear();
        foreach (IntegrationOutboxDto item in query)
            DisplayedItems.Add(item);
    }

    /// <summary>
    /// Lista completa de operaciones que se muestran de origen; la parte visible se
    /// recalcula con los filtros y <see cref="DisplayedItems"/> es lo que enlaza la grilla.
    /// </summary>
    public ObservableCollection<IntegrationOutboxDto> Items { get; } = [];
    public ObservableCollection<IntegrationOutboxDto> DisplayedItems { get; } = [];

    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string busyText = "Procesando…";
    [ObservableProperty] private string descriptionFilterText = string.Empty;
    [ObservableProperty] private string externalVouFilterText = string.Empty;

    /// <summary>
    /// Cantidad de operaciones marcadas con la casilla de la grilla (se actualiza desde el
    /// code-behind al cambiar los checks).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(RevertSelectedLabel))]
    private int selectedCount;
    public bool HasSelection => SelectedCount > 0;
    public string RevertSelectedLabel => SelectedCount > 0 ? $"Revertir seleccionados ({SelectedCount})" : "Revertir seleccionados";

    /// <summary>Operaciones «Por revisar»; se cuentan al cargar la cola (dispara el aviso).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReview), nameof(ReviewBannerText))]
    private int reviewCount;
    public bool HasReview => ReviewCount > 0;
    public string ReviewBannerText => ReviewCount == 1
        ? "1 operación está «Por revisar»: no se envía hasta que indiques si ya está en FENRINO (para no duplicar el asiento)."
        : $"{ReviewCount} operaciones están «Por revisar»: no se envían hasta que indiques si ya están en FENRINO (para no duplicar asientos).";
    /// <summary>
    /// This is taken from Items, not DisplayedItems, so it can point to a row that the current
    /// filter hides.
    /// </summary>
    public IntegrationOutboxDto? FirstToReview => Items.FirstOrDefault(i => i.NeedsReview);

    /// <summary>Opciones del desplegable de estado, calculadas de los datos cargados.</summary>
    public IReadOnlyList<StatusOption> StatusOptions { get; private set; } = [new StatusOption("Todos", null)];

    [ObservableProperty]
    private StatusOption selectedStatusOption;

    public IntegrationOutboxViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        // The backing field is set directly so the change callback does not run while the object
        // is still being built.
        selectedStatusOption = StatusOptions[0];
    }

    // Verificación de los asientos enviados contra FENRINO.
    [RelayCommand]
    private async Task VerifySentOperationsAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Failures here are only logged. If the check fails, the user sees no message and the
            // refresh continues anyway.
            var count = await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>().VerifySentOperationsAsync();
            if (count > 0)
                StatusMessage = count == 1
                    ? "1 asiento enviado ya no está en FENRINO. Pulsa Actualizar para revisarlo y revertirlo."
                    : $"{count} asientos enviados ya no están en FENRINO. Pulsa Actualizar para revisarlos y revertirlos.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al verificar operaciones enviadas contra FENRINO");
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        StatusMessage = string.Empty;
        IsBusy = true;
        try { await VerifySentOperationsAsync(); }
        finally { IsBusy = false; }
        // LoadAsync clears ErrorMessage but not StatusMessage, so the verification notice is
        // captured here and put back afterwards. StatusMessage only ever holds non-null strings,
        // so Length is safe to read.
        string? verify = StatusMessage;
        await LoadAsync();                         // reconstruye StatusMessage con el resumen de la cola
        if (verify.Length > 0) StatusMessage = verify;   // mantiene el aviso de «No está en FENRINO» si lo hubo
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        // Every reload wipes ErrorMessage, so a caller that wants to show an error after reloading
        // has to set it after this call returns.
        ErrorMessage = string.Empty;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Scope propio para la lectura: el contexto EF es Scoped.
            var items = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>().ListAsync();
            });
            // The read time is taken apart from the total, so the log can separate database time
            // from rebuilding the collections.
            var readMilliseconds = clock.ElapsedMilliseconds;
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);

            // Opciones del desplegable: estados realmente presentes en la base.
            var selectedValue = SelectedStatusOption?.Value;
            StatusOptions = new List<StatusOption> { new("Todos", null) }
                .Concat(Items.Select(i => i.Status).Distinct().OrderBy(s => s)
                    .Select(s => new StatusOption(s, s)))
                .ToList();
            OnPropertyChanged(nameof(StatusOptions));
            SelectedStatusOption = StatusOptions.FirstOrDefault(o => o.Value == selectedValue) ?? StatusOptions[0];
            // This is still needed when the selection does not change, because then no change
            // callback fires and the grid would keep showing the old rows.
            RefreshDisplayed();

            // The count covers all loaded items, not just the filtered ones, so the banner appears
            // even when the filter hides the rows waiting for review.
            ReviewCount = Items.Count(i => i.NeedsReview);
            Log.Information(
                "Cola de Integración: {Count} operaciones en {Ms} ms (leer {Read} ms)",
                Items.Count, clock.ElapsedMilliseconds, readMilliseconds);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar la Cola de Integración");
            ErrorMessage = "No se pudo cargar la cola de integración.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SendAsync(IntegrationOutboxDto item)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Espera con aviso visible: el envío a FENRINO demora.
            var result = await FenrinoProgress.RunAsync("Enviando el asiento a FENRINO…",
                () => scope.ServiceProvider.GetRequiredService<IFenrinoVouWriterService>()
                    .SendAsync(item.Id));

            await LoadAsync();
            StatusMessage = result.Succeeded
                ? $"Contabilizado — Comprobante {result.ExternalVou}."
                : string.Empty;
            if (!result.Succeeded)
                ErrorMessage = result.ErrorMessage ?? "No se pudo enviar la operación.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al enviar la operación {OutboxId}", item.Id);
            ErrorMessage = "No se pudo enviar la operación.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Libera una operación «Por revisar» y la reenvía a FENRINO; si el envío falla,
    /// queda en la cola para volver a enviarla.
    /// </summary>
    [RelayCommand]
    private async Task ReopenAndSendAsync(IntegrationOutboxDto item)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // El asiento por revisar se libera (vuelve a Pendiente) y se reenvía a FENRINO.
            var error = await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>()
                .ReopenDetectedAsync(item.Id);
            // When the reopen fails, the method returns without reloading, so the grid keeps its
            // previous state.
            if (error is not null)
            {
                ErrorMessage = error;
                return;
            }

            var result = await FenrinoProgress.RunAsync("Enviando el asiento a FENRINO…",
                () => scope.ServiceProvider.GetRequiredService<IFenrinoVouWriterService>()
                    .SendConfirmedAsync(item.Id));

            await LoadAsync();
            if (result.Succeeded)
                StatusMessage = $"Contabilizado — Comprobante {result.ExternalVou}.";
            else
                ErrorMessage = (result.ErrorMessage ?? "No se pudo enviar la operación.")
                               + " Quedó en la Cola para volver a enviarla.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al reabrir y enviar la operación {OutboxId}", item.Id);
            // The reload also runs after an exception, because the reopen may already have changed
            // the row's status.
            await LoadAsync();
            ErrorMessage = "No se pudo enviar la operación.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Envía a FENRINO todas las operaciones que puedan mandarse de la lista visible
    /// (filtradas), una tras otra. Las marcadas «Por revisar» (NeedsReview) se saltan
    /// en forma silenciosa, sin marcarlas ni contarlas: hay que confirmarlas a mano antes.</summary>
    [RelayCommand]
    private async Task SendAllAsync()
    {
        // The list is copied so that the loop is not affected when LoadAsync later rebuilds
        // DisplayedItems. Rows waiting for review are left out here and are never counted.
        var candidates = DisplayedItems.Where(i => i.CanSend && !i.NeedsReview).ToList();
        if (candidates.Count == 0)
        {
            // Si la lista solo muestra filas «Procesando», puede que la ventana quedara abierta mientras otra PC
            // enviaba: se verifica contra FENRINO y se recarga la cola.
            if (DisplayedItems.Any(i => i.Status == "Procesando"))
            {
                await VerifySentOperationsAsync();
                await LoadAsync();
                // The filter is recomputed because LoadAsync replaced DisplayedItems with fresh
                // rows.
                candidates = DisplayedItems.Where(i => i.CanSend && !i.NeedsReview).ToList();
            }
        }

        if (candidates.Count == 0)
        {
            StatusMessage = DisplayedItems.Any(i => i.Status == "Procesando")
                ? "Las operaciones «Procesando» se están enviando en este momento "
                  + "(aquí o en otra PC). Espera unos segundos y pulsa Actualizar."
                : "No hay operaciones pendientes de envío en la lista actual.";
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        int sent = 0, failed = 0;
        try
        {
            // Scope único para toda la tanda.
            using var scope = _scopeFactory.CreateScope();
            var writer = scope.ServiceProvider.GetRequiredService<IFenrinoVouWriterService>();

            // Las notificaciones de cambio de los movimientos bancarios se posponen hasta el final de la tanda.
            using var batch = scope.ServiceProvider.GetRequiredService<IBankTransactionsChangeNotifier>().BeginBatch();

            int position = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            foreach (var item in candidates)
            {
                // The pre-increment makes the counter 1-based. For 3 items the text reads "1 de 3"
                // and the bar moves from 0 to 1 around the first send.
                BusyText = $"Enviando {++position} de {candidates.Count}…";
                StatusMessage = BusyText;
                // Barra determinada: el avance real de la tanda. El Dispatcher procesa la repintada
                // entre operaciones (cada envío es un await con I/O).
                ProgressMax = candidates.Count;
                ProgressValue = position - 1;
                // Yielding at Background priority lets the dispatcher repaint the text and the bar
                // before the next send starts.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                // The send runs on the thread pool so the UI thread stays free. The same writer
                // instance from the single scope is used one call at a time, never in parallel.
                var result = await Task.Run(() => writer.SendAsync(item.Id));
                ProgressValue = position;
                // A failed result only raises the counter, and the loop keeps sending the
                // remaining items. An exception, by contrast, stops the whole batch.
                if (result.Succeeded) sent++; else failed++;
            }

            Log.Information(
                "Cola de Integración: envío masivo de {Count} operaciones en {Ms} ms ({Sent} enviadas, {Failed} con error)",
                candidates.Count, clock.ElapsedMilliseconds, sent, failed);

            StatusMessage = $"Enviados: {sent} · Con error: {failed}";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error durante el envío masivo de la Cola de Integración");
            ErrorMessage = "El envío masivo se interrumpió por un error inesperado.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Exporta a Excel las operaciones de la lista visible con su detalle. <c>true</c> si se
    /// exportó; deja el detalle en <see cref="StatusMessage"/> o <see cref="ErrorMessage"/>.
    /// </summary>
    public async Task<bool> ExportToExcelAsync(string path)
    {
        // El detalle por operación es lo que hace costoso el reporte: se trae la vista previa de
        // cada una antes de escribir el libro.
        if (DisplayedItems.Count == 0)
        {
            ErrorMessage = "No hay operaciones en la lista para exportar.";
            return false;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            // The visible rows are copied so that the awaits below are not affected by filter
            // changes made while the export runs.
            var items = DisplayedItems.ToList();

            // Scope único para todas las operaciones.
            var entries = new List<IntegrationOutboxExcelExporter.Entry>();
            using (var scope = _scopeFactory.CreateScope())
            {
                var service = scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>();
                foreach (var item in items)
                {
                    // A preview that fails does not stop the export. That row is still written,
                    // with no lines and with the service's error text.
                    var preview = await service.GetPreparedLinesAsync(item.Id);
                    entries.Add(new IntegrationOutboxExcelExporter.Entry(
                        item,
                        preview.Succeeded ? preview.Lines : [],
                        preview.Succeeded ? null : preview.ErrorMessage));
                }
            }

            await Task.Run(() => IntegrationOutboxExcelExporter.Export(entries, path));

            // The line count adds up only the successful previews; failed ones count as 0.
            StatusMessage = $"Excel generado: {items.Count} movimientos y " +
                            $"{entries.Sum(e => e.Lines.Count)} líneas de detalle.";
            return true;
        }
        catch (IOException ex)
        {
            Log.Warning(ex, "No se pudo escribir el Excel de la Cola de Integración");
            ErrorMessage = "No se pudo guardar el archivo (¿está abierto en Excel?): " + ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al exportar la Cola de Integración a Excel");
            ErrorMessage = "No se pudo exportar a Excel: " + ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CancelAsync(IntegrationOutboxDto item)
    {
        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>().CancelAsync(item.Id);
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            // El servicio explica por qué no se puede cancelar la operación.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cancelar la operación {OutboxId}", item.Id);
            ErrorMessage = "No se pudo cancelar la operación.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Revierte una o más operaciones contabilizadas y, si <paramref name="clearRule"/>, quita la
    /// regla asociada (con <paramref name="removeDocumentLinks"/>, también los vínculos pago↔documento).
    /// Los movimientos quedan libres para definirse de nuevo.
    /// </summary>
    public async Task RevertSelectedAsync(
        IReadOnlyList<IntegrationOutboxDto> items, bool clearRule, bool removeDocumentLinks)
    {
        // An empty selection returns before IsBusy or any message is touched.
        if (items.Count == 0) return;

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        int reverted = 0, rules = 0, links = 0;
        var skipped = new List<string>();

        try
        {
            // Un solo scope para toda la selección.
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>();

            // El lote aplaza y agrupa las notificaciones de cambio de los movimientos bancarios hasta
            // terminar el recorrido.
            using (scope.ServiceProvider.GetRequiredService<IBankTransactionsChangeNotifier>().BeginBatch())
            {
                int position = 0;
                foreach (var item in items)
                {
                    BusyText = $"Revirtiendo {++position} de {items.Count}…";
                    StatusMessage = BusyText;
                    // Avance real del revertido de toda la selección.
                    ProgressMax = items.Count;
                    ProgressValue = position - 1;
                    await System.Windows.Threading.Dispatcher.Yield(
                        System.Windows.Threading.DispatcherPriority.Background);

                    // Each item has its own try, so one failing revert is recorded as skipped and
                    // the loop goes on with the rest of the selection.
                    try
                    {
                        var result = await Task.Run(() =>
                            service.RevertAsync(item.Id, clearRule, removeDocumentLinks));
                        ProgressValue = position;
                        if (result.Reverted)
                        {
                            reverted++;
                            if (result.RuleRemoved) rules++;
                            links += result.LinksRemoved;
                        }
                        else
                        {
                            skipped.Add($"{item.Description}: {result.SkippedReason}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error al revertir la operación {OutboxId}", item.Id);
                        // GetBaseException gives the innermost message, which is usually the most
                        // specific one when exceptions are wrapped.
                        skipped.Add($"{item.Description}: {ex.GetBaseException().Message}");
                    }
                }
            }

            var parts = new List<string> { reverted == 1 ? "1 operación revertida" : $"{reverted} operaciones revertidas" };
            if (clearRule) parts.Add(rules == 1 ? "1 regla / cuenta quitada" : $"{rules} reglas / cuentas quitadas");
            if (removeDocumentLinks) parts.Add(links == 1 ? "1 vínculo con documentos quitado" : $"{links} vínculos con documentos quitados");

            // Trazabilidad: cada operación que no se revirtió y su motivo quedan en el log
            // (la pantalla muestra solo las primeras).
            foreach (var s in skipped)
                Log.Information("Revertir cola — omitida: {Detalle}", s);

            // The reload comes first and the messages are set after it. Setting ErrorMessage
            // before the reload would see it cleared.
            await LoadAsync();
            StatusMessage = reverted == 0
                ? string.Empty
                : string.Join(" · ", parts) + ". Los movimientos ya están en Movimientos bancarios " +
                  "para volver a definirlos.";
            if (skipped.Count > 0)
                ErrorMessage = $"No se revirtieron {skipped.Count}:\n" + string.Join("\n", skipped.Take(8)) +
                               (skipped.Count > 8 ? $"\n… y {skipped.Count - 8} más (ver el registro)." : string.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al revertir operaciones de la Cola de Integración");
            ErrorMessage = "La reversión se interrumpió: " + ex.GetBaseException().Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
