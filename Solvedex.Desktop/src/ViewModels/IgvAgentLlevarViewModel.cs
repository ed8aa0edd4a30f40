/*
 * Prepares and writes FENRINO vouchers for IGV withholdings and perceptions that are missing
 * there, each applied to a pending receivable or payable invoice. LoadAsync imports only the
 * ledgers the rows need, loads the active origins and the account defaults, then ranks candidate
 * invoices per row by RUC and preselects a suggestion. BuildOne is the single place a voucher is
 * assembled: row readiness, the ready count, the write plan and the result matching all call it,
 * so what the grid shows and what gets written come from the same state. Writing takes two steps:
 * PrepareWriteAsync returns a plan with a confirmation question, and the caller passes that plan
 * to WriteAsync with its acknowledgement.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Interfaces;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Lleva a FENRINO las retenciones y percepciones de IGV que faltan, aplicando cada una a una
/// factura pendiente de Cuentas por Cobrar o Cuentas por Pagar.
/// </summary>
public partial class IgvAgentLlevarViewModel : ObservableObject
{
    /// <summary>
    /// Each operation opens its own scope from this factory and disposes it when the operation
    /// ends, so no service instance outlives a single load, prepare or write.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;

    // Cuentas de todo el archivo (no solo de las filas faltantes), para elegir la cuenta de IGV.
    private readonly IReadOnlyList<string> _cuentasUsadas;
    /// <summary>
    /// Most frequent prefix before the first '-' among all vouchers; vouchers without '-' are
    /// ignored. For example "05-0012", "05-0013" and "02-0001" give "05". On a tie, the prefix seen
    /// first wins, because GroupBy keeps first-appearance order and OrderByDescending is stable.
    /// </summary>
    private readonly string? _origenSugerido;

    /// <summary>
    /// Every voucher depends on this value, so OnOrigenChanged rechecks all rows whenever it
    /// changes.
    /// </summary>
    [ObservableProperty] private string? origen;

    public IgvAgentLlevarViewModel(
        IServiceScopeFactory scopeFactory,
        ICompanyContext companyContext,
        string perTributario,
        string periodDisplay,
        IReadOnlyList<IgvAgentRow> faltantes,
        IReadOnlyList<IgvAgentRow> todas)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        PerTributario = perTributario;
        Title = $"Llevar a FENRINO · retenciones y percepciones de {periodDisplay}";
        // Empty account codes are dropped but duplicates are kept. BuildOne passes this list to
        // CuentaIgv only when the defaults give no IGV account.
        _cuentasUsadas = todas.Select(r => r.Row.Cuenta).Where(c => c.Length > 0).ToList();

        foreach (var row in faltantes)
        {
            var item = new IgvAgentLlevarItem(row);
            // Any edit to a row rebuilds only that row's voucher and then recounts the summary.
            item.Changed = i => { Refresh(i); UpdateSummary(); };
            Items.Add(item);
        }

        // El origen más usado en el resto del archivo (los comprobantes que ya están en FENRINO), para ofrecerlo primero.
        _origenSugerido = todas.Select(r => r.Voucher).Where(v => v.Contains('-'))
            .Select(v => v.Split('-')[0].Trim()).Where(o => o.Length > 0)
            .GroupBy(o => o).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
    }

    public string PerTributario { get; }
    public string Title { get; }

    /// <summary>
    /// PropertyChanged for this is raised through the NotifyPropertyChangedFor attribute on isBusy.
    /// </summary>
    public bool IsIdle => !IsBusy;

    /// <summary>
    /// Set with |= so it becomes true after the first write that stored at least one voucher and is
    /// never reset to false.
    /// </summary>
    public bool Wrote { get; private set; }

    /// <summary>
    /// Runs through the Progress created in WriteAsync, so updates reach the thread that called
    /// WriteAsync. A null percent turns the bar indeterminate and resets its value to 0.
    /// </summary>
    private void OnWriteProgress(FenrinoWriteProgress p)
    {
        ProgressMessage = p.Message;
        ProgressIndeterminate = !p.Percent.HasValue;
        ProgressValue = p.Percent ?? 0;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty] private string progressMessage = string.Empty;
    [ObservableProperty] private double progressValue;
    [ObservableProperty] private bool progressIndeterminate = true;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private int readyCount;
    [ObservableProperty] private string grabarText = "Grabar en FENRINO";

    public ObservableCollection<IgvAgentLlevarItem> Items { get; } = new();
    public ObservableCollection<string> Origenes { get; } = new();

    /// <summary>
    /// These values stay in use until LoadAsync replaces them with the FENRINO defaults. An empty
    /// withholding or perception account makes BuildOne infer one from the file's accounts and this
    /// plan.
    /// </summary>
    private IReadOnlyDictionary<string, string> _plan = new Dictionary<string, string>();
    private string _cuentaCxC = "12121";
    private string _cuentaRetencion = string.Empty;
    private string _cuentaPercepcion = string.Empty;
    private string _cuentaCxP = "42121";

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ProgressMessage = "Trayendo de FENRINO los pendientes de clientes y proveedores…";
        try
        {
            // A single scope serves every service used by this load.
            using var scope = _scopeFactory.CreateScope();

            // CxC para las retenciones y CxP para las percepciones, trayendo desde FENRINO solo la que haga falta.
            var needCxC = Items.Any(i => i.Source.IsRetencion);
            // Every row that is not a withholding is treated as a perception. With no rows,
            // neither ledger is imported.
            var needCxP = Items.Any(i => !i.Source.IsRetencion);
            var cxc = new List<IgvAgentTargetDoc>();
            var cxp = new List<IgvAgentTargetDoc>();
            var problems = new List<string>();

            if (needCxC)
            {
                var service = scope.ServiceProvider.GetRequiredService<IAccountReceivableService>();
                var imported = await service.ImportFromFenrinoAsync();
                // A failed import is recorded and loading continues. Rows of that kind then get no
                // candidates, and their note says there are no pending invoices.
                if (!imported.Succeeded)
                {
                    problems.Add("No se pudieron traer de FENRINO las Cuentas por Cobrar (" + imported.ErrorMessage + "): las retenciones no se pueden llevar.");
                }
                else
                {
                    // Customer codes are trimmed here so they can be compared with the trimmed row
                    // RUC when candidates are picked.
                    cxc.AddRange((await service.ListAsync()).Select(d => new IgvAgentTargetDoc(
                        d.CustomerCode.Trim(), d.DocumentTypeCode, d.DocumentNumber,
                        d.IssueDate, d.Amount, d.Balance, d.CurrencyCode, d.ChartAccountCode, d.DueDate)));
                }
            }

            if (needCxP)
            {
                var service = scope.ServiceProvider.GetRequiredService<IAccountPayableService>();
                var imported = await service.ImportFromFenrinoAsync();
                if (!imported.Succeeded)
                {
                    problems.Add("No se pudieron traer de FENRINO las Cuentas por Pagar (" + imported.ErrorMessage + "): las percepciones no se pueden llevar.");
                }
                else
                {
                    cxp.AddRange((await service.ListAsync()).Select(d => new IgvAgentTargetDoc(
                        d.SupplierCode.Trim(), d.DocumentTypeCode, d.DocumentNumber,
                        d.IssueDate, d.Amount, d.Balance, d.CurrencyCode, d.ChartAccountCode, d.DueDate)));
                }
            }

            ProgressMessage = "Leyendo los orígenes y el plan de cuentas…";
            var origins = await scope.ServiceProvider.GetRequiredService<IBankingService>().ListFenrinoOrigenesAsync();
            Origenes.Clear();
            // Only active origins are offered, sorted by code.
            foreach (var origin in origins.Where(o => o.IsActive).OrderBy(o => o.Code))
            {
                Origenes.Add(origin.Code);
            }

            var defaults = await scope.ServiceProvider
                .GetRequiredService<ISunatSireService>()
                .GetFenrinoDefaultsAsync(SireBook.Identificados, PerTributario);

            _plan = defaults.Accounts;
            _cuentaCxC = defaults.CuentaPorCobrarSoles;
            _cuentaCxP = defaults.CuentaPorPagarSoles;
            _cuentaRetencion = defaults.CuentaImpRetencion;
            _cuentaPercepcion = defaults.CuentaPercepcion;

            var sugerida = _origenSugerido;
            // The suggested origin is used only if it is active; otherwise the first active one is
            // used, or null if there is none. Setting Origen already refreshes every row once
            // through OnOrigenChanged.
            Origen = sugerida is not null && Origenes.Contains(sugerida) ? sugerida : Origenes.FirstOrDefault();

            foreach (var item in Items)
            {
                // Withholdings look only in receivables and perceptions only in payables, matching
                // on the exact RUC.
                var candidates = (item.Source.IsRetencion ? cxc : cxp).Where(d => d.Ruc == item.Ruc.Trim()).ToList();
                var (ranked, suggested) = IgvAgentVoucherBuilder.Rank(item.Source.Kind, item.Source.Importe, candidates);

                item.DocOptions.Clear();
                // Index 0 is the manual choice. It carries no invoice, so BuildOne passes a null
                // document for it.
                item.DocOptions.Add(new IgvAgentDocOption(null)); // "elegir a mano"
                foreach (var doc in ranked) item.DocOptions.Add(new IgvAgentDocOption(doc));

                item.DocNota = ranked.Count == 0
                    ? $"Sin facturas pendientes de este RUC en {(item.Source.IsRetencion ? "Cuentas por Cobrar" : "Cuentas por Pagar")}"
                    : (suggested is not null ? "Sugerida: cuadra con la tasa" : "Elige a qué factura se aplica");
                // Picks the option that wraps the ranked suggestion when there is one; otherwise
                // the row starts on the manual entry.
                item.Doc = suggested is not null ? item.DocOptions.First(o => o.Doc == suggested) : item.DocOptions[0];
                Refresh(item);
            }
            UpdateSummary();
            // All import problems are shown together; when there are none, the status is cleared.
            StatusMessage = problems.Count > 0 ? string.Join(" ", problems) : string.Empty;
            StatusIsError = problems.Count > 0;
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Retenciones/Percepciones: error al preparar «Llevar a FENRINO»");
            StatusMessage = "No se pudo preparar: " + exception.Message;
            StatusIsError = true;
        }
        finally
        {
            ProgressMessage = string.Empty;
            IsBusy = false;
        }
    }

    /// <summary>El comprobante de FENRINO de una fila, o el motivo por el que no se arma.</summary>
    private (FenrinoVoucherToWrite? Voucher, string? Problem) BuildOne(IgvAgentLlevarItem item)
    {
        // The IGV account from the FENRINO defaults takes priority. Only when it is blank is one
        // inferred from the accounts used in the file and the chart. The counter account is
        // receivables for withholdings and payables for perceptions.
        var kind = item.Source.Kind;
        var cuentaArchivo = (item.Source.IsRetencion ? _cuentaRetencion : _cuentaPercepcion).Trim();
        var cuenta = cuentaArchivo.Length > 0
            ? cuentaArchivo
            : IgvAgentVoucherBuilder.CuentaIgv(kind, _cuentasUsadas, _plan) ?? string.Empty;

        return IgvAgentVoucherBuilder.Build(
            kind, PerTributario, Origen ?? string.Empty, cuenta, item.Ruc, item.Comprobante, item.Source.Row.Fecha,
            item.Source.Importe, item.Doc?.Doc,
            item.Source.IsRetencion ? _cuentaCxC : _cuentaCxP);
    }

    /// <summary>
    /// Only the Problem part is used here: a row is ready exactly when BuildOne reports no problem,
    /// and the problem text becomes its status.
    /// </summary>
    private void Refresh(IgvAgentLlevarItem item)
    {
        var problem = BuildOne(item).Problem;
        item.Listo = problem is null;
        item.Estado = problem ?? "Listo";
    }

    partial void OnOrigenChanged(string? value)
    {
        foreach (var item in Items) Refresh(item);
        UpdateSummary();
    }

    /// <summary>Marca o desmarca todas las filas. <b>Null = mixto</b>.</summary>
    public bool? AllLlevar
    {
        // Null means the rows are mixed. In the setter, both null and true mark every row; only
        // false unmarks them all.
        get => RowSelection.State(Items, i => i.Llevar);
        set
        {
            var marcar = value != false;
            foreach (var i in Items) i.Llevar = marcar;
            UpdateSummary();
        }
    }

    private void UpdateSummary()
    {
        // Raising AllLlevar here keeps the header checkbox in sync after any change to a row,
        // because row changes reach this method through Changed.
        OnPropertyChanged(nameof(AllLlevar));
        ReadyCount = Items.Count(i => i.Llevar && i.Listo);
        GrabarText = ReadyCount == 0 ? "Grabar en FENRINO" : $"Grabar {ReadyCount} en FENRINO";
    }

    public async Task<FenrinoSendPlan?> PrepareWriteAsync()
    {
        // Returns null while a load or write is running, so no plan is built from half-loaded
        // state.
        if (IsBusy) return null;
        var ready = Items.Where(i => i.Llevar && i.Listo).ToList();
        if (ready.Count == 0)
        {
            StatusMessage = "No hay comprobantes listos: elige la factura de cada uno.";
            StatusIsError = true;
            return null;
        }

        try
        {
            return await PrepareWriteCoreAsync(ready);
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Retenciones/Percepciones: error al preparar la grabación");
            StatusMessage = "No se pudo preparar la grabación: " + exception.Message;
            StatusIsError = true;
            return null;
        }
    }

    private async Task<FenrinoSendPlan?> PrepareWriteCoreAsync(List<IgvAgentLlevarItem> ready)
    {
        using var scope = _scopeFactory.CreateScope();
        var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();
        // The permission check runs before the preflight, so a user without permission gets that
        // message first.
        if (!writer.CanWrite)
        {
            StatusMessage = "Tu usuario no tiene permiso para grabar en FENRINO (Integraciones.Configurar).";
            StatusIsError = true;
            return null;
        }

        var preflight = await writer.PreflightAsync();
        if (preflight.Problem is not null)
        {
            StatusMessage = preflight.Problem;
            StatusIsError = true;
            return null;
        }

        // Vouchers are rebuilt from the current row state. The rows were filtered on Listo, which
        // was set from BuildOne reporting no problem.
        var vouchers = ready.Select(i => BuildOne(i).Voucher!).ToList();
        // At most eight rows are listed in the question; when there are more, an ellipsis line is
        // added after them.
        var lines = string.Join("\n", ready.Take(8).Select(i => $"• {i.Tipo} {i.Comprobante} ({i.ImporteTexto}) → {i.Doc!.Doc!.DocumentTypeCode} {i.Doc.Doc.DocumentNumber}"));
        // Characters 5–6 of PerTributario are shown as the month. A shorter string throws here,
        // and PrepareWriteAsync catches it as a preparation error.
        var question =
            $"Se grabarán {vouchers.Count} asiento(s) en FENRINO, origen {Origen}, mes {PerTributario.Substring(4, 2)}:\n\n{lines}{(ready.Count > 8 ? "\n…" : string.Empty)}\n\n"
            + "Cada uno: la cuenta de retenciones o percepciones al Debe con el comprobante "
            + "y la cuenta por cobrar o por pagar al Haber con la factura."
            + (preflight.WillBackup ? " Antes se hace una copia de la base de FENRINO." : string.Empty)
            + " Lo que ya esté grabado igual no se repite. ¿Continuar?";

        var request = new FenrinoWriteRequest
        {
            Description = "Retenciones y percepciones " + PerTributario,
            Vouchers = vouchers,
            DuplicateRule = FenrinoDuplicateRule.MarkApplied,
        };
        // OpenElsewhere travels with the plan so the caller can get the acknowledgement that
        // WriteAsync then receives.
        return new FenrinoSendPlan(request, question, preflight.OpenElsewhere);
    }

    public async Task WriteAsync(FenrinoSendPlan plan, bool acknowledgedOpenElsewhere)
    {
        IsBusy = true;
        ProgressMessage = "Grabando en FENRINO…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();
            // The acknowledgement is attached to the prepared request here, not stored on the view
            // model.
            var request = plan.WithAcknowledgement(acknowledgedOpenElsewhere);

            var progress = new Progress<FenrinoWriteProgress>(OnWriteProgress);
            // Task.Run keeps the writer off the calling thread. Progress was created before it on
            // the calling thread, so reports still come back there.
            var result = await Task.Run(() => writer.WriteAsync(request, UserName, progress));
            Wrote |= result.Written.Count > 0;

            // Results are matched by rebuilding each ready row's voucher key. Written or
            // already-present rows are unmarked so they leave ReadyCount; other rows keep their
            // previous status.
            foreach (var item in Items.Where(i => i.Llevar && i.Listo))
            {
                var key = BuildOne(item).Voucher?.Key;
                var hit = result.Written.FirstOrDefault(w => w.Key == key);
                if (hit is not null)
                {
                    // Vou is padded to four digits; for example 12 is shown as "0012".
                    item.Estado = $"Grabado: {hit.Origen}-{hit.Vou:0000} mes {hit.Mes}";
                    item.Llevar = false;
                }
                else if (key is not null && result.SkippedDuplicates.Contains(key))
                {
                    item.Estado = "Ya estaba en FENRINO";
                    item.Llevar = false;
                }
            }
            UpdateSummary();

            var msg = $"Listo: {result.Written.Count} asiento(s) grabados";
            if (result.SkippedDuplicates.Count > 0) msg += $", {result.SkippedDuplicates.Count} ya estaban";
            // The backup path is mentioned only when the writer returns one.
            StatusMessage = msg + (result.BackupPath is not null ? ". Copia de la base: " + result.BackupPath : ".") + " Al cerrar, la bandeja vuelve a comparar con SUNAT.";
            StatusIsError = false;
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Retenciones/Percepciones: error al grabar en FENRINO");
            StatusMessage = "No se grabó: " + exception.Message;
            StatusIsError = true;
        }
        finally
        {
            // The bar goes back to indeterminate with value 0, so the next load or write starts
            // from a clean state.
            ProgressMessage = string.Empty;
            ProgressIndeterminate = true;
            ProgressValue = 0;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Uses the session username when the context is a SessionCompanyContext with a non-empty name;
    /// otherwise falls back to the operating-system user name.
    /// </summary>
    private string UserName => (_companyContext as SessionCompanyContext)?.Username is { Length: > 0 } u ? u : Environment.UserName;
}
