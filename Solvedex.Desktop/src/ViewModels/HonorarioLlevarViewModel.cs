using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Parties;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Sunat;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// «Llevar a FENRINO» para recibos por honorarios (cuarta categoría): cada recibo recibido se arma
/// solo —gasto al Debe por el bruto, retención de 4.ª al libro de honorarios y cuentas por
/// pagar al Haber por el neto, con número (RH) y RUC del prestador—, como aprendí de tus propios
/// asientos en FENRINO. A diferencia de las compras no se le pide al contador el gasto por
/// recibo: casi todo va a la misma cuenta (honorarios), así que se pone de una vez para todos.
/// </summary>
public partial class HonorarioLlevarViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private HonorarioLlevarDefaults _defaults = new();
    private Dictionary<string, List<PartyAccountingAccountDto>> _partyAccounts = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, HonorarioDatos> _datos = new(StringComparer.OrdinalIgnoreCase);

    public HonorarioLlevarViewModel(IServiceScopeFactory scopeFactory, string perTributario, string periodDisplay,
        IReadOnlyList<HonorarioComparisonRow> faltantes)
    {
        _scopeFactory = scopeFactory;
        PerTributario = perTributario;
        Title = $"Llevar a FENRINO · recibos por honorarios de {periodDisplay}";
        // Each row refreshes itself and the summary when edited, so its ready state is always
        // current.
        foreach (var row in faltantes)
        {
            Items.Add(new HonorarioLlevarItem(row)
            {
                Changed = i =>
                {
                    Refresh(i);
                    UpdateSummary();
                }
            });
        }
    }

    public string PerTributario { get; }
    public string Title { get; }
    public bool IsIdle => !IsBusy;

    public ObservableCollection<HonorarioLlevarItem> Items { get; } = new();

    /// <summary>Orígenes del catálogo vigente (hoy «H», Operación de Honorarios).</summary>
    public ObservableCollection<string> Origenes { get; } = new();

    public IReadOnlyList<CatalogOption> ChartOptions { get; private set; } = Array.Empty<CatalogOption>();
    public IReadOnlyList<CatalogOption> CostCenterOptions { get; private set; } = Array.Empty<CatalogOption>();

    /// <summary>Códigos válidos en FENRINO — los del perfil de SireCompra, traídos al conectar.</summary>
    private FenrinoAppDefaults? _fenrinoDefaults;

    public bool Wrote { get; private set; }

    public bool BancosHabilitado { get; private set; }

    /// <summary>«Llevar a FENRINO» del panel de Bancos: la fila que se venía vinculando a mano se
    /// propone de una vez como pago del recibo.</summary>
    public Guid? PreselectedTransactionId { get; init; }

    /// <summary>Aunque el envío directo esté activo, el asiento del pago vinculado no se manda solo
    /// a FENRINO.</summary>
    public bool SkipDirectSend { get; init; }

    /// <summary>Solo registra los recibos: no busca ni vincula sus pagos en Bancos.</summary>
    public bool RegisterOnly { get; init; }

    /// <summary>Lo que impide grabar los recibos de una vez; nulo si todos están listos.</summary>
    public string? DirectWriteProblem()
    {
        if (Items.Count == 0) return "No hay recibos.";
        if (string.IsNullOrWhiteSpace(Origen)) return "Falta el origen de honorarios.";
        foreach (var item in Items)
        {
            string? reason = null;
            // The first row that blocks stops the check, so only one problem is reported at a
            // time.
            if (item.WrittenVou.Length > 0) reason = "ya se grabó";
            else if (!item.Llevar) reason = "no está marcado para llevar";
            else if (!item.Listo) reason = item.Estado.Length > 0 ? item.Estado : "le falta un dato";
            if (reason is not null) return $"{item.Recibo} ({item.Prestador.Trim()}): {reason}.";
        }
        return null;
    }

    public string DirectSummary => string.Join(Environment.NewLine, Items.Select(item =>
    {
        var gasto = (item.CuentaGasto.Trim() + " " + Nombre(item.CuentaGasto)).Trim();
        var cc = item.CentroCosto.Trim().Length > 0 ? $" · C. costo {item.CentroCosto.Trim()}" : string.Empty;
        return $"•  RH {item.Recibo} · {item.Prestador.Trim()} · " +
               $"{HonorarioVoucherBuilder.Resumen(item.Bruto, item.Retencion)}{Environment.NewLine}" +
               $"     Gasto {gasto}{cc} · retención {CuentaRetencion} · por pagar {CuentaPorPagar}";
    }));

    // ── Diálogo ────────────────────────────────────────────────────────────

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty]
    private double progressValue;

    /// <summary>
    /// A progress report without a percent switches the bar to indeterminate and resets the value
    /// to 0.
    /// </summary>
    private void OnWriteProgress(FenrinoWriteProgress p)
    {
        ProgressMessage = p.Message;
        ProgressIndeterminate = p.Percent is null;
        ProgressValue = p.Percent ?? 0;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ProgressMessage = "Leyendo de FENRINO las cuentas de honorarios, los orígenes y el plan de cuentas…";
        try
        {
            using var scope = _scopeFactory.CreateScope();

            // The defaults must come first: the chart, the rate lookups and the proposed accounts
            // all read _defaults.
            _defaults = await scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>()
                .GetLlevarDefaultsAsync(PerTributario);
            await LoadSunatRatesAsync(scope);
            ChartOptions = _defaults.Plan
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new CatalogOption(kv.Key, kv.Value))
                .ToList();
            OnPropertyChanged(nameof(ChartOptions));

            // Los centros de costo y los códigos válidos de FENRINO, para contrastar lo que
            // escoge el contador antes de armar el asiento.
            try
            {
                _fenrinoDefaults = await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
                    .GetFenrinoDefaultsAsync(SireBook.Libro080, PerTributario);
                CostCenterOptions = _fenrinoDefaults.CentrosCosto
                    .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => new CatalogOption(kv.Key, kv.Value))
                    .ToList();
                OnPropertyChanged(nameof(CostCenterOptions));
            }
            catch (Exception ex) { Log.Warning(ex, "Honorarios: no se pudieron leer los centros de costo de FENRINO"); }

            var origenes = await scope.ServiceProvider.GetRequiredService<IBankingService>()
                .ListFenrinoOrigenesAsync();
            Origenes.Clear();
            foreach (var origen in origenes.Where(o => o.IsActive).OrderBy(o => o.Code))
                Origenes.Add(origen.Code);

            // La ficha de cada prestador manda: la cuenta y el centro de costo que guardaste una
            // vez no tienen por qué volverse a escoger. La misma cuenta se propone en la caja del
            // prestador y en el pago que la liquida en Bancos.
            try
            {
                var partyAccounts = await scope.ServiceProvider.GetRequiredService<IPartyProfileService>()
                    .ListAccountsAsync(CancellationToken.None);
                _partyAccounts = partyAccounts.GroupBy(a => a.PartyCode.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) { Log.Warning(ex, "Honorarios: no se pudieron leer las cuentas de Clientes y Proveedores"); }

            // Lo que el contador ya escogió por recibo (la cuenta de gasto, el centro de costo):
            // no se le vuelve a pedir aunque no haya puesto nada en el común.
            _datos = await HonorarioDatosStore.LoadAsync(_scopeFactory);

            // Usage per provider in FENRINO for origin "H", the second source of the proposed
            // account.
            var plan = await Solvedex.Desktop.Services.FenrinoCuentasSync.GetAsync(_scopeFactory, "H");
            // The saved origin is used only when it is among the active ones; otherwise the first
            // active one is taken, or null if there is none.
            Origen = _defaults.Origen.Length > 0 && Origenes.Contains(_defaults.Origen)
                ? _defaults.Origen : Origenes.FirstOrDefault();
            CuentaRetencion = _defaults.CuentaRetencion;
            CuentaPorPagar = _defaults.CuentaPorPagar;
            FormaTexto = _defaults.Muestras > 0
                ? $"Como tus {_defaults.Muestras} asientos de honorarios en FENRINO: " +
                  $"gasto al Debe, {CuentaRetencion} (libro H) y {CuentaPorPagar} al Haber."
                : "FENRINO aún no tiene asientos de honorarios: revisa las cuentas propuestas del plan antes de grabar.";

            foreach (var item in Items)
            {
                var ruc = item.Ruc.Trim();
                // La ficha del prestador, con su cuenta y su centro de costo, es la regla: no hay
                // nada que escoger recibo por recibo. Solo si no está se sigue la costumbre:
                // la que FENRINO ya usa con él, o la común de honorarios.
                var ficha = _partyAccounts.TryGetValue(ruc, out var cuentas)
                    ? PartyProfileTexts.Pick(cuentas, PartyAccountUsage.Expense, "PEN") : null;
                if (ficha is not null)
                {
                    item.CuentaFicha = ficha.AccountCode.Trim();
                    item.CuentaFichaId = ficha.Id;
                    item.CuentaGasto = ficha.AccountCode.Trim();
                    item.CentroCosto = ficha.CostCenter?.Trim() ?? string.Empty;
                }
                else if (plan.TryGetValue(ruc, out var usado) && usado.Cuenta.Length > 0)
                {
                    item.CuentaGasto = usado.Cuenta;
                    item.CentroCosto = usado.CentroCosto;
                    item.CuentaNota = $"La más usada en FENRINO ({usado.Veces} de {usado.Comprobantes} recibos)";
                }
                else if (_defaults.GastoByRut.TryGetValue(ruc, out var ultima))
                {
                    item.CuentaGasto = ultima;
                    item.CentroCosto = _defaults.CentroCostoByRut.TryGetValue(ruc, out var cc) ? cc : string.Empty;
                }
                else
                {
                    item.CuentaGasto = _defaults.CuentaGasto;
                }

                // Lo guardado a mano manda sobre lo propuesto: si el contador cambió la cuenta
                // o el centro de costo de este recibo, no se le vuelve a proponer otra cosa.
                if (_datos.TryGetValue(item.Source.ExclusionKey, out var guardado))
                {
                    if (!string.IsNullOrWhiteSpace(guardado.Cuenta)) item.CuentaGasto = guardado.Cuenta.Trim();
                    // A saved empty cost centre is kept on purpose: null means not saved, while
                    // empty clears the proposal.
                    if (guardado.CentroCosto is not null) item.CentroCosto = guardado.CentroCosto;
                    if (guardado.Presupuesto is not null) item.Presupuesto = guardado.Presupuesto;
                }

                // The SUNAT concept is cut to 60 characters, for example a 75-character concept
                // keeps its first 60. Without a concept the provider's last gloss is used, then
                // "Honorarios" plus the name.
                var glosa = item.Source.Concepto.Trim();
                item.Glosa = glosa.Length > 0
                    ? glosa.Length > HonorarioLlevarItem.GlosaMax ? glosa[..HonorarioLlevarItem.GlosaMax].TrimEnd() : glosa
                    : _defaults.GlosaByRut.TryGetValue(ruc, out var la) && la.Length > 0
                        ? la
                        : $"Honorarios {item.Prestador}".Trim();
                Refresh(item);
            }

            BancosHabilitado = Solvedex.Desktop.Services.LicenseModules.BancosVinculaciones(scope.ServiceProvider);
            OnPropertyChanged(nameof(BancosHabilitado));

            // Payment candidates are loaded only with the Bancos module licensed and when the
            // dialog is not register-only.
            if (BancosHabilitado && !RegisterOnly)
                await LoadPaymentCandidatesAsync(scope);

            UpdateSummary();
            StatusMessage = string.Empty;
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: error al preparar «Llevar a FENRINO»");
            StatusMessage = "No se pudo preparar: " + ex.Message;
            StatusIsError = true;
        }
        finally { ProgressMessage = string.Empty; IsBusy = false; }
    }

    // ── Cuentas y forma del asiento ─────────────────────────────────────────

    /// <summary>«Todos con esta cuenta»: la de honorarios casi siempre sirve para todos los recibos
    /// y el contador no tiene por qué escogerla uno por uno. Se pone en todos los recibos marcados,
    /// con el centro de costo si se indica.</summary>
    public void ApplyToMarked(string cuenta, string? centroCosto)
    {
        // An empty account does nothing. A null cost centre leaves each row's own; an empty string
        // clears them.
        var value = cuenta.Trim();
        if (value.Length == 0) return;
        foreach (var item in Items.Where(i => i.Llevar))
        {
            item.CuentaGasto = value;
            if (centroCosto is not null) item.CentroCosto = centroCosto.Trim();
        }
        StatusMessage = $"Cuenta {value} puesta en {Items.Count(i => i.Llevar)} recibo(s).";
        StatusIsError = false;
    }

    private string Nombre(string cuenta)
        => _defaults.Plan.TryGetValue(cuenta.Trim(), out var nombre) ? nombre : string.Empty;

    private (FenrinoVoucherToWrite? Voucher, string? Problem) BuildOne(HonorarioLlevarItem item)
    {
        // Los códigos que escoge el contador se contrastan con la base ANTES de armar el voucher:
        // una cuenta de 6 dígitos (45021005) exige el dígito verificador y, si se equivoca uno,
        // Grabar Voucher lo rechaza sin dar otra pista y con el resto de la cola varada. Se le
        // dice ahora, con su texto, y se le deja el campo para corregirlo.
        if (_fenrinoDefaults is not null)
        {
            var gastoMalo = SireCompraVoucherBuilder.DestinoProblems(
                [(item.CuentaGasto, item.CentroCosto)], _fenrinoDefaults).FirstOrDefault();
            if (gastoMalo is not null)
                return (null, char.ToUpperInvariant(gastoMalo[0]) + gastoMalo[1..]);
        }

        // Any type containing NC, N/C or CRÉDITO/CREDITO counts as a credit note, so a plain
        // substring match could also catch other type texts that contain those letters.
        var tipo = item.Source.Tipo.ToUpperInvariant();
        var esNota = tipo.Contains("NC") || tipo.Contains("N/C")
                     || tipo.Contains("CRÉDITO") || tipo.Contains("CREDITO");

        if (esNota)
        {
            // Una NC de honorarios resta: el asiento sería al revés, así que no se arma aquí y
            // no se graba con signo equivocado por haberse mezclado con los demás.
            return (null, "Nota de crédito: regístrala en FENRINO");
        }

        // A null origin is passed as empty text so the builder reports it. SellRate goes in as a
        // delegate, so the rate is looked up by date while the voucher is built.
        return HonorarioVoucherBuilder.Build(
            PerTributario, Origen ?? string.Empty, item.Recibo, item.Source.Fecha,
            item.Ruc, item.Prestador, item.Source.MonedaSunat,
            item.Bruto, item.Retencion, item.CuentaGasto, item.CentroCosto,
            CuentaRetencion, CuentaPorPagar, item.Glosa, _defaults.NetoEnTodasLasLineas, _defaults.Plan,
            item.Presupuesto, _defaults.CuentaPorPagarDolares, SellRate);
    }

    /// <summary>
    /// T.C. venta del día: el de FENRINO y, si no lo tiene, el de SUNAT. Nulo si ninguno lo tiene:
    /// la base dólares lo omite y queda pendiente en el voucher, en vez de inventarlo.
    /// </summary>
    private decimal? SellRate(DateTime date)
        => _defaults.SellRate(date) is { } fenrino && fenrino > 0
            ? fenrino
            : (_sunatRates.TryGetValue(date.Date, out var sunat) ? sunat : (decimal?)null);
    // T.C. de SUNAT de los días que FENRINO no tiene.
    private readonly Dictionary<DateTime, decimal> _sunatRates = new();

    private async Task LoadSunatRatesAsync(IServiceScope scope)
    {
        _sunatRates.Clear();
        // Receipts without a date use today. Only dates FENRINO has no positive rate for are asked
        // of SUNAT, one call per distinct date.
        var fechas = Items.Select(i => (i.Source.Fecha ?? DateTime.Today).Date).Distinct()
            .Where(d => _defaults.SellRate(d) is null or <= 0).ToList();
        if (fechas.Count == 0) return;

        var sunat = scope.ServiceProvider.GetService<IDniLookupService>();
        if (sunat is null) return;
        foreach (var dia in fechas)
        {
            try
            {
                var rate = await sunat.GetSunatExchangeRateAsync(dia);
                // Rounded to seven decimals. A failure on one day is logged and that date stays
                // without a rate.
                if (rate.Found) _sunatRates[dia] = Math.Round(rate.Sell!.Value, 7);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Honorarios: no se pudo leer el T.C. de SUNAT del {Fecha:dd/MM/yyyy}", dia);
            }
        }
        if (_sunatRates.Count > 0)
            Log.Information("Honorarios: T.C. de SUNAT para {N} fecha(s) que FENRINO no tiene", _sunatRates.Count);
    }

    public event Action<SireAsientoPreview>? PreviewRequested;
    public event Action<FenrinoVoucherDetailViewModel>? VoucherDetailRequested;

    [RelayCommand]
    private void PreviewEntry(HonorarioLlevarItem? item)
    {
        if (item is null || !item.CanPreview) return;
        var (voucher, problem) = BuildOne(item);
        if (voucher is null || voucher.Lines.Count == 0)
        {
            StatusMessage = $"No se puede armar el asiento de {item.Recibo}: {problem ?? "faltan datos"}.";
            StatusIsError = true;
            return;
        }

        var lines = voucher.Lines.Select(l => new SireAsientoPreviewLine(
            l.Cuenta.Trim(), Nombre(l.Cuenta),
            Importe(l.Debe), Importe(l.Haber),
            l.CentroCosto.Trim(), l.Presupuesto.Trim(),
            l.Doc.Trim(), l.Numero.Trim(), l.Rut.Trim(), l.Moneda.Trim(), string.Empty,
            l.Libro.Trim().Length > 0
                ? $"{l.Libro.Trim()} · neto {l.Netos[0].ToString("N2", CultureInfo.InvariantCulture)} · ret. {l.Netos[2].ToString("N2", CultureInfo.InvariantCulture)}"
                : string.Empty,
            l.Glosa.Trim(), string.Empty)).ToList();
        var debe = voucher.Lines.Sum(l => l.Debe);
        var haber = voucher.Lines.Sum(l => l.Haber);
        // The check is rounded to cents, so differences under half a cent still count as balanced;
        // the difference shown is the unrounded one.
        var cuadra = Math.Round(debe - haber, 2) == 0;
        PreviewRequested?.Invoke(new SireAsientoPreview(
            "Asiento de " + item.Recibo + " · " + item.Prestador,
            $"Vista previa: aún no se graba nada. Origen {voucher.Origen.Trim()}, mes {voucher.Mes.Trim()}, " +
                $"fecha {voucher.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}. FENRINO le pone el número de voucher al grabar.",
            lines, debe.ToString("N2", CultureInfo.InvariantCulture),
            haber.ToString("N2", CultureInfo.InvariantCulture),
            cuadra ? "Cuadra: Debe = Haber" : "No cuadra: diferencia " + (debe - haber).ToString("N2", CultureInfo.InvariantCulture),
            cuadra));
    }

    /// <summary>Abre el asiento ya grabado en FENRINO, para revisarlo.</summary>
    [RelayCommand]
    private void ViewInFenrino(HonorarioLlevarItem? item)
    {
        if (item is null || !item.CanViewInFenrino) return;
        VoucherDetailRequested?.Invoke(new FenrinoVoucherDetailViewModel(
            _scopeFactory, item.WrittenOrigen, item.WrittenVou, item.WrittenMes));
    }

    /// <summary>
    /// Recomputes the note and the ready state by building the voucher, so any account or origin
    /// change shows up straight away in each row's status.
    /// </summary>
    private void Refresh(HonorarioLlevarItem item)
    {
        var cuenta = item.CuentaGasto.Trim();
        var nombre = Nombre(cuenta);
        string origen;
        if (cuenta.Length == 0) origen = string.Empty;
        else if (cuenta == item.CuentaFicha) origen = "de Clientes y Proveedores";
        else if (_defaults.GastoByRut.TryGetValue(item.Ruc.Trim(), out var prev) && prev == cuenta) origen = "la última usada con el prestador";
        else if (cuenta == _defaults.CuentaGasto) origen = "la más usada en honorarios";
        else origen = "elegida";
        item.CuentaNota = cuenta.Length == 0 ? "Escribe la cuenta de gasto"
            : nombre.Length > 0 ? nombre + " · " + origen : "No está en el plan · " + origen;
        var (_, problem) = BuildOne(item);
        item.Listo = problem is null;
        item.Estado = problem ?? "Listo";
    }

    private void RefreshAll()
    {
        foreach (var item in Items)
            Refresh(item);
        UpdateSummary();
    }

    public bool? AllLlevar
    {
        get => RowSelection.State(Items, i => i.Llevar);
        set
        {
            // A null value from the tri-state checkbox marks everything; only an explicit false
            // unmarks.
            var marcar = value != false;
            foreach (var item in Items)
                item.Llevar = marcar;
            UpdateSummary();
        }
    }

    [ObservableProperty] private string cuentaRetencion = string.Empty;
    [ObservableProperty] private string cuentaPorPagar = string.Empty;
    [ObservableProperty] private string? origen;
    [ObservableProperty] private bool saveAsDefault = true;

    /// <summary>
    /// Origin and both shared accounts go into every voucher, so any change revalidates all the
    /// rows.
    /// </summary>
    partial void OnOrigenChanged(string? value) => RefreshAll();
    partial void OnCuentaRetencionChanged(string value) => RefreshAll();
    partial void OnCuentaPorPagarChanged(string value) => RefreshAll();

    /// <summary>Recibos marcados y ya listos: son los que se grabarán.</summary>
    [ObservableProperty] private int readyCount;
    [ObservableProperty] private string progressMessage = string.Empty;
    [ObservableProperty] private bool progressIndeterminate = true;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private string grabarText = "Grabar en FENRINO";
    [ObservableProperty] private string formaTexto = string.Empty;

    private void UpdateSummary()
    {
        OnPropertyChanged(nameof(AllLlevar));
        ReadyCount = Items.Count(i => i.Llevar && i.Listo);
        GrabarText = ReadyCount == 0 ? "Grabar en FENRINO" : $"Grabar {ReadyCount} en FENRINO";
    }

    // ── Grabar ──────────────────────────────────────────────────────────────

    public async Task<FenrinoSendPlan?> PrepareWriteAsync()
    {
        if (IsBusy) return null;

        var ready = Items.Where(i => i.Llevar && i.Listo).ToList();
        if (ready.Count == 0)
        {
            StatusMessage = "No hay recibos listos: revisa la cuenta de gasto de cada uno.";
            StatusIsError = true;
            return null;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();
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

            // The ! is backed by Listo, which Refresh sets only when BuildOne returned no problem.
            // It assumes nothing changed since the last Refresh.
            var vouchers = ready.Select(i => BuildOne(i).Voucher!).ToList();
            var preview = string.Join("\n", ready.Take(8)
                .Select(i => $"• {i.Recibo} {i.Prestador} — {HonorarioVoucherBuilder.Resumen(i.Bruto, i.Retencion)} → {i.CuentaGasto}"));
            var confirm =
                $"Se grabarán {vouchers.Count} recibo(s) por honorarios en FENRINO, origen {Origen}, mes {PerTributario[4..6]}:\n\n" +
                $"{preview}{(ready.Count > 8 ? "\n…" : string.Empty)}\n\n" +
                $"Cada uno: la cuenta de gasto al Debe por el monto bruto, la retención de 4.ª " +
                $"({CuentaRetencion}, libro de honorarios) y {CuentaPorPagar} al Haber por el neto." +
                (SaveAsDefault ? " La cuenta de gasto queda guardada en Clientes y Proveedores de cada prestador." : string.Empty) +
                (preflight.WillBackup ? " Antes se hace una copia de la base de FENRINO." : string.Empty) +
                " Lo que ya esté grabado no se repite. ¿Continuar?";

            // Each distinct RUC is sent once as a party to create, with the first row's name.
            // Identity document type "6" and Tipo 1 are fixed for every provider.
            return new FenrinoSendPlan(new FenrinoWriteRequest
            {
                Description = "Recibos por honorarios " + PerTributario,
                Vouchers = vouchers,
                Parties = ready.Where(i => i.Ruc.Trim().Length > 0)
                    .GroupBy(i => i.Ruc.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => new FenrinoPartyToCreate
                    {
                        Rut = g.Key,
                        RazonSocial = g.First().Prestador,
                        TipoDocIdentidad = "6",
                        Tipo = 1
                    }).ToList(),
                DuplicateRule = FenrinoDuplicateRule.Keep
            }, confirm, preflight.OpenElsewhere);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: error al preparar la grabación");
            StatusMessage = "No se pudo preparar la grabación: " + ex.Message;
            StatusIsError = true;
            return null;
        }
    }

    public async Task WriteAsync(FenrinoSendPlan plan, bool acknowledgedOpenElsewhere)
    {
        IsBusy = true;
        ProgressMessage = "Grabando en FENRINO…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // El usuario de la sesión o, si no hay, el de Windows.
            var company = scope.ServiceProvider.GetRequiredService<ICompanyContext>();
            // Only the session context carries a user name; any other context falls back to the
            // Windows user.
            var username = (company as SessionCompanyContext)?.Username;
            var user = !string.IsNullOrWhiteSpace(username) ? username : Environment.UserName;

            var result = await scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>()
                .WriteAsync(plan.WithAcknowledgement(acknowledgedOpenElsewhere), user, new Progress<FenrinoWriteProgress>(OnWriteProgress));
            // |= keeps Wrote true once anything has been written, even if a later write in the
            // same dialog writes nothing.
            Wrote |= result.Written.Count > 0;

            // Cada recibo grabado queda con su voucher y deja de marcarse para llevar.
            var grabados = new List<HonorarioLlevarItem>();
            // Only rows still marked and ready are matched back, by the voucher key rebuilt from
            // current values. Changing a row while the write runs could change its key and leave
            // it unmatched.
            foreach (var item in Items.Where(i => i.Llevar && i.Listo).ToList())
            {
                var key = BuildOne(item).Voucher?.Key;
                var w = result.Written.FirstOrDefault(w => w.Key == key);
                if (w is not null)
                {
                    item.Estado = $"Grabado: {w.Origen}-{w.Vou:0000} mes {w.Mes}";
                    item.WrittenOrigen = w.Origen.Trim();
                    item.WrittenMes = w.Mes.Trim();
                    item.WrittenVou = w.Vou.ToString(CultureInfo.InvariantCulture);
                    item.Llevar = false;
                    grabados.Add(item);
                }
                else if (key is not null && result.SkippedDuplicates.Contains(key))
                {
                    item.Estado = "Ya estaba en FENRINO";
                    item.Llevar = false;
                }
            }

            // Defaults are saved only for receipts written in this run, after the write, so a
            // failed write never changes the provider records.
            var updated = SaveAsDefault ? await SaveDefaultsAsync(scope, grabados) : 0;

            // Los recibos de los prestadores que pagan con caja chica se registran aquí de una
            // vez, como compra aparte contra Caja.
            var pagosCaja = await WritePagosCajaAsync(scope, grabados, user, acknowledgedOpenElsewhere);
            // Bank links need the written receipts to exist as payables in FENRINO, so they come
            // last, after the cash payments.
            var pagosBancos = BancosHabilitado && !RegisterOnly && grabados.Count > 0
                ? await LinkPaymentsAsync(grabados) : string.Empty;

            UpdateSummary();
            StatusMessage = $"Listo: {result.Written.Count} recibo(s) grabados" +
                            (result.SkippedDuplicates.Count > 0 ? $", {result.SkippedDuplicates.Count} ya estaban" : string.Empty) +
                            (updated > 0 ? $"; cuenta de gasto guardada en {updated} prestador(es)" : string.Empty) +
                            (result.BackupPath is not null ? ". Copia de la base: " + result.BackupPath : ".") +
                            pagosCaja + pagosBancos + " Al cerrar, la bandeja vuelve a comparar con SUNAT.";
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: error al grabar en FENRINO");
            StatusMessage = "No se grabó: " + ex.Message;
            StatusIsError = true;
        }
        finally { ProgressMessage = string.Empty; ProgressIndeterminate = true; ProgressValue = 0; IsBusy = false; }
    }

    /// <summary>
    /// Los recibos marcados como «pagar con caja»: además del recibo, el mismo «Llevar a FENRINO»
    /// registra un voucher por cada pago con caja, armado con los recibos de ese pago.
    /// </summary>
    private async Task<string> WritePagosCajaAsync(IServiceScope scope,
        IReadOnlyList<HonorarioLlevarItem> grabados, string? user, bool acknowledgedOpenElsewhere)
    {
        var pendientes = grabados
            .Where(i => _datos.TryGetValue(i.Source.ExclusionKey, out var d)
                        && !string.IsNullOrEmpty(d.PagoCaja?.Grupo))
            .ToList();
        if (pendientes.Count == 0) return string.Empty;

        // Keys of the receipts written in this run. A cash payment group is written only when
        // every receipt the saved data assigns to it is among these keys.
        var grabadosKeys = grabados.Select(i => i.Source.ExclusionKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Groups compare ordinally, so group identifiers are case sensitive here, unlike the
        // receipt keys.
        var grupos = pendientes.GroupBy(i => _datos[i.Source.ExclusionKey].PagoCaja!.Grupo, StringComparer.Ordinal).ToList();
        if (grupos.Count == 0) return string.Empty;

        var vouchers = new List<FenrinoVoucherToWrite>();
        var problemas = new List<string>();
        foreach (var grupo in grupos)
        {
            var pago = _datos[grupo.First().Source.ExclusionKey].PagoCaja!;
            // Si algún recibo del mismo pago no se grabó ahora, el pago quedaría a medias: no se
            // graba y se avisa.
            var pendientesDelGrupo = _datos
                .Where(kv => kv.Value.PagoCaja?.Grupo == pago.Grupo && !grabadosKeys.Contains(kv.Key))
                .Select(kv => kv.Key.Split('|')[^1]).ToList();
            if (pendientesDelGrupo.Count > 0)
            {
                problemas.Add($"el pago con caja de {string.Join(", ", grupo.Select(i => i.Recibo))} no se grabó porque " +
                              $"{string.Join(", ", pendientesDelGrupo)} no se grabaron ahora");
                continue;
            }
            var comprobantes = grupo
                .Select(i => BuildOne(i).Voucher).Where(v => v is not null).Select(v => v!).ToList();
            var voucher = SirePagoCajaBuilder.Build(pago, comprobantes, out var problem);
            if (voucher is null) problemas.Add("pago con caja: " + string.Join("; ", problem));
            else vouchers.Add(voucher);
        }
        var avisoPagos = problemas.Count > 0 ? " Atención: " + string.Join(". ", problemas) + "." : string.Empty;
        if (vouchers.Count == 0) return avisoPagos;

        try
        {
            // Se graban aparte, luego de los recibos.
            var result = await scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>()
                .WriteAsync(new FenrinoWriteRequest
                {
                    Description = $"Recibos por honorarios {PerTributario}: {vouchers.Count} pagos con caja",
                    Vouchers = vouchers,
                    DuplicateRule = FenrinoDuplicateRule.Skip,
                    AcknowledgedOpenElsewhere = acknowledgedOpenElsewhere
                }, user, new Progress<FenrinoWriteProgress>(OnWriteProgress));
            var detalle = result.Written.Count == 0 ? string.Empty
                : $" Pagos con caja: {result.Written.Count} voucher(s) (" +
                  string.Join(", ", result.Written.Select(w => $"{w.Origen}-{w.Mes}-{w.Vou.ToString("0000", CultureInfo.InvariantCulture)}")) + ").";
            if (result.SkippedDuplicates.Count > 0) detalle += $" {result.SkippedDuplicates.Count} pago(s) ya estaban.";
            return detalle + avisoPagos;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: no se pudieron grabar los pagos con caja");
            return " Los recibos se grabaron, pero los pagos con caja no: " + ex.Message + ". Regístralos en FENRINO." + avisoPagos;
        }
    }

    /// <summary>
    /// Graba lo escogido para cada recibo: la cuenta de gasto y el centro de costo en <b>Clientes
    /// y Proveedores</b> —la misma cuenta se propone en la caja y en el pago que la liquida—.
    /// </summary>
    private async Task<int> SaveDefaultsAsync(IServiceScope scope, IReadOnlyList<HonorarioLlevarItem> items)
    {
        var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
        var updated = 0;
        // One save per provider: if several receipts of the same RUC chose different accounts, the
        // last one in list order wins. Nothing is saved when the account is empty or equals the
        // one already on file.
        foreach (var group in items.GroupBy(i => i.Ruc.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var last = group.Last();
            var cuenta = last.CuentaGasto.Trim();
            if (cuenta.Length == 0 || cuenta == last.CuentaFicha) continue;

            try
            {
                await service.SaveAccountAsync(new SavePartyAccountingAccountRequest
                {
                    Id = last.CuentaFichaId ?? Guid.Empty,
                    PartyCode = group.Key,
                    PartyName = last.Prestador,
                    AccountCode = cuenta,
                    Usage = PartyAccountUsage.Expense,
                    Currency = null,
                    CostCenter = last.CentroCosto.Trim().Length > 0 ? last.CentroCosto.Trim() : null,
                    Notes = "Recibos por honorarios"
                });
                // A failure for one provider is only logged, so the returned count covers only the
                // providers actually saved.
                updated++;
            }
            catch (Exception ex) { Log.Warning(ex, "Honorarios: no se pudo guardar la cuenta de {Ruc} en Clientes y Proveedores", group.Key); }
        }
        return updated;
    }

    private async Task LoadPaymentCandidatesAsync(IServiceScope scope)
    {
        try
        {
            ProgressMessage = "Buscando los pagos en Bancos…";
            var reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            const ReconciliationTargetType targetType = ReconciliationTargetType.Payable;
            // Up to 2000 pending payable movements are read once and shared by every row.
            var pending = await reconciliation.GetPendingMovementsAsync(targetType, null, 2000);

            // A bank movement auto-picked for one receipt is not auto-picked again for another, so
            // two receipts for the same amount do not share a payment. The options list still
            // shows it, and a movement preselected from Bancos is not added to this set.
            var taken = new HashSet<Guid>();
            foreach (var item in Items)
            {
                // El pago ya registrado con caja chica no se ofrece como pago: el recibo se queda
                // SIN vincular la cuenta por pagar (no hubo documento pendiente que afectar).
                if (_datos.TryGetValue(item.Source.ExclusionKey, out var guardado) && guardado.PagoCaja is not null)
                    continue;

                // Matched by the net amount, the part actually paid after withholding, and always
                // in soles.
                var probe = new SireProposalRow
                {
                    FechaEmision = item.Source.Fecha,
                    NroDocIdentidad = item.Ruc,
                    RazonSocial = item.Prestador,
                    Total = item.Neto,
                    Moneda = "PEN"
                };
                var candidates = SirePagoMatcher.Find(probe, null, pending, 5);
                foreach (var candidate in candidates)
                    item.PagoOptions.Add(new SireLlevarPagoOption(candidate));

                // Desde el panel de Bancos llega la fila ya marcada: se propone esa.
                if (PreselectedTransactionId is { } preselected)
                {
                    var movement = pending.FirstOrDefault(m => m.TransactionId == preselected);
                    if (movement is not null)
                    {
                        var option = item.PagoOptions.FirstOrDefault(o => o.Candidate?.Movement.TransactionId == preselected);
                        if (option is null)
                        {
                            option = new SireLlevarPagoOption(new SirePagoCandidate(
                                movement, movement.Remaining, false, "Elegido en Bancos"));
                            item.PagoOptions.Add(option);
                        }
                        item.Pago = option;
                        item.NotifyPagoOptions();
                        continue;
                    }
                }

                var pick = SirePagoMatcher.AutoPick(candidates);
                if (pick is not null && taken.Add(pick.Movement.TransactionId))
                    item.Pago = item.PagoOptions.First(o => o.Candidate == pick);
                item.NotifyPagoOptions();
            }
        }
        catch (Exception ex) { Log.Warning(ex, "Honorarios: no se pudieron leer los movimientos del banco"); }
    }

    /// <summary>
    /// Une cada recibo grabado con su movimiento del banco y, si el envío directo está activo,
    /// manda a FENRINO el asiento del pago, igual que «Procesar» en Bancos.
    /// </summary>
    private async Task<string> LinkPaymentsAsync(IReadOnlyList<HonorarioLlevarItem> grabados)
    {
        // Receipts paid from petty cash are left out even if a bank option was picked, so the same
        // receipt is never settled by cash and by bank.
        var withPayment = grabados.Where(i => i.Pago?.Candidate is not null
                        && (!_datos.TryGetValue(i.Source.ExclusionKey, out var d) || d.PagoCaja is null)).ToList();
        if (withPayment.Count == 0) return string.Empty;

        // SkipDirectSend overrides the global direct-send switch for this run only; when it is
        // off, links are made but the payment entry is left for Bancos.
        var direct = Solvedex.Desktop.Services.DirectFenrinoDispatch.IsEnabled && !SkipDirectSend;
        var linked = 0;
        var sent = new List<string>();
        var problems = new List<string>();

        ProgressMessage = "Vinculando los pagos con los movimientos del banco…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var cuentasPorPagar = scope.ServiceProvider.GetRequiredService<IAccountPayableService>();
            // The payables are pulled from FENRINO before searching, so receipts written moments
            // ago in this same run show up as open documents; if the pull fails, nothing is linked
            // and the message sends the user to Bancos.
            var pull = await cuentasPorPagar.ImportFromFenrinoAsync();
            if (!pull.Succeeded)
                return " Los pagos no se vincularon: no se pudieron traer los pendientes de FENRINO (" + pull.ErrorMessage + "). Vincúlalos desde Bancos.";

            var reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            foreach (var item in withPayment)
            {
                try
                {
                    var candidate = item.Pago!.Candidate!;
                    // The search is by receipt number, but the hit must also belong to the same
                    // RUC, because different providers can issue the same series and number.
                    var found = (await reconciliation.SearchOpenDocumentsAsync(
                        item.Recibo.Trim(), ReconciliationTargetType.Payable)).FirstOrDefault(
                        x => string.Equals(x.PartyCode.Trim(), item.Ruc.Trim(), StringComparison.OrdinalIgnoreCase)
                             && SameRecibo(x.DocumentNumber, item.Recibo));
                    if (found is null)
                    {
                        problems.Add($"{item.Recibo}: no aparece en los pendientes");
                        continue;
                    }

                    // The link never exceeds either side: the movement's remaining amount or the
                    // open balance, taken as absolute because payables can carry a negative
                    // balance. With 900.00 left on the movement and a balance of -1,000.00 the
                    // link is for 900.00.
                    var amount = Math.Min(candidate.Movement.Remaining, Math.Abs(found.Balance));
                    await reconciliation.CreateLinkAsync(new CreateReconciliationLinkRequest
                    {
                        BankTransactionId = candidate.Movement.TransactionId,
                        TargetType = ReconciliationTargetType.Payable,
                        DocumentId = found.DocumentId,
                        Amount = amount,
                        Notes = item.Glosa.Trim().Length > 0 ? item.Glosa.Trim() : null
                    });
                    item.PagoResultado = $"Vinculado: {candidate.Movement.TransactionDate:dd/MM} S/ {amount:N2}";
                    linked++;

                    if (direct)
                    {
                        ProgressMessage = $"Enviando a FENRINO el asiento del pago de {item.Recibo}…";
                        var sendResult = await Solvedex.Desktop.Services.DirectFenrinoDispatch.PrepareAndSendAsync(
                            scope.ServiceProvider, candidate.Movement.TransactionId, CancellationToken.None, true);
                        if (sendResult.Sent)
                        {
                            sent.Add(sendResult.Voucher?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
                            item.PagoResultado += $" · enviado ({sendResult.Voucher})";
                        }
                        else
                        {
                            item.PagoResultado += sendResult.Prepared
                                ? " · quedó en la Cola de Integración"
                                : " · asiento no preparado";
                            problems.Add($"{item.Recibo}: el asiento del pago no se envió ({sendResult.Error})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Honorarios: no se pudo vincular el pago de {Recibo}", item.Recibo);
                    item.PagoResultado = "No se vinculó: " + ex.Message;
                    problems.Add($"{item.Recibo}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: error al vincular los pagos");
            problems.Add(ex.Message);
        }

        var result = linked == 0 ? string.Empty
            : direct
                ? $" {linked} pago(s) vinculado(s) al banco; {sent.Count} asiento(s) enviado(s) a FENRINO" +
                  (sent.Count > 0 ? " (" + string.Join(", ", sent.Where(v => v.Length > 0)) + ")" : string.Empty) + "."
                : $" {linked} pago(s) vinculado(s) a su movimiento del banco: procésalos en Bancos para que el asiento llegue a FENRINO.";
        if (problems.Count > 0)
            result += $" No se vincularon {problems.Count}: {string.Join("; ", problems.Take(3))}. Vincúlalos desde Bancos.";
        return result;
    }

    /// <summary>
    /// Splits at the first hyphen or space only, at most two parts: "E001-00000015" gives the
    /// series and the number, each passed through the proposal parser's normalisers. Anything that
    /// does not split in two keeps an empty series and normalises the whole text as the number.
    /// </summary>
    internal static (string Serie, string NumeroNormalizado) SplitRecibo(string value)
    {
        var parts = value.Trim().ToUpperInvariant().Split(['-', ' '], 2,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 2
            ? (SireProposalParser.NormalizeSerie(parts[0]), SireProposalParser.NormalizeNumero(parts[1]))
            : (string.Empty, SireProposalParser.NormalizeNumero(value));
    }

    /// <summary>
    /// Two document numbers count as the same receipt when series and number both match after
    /// normalisation, so "E001-15" and "E001 0015" can match if the shared normalisers treat
    /// padding alike. A value with no separator has an empty series and only matches another value
    /// with no series.
    /// </summary>
    private static bool SameRecibo(string documentNumber, string recibo)
    {
        var (serieA, numeroA) = SplitRecibo(documentNumber);
        var (serieB, numeroB) = SplitRecibo(recibo);
        return serieA == serieB && numeroA == numeroB;
    }

    /// <summary>13.59 → <c>13.59</c>; un monto en cero se queda en blanco (que es como lo guarda FENRINO).</summary>
    internal static string Importe(decimal value)
        => value == 0 ? string.Empty : value.ToString("N2", CultureInfo.InvariantCulture);
}
