/*
 * View-model logic for the SUNAT SIRE screen. It downloads the XML, CDR and PDF files for the rows
 * on the grid, builds a per-month summary for a year, writes the missing rows to three Excel
 * layouts, proposes glosas, and prepares the windows that carry rows to FENRINO or add them by
 * hand. The two long-running commands, the file download and the year summary, share one sequence.
 * They stop the automatic glosa proposal, create `_cts`, set `IsBusy` and route a `Progress` into
 * `ProgressMessage`. Their finally block then clears all of that and resumes automatic glosas.
 * After data changes, the grid is refreshed in one of three ways: `CompareWithFenrinoAsync` with
 * `SetRows`, `ReloadPeriodAsync`, or `CompareCommand`.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Pantalla "SUNAT – SIRE": compara el SIRE que SUNAT ya declaró contra
/// lo que está registrado en FENRINO y deja exportar a Excel lo que falta, para
/// importarlo luego desde FENRINO.
/// </summary>
public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>Baja de SUNAT los XML, CDR y PDF de los comprobantes que muestra la grilla y luego la actualiza.</summary>
    [RelayCommand]
    private async Task DownloadCpeAsync()
    {
        // The credentials check runs before any state is touched, so this early return needs no
        // cleanup of `IsBusy` or `_cts`.
        if (!CredentialsComplete)
        {
            SetStatus("Faltan las credenciales SUNAT: complétalas en Utilitarios → Integraciones (tarjeta SUNAT).", true);
            return;
        }

        // From here on, every exit path goes through the finally block, including the early
        // returns inside the try. That block resumes automatic glosas and disposes and clears
        // `_cts`.
        StopAutoGlosasCore();
        _cts = new CancellationTokenSource();
        // The token is captured locally because the finally block sets `_cts` to null. The lambdas
        // below use this copy instead of the field.
        var token = _cts.Token;
        IsBusy = true;
        var progress = new Progress<string>(m => ProgressMessage = m);
        var clock = Stopwatch.StartNew();
        try
        {
            // When there is no SUNAT proposal yet, it is downloaded first, unless it was already
            // downloaded. If `ProposalDownloaded` is true and the count is still zero, the step is
            // skipped and the period is reported as empty.
            if (_proposal.Count == 0)
            {
                if (!ProposalDownloaded && !await DownloadProposalStepAsync(progress, token)) return;
                if (_proposal.Count == 0)
                {
                    SetStatus("SUNAT no tiene comprobantes en este periodo: no hay XML, CDR ni PDF que bajar.", false);
                    return;
                }
            }

            // The grid rows are copied with `ToList`. Both download attempts then receive the same
            // fixed list, even if the filter changes while awaiting.
            var rows = DisplayedRows.ToList();
            if (rows.Count == 0)
            {
                SetStatus("El filtro o la búsqueda no deja comprobantes en la grilla. Quita el filtro y vuelve a pulsar.", true);
                return;
            }

            long solStart = clock.ElapsedMilliseconds;
            // A SOL session is ensured only when the service has no portal token. If ensuring it
            // fails, the method stops. The time spent is kept in `solMs` for the log.
            if (!await UseServiceAsync<bool>(s => Task.FromResult(s.HasPortalCpeToken())) && !await EnsureSolSessionAsync()) return;
            long solMs = clock.ElapsedMilliseconds - solStart;

            // These screen values are read once before the downloads. The first attempt, the retry
            // and the later comparison therefore all use the same book, period and file choices.
            var book = Book;
            var periodo = PerTributario;
            var xml = DownloadXml;
            var pdf = DownloadPdf;
            var cdr = DownloadCdr;

            long filesStart = clock.ElapsedMilliseconds;
            var result = await RunServiceAsync(s => s.DownloadCpeFilesAsync(book, periodo, rows, xml, pdf, cdr, progress, token));
            string timings = result.Timings;
            // There is at most one retry, and only when the service asks for a SOL login and the
            // session can be re-established. The timings of both attempts are joined into a single
            // log text.
            if (result.NeedsSolLogin && await EnsureSolSessionAsync())
            {
                result = await RunServiceAsync(s => s.DownloadCpeFilesAsync(book, periodo, rows, xml, pdf, cdr, progress, token));
                timings = timings + " | tras volver a entrar a SOL: " + result.Timings;
            }
            long filesMs = clock.ElapsedMilliseconds - filesStart;

            long compareMs = 0;
            long gridMs = 0;
            string compareTimings = string.Empty;
            // The comparison is run again so the grid reflects the files just downloaded. It uses
            // `CancellationToken.None`, so a stop request does not interrupt the refresh.
            if (_proposal.Count > 0)
            {
                ProgressMessage = "Actualizando la grilla…";
                long compareStart = clock.ElapsedMilliseconds;
                var comparison = await RunServiceAsync(s => s.CompareWithFenrinoAsync(book, periodo, _proposal, CancellationToken.None));
                compareMs = clock.ElapsedMilliseconds - compareStart;
                compareTimings = comparison.Timings;
                long gridStart = clock.ElapsedMilliseconds;
                SetRows(comparison);
                gridMs = clock.ElapsedMilliseconds - gridStart;
            }

            // The status is flagged as an error exactly when the download result did not succeed.
            // The session note is appended only when it has text.
            SetStatus(_sessionNote.Length > 0 ? result.Message + " " + _sessionNote : result.Message, !result.Succeeded);
            LogTimings("bajar XML/CDR/PDF", book, periodo, clock,
                $"{rows.Count} filas en la grilla; sesión SOL {solMs} ms; XML/CDR/PDF {filesMs} ms: {timings}; "
                + $"actualizar con FENRINO {compareMs} ms: {compareTimings}; armar la grilla {gridMs} ms");
        }
        catch (OperationCanceledException)
        {
            // On cancellation the files already saved are kept. The grid is still rebuilt with
            // `CancellationToken.None`, so the rows show what was downloaded before the stop.
            SetStatus("Descarga detenida. Lo ya bajado quedó guardado; vuelve a pulsar para seguir con lo que falta.", false);
            if (_proposal.Count > 0)
            {
                var comparison = await RunServiceAsync(s => s.CompareWithFenrinoAsync(Book, PerTributario, _proposal, CancellationToken.None));
                SetRows(comparison);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al descargar XML/PDF/CDR");
            SetStatus("No se pudieron descargar los comprobantes: " + ex.Message, true);
        }
        finally
        {
            // The cleanup order resets busy state and progress text, disposes and nulls the shared
            // `_cts`, and then resumes automatic glosas.
            IsBusy = false;
            ProgressMessage = string.Empty;
            _cts?.Dispose();
            _cts = null;
            ResumeAutoGlosas();
        }
    }

    // ----- Vista del año -----

    public bool IsMonthView => !IsYearView;

    /// <summary>
    /// A positive value means SUNAT declares more than FENRINO holds. For example, 1,180.00 against
    /// 1,000.00 gives 180.00, while 900.00 against 1,000.00 gives -100.00.
    /// </summary>
    public decimal YearDifTotal => YearTotalSunat - YearTotalFenrino;

    public decimal YearDifIgv => YearIgvSunat - YearIgvFenrino;

    /// <summary>Rearma el resumen del año con lo que ya está guardado, sin bajar nada de SUNAT.</summary>
    [RelayCommand]
    private Task RefreshYearAsync() => BuildYearAsync(false);

    /// <summary>Rearma el resumen del año bajando de SUNAT los meses que faltan.</summary>
    [RelayCommand]
    private async Task DownloadYearAsync()
    {
        // Only the download path needs SUNAT credentials. The refresh command goes straight to
        // `BuildYearAsync` with `false`.
        if (!CredentialsComplete)
        {
            SetStatus("Faltan las credenciales SUNAT: complétalas en Utilitarios → Integraciones (tarjeta SUNAT).", true);
            return;
        }
        await BuildYearAsync(true);
    }

    /// <summary>
    /// `BuildYearAsync` is shared by refresh and download. `downloadMissing` tells the service
    /// whether to fetch months that are not stored yet.
    /// </summary>
    private async Task BuildYearAsync(bool downloadMissing)
    {
        // Unlike the file download, this returns silently when another operation is busy, so two
        // commands never share `_cts` at once.
        if (IsBusy) return;

        StopAutoGlosasCore();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        IsBusy = true;
        var progress = new Progress<string>(m => ProgressMessage = m);
        try
        {
            var summary = await UseServiceAsync(s => s.GetYearSummaryAsync(Book, SelectedYear, downloadMissing, progress, token));
            // The existing collection is cleared and refilled rather than replaced, so anything
            // bound to `YearMonths` keeps the same instance.
            YearMonths.Clear();
            foreach (var month in summary.Months)
                YearMonths.Add(month);

            // The year totals are plain sums over the returned months. For example, months with
            // 10, 0 and 5 comprobantes give 15.
            YearComprobantes = summary.Months.Sum(m => m.Comprobantes);
            YearPendientes = summary.Months.Sum(m => m.Pendientes);
            YearTotalSunat = summary.Months.Sum(m => m.TotalSunat);
            YearTotalFenrino = summary.Months.Sum(m => m.TotalFenrino);
            YearIgvSunat = summary.Months.Sum(m => m.IgvSunat);
            YearIgvFenrino = summary.Months.Sum(m => m.IgvFenrino);
            // The differences are computed properties, so they have to be notified by hand after
            // their operands change. For example, a SUNAT total of 1,180.00 against a FENRINO
            // total of 1,000.00 gives 180.00.
            OnPropertyChanged(nameof(YearDifTotal));
            OnPropertyChanged(nameof(YearDifIgv));
            HasYearSummary = true;
            YearMessage = summary.Message;
            // The hint about where to find the summary is added only when months were downloaded.
            SetStatus(summary.Message + (downloadMissing ? " El resumen del año está en Reportes → Sunat Sire." : string.Empty), false);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Resumen detenido. Lo ya bajado quedó guardado; vuelve a pulsar para seguir.", false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al armar el resumen del año {Year}", SelectedYear);
            SetStatus("No se pudo armar el resumen del año: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
            _cts?.Dispose();
            _cts = null;
            ResumeAutoGlosas();
        }
    }

    /// <summary>Desde el resumen del año, abre el mes elegido en la vista del mes.</summary>
    [RelayCommand]
    private void OpenYearMonth(SireMonthSummary? month)
    {
        // A null month or a busy screen is ignored, so a click during a download does not switch
        // views.
        if (month is null || IsBusy) return;

        _monthStale = false;
        IsYearView = false;
        // If the chosen month is already selected, assigning `SelectedMonth` would not change it,
        // so the period is reloaded explicitly without awaiting.
        if (SelectedMonth.Number == month.Mes)
        {
            _ = ReloadPeriodAsync();
            return;
        }
        // `Months` is indexed by month number minus one. For example, `Mes` 3 selects `Months[2]`.
        SelectedMonth = Months[month.Mes - 1];
    }

    // ----- Exportar faltantes -----

    public string SuggestedMissingFileName =>
        $"SIRE_Faltantes_{(IsVentas ? "Ventas" : "Compras")}_{PerTributario}_{(Ruc.Length == 11 ? Ruc : "empresa")}.xlsx";

    /// <summary>
    /// The export runs without a cancellation token and does not stop automatic glosas. The file is
    /// opened only after the service returns without throwing.
    /// </summary>
    public async Task ExportMissingAsync(string filePath)
    {
        // Only the rows chosen through `SelectedMissing` are exported. With none chosen, the user
        // gets a hint and nothing is written.
        var missing = SelectedMissing();
        if (missing.Count == 0)
        {
            SetStatus(NothingSelectedMessage(), false);
            return;
        }

        IsBusy = true;
        ProgressMessage = "Armando el Excel de faltantes…";
        try
        {
            var result = await UseServiceAsync(s => s.ExportMissingAsync(Book, PerTributario, missing, filePath, CancellationToken.None));
            SetStatus(result.Message, false);
            OpenPath(filePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al exportar los faltantes");
            SetStatus("No se pudo guardar el Excel de faltantes: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    /// <summary>
    /// The RUC appears in the name only when it has 11 characters. For example, period 202403 for
    /// purchases with a shorter RUC gives `FENRINO_COMPRA_202403_empresa.xlsx`.
    /// </summary>
    public string SuggestedMissingAppFileName =>
        $"FENRINO_{(IsVentas ? "ventaAPP" : "COMPRA")}_{PerTributario}_{(Ruc.Length == 11 ? Ruc : "empresa")}.xlsx";

    /// <summary>
    /// This export has the same flow as the plain missing-rows export. The difference is that the
    /// service writes the FENRINO import layout, which the progress text ties to reading FENRINO
    /// accounts and history.
    /// </summary>
    public async Task ExportMissingFenrinoAppAsync(string filePath)
    {
        var missing = SelectedMissing();
        if (missing.Count == 0)
        {
            SetStatus(NothingSelectedMessage(), false);
            return;
        }

        IsBusy = true;
        ProgressMessage = "Leyendo cuentas e historial de FENRINO y armando el Excel de importación…";
        try
        {
            var result = await UseServiceAsync(s => s.ExportMissingFenrinoAppAsync(Book, PerTributario, missing, filePath, CancellationToken.None));
            SetStatus(result.Message, false);
            OpenPath(filePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al exportar los faltantes en formato de importación de FENRINO");
            SetStatus("No se pudo guardar el Excel de importación: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    public string SuggestedMissingSireFileName =>
        $"FENRINO_Sire_compras_{PerTributario}_{(Ruc.Length == 11 ? Ruc : "empresa")}.xlsx";

    public async Task ExportMissingSireFormatAsync(string filePath)
    {
        var missing = SelectedMissing();
        // The sales check takes priority in the message. With sales selected, the user is told the
        // format is for purchases only, even when nothing is selected.
        if (missing.Count == 0 || IsVentas)
        {
            SetStatus(IsVentas ? "El formato «Sire» de FENRINO es solo para compras." : NothingSelectedMessage(), false);
            return;
        }

        IsBusy = true;
        ProgressMessage = "Armando el Excel en el formato «Sire» de FENRINO…";
        try
        {
            var result = await UseServiceAsync(s => s.ExportMissingSireFormatAsync(Book, PerTributario, missing, filePath, CancellationToken.None));
            SetStatus(result.Message, false);
            OpenPath(filePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al exportar los faltantes en formato «Sire» de FENRINO");
            SetStatus("No se pudo guardar el Excel: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    // ----- Glosas -----

    /// <summary>Comprobantes que faltan en FENRINO y todavía no tienen glosa.</summary>
    private List<SireComparisonRow> RowsNeedingGlosa() =>
        _allRows.Where(r => r.Status == SireMatchStatus.MissingInFenrino && r.Sunat is not null && !r.HasGlosa).ToList();

    /// <summary>Como <see cref="RowsNeedingGlosa"/>, más los que tienen una glosa automática de relleno y ya tienen su XML.</summary>
    private List<SireComparisonRow> RowsForAutoGlosa() =>
        _allRows.Where(r => r.Status == SireMatchStatus.MissingInFenrino && r.Sunat is not null
                            && (!r.HasGlosa || (r.GlosaIsAuto && r.HasXml && SireGlosaPrompt.IsPlaceholder(r.Glosa))))
                .ToList();

    /// <summary>
    /// The command proposes glosas in one batch for the missing rows that have none. It saves the
    /// glosas that come back, then updates those rows in memory.
    /// </summary>
    [RelayCommand]
    private async Task ProposeGlosasAsync()
    {
        // With no targets, the message tells apart two cases: every missing row already has a
        // glosa, or nothing is missing in the period.
        var targets = RowsNeedingGlosa();
        if (targets.Count == 0)
        {
            SetStatus(_allRows.Any(r => r.Status == SireMatchStatus.MissingInFenrino)
                ? "Todos los comprobantes que faltan en FENRINO ya tienen glosa. Para cambiar una, ábrela con «Ver comprobante»."
                : "No hay comprobantes que falten en FENRINO en este periodo.", false);
            return;
        }

        StopAutoGlosasCore();
        IsBusy = true;
        ProgressMessage = "Preparando las glosas…";
        try
        {
            var progress = new Progress<string>(message => ProgressMessage = message);
            // One scope serves both the glosa service and the SIRE service for this call, and it
            // is disposed when the method ends.
            using var scope = _scopeFactory.CreateScope();
            var proposal = await scope.ServiceProvider.GetRequiredService<ISireGlosaService>()
                .ProposeAsync(Book, targets, null, progress, CancellationToken.None);

            // Only rows for which the proposal returned a glosa get an entry. The origin is "IA"
            // when the key is in `FromAi`, otherwise "Manual".
            var entries = new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal);
            foreach (var row in targets)
            {
                if (proposal.Glosas.TryGetValue(row.Key, out var glosa))
                {
                    var origen = proposal.FromAi.Contains(row.Key) ? "IA" : "Manual";
                    entries[row.Key] = new SireGlosaEntry(glosa, origen, null, null, null, null, null, null, null, null, null, null, null);
                }
            }

            // The glosas are saved before the row objects are changed. If saving throws, the rows
            // in memory keep their old glosa.
            if (entries.Count > 0)
            {
                await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
                    .SaveGlosasAsync(Book, PerTributario, entries, CancellationToken.None);
                foreach (var row in targets.Where(r => entries.ContainsKey(r.Key)))
                {
                    row.Glosa = entries[row.Key].Glosa;
                    row.GlosaOrigen = entries[row.Key].Origen;
                }
            }

            // `CountMissingGlosa` is computed from the rows, so its change has to be raised by
            // hand after the glosas are assigned.
            OnPropertyChanged(nameof(CountMissingGlosa));
            // An empty proposal message is shown as a generic failure. The error flag comes from
            // the proposal itself.
            SetStatus(proposal.Message.Length > 0 ? proposal.Message + " Revísalas antes de llevarlas a FENRINO." : "No se pudo proponer glosas.", proposal.IsError);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al proponer glosas");
            SetStatus("No se pudo proponer las glosas: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    // ----- Llevar a FENRINO y comprobantes manuales -----

    /// <summary>Prepara la ventana para llevar a FENRINO las filas dadas o, sin filas, las faltantes elegidas.</summary>
    public SireLlevarViewModel? CreateLlevarViewModel(IReadOnlyList<SireComparisonRow>? rows = null)
    {
        // Without explicit rows, the chosen missing rows are used. Given rows are filtered to
        // those with `CanLlevar`, so rows that cannot be carried are dropped.
        var toCarry = rows is null ? SelectedMissing() : rows.Where(r => r.CanLlevar).ToList();
        if (toCarry.Count == 0)
        {
            SetStatus(rows is null ? NothingSelectedMessage() : "Las filas elegidas ya están en FENRINO, están excluidas o no se pueden llevar.", false);
            return null;
        }

        // Automatic glosas are stopped while the window is open. `AfterLlevarAsync` either resumes
        // them or runs the comparison.
        StopAutoGlosasCore();
        return new SireLlevarViewModel(_scopeFactory, _companyContext, Book, PerTributario, PeriodDisplay, toCarry);
    }

    public async Task AfterLlevarAsync(SireLlevarViewModel llevar)
    {
        OnPropertyChanged(nameof(CountMissingGlosa));
        // When something was written to FENRINO, the comparison runs again. Otherwise only the
        // automatic glosa proposal is resumed, because it was stopped when the window was
        // prepared.
        if (llevar.WroteSomething)
            await CompareCommand.ExecuteAsync(null);
        else
            ResumeAutoGlosas();
    }

    /// <summary>Prepara la ventana para agregar a mano un comprobante o, si la fila es manual, para editarlo.</summary>
    public SireManualViewModel? CreateManualViewModel(SireComparisonRow? row = null)
    {
        // A manual entry needs a period, so nothing is opened until a month is selected.
        if (SelectedMonth is null)
        {
            SetStatus("Elige primero el periodo.", true);
            return null;
        }

        // Only a manual row is passed on for editing. Any other row, or none, opens the window to
        // add a new comprobante.
        return new SireManualViewModel(_scopeFactory, Book, PerTributario, PeriodDisplay,
            row?.Manual == true ? row.Sunat : null,
            GridCostCenterOptions, GridPresupuestoOptions,
            row?.Manual == true ? row : null);
    }

    public async Task AfterManualChangedAsync(string message)
    {
        // The period is reloaded first, so the grid already shows the change when the reminder
        // about SOL appears.
        await ReloadPeriodAsync();
        SetStatus(message + " Recuerda incorporarlo también en el SIRE de SUNAT (SOL).", false);
    }

    public async Task RemoveManualAsync(SireComparisonRow row)
    {
        var manual = row.Sunat;
        // Only rows that were added by hand can be removed. Any other row is ignored without a
        // message.
        if (manual is null || !manual.Manual) return;

        try
        {
            await UseServiceAsync(s => s.RemoveManualRowAsync(Book, PerTributario, manual.ManualId, CancellationToken.None));
            await ReloadPeriodAsync();
            SetStatus($"Se quitó {row.TipoCp} {row.Serie}-{row.Numero}, que estaba agregado a mano.", false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo quitar el comprobante manual");
            SetStatus("No se pudo quitar: " + ex.Message, true);
        }
    }

    /// <summary>
    /// The count is recomputed on every read by filtering `_allRows`, which is why callers raise
    /// its change after glosas move.
    /// </summary>
    public int CountMissingGlosa => RowsNeedingGlosa().Count;

    /// <summary>Propone la glosa de un solo comprobante, sin repetir las ya descartadas.</summary>
    public async Task<(string Glosa, bool FromAi, string Message)> ProposeGlosaAsync(SireComparisonRow row, IReadOnlyList<string> descartadas)
    {
        // One row is proposed on its own, with its discarded glosas keyed by the row's key so they
        // are not offered again. When no glosa comes back, the result is an empty glosa with the
        // service's message.
        using var scope = _scopeFactory.CreateScope();
        var proposal = await scope.ServiceProvider.GetRequiredService<ISireGlosaService>()
            .ProposeAsync(Book, new[] { row }, new Dictionary<string, IReadOnlyList<string>> { [row.Key] = descartadas }, null, CancellationToken.None);
        return proposal.Glosas.TryGetValue(row.Key, out var glosa)
            ? (glosa, proposal.FromAi.Contains(row.Key), proposal.Message)
            : (string.Empty, false, proposal.Message);
    }

    /// <summary>Guarda las cuentas, centros de costo y glosas elegidas por ítem para el comprobante.</summary>
    public async Task SaveItemAccountsAsync(SireComparisonRow row, IReadOnlyList<SireItemChoice> choices)
    {
        // The choice counts as per item when any item has a non-blank account, cost centre or
        // glosa. If every field is blank or only spaces, `porItems` is false.
        bool porItems = choices.Any(c => c.Cuenta.Trim().Length > 0 || c.CentroCosto.Trim().Length > 0 || c.Glosa.Trim().Length > 0);
        await UseServiceAsync(s => s.SaveGlosasAsync(Book, PerTributario, new Dictionary<string, SireGlosaEntry>
        {
            [row.Key] = new SireGlosaEntry(row.Glosa, row.GlosaOrigen, null, null, null, porItems, choices.ToList(), null, null, null, null, null, null),
        }, CancellationToken.None));
        // The row is updated only after the save succeeds. An empty list of choices is stored as
        // null.
        row.PorItems = porItems;
        row.ItemsElegidos = choices.Count > 0 ? choices.ToList() : null;
    }
}
