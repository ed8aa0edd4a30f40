/*
 * Reconciles a SUNAT SIRE proposal of purchases or sales with the FENRINO records and guides the
 * user through it. DownloadAsync and CompareAsync fetch results through service calls. SetRows
 * then rebuilds the row list, copies the summary counts and starts several background loads and
 * annotations. Row checkboxes survive reloads through the _unselected key set, which
 * Row_PropertyChanged fills and SetRows reads back. RefreshNextStep turns the counts into one
 * prioritized message with an action key, and DoNextStepAsync dispatches on that key. Supplier
 * loads use a version counter, and detraction annotations compare list references, so results that
 * arrive after the selection or proposal changed are dropped.
 */
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Módulo SUNAT SIRE: descarga las propuestas (compras o ventas) que SUNAT tiene por
/// periodo y las cruza contra lo registrado en el FENRINO. Es la opción a la que el
/// contador entra cada mes a mirar qué comprobantes de SUNAT todavía no están en el
/// FENRINO y llevárselos.
/// </summary>
public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>Una fila seleccionada en la grilla cambió.</summary>
    private void Row_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Edits to the accounting template fields are handled by CommitGridEdit and end here, so
        // they never reach the selection logic below.
        if (sender is SireComparisonRow edited
            && e.PropertyName is nameof(SireComparisonRow.CuentaEdit)
                or nameof(SireComparisonRow.CentroCostoEdit)
                or nameof(SireComparisonRow.TipoCambioElegido)
                or nameof(SireComparisonRow.PresupuestoEdit))
        {
            // Un campo de la plantilla contable: aplicarlo al resto (no es un comprobante más).
            CommitGridEdit(edited, e.PropertyName);
            return;
        }

        // Past the template fields, only IsSelected changes on a SireComparisonRow touch
        // selection; any other property change is ignored.
        if (e.PropertyName != nameof(SireComparisonRow.IsSelected) || sender is not SireComparisonRow row)
        {
            return;
        }

        // Es la única vía que sincroniza _unselected: los checkboxes se enlazan
        // directo a IsSelected.
        if (row.IsSelected)
        {
            // Selection is stored as the set of unchecked keys, so every row counts as selected by
            // default and checking a row just removes its key.
            _unselected.Remove(SelectionKey(row));
        }
        else
        {
            _unselected.Add(SelectionKey(row));
        }

        // While _bulkSelect is set, the per-row recount is skipped, so toggling many rows at once
        // does not recount the whole list once per row.
        if (!_bulkSelect)
        {
            RefreshSelection();
        }
    }

    private void RefreshSelection()
    {
        // Only rows that are both checked and CanLlevar count; a checked row that cannot be
        // carried adds nothing. AllSelected is raised here because it depends on the same state.
        CountLlevar = _allRows.Count(r => r.CanLlevar && r.IsSelected);
        OnPropertyChanged(nameof(AllSelected));
    }

    private void SetRows(SireComparisonResult result)
    {
        // A fresh list is built on every load, and AnnotateSupplierAccountsAsync compares against
        // this reference to tell whether the proposal was replaced while it was waiting.
        _allRows = result.Rows.ToList();
        foreach (var row in _allRows)
        {
            // Restores earlier choices by key: a row unchecked before a re-compare stays
            // unchecked, and new keys start checked. The assignment runs before the handler is
            // attached, so it does not go through Row_PropertyChanged.
            row.IsSelected = !_unselected.Contains(SelectionKey(row));
            row.PropertyChanged += Row_PropertyChanged;
        }

        FenrinoAvailable = result.FenrinoAvailable;
        CountTotal = _allRows.Count;
        CountCoinciden = result.Summary.Coinciden;
        CountDiferencias = result.Summary.ConDiferencia;
        CountSoloSunat = result.Summary.SoloSunat;
        CountSoloFenrino = result.Summary.SoloFenrino;
        TotalSunat = result.Summary.TotalSunat;
        TotalFenrino = result.Summary.TotalFenrino;
        // The XML count comes from the rows themselves rather than the summary, and it feeds
        // Step3Done and Step3Text.
        CountWithXml = _allRows.Count(r => r.HasXml);
        OnPropertyChanged(nameof(CountMissingGlosa));
        CountOtroMes = result.Summary.OtroMes;
        CountObservaciones = result.Summary.ConObservaciones;
        BaseSunat = result.Summary.BaseSunat;
        BaseFenrino = result.Summary.BaseFenrino;
        IgvSunat = result.Summary.IgvSunat;
        IgvFenrino = result.Summary.IgvFenrino;
        _lastResult = result;
        CountExcluded = _allRows.Count(r => r.Excluido);
        // If any row is excluded, the summary figures are recomputed without those rows; if none
        // are, ShowExcluded is switched off because there is nothing to show.
        if (CountExcluded > 0)
        {
            ApplySummaryWithoutExcluded();
        }
        else if (ShowExcluded)
        {
            ShowExcluded = false;
        }

        // The filter counts and the filter run first, so the selection count and the next-step
        // message read the counts of this load.
        UpdateFilterCounts();
        ApplyFilter();
        RefreshSelection();
        RefreshNextStep();
        // None of these calls is awaited: they run on their own while the grid is already usable.
        LoadGridOptionsAsync();
        FillTipoCambioPorFechaAsync(_allRows.ToList());
        if (!IsVentas)
        {
            // The supplier detraction-account check applies only to purchases.
            AnnotateSupplierAccountsAsync(_allRows);
        }
        AnnotateCreditAlertsAsync(_allRows);
        LoadPartyLedgerAsync();

        // Grilla nueva: la glosa automática corre sobre LO NUEVO que haya quedado
        // en blanco. Se despliega sola (no se congela) y se para con el candado.
        _autoGlosaStoppedByUser = false;
        // The stop flag is cleared just before scheduling, so automatic glosas run again on each
        // new grid even if the user stopped them on the previous one.
        ScheduleAutoGlosas();
        CheckColumnMoveRulesAsync();
    }

    // ── Flujo monocromo: estado de los 4 pasos + UNA acción principal ─────

    public bool Step1Done => HasProposal;

    /// <summary>
    /// Step 2 needs both a non-empty proposal and a FENRINO connection.
    /// </summary>
    public bool Step2Done => HasProposal && FenrinoAvailable;

    /// <summary>Todos los comprobantes de la propuesta tienen su XML (CPE).</summary>
    public bool Step3Done => CountTotal > 0 && CountWithXml >= CountTotal;

    /// <summary>FENRINO al día: no queda nada de SUNAT por llevar ni diferencias por corregir.</summary>
    public bool Step4Done => HasProposal && FenrinoAvailable
        && CountSoloSunat == 0 && CountDiferencias == 0;

    /// <summary>
    /// For example, 12 rows with XML out of 40 gives "XML 12 de 40". Step3Done uses &gt;=, so it is
    /// also done when the XML count reaches or passes the total.
    /// </summary>
    public string Step3Text => CountTotal == 0 ? "Comprobantes (XML)" : $"XML {CountWithXml} de {CountTotal}";

    /// <summary>
    /// The first matching case wins: not connected, then pending rows, then differences. For
    /// example, CountSoloSunat 0 with CountDiferencias 3 gives "3 por corregir".
    /// </summary>
    public string Step4Text => !Step2Done ? "Llevar a FENRINO"
        : CountSoloSunat > 0 ? $"{CountSoloSunat} por llevar a FENRINO"
        : CountDiferencias > 0 ? $"{CountDiferencias} por corregir"
        : "FENRINO al día";

    /// <summary>
    /// Both events are raised only from DoNextStepAsync; the subscriber decides what to open.
    /// </summary>
    public event Action? LlevarRequested;
    public event Action? CierreRequested;

    /// <summary>
    /// Each call builds a new closing view model for the period selected at that moment.
    /// </summary>
    public SireCierreViewModel CreateCierreViewModel()
        => new(_scopeFactory, PerTributario, PeriodDisplay);

    /// <summary>
    /// The conditions are checked in order and the first unmet one sets the message. For example,
    /// with credentials, a proposal and FENRINO, 5 SoloSunat rows of which 2 lack XML give the
    /// "cpe" step, not "llevar".
    /// </summary>
    private void RefreshNextStep()
    {
        var nombre = IsVentas ? "ventas" : "compras";
        // Only rows missing from FENRINO count as lacking XML; matched rows without XML do not
        // trigger the XML step.
        var sinXml = _allRows.Count(r => r.Status == SireMatchStatus.SoloSunat && !r.HasXml);
        (string Text, string Action, string ActionText) next;
        if (!CredentialsComplete)
        {
            next = ("Primero configura tus credenciales de SUNAT (RUC, usuario SOL y clave de la API del SIRE).",
                    "credentials", "Configurar");
        }
        else if (!HasProposal)
        {
            next = ($"Descarga la propuesta de {nombre} de {PeriodDisplay}: es la lista de comprobantes que SUNAT tiene registrados.",
                    "download", "Descargar de SUNAT");
        }
        else if (!FenrinoAvailable)
        {
            next = ("Conecta FENRINO para comparar la propuesta con tu registro.", "fenrino", "Configurar FENRINO");
        }
        else if (CountSoloSunat > 0 && sinXml > 0)
        {
            // For example, 5 missing and 2 without XML reads "5 comprobantes faltan en FENRINO y 2
            // no tienen su XML".
            next = ($"{CountSoloSunat} comprobantes faltan en FENRINO y {sinXml} no tienen su XML. "
                    + "Bájalos: con el XML ves el detalle y la IA propone mejores glosas.",
                    "cpe", "Bajar los XML");
        }
        else if (CountSoloSunat > 0)
        {
            next = ($"{CountSoloSunat} comprobantes de SUNAT no están en FENRINO. Revisa su cuenta y glosa y llévalos.",
                    "llevar", "Llevar a FENRINO");
        }
        else if (CountDiferencias > 0)
        {
            next = ($"{CountDiferencias} comprobantes están en los dos pero no cuadran. Corrígelos en FENRINO y vuelve a comparar.",
                    "diferencias", "Ver diferencias");
        }
        else if (CountOtroMes > 0)
        {
            next = ($"{CountOtroMes} están registrados en FENRINO en otro mes. Revisa si corresponden a este periodo.",
                    "otromes", "Ver cuáles");
        }
        else if (CountSoloFenrino > 0)
        {
            next = ($"{CountSoloFenrino} están en FENRINO pero no en SUNAT (anulados, de otro periodo o no electrónicos). Revísalos.",
                    "solofenrino", "Ver cuáles");
        }
        else if (CountObservaciones > 0)
        {
            next = ($"Todo cuadra con SUNAT. Quedan {CountObservaciones} observaciones para revisar antes del cierre.",
                    "obs", "Ver observaciones");
        }
        else
        {
            next = ($"Todo cuadra: FENRINO tiene las mismas {nombre} que SUNAT en {PeriodDisplay}. "
                    + "Antes de declarar, revisa el cierre: IGV, bancarización, detracciones y proveedores.",
                    "cierre", "Revisar el cierre");
        }

        NextStepText = next.Text;
        // The action key is kept privately so DoNextStepAsync can act on whatever message is on
        // screen.
        _nextStepAction = next.Action;
        NextStepActionText = next.ActionText;
        // Cuando todo cuadra (sólo quedan observaciones o el cierre) el paso cuenta
        // como TERMINADO; lo demás se muestra como pendiente.
        NextStepIsDone = next.Action is "" or "obs" or "cierre";

        // Avisar a los botones de pasos y a la leyenda de barras (convertidores de
        // estado y anchos) que el estado del periodo cambió.
        foreach (var p in new[] { nameof(Step1Done), nameof(Step2Done), nameof(Step3Done), nameof(Step4Done),
                                  nameof(Step3Text), nameof(Step4Text) })
        {
            // The step properties are computed from counts, so they must be raised by hand every
            // time the counts change.
            OnPropertyChanged(p);
        }
    }

    [RelayCommand]
    private async Task DoNextStepAsync()
    {
        // The keys must match the ones set in RefreshNextStep; an empty or unknown key does
        // nothing.
        switch (_nextStepAction)
        {
            // Missing credentials and a missing FENRINO connection both lead to the same
            // integrations screen.
            case "credentials":
            case "fenrino":
                OpenIntegrations();
                break;
            case "download":
                await DownloadCommand.ExecuteAsync(null);
                break;
            case "cpe":
                // The grid is narrowed to rows missing from FENRINO before the XML download, the
                // same order DownloadAsync uses.
                FilterByStatus(nameof(SireMatchStatus.SoloSunat));
                await DownloadCpeCommand.ExecuteAsync(null);
                break;
            case "cierre":
                CierreRequested?.Invoke();
                break;
            case "llevar":
                LlevarRequested?.Invoke();
                break;
            case "diferencias":
                FilterByStatus(nameof(SireMatchStatus.Diferencia));
                break;
            case "otromes":
                FilterByStatus(nameof(SireMatchStatus.OtroMes));
                break;
            case "solofenrino":
                FilterByStatus(nameof(SireMatchStatus.SoloFenrino));
                break;
            case "obs":
                // "Observaciones" is a literal filter key, not a SireMatchStatus name.
                FilterByStatus("Observaciones");
                break;
        }
    }

    /// <summary>¿Es la cuenta BN (detracciones) de un proveedor del FENRINO? Por tipo
    /// o por nombre del banco — igual que el aviso de la ficha de Clientes y Proveedores.</summary>
    private static bool IsDetractionAccount(PartyBankAccountDto a)
        => (a.AccountType ?? string.Empty).Contains("detrac", StringComparison.OrdinalIgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(a.BankName, @"\bNaci", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Agrega una observación a las compras SUJETAS A DETRACCIÓN cuyo proveedor no tiene
    /// cuenta de detracciones en la maestra del FENRINO, y actualiza los conteos y el filtro.
    /// </summary>
    private async Task AnnotateSupplierAccountsAsync(List<SireComparisonRow> rows)
    {
        // Without any row subject to detraction, the bank-account query is skipped entirely.
        if (!rows.Any(r => r.SujetaDetraccion))
        {
            return; // ventas o compras sin detracciones: nada que revisar, ni consulta extra
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var bankService = scope.ServiceProvider.GetRequiredService<IPartyBankAccountService>();
            var accounts = await Task.Run(() => bankService.ListAsync());
            // The list reference identifies the proposal: if SetRows replaced _allRows during the
            // query, these rows are no longer shown and are left untouched.
            if (!ReferenceEquals(rows, _allRows))
            {
                return; // se cambió de propuesta durante la consulta
            }

            // Party codes and counterpart documents are both trimmed and compared ordinally, so a
            // RUC matches only character for character.
            var rucsWithDetractionAccount = accounts.Where(IsDetractionAccount).Select(a => a.PartyCode.Trim()).ToHashSet(StringComparer.Ordinal);
            var changed = false;
            foreach (var row in rows.Where(r => r.SujetaDetraccion))
            {
                var docContraparte = row.DocumentoContraparte.Trim();
                // The note is added only once per row, so running the check again does not
                // duplicate it.
                if (!rucsWithDetractionAccount.Contains(docContraparte) && !row.Observaciones.Contains(MissingDetractionAccountNote))
                {
                    row.Observaciones.Add(MissingDetractionAccountNote);
                    changed = true;
                }
            }
            if (!changed)
            {
                return;
            }
            // The observation count is recomputed from the rows because the summary count was
            // taken before these notes were added.
            CountObservaciones = rows.Count(r => r.HasObservaciones);
            UpdateFilterCounts();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // A failed lookup is only logged; rows simply stay without the note.
            Serilog.Log.Warning(ex, "SIRE: no se pudieron revisar las cuentas de detracciones de los proveedores");
        }
    }

    // ── Sección «Proveedor / pago» bajo la grilla ─────────────────────────

    /// <summary>La sección sólo aparece al elegir un comprobante en la grilla.</summary>
    public bool ShowSupplierSection => !IsVentas && SelectedRow is not null;

    private async Task LoadSupplierSectionAsync(SireComparisonRow? row)
    {
        // Each call takes a new version number; a query that finishes after another row was
        // selected sees a mismatch and discards its result. The section is cleared first, so sales
        // or no selection leave it empty.
        var version = ++_supplierLoadVersion;
        SupplierAccounts.Clear();
        PaymentMovements.Clear();
        SupplierAccountsNote = string.Empty;
        SupplierAccountsWarning = false;
        PaymentText = string.Empty;
        PaymentTone = "info";
        if (IsVentas || row is null)
        {
            return;
        }

        var ruc = row.DocumentoContraparte.Trim();
        if (ruc.Length == 0)
        {
            // An empty counterpart document leaves the section blank without querying.
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var accounts = await scope.ServiceProvider.GetRequiredService<IPartyBankAccountService>()
                .ListByPartyAsync(ruc, CancellationToken.None);
            if (version != _supplierLoadVersion)
            {
                return; // se eligió otro comprobante durante la consulta
            }

            // The bancarización alert runs only after the version check, so it always belongs to
            // the row still selected.
            AddBancarizacionAlert(row);
            foreach (var account in accounts)
            {
                SupplierAccounts.Add(account);
            }

            // The missing-detraction warning takes priority: a row subject to detraction with no
            // accounts at all shows this warning, not the generic "no accounts" note.
            if (row.SujetaDetraccion && !accounts.Any(IsDetractionAccount))
            {
                SupplierAccountsNote = "Sujeta a detracción y sin cuenta de detracciones (Banco de la Nación) registrada. Regístrala en Contabilidad → Clientes y Proveedores.";
                SupplierAccountsWarning = true;
                return;
            }

            if (accounts.Count == 0)
            {
                SupplierAccountsNote = "Sin cuentas registradas. Se agregan en Contabilidad → Clientes y Proveedores.";
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudieron leer las cuentas o el pago del proveedor {Ruc}", ruc);
            // The error text is shown only if this load is still the current one.
            if (version == _supplierLoadVersion)
            {
                PaymentText = "No se pudo revisar el pago: " + ex.Message;
            }
        }
    }

    private void SetStatus(string message, bool isError = false)
    {
        // The message is trimmed, so status texts built by joining two messages with a space lose
        // an empty trailing part.
        StatusMessage = message.Trim();
        StatusIsError = isError;
    }

    public event Action? OpenIntegrationsRequested;

    [RelayCommand]
    private void OpenIntegrations()
    {
        OpenIntegrationsRequested?.Invoke();
    }

    [RelayCommand]
    private Task RefreshCredentialsAsync() => LoadCredentialsAsync();

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        IsBusy = true;
        ProgressMessage = "Conectando con SUNAT…";
        try
        {
            var result = await UseServiceAsync<SunatOperationResult>(s => s.TestConnectionAsync(CancellationToken.None));
            // The test result and message are kept for the credentials card; a thrown exception is
            // reported the same way as a failed result.
            LastTestSucceeded = result.Succeeded;
            CredentialsStatus = result.Message;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "SIRE: error al probar la conexión");
            LastTestSucceeded = false;
            CredentialsStatus = "No se pudo probar la conexión: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    [RelayCommand]
    private async Task DownloadAsync()
    {
        // Without complete credentials the download does not start and no token or busy state is
        // created.
        if (!CredentialsComplete)
        {
            SetStatus("Faltan las credenciales SUNAT: complétalas en Utilitarios → Integraciones (tarjeta SUNAT).", true);
            return;
        }

        // Automatic glosas stop during the download so they do not run against a grid that is
        // about to be replaced.
        StopAutoGlosasCore();
        // Cancel works through this field; it is disposed and set to null in finally, so a later
        // Cancel does nothing.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        IsBusy = true;
        // Progress<T> posts reports to the context captured when it is created, so progress text
        // set from the service updates the bound property there.
        var progress = new Progress<string>(m => ProgressMessage = m);
        var downloaded = false;
        try
        {
            downloaded = await DownloadProposalStepAsync(progress, token);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Descarga cancelada. Si SUNAT terminó de preparar la propuesta, vuelve a pulsar «Descargar».", false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "SIRE: error al descargar la propuesta {Libro} {Periodo}", Book, PerTributario);
            SetStatus("No se pudo descargar la propuesta: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
            _cts?.Dispose();
            _cts = null;
        }

        // After a failed or cancelled download the count stays 0, and no XML question is asked.
        var sinXml = downloaded ? _allRows.Count(r => r.Status == SireMatchStatus.SoloSunat && !r.HasXml) : 0;
        if (sinXml > 0)
        {
            // SetRows has just scheduled automatic glosas again, so they are stopped once more
            // while the user decides about the XML download.
            StopAutoGlosasCore();
        }

        // Without a Confirm handler there is no question, and glosas resume below.
        if (sinXml > 0 && Confirm is not null)
        {
            var nombre = IsVentas ? "ventas" : "compras";
            if (Confirm($"Se bajó la propuesta de {nombre} de {PeriodDisplay}.\n\n"
                        + $"¿Bajar también los XML de los {sinXml} comprobante(s) que faltan en FENRINO?\n\n"
                        + "Con el XML la glosa se arma con los ítems del comprobante (lo que se "
                        + (IsVentas ? "vendió" : "compró")
                        + ") y puedes ver su detalle. Puede tardar unos minutos; lo puedes detener cuando quieras."))
            {
                FilterByStatus(nameof(SireMatchStatus.SoloSunat));
                // Returns without resuming glosas; only declining or having nothing to fetch
                // reaches ResumeAutoGlosas.
                await DownloadCpeAsync();
                return;
            }
        }

        ResumeAutoGlosas();
    }

    /// <summary>
    /// Baja de SUNAT la propuesta del periodo y la cruza con FENRINO. Devuelve si se bajó; si
    /// SUNAT no la entregó, lo dice en el estado.
    /// </summary>
    private async Task<bool> DownloadProposalStepAsync(IProgress<string> progress, CancellationToken token)
    {
        // One clock covers both download and compare; the download time is read before the compare
        // starts so the log can split them.
        var clock = Stopwatch.StartNew();
        var result = await RunServiceAsync(s => s.DownloadProposalAsync(Book, PerTributario, progress, token));
        if (!result.Succeeded)
        {
            SetStatus(result.Message, true);
            return false;
        }

        var tDownload = clock.ElapsedMilliseconds;
        _proposal = result.Rows;
        // An empty proposal leaves HasProposal false while ProposalDownloaded is true, which tells
        // "downloaded but empty" apart from never downloaded.
        HasProposal = result.Rows.Count > 0;
        ProposalDownloaded = true;
        progress.Report("Comparando con FENRINO…");
        // The compare shares the download token, so cancelling during it ends in the cancellation
        // message of DownloadAsync.
        var comparison = await RunServiceAsync(s => s.CompareWithFenrinoAsync(Book, PerTributario, _proposal, token));
        SetRows(comparison);
        SetStatus(result.Message + " " + comparison.Message, false);
        LogTimings("descargar", Book, PerTributario, clock,
            $"descargar {tDownload} ms ({_proposal.Count} filas) {result.Timings}; comparar con FENRINO: {comparison.Timings}");
        return true;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Does nothing when no download is running, since _cts is null then.
        _cts?.Cancel();
    }

    [RelayCommand]
    private async Task CompareAsync()
    {
        // Comparing needs a downloaded proposal. An empty proposal stops here before any FENRINO
        // work starts.
        if (_proposal.Count == 0)
        {
            // Checked before any busy state or FENRINO sync starts.
            SetStatus("No hay propuesta de este periodo. Pulsa «Descargar de SUNAT».", true);
            return;
        }

        StopAutoGlosasCore();
        FenrinoCuentasSync.AutoSyncOnce(_scopeFactory);
        IsBusy = true;
        ProgressMessage = "Comparando con FENRINO…";
        try
        {
            var clock = Stopwatch.StartNew();
            // The compare runs with CancellationToken.None, so the Cancel command has no effect
            // here.
            var result = await RunServiceAsync<SireComparisonResult>(
                s => s.CompareWithFenrinoAsync(Book, PerTributario, _proposal, CancellationToken.None));
            var tCompare = clock.ElapsedMilliseconds;
            SetRows(result);
            SetStatus(result.Message, false);
            LogTimings("comparar", Book, PerTributario, clock,
                $"comparar con FENRINO {tCompare} ms: {result.Timings}; armar la grilla {clock.ElapsedMilliseconds - tCompare} ms");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "SIRE: error al comparar con FENRINO");
            SetStatus("No se pudo comparar: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
            // Glosas resume in finally, so they restart even after a failed compare.
            ResumeAutoGlosas();
        }
    }

    /// <summary>Abre el ingreso a SOL con los datos propuestos y devuelve el token de la sesión.</summary>
    public Func<string, string, string, Task<string?>>? RequestSolSessionAsync { get; set; }

    private async Task<bool> EnsureSolSessionAsync()
    {
        // With no SOL login handler attached, the session cannot be started and the caller gets
        // false.
        if (RequestSolSessionAsync is null)
        {
            return false;
        }

        var (ruc, user, password) = await UseServiceAsync<(string, string, string)>(
            s => s.GetSolLoginPrefillAsync(CancellationToken.None));
        ProgressMessage = "Esperando el ingreso a SOL…";
        // A null or blank token means the user did not finish the SOL login.
        var token = await RequestSolSessionAsync(ruc, user, password);
        if (string.IsNullOrWhiteSpace(token))
        {
            SetStatus("No se inició sesión en SOL: sin eso SUNAT no entrega el XML, CDR ni PDF.", true);
            return false;
        }

        var result = await UseServiceAsync<SunatOperationResult>(s => s.SetPortalCpeTokenAsync(token, CancellationToken.None));
        if (!result.Succeeded)
        {
            SetStatus(result.Message, true);
            return false;
        }

        SetStatus(result.Message, false);
        // Keeps the text from "Ojo:" to the end, for example "Token guardado. Ojo: revisa el
        // periodo" leaves "Ojo: revisa el periodo"; without that marker the note is empty.
        var ojo = result.Message.IndexOf("Ojo:", StringComparison.Ordinal);
        _sessionNote = ojo >= 0 ? result.Message.Substring(ojo) : string.Empty;
        return true;
    }
}
