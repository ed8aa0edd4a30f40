using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Retenciones (20) y percepciones (40) del IGV con SUNAT: baja del comprobante
/// electrónico, lo compara con FENRINO y muestra qué falta por llevar, qué no está
/// en FENRINO y —la pregunta del contador— cuánto del saldo de las cuentas
/// 40114/40113 hay que aplicar contra el IGV en la declaración.
/// </summary>
public partial class SunatIgvAgentesViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;
    /// <summary>
    /// This list is replaced as a whole on each SetRows call, and each row gets its handler there.
    /// </summary>
    private List<IgvAgentRow> _allRows = new();
    private bool _loading;
    private bool _reloadPending;

    [ObservableProperty]
    private int selectedYear;

    [ObservableProperty]
    private SireMonthOption selectedMonth;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool statusIsError;

    [ObservableProperty]
    private bool hasRows;

    [ObservableProperty]
    private bool hasSunat;

    /// <summary>Mensaje que se muestra cuando la grilla está vacía y por qué.</summary>
    [ObservableProperty]
    private string emptyTitle = "Sin datos";

    [ObservableProperty]
    private string emptyHint = string.Empty;

    /// <summary>Lo que ya había retenido/percibido clientes o agentes en el mes.</summary>
    [ObservableProperty]
    private string retencionesText = "S/ 0.00";

    [ObservableProperty]
    private string percepcionesText = "S/ 0.00";

    /// <summary>Saldo anterior de las cuentas 40114 + 40113.</summary>
    [ObservableProperty]
    private string saldoAnteriorText = "—";

    [ObservableProperty]
    private string saldoDetalleText = string.Empty;

    /// <summary>Lo que hay que arrastrar a «Aplicar a IGV de otros periodos».</summary>
    [ObservableProperty]
    private string aAplicarText = "S/ 0.00";

    /// <summary>De dónde salen los cuatro valores: SUNAT o FENRINO.</summary>
    [ObservableProperty]
    private string fuenteText = string.Empty;

    [ObservableProperty]
    private string nextStepText = string.Empty;

    [ObservableProperty]
    private string nextStepActionText = string.Empty;

    [ObservableProperty]
    private bool nextStepIsDone;

    [ObservableProperty]
    private bool nextStepIsUrgent;

    private Func<Task>? _nextStepAction;

    [ObservableProperty]
    private IgvAgentChip? selectedChip;

    [ObservableProperty]
    private string searchText = string.Empty;

    public ObservableCollection<IgvAgentRow> DisplayedRows { get; } = new();

    [ObservableProperty]
    private int llevarCount;

    /// <summary>Texto del botón «Llevar a FENRINO», con cuántos están marcados.</summary>
    [ObservableProperty]
    private string llevarText = "Llevar a FENRINO";

    private bool _bulkSelect;

    // RUC key -> (RetentionAgent, PerceptionAgent) de la ficha de Clientes y Proveedores.
    private Dictionary<string, Solvedex.Application.Parties.PartyTaxProfileDto>? _profiles;

    /// <summary>
    /// RUC+figura que el usuario desmarcó a mano. Sobrevive a la descarga (que arma
    /// filas nuevas) mientras no cambie el mes tributario: «Llevar solo estos 3 de
    /// los 17» se mantiene también después de mirar los problemas.
    /// </summary>
    private readonly HashSet<string> _unselected = new(StringComparer.Ordinal);

    [ObservableProperty]
    private int marcarAgentesCount;

    private bool _marking;

    [ObservableProperty]
    private string marcarAgentesText = "Marcar como agente";

    public IReadOnlyList<SireMonthOption> Months { get; } = Enumerable.Range(1, 12)
        .Select(m => new SireMonthOption(m, CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(m) is { Length: > 0 } name
            ? char.ToUpper(name[0], CultureInfo.GetCultureInfo("es-PE")) + name[1..]
            : m.ToString("00", CultureInfo.InvariantCulture)))
        .ToList();

    public SunatIgvAgentesViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;

        var today = DateTime.Today;
        var previousMonth = today.AddMonths(-1);
        Years = Enumerable.Range(0, 5).Select(i => today.Year - i).ToList();
        // The backing fields are set directly, so the change handlers, and with them LoadAsync, do
        // not run during construction. The default is the month before today, which in January
        // falls in the previous year and still appears in Years.
        selectedYear = previousMonth.Year;
        selectedMonth = Months[previousMonth.Month - 1];

        Chips = new List<IgvAgentChip>
        {
            new("Todos", _ => true, "info"),
            new("Faltan en FENRINO", r => r.Status == IgvAgentMatchStatus.MissingInFenrino, "danger"),
            new("Con diferencia", r => r.Status == IgvAgentMatchStatus.AmountMismatch, "warn"),
            new("No están en SUNAT", r => r.Status == IgvAgentMatchStatus.OnlyInFenrino, "warn"),
            new("Coinciden", r => r.Status == IgvAgentMatchStatus.Matched, "ok"),
            new("Practicadas por ti", r => r.Practicada, ""),
            new("Revertidos", r => r.Status == IgvAgentMatchStatus.Reversada, "")
        };
        // The field is set directly so ApplyFilter does not run before any rows exist. The chip
        // flag is set by hand for the same reason.
        selectedChip = Chips[0];
        selectedChip.IsSelected = true;
    }

    /// <summary>
    /// «Registrar manual en SOL»: abre el navegador con el RUC, el usuario y la
    /// clave SOL y guarda las respuestas en la carpeta indicada. Devuelve cuántas
    /// respuestas guardó.
    /// </summary>
    public Func<string, string, string, string, Task<int>>? RequestSolCaptureAsync { get; set; }

    /// <summary>
    /// Consulta en SOL los pedidos del mes con el RUC, el usuario y la clave SOL.
    /// Devuelve código y mensaje por clave.
    /// </summary>
    public Func<string, string, string, IReadOnlyList<SunatAgentRequest>, Task<IReadOnlyDictionary<string, (int MainStatus, string Message)>?>>? RequestSolFetchAsync { get; set; }

    public IReadOnlyList<int> Years { get; }

    public string PerTributario => $"{SelectedYear:0000}{SelectedMonth.Number:00}";

    public string PeriodDisplay => $"{SelectedMonth.Name} {SelectedYear}";

    public string Subtitle => PeriodDisplay + " · recibidas y practicadas";

    public bool IsIdle => !IsBusy;

    public IReadOnlyList<IgvAgentChip> Chips { get; }

    public event Func<Task>? LlevarRequested;

    partial void OnSelectedYearChanged(int value)
    {
        OnPropertyChanged(nameof(Subtitle));
        _ = LoadAsync();
    }

    partial void OnSelectedMonthChanged(SireMonthOption value)
    {
        OnPropertyChanged(nameof(Subtitle));
        _ = LoadAsync();
    }

    partial void OnSelectedChipChanged(IgvAgentChip? value)
    {
        foreach (var chip in Chips)
        {
            chip.IsSelected = chip == value;
        }

        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    // ----------------------------------------------------------- llevar a FENRINO

    private List<IgvAgentRow> Faltantes => _allRows.Where(r => r.CanLlevar).ToList();

    private List<IgvAgentRow> FaltantesMarcados => _allRows
        .Where(r => r.CanLlevar && r.IsSelected)
        .ToList();

    [RelayCommand]
    private async Task LlevarAsync()
    {
        if (Faltantes.Count == 0 || LlevarRequested == null)
        {
            return;
        }

        // Rows that can be carried exist but none is ticked. This is reported as information, not
        // as an error.
        if (FaltantesMarcados.Count == 0)
        {
            StatusMessage = "No hay comprobantes marcados: marca en la primera columna de la grilla los que quieres llevar a FENRINO.";
            StatusIsError = false;
            return;
        }

        await LlevarRequested();
    }

    /// <summary>Abre la pantalla pop-out «Llevar a FENRINO», con los comprobantes YA marcados en la grilla.</summary>
    public IgvAgentLlevarViewModel CreateLlevarViewModel() =>
        new(_scopeFactory, _companyContext, PerTributario, PeriodDisplay, FaltantesMarcados, _allRows);

    /// <summary>
    /// Marcar todo a lo visible, como cualquier otro ERP. Solo afecta las filas que
    /// SÍ se pueden llevar: coinciden/revertidos con FENRINO no tienen nada que
    /// marcar y no deben contarse como «comprobantes listos para llevar».
    /// </summary>
    public bool? AllSelected
    {
        get => RowSelection.State(DisplayedRows.Where(r => r.CanLlevar), r => r.IsSelected);
        set
        {
            // An indeterminate (null) value is treated as "tick all", the same as true. Only false
            // clears the ticks.
            var selected = value != false;
            // Row_PropertyChanged fires once for each row. The flag lets it update _unselected row
            // by row while the counters are recalculated only once, after the loop.
            _bulkSelect = true;
            try
            {
                foreach (var r in DisplayedRows.Where(r => r.CanLlevar))
                {
                    r.IsSelected = selected;
                }
            }
            finally
            {
                _bulkSelect = false;
            }

            RefreshSelection();
        }
    }

    private void Row_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IgvAgentRow.IsSelected) || sender is not IgvAgentRow row)
        {
            return;
        }

        // Qué se desmarcó se anota aparte: los comprobantes y las retenciones tienen
        // sus propias filas (una misma factura puede figurar en las dos tras cambiar
        // de configuración), así que no alcanza con un «N° de comprobante» suelto.
        var key = PerTributario + "|" + row.SelectionKey;
        if (row.IsSelected)
        {
            _unselected.Remove(key);
        }
        else
        {
            _unselected.Add(key);
        }

        // During a bulk change the setter of AllSelected calls RefreshSelection itself when it is
        // done.
        if (!_bulkSelect)
        {
            RefreshSelection();
        }
    }

    private void RefreshSelection()
    {
        // «Faltan en FENRINO» siempre muestra cuántos falta, marcados o no: el
        // contador da una idea de cuánto hay que traer.
        LlevarCount = Faltantes.Count;
        var selected = FaltantesMarcados.Count;
        // The counter in the label is the number of ticked rows, while LlevarCount holds every row
        // that can be carried. With nothing to carry, the label shows no number.
        LlevarText = LlevarCount == 0 ? "Llevar a FENRINO" : $"Llevar a FENRINO ({selected})";
        OnPropertyChanged(nameof(AllSelected));
    }

    /// <summary>
    /// Al volver de «Llevar a FENRINO»: si presentó algo compara el mes completo
    /// otra vez (las filas que estaban «por llevar» ya cerraron); si no, no hace
    /// nada. El detalle de lo guardado lo muestra la pantalla emergente.
    /// </summary>
    public async Task AfterLlevarAsync(IgvAgentLlevarViewModel llevar)
    {
        // When the pop-out saved nothing, the grid and the user's ticks are left as they are.
        if (!llevar.Wrote)
        {
            return;
        }

        // Si hay una carga en curso, se espera a que termine.
        while (_loading)
        {
            await Task.Delay(100);
        }

        await LoadAsync();
    }

    private List<IgvAgentRow> SinMarcar => _allRows.Where(r => r.AgenteSinMarcar).ToList();

    /// <summary>
    /// Lee la ficha fiscal de Clientes y Proveedores: sin ella no se puede saber qué
    /// figura marcar en cada comprobante ni para cuáles falta.
    /// </summary>
    private async Task LoadProfilesAsync(System.IServiceProvider services)
    {
        try
        {
            // GetService is used instead of GetRequiredService, so a missing service only leaves
            // the agent column unknown; the load does not fail.
            var service = services.GetService<IPartyProfileService>();
            if (service == null)
            {
                _profiles = null;
                return;
            }

            var profiles = await service.ListProfilesAsync();
            // RUC keys are trimmed and compared case-insensitively, which matches the lookup in
            // ApplyAgentFlags and the grouping in MarcarAgentes. Blank codes are skipped, and a
            // later profile with the same code replaces an earlier one.
            var map = new Dictionary<string, Solvedex.Application.Parties.PartyTaxProfileDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var profile in profiles)
            {
                var key = profile.PartyCode.Trim();
                if (key.Length > 0)
                {
                    map[key] = profile;
                }
            }

            _profiles = map;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Retenciones/Percepciones: no se pudieron leer las fichas de Clientes y Proveedores");
            _profiles = null;
        }
    }

    /// <summary>
    /// Cruza cada RUC con lo que NUESTRA ficha dice de él: ¿figura como agente de
    /// retención o de percepción? Sin ficha cargada, no se sabe.
    /// </summary>
    private void ApplyAgentFlags()
    {
        foreach (var row in _allRows)
        {
            // Null means "unknown": the row does not take the agent mark, or the profiles could
            // not be read. It is not the same as false, which means a profile was found without
            // that flag, or no profile was found at all.
            row.FiguraComoAgente = row.AplicaMarcaAgente && _profiles != null
                ? _profiles.TryGetValue(row.Ruc.Trim(), out var profile)
                    && (row.IsRetencion ? profile.IsRetentionAgent : profile.IsPerceptionAgent)
                : null;
        }

        // This counts distinct RUC and kind pairs. A RUC that both withheld and collected counts
        // twice, for example 2, but MarcarAgentes saves it once, so the number saved can be lower
        // than this count.
        MarcarAgentesCount = SinMarcar.Select(r => (Ruc: r.Ruc.Trim(), r.Kind)).Distinct().Count();
        MarcarAgentesText = MarcarAgentesCount == 1 ? "Marcar 1 como agente" : $"Marcar {MarcarAgentesCount} como agentes";
    }

    /// <summary>
    /// Marca como agente de retención/percepción a los RUC que le retuvieron o
    /// percibieron en el mes y todavía no están marcados en nuestra ficha. Solo
    /// ESO: lo demás de la ficha (monto mínimo, designación SUNAT, estado, etc.) se
    /// conserva tal cual. Lo que no se pueda marcar se cuenta en el mensaje.
    /// </summary>
    [RelayCommand]
    private async Task MarcarAgentesAsync()
    {
        var sinMarcar = SinMarcar;
        // The button can be pressed again during the awaits, and _marking stops a second run.
        // IsBusy stops a run during a load, which would replace _allRows while this one is still
        // using it.
        if (sinMarcar.Count == 0 || _marking || IsBusy)
        {
            return;
        }

        _marking = true;
        var marcados = 0;
        var fallidos = 0;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetService<IPartyProfileService>();
            if (service == null)
            {
                StatusMessage = "No se pudo abrir Clientes y Proveedores para marcar a los agentes.";
                StatusIsError = true;
                return;
            }

            // Each saved profile is written into this map, so ApplyAgentFlags in the finally block
            // sees the new flags without reloading profiles. If the profiles had failed to load,
            // the map is created here and then holds only the RUCs saved now.
            _profiles ??= new Dictionary<string, Solvedex.Application.Parties.PartyTaxProfileDto>(StringComparer.OrdinalIgnoreCase);

            foreach (var group in sinMarcar.GroupBy(r => r.Ruc.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                // The try sits inside the loop so that one failing RUC is counted in fallidos and
                // the remaining RUCs are still saved.
                try
                {
                    var existing = await service.GetProfileAsync(group.Key);
                    var name = group.Select(r => r.Row.RazonSocial.Trim()).FirstOrDefault(n => n.Length > 0);

                    // Se vuelca TODA la ficha existente y solo cambia la figura: no se
                    // pisa detracción, monto mínimo, designación SUNAT, estado ni status.
                    var request = new Solvedex.Application.Parties.SavePartyTaxProfileRequest
                    {
                        PartyCode = group.Key,
                        PartyName = existing?.PartyName ?? name,
                        IsDetraccionSubject = existing?.IsDetraccionSubject ?? false,
                        DetraccionCode = existing?.DetraccionCode,
                        DetraccionPercent = existing?.DetraccionPercent,
                        DetraccionAccountNumber = existing?.DetraccionAccountNumber,
                        IsRetentionAgent = existing?.IsRetentionAgent == true || group.Any(r => r.IsRetencion),
                        IsPerceptionAgent = existing?.IsPerceptionAgent == true || group.Any(r => !r.IsRetencion),
                        SunatState = existing?.SunatState,
                        SunatCondition = existing?.SunatCondition,
                        Notes = existing?.Notes,
                    };

                    _profiles[group.Key] = await service.SaveProfileAsync(request);
                    marcados++;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Retenciones/Percepciones: no se pudo marcar como agente al RUC {Ruc}", group.Key);
                    fallidos++;
                }
            }

            StatusMessage = fallidos == 0 ? $"Listo: {marcados} RUC marcado(s) como agente en Clientes y Proveedores."
                : $"Se marcaron {marcados} RUC como agente; {fallidos} no se pudieron marcar (revisa su ficha en Clientes y Proveedores).";
            StatusIsError = fallidos > 0;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Retenciones/Percepciones: error al marcar agentes");
            StatusMessage = $"No se pudo marcar a los agentes: {ex.Message}";
            StatusIsError = true;
        }
        finally
        {
            _marking = false;
            // Marcada la figura en la ficha, la grilla la toma como viene dada de
            // SUNAT: la celda y el botón dejan de ofrecerlo.
            ApplyAgentFlags();
            ApplyFilter();
        }
    }

    // --------------------------------------------------------------- load/filter

    [RelayCommand]
    private void SelectChip(IgvAgentChip? chip)
    {
        if (chip == null)
        {
            return;
        }

        if (SelectedChip == chip)
        {
            chip.IsSelected = true;
            return;
        }

        SelectedChip = chip;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (SelectedMonth == null)
        {
            return;
        }

        // A load already in flight absorbs any further requests into a single extra pass, run at
        // the end of this call. Without it, two overlapping loads could interleave their SetRows
        // calls.
        if (_loading)
        {
            _reloadPending = true;
            return;
        }

        _loading = true;
        IsBusy = true;
        var period = PerTributario;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatIgvAgentesService>();

            var retenciones = await service.CompareAsync(IgvAgentKind.Retencion, period);
            var percepciones = await service.CompareAsync(IgvAgentKind.Percepcion, period);
            var saldoRet = await service.GetSaldoAnteriorAsync(IgvAgentKind.Retencion, period);
            var saldoPer = await service.GetSaldoAnteriorAsync(IgvAgentKind.Percepcion, period);

            // La ficha fiscal dice quién figura ya como agente.
            await LoadProfilesAsync(scope.ServiceProvider);

            // The month may have changed while the service calls were awaited; rows for an older
            // period are dropped here so the grid never shows another month under the current
            // title.
            if (period == PerTributario)
            {
                SetRows(retenciones, percepciones, saldoRet, saldoPer);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Retenciones/Percepciones: error al cargar {Periodo}", period);
            StatusMessage = $"No se pudo cargar: {ex.Message}";
            StatusIsError = true;
        }
        finally
        {
            IsBusy = false;
            _loading = false;
        }

        // This runs after the finally block has cleared _loading, so the repeated call is not
        // swallowed by the guard above. Only one extra pass runs, however many requests arrived
        // meanwhile.
        if (_reloadPending)
        {
            _reloadPending = false;
            await LoadAsync();
        }
    }

    private void SetRows(
        IgvAgentComparisonResult retenciones,
        IgvAgentComparisonResult percepciones,
        decimal? saldoRet,
        decimal? saldoPer)
    {
        // Problems come first (missing, then a different amount, then only in FENRINO), then
        // reversed items, then matches. Within each group rows go by date, and rows with no date
        // go last.
        _allRows = retenciones.Rows.Select(r => new IgvAgentRow(IgvAgentKind.Retencion, r))
            .Concat(percepciones.Rows.Select(r => new IgvAgentRow(IgvAgentKind.Percepcion, r)))
            .OrderBy(r => r.Status switch
            {
                IgvAgentMatchStatus.MissingInFenrino => 0,
                IgvAgentMatchStatus.AmountMismatch => 1,
                IgvAgentMatchStatus.OnlyInFenrino => 2,
                IgvAgentMatchStatus.Reversada => 3,
                IgvAgentMatchStatus.Reversion => 4,
                _ => 5
            })
            .ThenBy(r => r.Row.Fecha ?? DateTime.MaxValue)
            .ToList();

        // Lo recibido del mes: con SUNAT, lo que figura como recibido y no está
        // revertido; sin SUNAT, los cargos de FENRINO.
        decimal Recibido(IgvAgentKind kind, bool hasSunat)
        {
            bool Cuenta(IgvAgentRow r)
            {
                if (r.Kind != kind)
                {
                    return false;
                }

                return hasSunat
                    ? r.Row.Origen == "Recibido" && r.Status != IgvAgentMatchStatus.Reversada
                    : r.Row.Origen == "Cargo";
            }

            // With SUNAT data, for example, Recibido rows of 100 and 50 plus a reversed row of 30
            // give 150. Without SUNAT data, the FENRINO Cargo amounts are summed instead. A
            // missing amount counts as 0.
            return _allRows.Where(Cuenta).Sum(r => (hasSunat ? r.Row.MontoSunat : r.Row.MontoFenrino) ?? 0);
        }

        // Al refrescar la misma grilla (la descarga arma filas NUEVAS) se conserva
        // lo que el usuario desmarcó; si cambió el mes, se llevan todos.
        foreach (var r in _allRows)
        {
            // Every row starts ticked unless its period and selection key were unticked earlier.
            // SetRows always builds new row objects, so the handler is attached to each one here.
            r.IsSelected = !_unselected.Contains(PerTributario + "|" + r.SelectionKey);
            r.PropertyChanged += Row_PropertyChanged;
        }

        HasSunat = retenciones.HasSunat || percepciones.HasSunat;
        HasRows = _allRows.Count > 0;

        foreach (var chip in Chips)
        {
            chip.Count = _allRows.Count(chip.Matches);
        }

        RefreshSelection();

        ApplyAgentFlags();

        var recRet = Recibido(IgvAgentKind.Retencion, retenciones.HasSunat);
        var recPer = Recibido(IgvAgentKind.Percepcion, percepciones.HasSunat);
        RetencionesText = Soles(recRet);
        PercepcionesText = Soles(recPer);

        // A negative balance in either account counts as 0. For example, 40114 at -50 and 40113 at
        // 120 give 120. When both balances are null, "—" is shown instead of S/ 0.00.
        decimal? sumaSaldos = saldoRet.HasValue || saldoPer.HasValue
            ? Math.Max(0, saldoRet ?? 0) + Math.Max(0, saldoPer ?? 0)
            : null;
        SaldoAnteriorText = sumaSaldos.HasValue ? Soles(sumaSaldos.Value) : "—";
        // The detail line shows the raw balances, negatives included, so it can differ from the
        // clamped total above.
        SaldoDetalleText = sumaSaldos.HasValue
            ? $"40114: {Soles(saldoRet ?? 0)} · 40113: {Soles(saldoPer ?? 0)}"
            : string.Empty;

        // Lo recibido del mes más lo que venía de antes.
        AAplicarText = Soles(recRet + recPer + (sumaSaldos ?? 0));

        FuenteText = HasSunat
            ? "Del mes según SUNAT (sin revertidos); saldo anterior según FENRINO (cuentas 40114 y 40113)."
            : "Aún no se bajó SUNAT: del mes según los cargos de FENRINO (cuentas 40114 y 40113).";

        EmptyTitle = HasSunat
            ? $"Sin retenciones ni percepciones en {PeriodDisplay}"
            : $"Sin retenciones ni percepciones en FENRINO en {PeriodDisplay}";
        EmptyHint = HasSunat
            ? "SUNAT no tiene comprobantes electrónicos de ese mes y FENRINO no tiene líneas en las cuentas 40114 ni 40113."
            : "Pulsa «Bajar de SUNAT» para traer los comprobantes del mes y compararlos con FENRINO.";

        var errors = new[] { retenciones, percepciones }.Where(r => !r.Succeeded).Select(r => r.Message).Distinct().ToList();
        StatusMessage = string.Join(" ", errors);
        StatusIsError = errors.Count > 0;

        UpdateNextStep();
        ApplyFilter();
    }

    /// <summary>
    /// InvariantCulture formats 1234.5 as "S/ 1,234.50" whatever culture the machine uses.
    /// </summary>
    private static string Soles(decimal value) =>
        "S/ " + value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Indicación del siguiente paso: el contador no tiene que interpretar nada.
    /// Prioridad: llevar a FENRINO lo que SUNAT recibió; después corregir los que
    /// traen otro importe.
    /// </summary>
    private void UpdateNextStep()
    {
        _nextStepAction = null;
        NextStepActionText = string.Empty;
        NextStepIsDone = false;
        NextStepIsUrgent = false;

        // Only received documents drive the urgent step. A missing document the company issued
        // itself does not reduce the balance to apply.
        var faltan = _allRows.Where(r => r.Status == IgvAgentMatchStatus.MissingInFenrino && r.Recibida).ToList();
        var distintos = _allRows.Count(r => r.Status == IgvAgentMatchStatus.AmountMismatch);
        var revertidosEnFenrino = _allRows.Count(r => r.Status == IgvAgentMatchStatus.Reversada && (r.Row.MontoFenrino ?? 0) > 0);

        if (!HasSunat)
        {
            NextStepText = "Baja de SUNAT los comprobantes del mes para saber si FENRINO tiene todas las retenciones y percepciones que te hicieron.";
            NextStepActionText = "Bajar de SUNAT";
            _nextStepAction = DownloadAsync;
        }
        else if (faltan.Count > 0)
        {
            // The amount shown is the sum of Importe over the received missing rows only.
            var montoFaltante = faltan.Sum(r => r.Importe);
            var niveles = faltan.All(r => r.IsRetencion) ? "de retención" : faltan.All(r => !r.IsRetencion) ? "de percepción" : "de retención o percepción";
            NextStepText = $"{faltan.Count} comprobante(s) {niveles} de SUNAT no están en FENRINO ({Soles(montoFaltante)}). "
                         + "Llévalos para que las cuentas 40114 / 40113 cuadren y no pierdas ese saldo en la declaración.";
            NextStepIsUrgent = true;
            NextStepActionText = $"Llevar los {faltan.Count} a FENRINO";
            _nextStepAction = LlevarAsync;
        }
        else if (distintos > 0)
        {
            NextStepText = $"{distintos} comprobante(s) tienen otro importe en FENRINO: corrígelos para que el saldo a aplicar sea el de SUNAT.";
            NextStepActionText = $"Ver los {distintos}";
            _nextStepAction = () =>
            {
                // The index depends on the order of Chips in the constructor: 2 is «Con
                // diferencia». Reordering that list changes what this button opens.
                SelectedChip = Chips[2];
                return Task.CompletedTask;
            };
        }
        else if (revertidosEnFenrino > 0)
        {
            NextStepText = $"{revertidosEnFenrino} comprobante(s) están revertidos en SUNAT y siguen en FENRINO: no dan crédito, quítalos.";
            NextStepActionText = "Ver cuáles";
            _nextStepAction = () =>
            {
                // Index 6 is «Revertidos» in the constructor's list.
                SelectedChip = Chips[6];
                return Task.CompletedTask;
            };
        }
        else
        {
            NextStepText = _allRows.Count == 0
                ? string.Empty
                : "Todo cuadra con SUNAT. En la declaración, resta «A aplicar» del IGV del mes que da «Revisar el cierre» del SIRE.";
            NextStepIsDone = _allRows.Count > 0;
        }
    }

    [RelayCommand]
    private async Task DoNextStepAsync()
    {
        if (_nextStepAction != null)
        {
            await _nextStepAction();
        }
    }

    /// <summary>
    /// Descarga de SUNAT los comprobantes del mes tributario con la sesión SOL,
    /// guarda las respuestas y vuelve a comparar con FENRINO.
    /// </summary>
    [RelayCommand]
    private async Task DownloadAsync()
    {
        if (RequestSolFetchAsync == null || IsBusy)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var (ruc, user, password) = await scope.ServiceProvider
                .GetRequiredService<ISunatSireService>().GetSolLoginPrefillAsync();

            // A RUC must be exactly 11 characters and the SOL user must not be empty. The password
            // is not checked here.
            if (ruc.Length != 11 || user.Length == 0)
            {
                StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            var requests = SunatAgentRequests.ForPeriod(PerTributario, DateTime.Today);
            var responses = await RequestSolFetchAsync(ruc, user, password, requests);
            // Null or an empty result means the browser step returned nothing, so nothing is saved
            // and no reload runs.
            if (responses == null || responses.Count == 0)
            {
                StatusMessage = "Descarga cancelada: no se consultó nada en SUNAT.";
                StatusIsError = true;
                return;
            }

            var service = scope.ServiceProvider.GetRequiredService<ISunatIgvAgentesService>();
            var saved = await service.SaveSunatResponsesAsync(PerTributario, responses);

            // The new responses have to be read by a load that starts after they were saved.
            // Waiting here stops LoadAsync from just setting _reloadPending and returning before
            // the saved message is written.
            while (_loading)
            {
                await Task.Delay(100);
            }

            await LoadAsync();
            // The message from the save goes in front of whatever the reload left, such as
            // comparison errors, so both are shown together.
            StatusMessage = $"{saved.Message} {StatusMessage}".Trim();
            StatusIsError = !saved.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Retenciones/Percepciones: error al descargar de SUNAT");
            StatusMessage = $"No se pudo bajar de SUNAT: {ex.Message}";
            StatusIsError = true;
        }
    }

    /// <summary>Respaldo: abre el navegador para registrar lo que se descargue a mano.</summary>
    [RelayCommand]
    private async Task RegisterSolAsync()
    {
        if (RequestSolCaptureAsync == null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sunatService = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var service = scope.ServiceProvider.GetRequiredService<ISunatIgvAgentesService>();

            var (ruc, user, password) = await sunatService.GetSolLoginPrefillAsync();
            if (ruc.Length != 11 || user.Length == 0)
            {
                StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            string folder = await service.CreateCaptureFolderAsync();
            int captured = await RequestSolCaptureAsync(ruc, user, password, folder);

            StatusMessage = captured > 0
                ? $"Se guardaron {captured} respuestas de SUNAT en la carpeta de registro."
                : "No se guardó ninguna respuesta de SUNAT (¿se cerró la ventana antes de consultar?).";
            StatusIsError = captured == 0;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Retenciones/Percepciones: error en el registro de SOL");
            StatusMessage = $"No se pudo abrir SOL: {ex.Message}";
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        try
        {
            var baseFolder = await UseServiceAsync(s => s.GetBaseFolderAsync());
            Process.Start(new ProcessStartInfo(baseFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = $"No se pudo abrir la carpeta: {ex.Message}";
            StatusIsError = true;
        }
    }

    /// <summary>
    /// Confirma antes de sobrescribir un archivo. Recibe el nombre que está por
    /// reemplazarse; si devuelve false, se salta ese archivo y se sigue con el próximo.
    /// </summary>
    public Func<string, bool>? ConfirmOverwrite { get; set; }

    public string SuggestedExportFileName => $"RetencionesPercepciones_{PerTributario}.xlsx";

    /// <summary>
    /// Lo que muestra la grilla (filtro y búsqueda): las retenciones (20) y las
    /// percepciones (40) no se mezclan, cada una tiene sus propias columnas.
    /// Se exporta la base del nombre elegido y se agrega el nombre del tipo, en la
    /// misma carpeta.
    /// </summary>
    public async Task ExportAsync(string filePath)
    {
        try
        {
            var folder = Path.GetDirectoryName(filePath) ?? string.Empty;
            var name = Path.GetFileNameWithoutExtension(filePath);
            var written = new List<string>();

            foreach (var kind in new[] { IgvAgentKind.Retencion, IgvAgentKind.Percepcion })
            {
                // The export follows the current chip and search filter, and only writes one file
                // for each kind that has visible rows.
                var rows = DisplayedRows.Where(r => r.Kind == kind).Select(r => r.Row).ToList();
                if (rows.Count == 0)
                {
                    continue;
                }

                var path = Path.Combine(folder, $"{name}_{kind.DisplayName()}.xlsx");
                // When ConfirmOverwrite is not set, an existing file is overwritten without
                // asking. When it returns false, that kind is skipped, and if no file gets written
                // the message says there were no rows.
                if (File.Exists(path) && ConfirmOverwrite != null && !ConfirmOverwrite(Path.GetFileName(path)))
                {
                    continue;
                }

                await UseServiceAsync(async s =>
                {
                    await s.ExportAsync(kind, PerTributario, rows, path);
                    return true;
                });
                written.Add(path);
            }

            StatusMessage = written.Count == 0
                ? "No hay filas para exportar."
                : "Excel guardado: " + string.Join(", ", written.Select(Path.GetFileName));
            StatusIsError = written.Count == 0;

            if (written.Count > 0)
            {
                // Only the first file written is opened.
                Process.Start(new ProcessStartInfo(written[0]) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Retenciones/Percepciones: error al exportar");
            StatusMessage = $"No se pudo exportar: {ex.Message}";
            StatusIsError = true;
        }
    }

    private void ApplyFilter()
    {
        var term = SearchText.Trim();
        // The chip filter is applied before the search. The search compares several text columns,
        // ignoring case.
        var query = _allRows.Where(SelectedChip!.Matches);
        if (term.Length > 0)
        {
            query = query.Where(r =>
                r.Comprobante.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.Ruc.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.Agente.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.Row.Glosa.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.Voucher.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        DisplayedRows.Clear();
        foreach (var row in query)
        {
            DisplayedRows.Add(row);
        }

        // The header checkbox is worked out from the visible rows that can be carried, so it has
        // to be refreshed after every filter change.
        OnPropertyChanged(nameof(AllSelected));
    }

    private async Task<T> UseServiceAsync<T>(Func<ISunatIgvAgentesService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ISunatIgvAgentesService>();
        return await action(service);
    }
}
