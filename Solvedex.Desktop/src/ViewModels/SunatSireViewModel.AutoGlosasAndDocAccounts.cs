/*
 * Supports the SIRE comparison screen: cached cost-center and chart-of-account lists, saving
 * glosas, background automatic glosas, Excel export, CPE file import, opening files and folders,
 * and the account panel for the selected document. An automatic run starts in ScheduleAutoGlosas,
 * which captures the book, period and row list. RunAutoGlosasAsync then waits and moves
 * GenerateAutoGlosasAsync onto the thread pool, where the rows are processed in batches.
 * ApplyAutoGlosas writes each batch's results back to the rows. The shared counter _autoGlosaRun,
 * bumped by StopAutoGlosasCore, makes every stage drop the results of a run that has since been
 * replaced or stopped.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>Cache por libro + periodo (el periodo también fija los defaults).</summary>
    public async Task<IReadOnlyList<CatalogOption>> CostCenterOptionsCachedAsync()
    {
        // The cache holds a single entry, so switching book or period and then switching back
        // queries the service again.
        var key = $"{Book}|{PerTributario}";
        if (_costCenterCache is { } hit && hit.Key == key)
        {
            return hit.Options;
        }

        using var scope = _scopeFactory.CreateScope();
        // A fresh DI scope per load, disposed when the method returns, so the scoped service does
        // not outlive this call.
        var defaults = await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
            .GetFenrinoDefaultsAsync(Book, PerTributario);
        // Blank keys are dropped, codes and names are trimmed, and null names become empty.
        // Sorting is ordinal, so "10" comes before "9".
        var options = defaults.CentrosCosto
            .Where(p => p.Key.Trim().Length > 0)
            .Select(p => new CatalogOption(p.Key.Trim(), (p.Value ?? string.Empty).Trim()))
            .OrderBy(o => o.Code, StringComparer.Ordinal)
            .ToList();
        // The cache is stored only after the service call succeeds; if it throws, the next call
        // retries.
        _costCenterCache = (key, options);
        return options;
    }

    /// <summary>
    /// Guarda la glosa del usuario para esa fila y la deja reflejada en memoria.
    /// </summary>
    public async Task SaveGlosaAsync(SireComparisonRow row, string glosa, string origen)
    {
        // The glosa is cleaned before saving and sent as a one-entry dictionary keyed by the row's
        // Key.
        var clean = SireGlosaPrompt.Clean(glosa);
        await UseServiceAsync(s =>
            s.SaveGlosasAsync(Book, PerTributario,
                new Dictionary<string, Solvedex.Application.Sunat.SireGlosaEntry> { [row.Key] = new(clean, origen) }));
        // The row is updated only after the save completes; if the save throws, the row keeps its
        // previous glosa.
        row.Glosa = clean;
        // An empty glosa also clears the origin, so the row is not tagged as manual or automatic.
        row.GlosaOrigen = clean.Length > 0 ? origen : string.Empty;
        // CountMissingGlosa depends on row state, so it must be raised by hand after a row
        // changes.
        OnPropertyChanged(nameof(CountMissingGlosa));
    }

    // Marca de "no hay datos para glosar esta fila" por libro, periodo y disponibilidad del XML.
    private static string AutoGlosaTriedKey(SireBook book, string periodo, SireComparisonRow row) =>
        $"{book}|{periodo}|{row.Key}|{(row.HasXml != false ? 1 : 0)}";

    /// <summary>Corta las glosas automáticas por orden explícita del usuario: no se reanudan solas.</summary>
    [RelayCommand]
    private void StopAutoGlosas()
    {
        // The flag is set before stopping so that ResumeAutoGlosas will not restart the run;
        // nothing in this code clears it.
        _autoGlosaStoppedByUser = true;
        StopAutoGlosasCore();
    }

    /// <summary>Detiene la corrida en curso sin marcarla como detenida por el usuario. Las ya
    /// guardadas siguen estando.</summary>
    public void PauseAutoGlosas() => StopAutoGlosasCore();

    /// <summary>Vuelve a programar las glosas automáticas, salvo que el usuario las haya detenido.</summary>
    public void ResumeAutoGlosas()
    {
        if (!_autoGlosaStoppedByUser)
        {
            ScheduleAutoGlosas();
        }
    }

    // Para en silencio (sin marcar _autoGlosaStoppedByUser).
    private void StopAutoGlosasCore()
    {
        // Bumping the counter invalidates any run in flight: RunAutoGlosasAsync and
        // ApplyAutoGlosas compare their captured run number against it and discard their results.
        _autoGlosaRun++;
        // The token source is cancelled and dropped here, so a later schedule always creates a new
        // one.
        _autoGlosaCts?.Cancel();
        _autoGlosaCts = null;
        IsAutoGlosaRunning = false;
        AutoGlosaText = string.Empty;
    }

    /// <summary>
    /// Si el checkbox está prendido y hay filas sin glosa, arranca en segundo plano la generación
    /// automática de glosas (una sola pasada; las filas ya intentadas en esta sesión se omiten).
    /// </summary>
    private void ScheduleAutoGlosas()
    {
        // Any previous run is invalidated first, so at most one run is current at a time.
        StopAutoGlosasCore();
        if (!AutoGlosasEnabled || _allRows.Count == 0)
        {
            return;
        }

        // Libro/periodo/filas capturados al programar la corrida: si el usuario cambia de libro/periodo
        // durante la corrida, las glosas son del libro anterior y se descartan.
        var book = Book;
        var periodo = PerTributario;
        // The run is skipped when every candidate row is already marked as having no data. Because
        // the key encodes HasXml (false gives 0, true or null gives 1), a row whose XML appears
        // later gets a new key and is tried again.
        if (!RowsForAutoGlosa().Any(r => !_autoGlosaSinDatos.Contains(AutoGlosaTriedKey(book, periodo, r))))
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _autoGlosaCts = cts;
        // Started fire-and-forget; RunAutoGlosasAsync catches its own exceptions. It receives the
        // current _allRows reference so it can detect whether the list was replaced in the
        // meantime.
        _ = RunAutoGlosasAsync(_autoGlosaRun, _allRows, book, periodo, cts.Token);
    }

    private async Task RunAutoGlosasAsync(int run,
        List<SireComparisonRow> rows, SireBook book, string periodo, CancellationToken token)
    {
        var stats = new AutoGlosaStats();
        var clock = new Stopwatch();
        var estado = "completa";
        try
        {
            // The start delay is cancellable, so a stop during the wait ends the run in the
            // OperationCanceledException branch.
            await Task.Delay(AutoGlosaStartDelay, token);

            // Esperar a que terminen la carga del módulo y cualquier escritura a FENRINO.
            while (IsBusy) { await Task.Delay(500, token); }
            // After the waits, the run is abandoned if another schedule or stop bumped the counter
            // or if the row list was replaced.
            if (run != _autoGlosaRun || !ReferenceEquals(rows, _allRows))
            {
                return;
            }

            // Targets are recomputed now, because rows may have changed during the delay and the
            // busy wait.
            var targets = RowsForAutoGlosa().Where(r => !_autoGlosaSinDatos.Contains(AutoGlosaTriedKey(book, periodo, r))).ToList();
            if (targets.Count == 0)
            {
                return;
            }

            clock.Start();
            stats.Total = targets.Count;
            IsAutoGlosaRunning = true;
            AutoGlosaText = $"Generando glosas… 0/{targets.Count}";
            // Status snapshot: the summary is appended only if no other message was set during the
            // run, so a newer message is not overwritten.
            var statusBefore = StatusMessage;

            // Generation runs on the thread pool so the UI thread stays free while batches are
            // processed.
            await Task.Run(() => GenerateAutoGlosasAsync(run, book, periodo, targets, stats, token), token);

            if (run == _autoGlosaRun && stats.Written > 0 && StatusMessage == statusBefore)
            {
                // Extra wording used only when an AI problem was recorded; it names the client or
                // supplier according to the book.
                var detailAI = string.IsNullOrEmpty(stats.AiProblem) ? string.Empty : $" La IA no respondió ({stats.AiProblem.TrimEnd('.')}); el resto va con la última glosa del {(book == SireBook.Ventas ? "cliente" : "proveedor")}, el XML o su nombre.";
                SetStatus($"{StatusMessage} Se completaron {stats.Written} glosa(s) automáticamente" +
                    $"{(stats.FromAi > 0 ? $" ({stats.FromAi} con la IA)" : string.Empty)}: " +
                    $"revísalas en la columna Glosa antes de llevarlas a FENRINO.{detailAI}");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from StopAutoGlosasCore, including during Task.Delay, is logged as
            // "detenida" rather than as an error.
            estado = "detenida";
        }
        catch (Exception ex)
        {
            estado = "con error";
            Log.Warning(ex, "SIRE: error en las glosas automáticas {Libro} {Periodo}", book, periodo);
        }
        finally
        {
            // Only the current run clears the indicators, so an older, cancelled run cannot hide
            // the progress of a newer one.
            if (run == _autoGlosaRun)
            {
                IsAutoGlosaRunning = false;
                AutoGlosaText = string.Empty;
            }

            // The clock starts only once targets exist, so runs that return early write no log
            // entry.
            if (clock.IsRunning)
            {
                Log.Information(
                    "SIRE glosas automáticas {Libro} {Periodo}: {Guardadas} guardadas de {Pendientes} pendientes ({Lotes} lotes) en {Total} ms, {Estado}",
                    book, periodo, stats.Written, stats.Total, stats.Batches, clock.ElapsedMilliseconds, estado);
            }
        }
    }

    private async Task GenerateAutoGlosasAsync(int run, SireBook book, string periodo,
        List<SireComparisonRow> targets, AutoGlosaStats stats, CancellationToken token)
    {
        using var scope = _scopeFactory.CreateScope();
        var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
        // A single-slot semaphore shared by every batch of this run and disposed in the finally
        // block after all batches end.
        var saveGate = new SemaphoreSlim(1, 1);
        try
        {
            // UsedAi records whether the AI is configured, before the previous glosas are loaded;
            // AiOn starts from it.
            stats.UsedAi = await scope.ServiceProvider.GetRequiredService<ISireGlosaService>().IsAiConfiguredAsync(token);
            // The previous glosas from the register are loaded once per run and passed to every
            // batch.
            SirePreviousGlosas previous = await sire.GetPreviousGlosasFromRegisterAsync(book, token);
            stats.AiOn = stats.UsedAi;

            // Con la IA, las primeras AutoGlosaMaxAiRows filas van en lotes de 25; el resto, en lotes locales.
            var aiTargetCount = stats.UsedAi ? Math.Min(targets.Count, AutoGlosaMaxAiRows) : 0;
            // The first aiTargetCount rows are split into AI batches of SireGlosaPrompt.BatchSize
            // and the rest into local batches of AutoGlosaLocalBatch; Chunk leaves a smaller last
            // batch. Without AI, aiTargetCount is 0 and every row goes to local batches.
            var tasks = targets.Take(aiTargetCount).Chunk(SireGlosaPrompt.BatchSize).Select(b => (Batch: b, ConIa: true))
                .Concat(targets.Skip(aiTargetCount).Chunk(AutoGlosaLocalBatch).Select(b => (Batch: b, ConIa: false)))
                .ToList();
            // Counts both kinds of batch; the number appears only in the final log line.
            stats.Batches = tasks.Count;

            // Sólo se paraleliza con IA; lo local va uno a uno.
            var parallel = new ParallelOptions { MaxDegreeOfParallelism = stats.UsedAi ? AutoGlosaAiConcurrency : 1, CancellationToken = token };
            // On cancellation Parallel.ForEachAsync stops starting new batches and throws
            // OperationCanceledException; a failing batch likewise ends the loop with its
            // exception, which reaches RunAutoGlosasAsync.
            await Parallel.ForEachAsync(tasks, parallel, async (info, ct) =>
                await GenerateAndSaveBatchAsync(run, sire, book, periodo, info.Batch, previous, saveGate, stats, info.ConIa, ct));
        }
        finally
        {
            saveGate.Dispose();
        }
    }

    // Refleja en las filas del lote las glosas guardadas y el avance de la corrida.
    private void ApplyAutoGlosas(int run, IReadOnlyList<SireComparisonRow> batch, SireGlosaSaveResult saved,
        IReadOnlyList<string> sinDatos, int done, int total, bool conIa)
    {
        // Results from a stale run are dropped whole, including its no-data marks.
        if (run != _autoGlosaRun)
        {
            return;
        }

        // Rows marked here are skipped by later schedules for the same book, period and XML state.
        foreach (var key in sinDatos)
        {
            _autoGlosaSinDatos.Add(key);
        }

        foreach (var row in batch)
        {
            // Only rows still without a glosa, or with an automatic one, are overwritten, so a
            // glosa the user typed during the run is kept.
            if (!row.HasGlosa || row.GlosaIsAuto)
            {
                if (saved.Glosas.TryGetValue(row.Key, out var entry))
                {
                    row.Glosa = entry.Glosa;
                    row.GlosaOrigen = entry.Origen;
                }
            }
        }

        OnPropertyChanged(nameof(CountMissingGlosa));
        // done is capped at total so the counter never shows more than the total.
        AutoGlosaText = $"Generando glosas{(conIa ? " con IA" : string.Empty)}… {Math.Min(done, total)}/{total}";
    }

    /// <summary>
    /// The RUC goes into the name only when it has 11 characters; otherwise "empresa" is used.
    /// </summary>
    public string SuggestedExportFileName =>
        $"SIRE_{(IsVentas ? "Ventas" : "Compras")}_{PerTributario}_{(Ruc.Length == 11 ? Ruc : "empresa")}.xlsx";

    public async Task ExportAsync(string filePath)
    {
        // IsBusy also holds any pending automatic-glosa run in its wait loop until the export
        // ends.
        IsBusy = true;
        try
        {
            // Exports a copy of the rows currently displayed, not the full row list.
            await UseServiceAsync(s => s.ExportComparisonAsync(Book, PerTributario, DisplayedRows.ToList(), filePath));
            SetStatus("Excel guardado: " + filePath);
            OpenPath(filePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al exportar a Excel");
            SetStatus("No se pudo guardar el Excel: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ImportCpeAsync(IReadOnlyList<string> paths)
    {
        // An empty selection returns before any state is touched.
        if (paths.Count == 0)
        {
            return;
        }

        // Paused without the user flag, so the finally block can resume the automatic glosas.
        StopAutoGlosasCore();
        IsBusy = true;
        ProgressMessage = "Buscando XML, PDF y CDR…";
        try
        {
            var result = await UseServiceAsync<CpeImportResult>(s => s.ImportCpeFilesAsync(Book, PerTributario, paths));
            // Rows are compared again only when a proposal is loaded, so the imported documents
            // show up in the grid.
            if (_proposal.Count > 0)
            {
                SetRows(await UseServiceAsync<SireComparisonResult>(s => s.CompareWithFenrinoAsync(Book, PerTributario, _proposal)));
            }

            // The message is shown as an error when no file matched a document.
            SetStatus(result.Message, result.Matched == 0);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al importar comprobantes");
            SetStatus("No se pudieron importar los comprobantes: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
            // Runs even after a failure; it reschedules unless the user stopped the automatic
            // glosas.
            ResumeAutoGlosas();
        }
    }

    [RelayCommand]
    private async Task OpenPeriodFolderAsync()
    {
        try
        {
            OpenPath(await UseServiceAsync<string>(s => s.GetPeriodFolderAsync(Book, PerTributario)));
        }
        catch (Exception ex)
        {
            SetStatus("No se pudo abrir la carpeta: " + ex.Message, true);
        }
    }

    [RelayCommand]
    private void OpenFile(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // XML files open through a read copy; any other path opens as given.
        OpenPath(path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? XmlViewCopy(path) : path);
    }

    // Copia de lectura del XML sin la hoja de estilos enlazada; si no hay nada que quitar se abre el original.
    private static string XmlViewCopy(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return path;
            }

            // Latin1 maps each byte to one character, so reading and writing with it keeps every
            // byte except the removed declaration.
            var encoding = Encoding.Latin1;
            var text = File.ReadAllText(path, encoding);
            // Removes stylesheet processing instructions whose content contains no "?" character.
            var clean = Regex.Replace(text, @"<\?xml-stylesheet[^?]*\?>", string.Empty);
            // Equal length means nothing was removed, so the original file is opened.
            if (ReferenceEquals(clean, text) || clean.Length == text.Length)
            {
                return path;
            }

            var folder = Path.Combine(Path.GetTempPath(), "Solvedex", "xml");
            Directory.CreateDirectory(folder);
            // The copy keeps only the file name, so a file with the same name from another folder
            // overwrites an earlier copy.
            var copy = Path.Combine(folder, Path.GetFileName(path));
            File.WriteAllText(copy, clean, encoding);
            return copy;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo preparar la copia de lectura de {Path}", path);
            // Any I/O failure falls back to opening the original path.
            return path;
        }
    }

    private void OpenPath(string path)
    {
        try
        {
            // Paths that do not exist are ignored without any message.
            if (File.Exists(path) || Directory.Exists(path))
            {
                // Shell execute opens files with their associated application and folders in the
                // file browser.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo abrir {Path}", path);
            SetStatus("No se pudo abrir " + Path.GetFileName(path) + ": " + ex.Message, true);
        }
    }

    /// <summary>
    /// The first successful load is kept for the life of the view model; a failed load is not
    /// cached and is retried on the next call.
    /// </summary>
    public async Task<IReadOnlyList<CatalogOption>> ChartOptionsCachedAsync() =>
        _chartCache ??= await LoadChartOptionsAsync();

    public event Action? AccountOptionsChanged;

    public string ShowAllAccountsHint => IsVentas
        ? "Las listas de cuentas muestran solo las de ingreso (tipo R en FENRINO). Márcala para ver todo el plan de cuentas."
        : "Las listas de cuentas muestran primero las de gasto (tipo N en FENRINO) y luego las demás. Márcala para verlas en orden de código.";

    /// <summary>Cuentas del libro: Ventas → sólo ingresos (R); Compras → gastos (N) primero y luego las demás.</summary>
    public async Task<IReadOnlyList<CatalogOption>> AccountOptionsForBookAsync()
    {
        var all = await ChartOptionsCachedAsync();
        // The full chart is returned when the user asks for it or when no account types are known.
        if (ShowAllAccounts || _chartTypeByCode.Count == 0)
        {
            return all;
        }

        if (IsVentas)
        {
            // Sales shows only type R accounts, falling back to the whole chart if none exist.
            var ingresos = all.Where(o => ChartTypeOf(o) == "R").ToList();
            return ingresos.Count > 0 ? ingresos : all;
        }

        // For purchases, N accounts come first and then the rest; each group keeps the order of
        // the cached list.
        var gastos = all.Where(o => ChartTypeOf(o) == "N").ToList();
        return gastos.Count != 0
            ? gastos.Concat(all.Where(o => ChartTypeOf(o) != "N")).ToList()
            : all;
    }

    public async Task RefreshAccountOptionsAsync()
    {
        try
        {
            // The new list is assigned before the event fires, so listeners read the updated
            // options.
            GridAccountOptions = await AccountOptionsForBookAsync();
            OnPropertyChanged(nameof(ShowAllAccountsHint));
            AccountOptionsChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo filtrar el plan de cuentas");
        }
    }

    /// <summary>Rellena el recuadro de cuenta contable + centro de costo del comprobante seleccionado.</summary>
    public void RefreshDocAccounts(SireComparisonRow? row)
    {
        // The panel is reset first so that every exit below leaves it in a consistent state.
        DocAccountOptions.Clear();
        DocAccountError = string.Empty;
        IsEditingDocAccount = false;
        var rut = row is null ? string.Empty : RutOf(row);
        // The panel shows only for a row that can be taken to FENRINO and has a valid party
        // identifier.
        ShowDocAccounts = row is not null && row.CanLlevar && HasRut(rut);
        if (!ShowDocAccounts || row is null)
        {
            HasDocAccountOptions = false;
            DocAccountText = DocAccountSource = string.Empty;
            return;
        }

        var currency = CurrencyOf(row);
        // A party with no ledger entry gets an empty list, and Pick then has nothing to choose
        // from.
        var ledger = _partyLedger.TryGetValue(rut, out var found) ? found : new List<PartyAccountingAccountDto>();
        var main = PartyProfileTexts.Pick(ledger, MainUsage, currency);
        var elegida = row.CuentaElegida?.Trim();
        // The account chosen for this document wins; otherwise the party's main account is marked
        // as current.
        var current = string.IsNullOrEmpty(elegida) ? main?.AccountCode.Trim() : elegida;

        // Accounts with no code are skipped, and only accounts with no currency or the document's
        // currency are kept. Main-usage accounts come first, then the rest ordered by code.
        foreach (var account in ledger
                     .Where(a => !string.IsNullOrWhiteSpace(a.AccountCode))
                     .Where(a => a.Currency == null || Equals(a.Currency, currency))
                     .OrderBy(a => a.Usage == MainUsage ? 0 : 1)
                     .ThenBy(a => a.AccountCode.Trim(), StringComparer.Ordinal))
        {
            var code = account.AccountCode.Trim();
            var costCenter = account.CostCenter?.Trim();
            // A blank cost center becomes null, so Detail leaves out the "CC" part.
            costCenter = string.IsNullOrEmpty(costCenter) ? null : costCenter;
            DocAccountOptions.Add(new SireDocAccountOption
            {
                Code = code,
                Name = account.AccountName,
                CostCenter = costCenter,
                Detail = string.Join(" · ", new[] { account.UsageText, account.CurrencyText, costCenter is null ? string.Empty : "CC " + costCenter }
                    .Where(s => !string.IsNullOrEmpty(s))),
                IsCurrent = string.Equals(code, current, StringComparison.OrdinalIgnoreCase),
                IsDefault = main is not null && account.Id == main.Id,
            });
        }

        HasDocAccountOptions = DocAccountOptions.Count > 0;
        // Text priority: the document's own choice, then the party default, then the general "*"
        // ledger, then the grid's Cuenta column, and finally "Sin cuenta contable".
        if (!string.IsNullOrEmpty(elegida))
        {
            var elegidoCc = row.CentroCostoElegido;
            DocAccountText = elegida + (!string.IsNullOrEmpty(elegidoCc) ? " · CC " + elegidoCc : string.Empty);
            DocAccountSource = "Elegida para este comprobante";
            return;
        }

        if (main is not null)
        {
            var mainCc = main.CostCenter?.Trim();
            DocAccountText = main.AccountCode.Trim() + (!string.IsNullOrEmpty(mainCc) ? " · CC " + mainCc : string.Empty);
            DocAccountSource = "Predeterminada del " + PartyWord;
            return;
        }

        // The "*" entry holds the general default accounts used when the party has none of its
        // own.
        if (_partyLedger.TryGetValue("*", out var general))
        {
            var fallback = PartyProfileTexts.Pick(general, MainUsage, currency);
            if (fallback is not null)
            {
                DocAccountText = fallback.AccountCode.Trim();
                DocAccountSource = "Cuenta general (Apariencia → Cuentas predeterminadas): el " + PartyWord + " no tiene una propia. Elige otra o guárdala como predeterminada del " + PartyWord + ".";
                return;
            }
        }

        if (row.CuentaEdit.Trim().Length > 0)
        {
            var editCc = row.CentroCostoEdit.Trim();
            DocAccountText = row.CuentaEdit.Trim() + (editCc.Length > 0 ? " · CC " + editCc : string.Empty);
            DocAccountSource = "La de la columna Cuenta de la grilla.";
            return;
        }

        DocAccountText = "Sin cuenta contable";
        DocAccountSource = "No se podrá llevar a FENRINO hasta que tenga cuenta: elígela aquí («Otra cuenta…»), en la columna Cuenta, en Clientes y Proveedores o en Apariencia → Cuentas predeterminadas.";
    }

    [RelayCommand]
    private async Task UseDocAccountAsync(SireDocAccountOption? option)
    {
        // Needs both an option and a selected row.
        if (option is null || SelectedRow is not { } row)
        {
            return;
        }

        // Choosing the party default passes null code and cost center instead of the option's
        // values, which leaves the document without its own choice, so RefreshDocAccounts shows
        // the party default.
        await SetDocAccountAsync(row, option.IsDefault ? null : option.Code, option.IsDefault ? null : option.CostCenter);
    }
}
