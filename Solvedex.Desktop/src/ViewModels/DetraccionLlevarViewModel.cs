using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Desktop.Configuration;
using Solvedex.Domain.Interfaces;

using Microsoft.Extensions.DependencyInjection;

using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Llevar a FENRINO las detracciones del periodo — pagadas (compras) o cobradas (ventas) —
/// como asientos: se arma toda la tanda, se revisa cada fila y se graba en un lote.
/// </summary>
public partial class DetraccionLlevarViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;
    private IReadOnlyDictionary<string, string> _plan = new Dictionary<string, string>();
    private Func<DateTime, decimal?> _sellRate = _ => null;

    /// <summary>Detracciones del periodo, una fila por asiento.</summary>
    public ObservableCollection<DetraccionLlevarItem> Items { get; } = [];

    /// <summary>Códigos de origen FENRINO activos del catálogo local.</summary>
    public ObservableCollection<string> Origenes { get; } = [];

    /// <summary>Cuentas del plan para elegir en la tabla.</summary>
    public IReadOnlyList<CatalogOption> ChartOptions { get; private set; } = Array.Empty<CatalogOption>();

    /// <summary>Línea de un asiento ya en FENRINO con la cuenta por cobrar o por pagar de una factura.</summary>
    private sealed record PartyLine(string Cuenta, decimal Debe, decimal Haber, string Rut, string Numero, string Voucher);

    public DetraccionLlevarViewModel(
        IServiceScopeFactory scopeFactory,
        ICompanyContext companyContext,
        bool ventas,
        string perTributario,
        string periodDisplay,
        IReadOnlyList<DetraccionAsientoInput> items)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        IsVentas = ventas;
        PerTributario = perTributario;
        Title = (ventas ? "Llevar a FENRINO · detracciones cobradas de " : "Llevar a FENRINO · detracciones pagadas de ") + periodDisplay;
        foreach (var input in items)
        {
            // Any edit on a row rebuilds that row's voucher and recounts the summary.
            Items.Add(new DetraccionLlevarItem(input) { Changed = i => { Refresh(i); UpdateSummary(); } });
        }
    }

    public bool IsVentas { get; }
    public string PerTributario { get; }
    public string Title { get; }

    public string Subtitle => IsVentas
        ? "Debe: tu cuenta de detracciones del Banco de la Nación · Haber: la cuenta por cobrar de cada factura (con su número y el RUC del cliente)."
        : "Debe: la cuenta por pagar de cada factura (con su número y el RUC del proveedor) · Haber: la cuenta con la que pagaste.";

    /// <summary>Rótulo de la cuenta del banco según el sentido — cobro o pago.</summary>
    public string CuentaBancoLabel => IsVentas
        ? "Cuenta de detracciones (Banco de la Nación)"
        : "Cuenta con la que pagaste (banco)";

    /// <summary>Encabezado de la columna de las cuentas de cada factura según el sentido.</summary>
    public string CuentaParteHeader => IsVentas
        ? "Cuenta por cobrar (Haber)"
        : "Cuenta por pagar (Debe)";

    [ObservableProperty] private string? origen;

    /// <summary>
    /// Cuenta única con la que se cuadra el asiento: la de detracciones del banco en las
    /// de ventas (Debe) y la del pago del banco en las de compras (Haber). Se toma de la
    /// última grabación o, en ventas, se sugiere del plan de cuentas.
    /// </summary>
    [ObservableProperty] private string cuentaBanco = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty] private string progressMessage = string.Empty;
    [ObservableProperty] private double progressValue;
    [ObservableProperty] private bool progressIndeterminate = true;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;

    /// <summary>«Marcar/Desmarcar todo» del encabezado (<see langword="null"/> = mezcla).</summary>
    public bool? AllLlevar
    {
        get => RowSelection.State(Items, i => i.Llevar);
        set
        {
            // A null from the header (mixed state) is treated as marking all.
            var on = value != false;
            foreach (var item in Items)
            {
                item.Llevar = on;
            }
            UpdateSummary();
        }
    }

    /// <summary>Cuántos se llevarán (marcados y listos) — guía el texto del botón.</summary>
    [ObservableProperty]
    private int readyCount;

    [ObservableProperty] private string grabarText = "Grabar en FENRINO";

    public bool IsIdle => !IsBusy;

    /// <summary>si se grabó al menos una vez — el diálogo refresca el módulo al cerrar.</summary>
    public bool Wrote { get; private set; }

    /// <summary>Ejercicio (año) del periodo tributario.</summary>
    private int Ejercicio => int.TryParse(PerTributario.AsSpan(0, 4), out var y) ? y : 0;

    private void OnWriteProgress(FenrinoWriteProgress p)
    {
        ProgressMessage = p.Message;
        ProgressIndeterminate = p.Percent is null;
        ProgressValue = p.Percent ?? 0;
    }

    /// <summary>
    /// Lee de FENRINO el plan de cuentas, los orígenes activos y los asientos de las
    /// facturas; con ellos sugiere la cuenta de cada detracción y desmarca las que ya
    /// parecen registradas.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ProgressMessage = "Leyendo de FENRINO las facturas, los orígenes y el plan de cuentas…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var defaults = await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
                .GetFenrinoDefaultsAsync(IsVentas ? SireBook.Ventas : SireBook.Compras, PerTributario);
            _plan = defaults.Accounts;
            _sellRate = defaults.SellRate;
            // Options are sorted ordinally so account codes keep their digit order regardless of
            // culture.
            ChartOptions = [.. _plan.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new CatalogOption(kv.Key, kv.Value))];
            OnPropertyChanged(nameof(ChartOptions));

            var banking = scope.ServiceProvider.GetRequiredService<IBankingService>();
            var origins = await banking.ListFenrinoOrigenesAsync();
            Origenes.Clear();
            foreach (var o in origins.Where(o => o.IsActive).OrderBy(o => o.Code))
            {
                Origenes.Add(o.Code);
            }

            // Los asientos en FENRINO para sugerir la cuenta por pagar / por cobrar.
            var lines = await ReadPartyLinesAsync(scope, IsVentas ? "12" : "42");
            var pref = DetraccionAsientoPreferences.Get(_companyContext.CompanyId, IsVentas);
            // A saved origin is used only if it is still active in the catalog; otherwise the
            // first active code, or null when there are none.
            Origen = pref.Origen.Length > 0 && Origenes.Contains(pref.Origen) ? pref.Origen : Origenes.FirstOrDefault();
            // A saved bank account takes precedence over the suggestion, even if it is no longer
            // in the plan; BuildOne then reports the problem per row.
            CuentaBanco = pref.Cuenta.Length > 0 ? pref.Cuenta : SuggestBankAccount();
            var partyFallback = IsVentas ? defaults.CuentaPorCobrarSoles : defaults.CuentaPorPagarSoles;
            foreach (var item in Items)
            {
                var matching = lines
                    .Where(l => string.Equals(l.Rut, item.Input.Ruc.Trim(), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(l.Numero, item.Input.FenrinoNumero.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // The party line is the side the invoice itself opened: Debe on the receivable in
                // ventas, Haber on the payable in compras. The first such match wins when several
                // exist.
                var party = matching.FirstOrDefault(l => IsVentas ? l.Debe > 0m : l.Haber > 0m);
                var elegida = item.Input.CuentaElegida.Trim();
                // An account chosen in the tray overrides both the one from the invoice's voucher
                // and the default.
                item.CuentaParte = elegida.Length > 0
                    ? elegida
                    : (party?.Cuenta ?? partyFallback);
                item.CuentaNota = elegida.Length > 0
                    ? $"{Nombre(item.CuentaParte)} · elegida en la bandeja"
                    : party is not null
                        ? $"{Nombre(item.CuentaParte)} · la del asiento de la factura"
                        : $"{Nombre(item.CuentaParte)} · predeterminada (no se halló el asiento de la factura)";
                // A line with the same RUC and number whose opposite side (Haber in ventas, Debe
                // in compras) is within 0.05 of the amount counts as already posted; the row is
                // unmarked and its note replaced with a warning. Example: amount 120.00 matches a
                // line of 119.96 but not 119.94.
                var dup = matching.FirstOrDefault(l => Math.Abs((IsVentas ? l.Haber : l.Debe) - item.Input.Monto) <= 0.05m);
                if (dup is not null)
                {
                    item.Llevar = false;
                    item.CuentaNota = $"Ya hay en FENRINO un {(IsVentas ? "cobro" : "pago")} de S/ {item.Input.Monto:N2} ({dup.Voucher}): revisa antes de llevarlo.";
                }

                // NameOf and MarkInitial are set after the suggestions so the initial state
                // includes them.
                item.NameOf = Nombre;
                item.MarkInitial();
                Refresh(item);
            }

            UpdateSummary();
            StatusMessage = string.Empty;
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones: error al preparar «Llevar a FENRINO»");
            StatusMessage = "No se pudo preparar: " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            ProgressMessage = string.Empty;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Líneas de asientos de mdh_vou cuya cuenta empieza por el prefijo. Se filtra por
    /// cuenta en la consulta y, si la tabla rechaza el filtro, se lee entera y se filtra
    /// al leer.
    /// </summary>
    private static async Task<List<PartyLine>> ReadPartyLinesAsync(IServiceScope scope, string prefix)
    {
        var result = new List<PartyLine>();
        var connection = await scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>()
            .OpenFenrinoConnectionAsync()
            ?? throw new InvalidOperationException("La integración con FENRINO no está habilitada (Utilitarios → Integraciones).");
        await using (connection)
        {
        // Appends to the shared result list; callers must clear it before re-reading.
        async Task ReadAllAsync(System.Data.Common.DbCommand command)
        {
            await using var reader = await command.ExecuteReaderAsync();
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // TryAdd keeps the first column of a repeated name; a missing column maps to -1,
                // which Str and Dec read as empty or zero.
                map.TryAdd(reader.GetName(i), i);
            }
            int C(string n) => map.TryGetValue(n, out var v) ? v : -1;
            var cCuenta = C("CUENTA");
            var cDebe = C("DEBE");
            var cHaber = C("HABER");
            var cRut = C("RUT");
            var cNumero = C("NUMERO");
            var cMesv = C("MESV");
            var cT = C("T");
            var cVou = C("VOU");
            while (await reader.ReadAsync())
            {
                var cuenta = Str(reader, cCuenta);
                if (!cuenta.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                result.Add(new PartyLine(cuenta, Dec(reader, cDebe), Dec(reader, cHaber), Str(reader, cRut),
                    Str(reader, cNumero), $"{Str(reader, cMesv)}-{Str(reader, cT)}-{Str(reader, cVou)}"));
            }
        }

        try
        {
            // The filter is tried in the query first; the prefix filter in ReadAllAsync is still
            // applied, so both paths yield the same rows.
            await using var filtered = connection.CreateCommand("SELECT * FROM mdh_vou WHERE CUENTA LIKE " + connection.Param(0), prefix + "%");
            await ReadAllAsync(filtered);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Detracciones: mdh_vou no aceptó el filtro por cuenta; se lee completa");
            // Rows added before the filtered read failed are dropped, so the full read cannot
            // produce duplicates.
            result.Clear();
            await using var full = connection.CreateCommand("SELECT * FROM mdh_vou");
            await ReadAllAsync(full);
        }
        }
        return result;
    }

    /// <summary>Texto de una celda de la tabla del asiento (recorta y admite NULL).</summary>
    private static string Str(System.Data.Common.DbDataReader r, int i)
        => i >= 0 && !r.IsDBNull(i) ? Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty : string.Empty;

    /// <summary>Importe de una celda de la tabla del asiento (0 si no es un número).</summary>
    private static decimal Dec(System.Data.Common.DbDataReader r, int i)
    {
        if (i < 0 || r.IsDBNull(i))
        {
            return 0m;
        }
        try
        {
            return Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return 0m;
        }
    }

    /// <summary>
    /// Ventas: la cuenta de detracciones del Banco de la Nación del plan. Compras: vacío —
    /// el Haber es la cuenta por la que pagaste y el usuario la elige.
    /// </summary>
    private string SuggestBankAccount()
    {
        if (!IsVentas)
        {
            return string.Empty;
        }
        // Only leaf accounts qualify: an account with a longer sub-account under it is skipped.
        // Shorter codes come first, then ordinal order, so "1041" with no children beats "10411"
        // only when "1041" itself has none.
        return _plan
            .Where(kv => (kv.Key.StartsWith("104", StringComparison.Ordinal) || kv.Key.StartsWith("107", StringComparison.Ordinal))
                && (kv.Value.Contains("NACI", StringComparison.OrdinalIgnoreCase) || kv.Value.Contains("DETRAC", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(kv => kv.Key.Length).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key)
            .FirstOrDefault(k => !_plan.Keys.Any(o => o.Length > k.Length && o.StartsWith(k, StringComparison.Ordinal)))
            ?? string.Empty;
    }

    private string Nombre(string cuenta) => _plan.TryGetValue(cuenta.Trim(), out var n) ? n : "No está en el plan";

    /// <summary>Asiento de una fila y su error o aviso.</summary>
    private (FenrinoVoucherToWrite? Voucher, string? Problem) BuildOne(DetraccionLlevarItem item)
        => DetraccionAsientoBuilder.Build(IsVentas, item.Input, Ejercicio, Origen ?? string.Empty, item.CuentaParte, CuentaBanco, _plan, _sellRate);

    private void Refresh(DetraccionLlevarItem item)
    {
        // A row is ready only when building its voucher reports no problem; the same build is
        // repeated at prepare and write time.
        var (_, problem) = BuildOne(item);
        item.Listo = problem is null;
        item.Estado = problem ?? "Listo";
    }

    private void RefreshAll()
    {
        foreach (var item in Items)
        {
            Refresh(item);
        }
        UpdateSummary();
    }

    /// <summary>
    /// Origin and bank account feed every row's voucher, so each change revalidates all rows.
    /// </summary>
    partial void OnOrigenChanged(string? value) => RefreshAll();

    partial void OnCuentaBancoChanged(string value) => RefreshAll();

    private void UpdateSummary()
    {
        OnPropertyChanged(nameof(AllLlevar));
        // Only rows both marked and ready are counted or written.
        ReadyCount = Items.Count(i => i.Llevar && i.Listo);
        GrabarText = ReadyCount == 0 ? "Grabar en FENRINO" : $"Grabar {ReadyCount} en FENRINO";
    }

    /// <summary>
    /// Valida las filas marcadas y el permiso, y arma la confirmación de la grabación de
    /// los asientos; <see langword="null"/> si no pasa, con el motivo en StatusMessage.
    /// </summary>
    public async Task<FenrinoSendPlan?> PrepareWriteAsync()
    {
        // Returns without a message while a load or write is running.
        if (IsBusy)
        {
            return null;
        }
        var ready = Items.Where(i => i.Llevar && i.Listo).ToList();
        if (ready.Count == 0)
        {
            StatusMessage = "No hay detracciones listas: revisa las cuentas y el origen.";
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
            // The null-forgiving is backed by the ready filter: ready rows built without a
            // problem.
            var vouchers = ready.Select(i => BuildOne(i).Voucher!).ToList();
            // At most eight rows are listed in the confirmation; an ellipsis marks the rest.
            var sample = string.Join("\n", ready.Take(8).Select(i => $"• {i.Documento} {i.Nombre} — {i.MontoTexto} → {i.CuentaParte}"));
            var question = $"Se grabarán {vouchers.Count} asiento(s) de detracción en FENRINO, origen {Origen}:\n\n{sample}{(ready.Count > 8 ? "\n…" : string.Empty)}\n\n"
                + (IsVentas
                    ? "Cada uno: " + CuentaBanco + " al Debe y la cuenta por cobrar de la factura al Haber."
                    : "Cada uno: la cuenta por pagar de la factura al Debe y " + CuentaBanco + " al Haber.")
                + " Si después importas el estado de cuenta de ese banco, no vincules ni proceses también ese movimiento en Bancos."
                + (preflight.WillBackup ? " Antes se hace una copia de la base de FENRINO." : string.Empty)
                + " Lo que ya esté grabado no se repite. ¿Continuar?";
            return new FenrinoSendPlan(new FenrinoWriteRequest
            {
                Description = "Detracciones "
                    + (IsVentas ? "de ventas" : "de compras") + " " + PerTributario,
                Vouchers = vouchers,
                DuplicateRule = FenrinoDuplicateRule.SkipExact
            }, question, preflight.OpenElsewhere);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones: error al preparar la grabación");
            StatusMessage = "No se pudo preparar la grabación: " + ex.Message;
            StatusIsError = true;
            return null;
        }
    }

    /// <summary>
    /// Graba los asientos marcados y listos en FENRINO y deja por fila el asiento grabado
    /// o «Ya estaba en FENRINO».
    /// </summary>
    public async Task WriteAsync(FenrinoSendPlan plan, bool acknowledgedOpenElsewhere)
    {
        IsBusy = true;
        ProgressMessage = "Grabando en FENRINO…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Usuario que graba: el de la sesión o, si no hay sesión, la cuenta de Windows.
            var user = ((_companyContext as Solvedex.Infrastructure.Security.SessionCompanyContext)?.Username);
            user = user is { Length: > 0 } ? user : Environment.UserName;
            var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();
            var request = plan.WithAcknowledgement(acknowledgedOpenElsewhere);
            var progress = new Progress<FenrinoWriteProgress>(OnWriteProgress);
            // The write runs on a pool thread; Progress captured here posts the updates back to
            // the UI thread.
            var result = await Task.Run(() => writer.WriteAsync(request, user, progress));
            // Stays true once any write has succeeded, even if a later run writes nothing.
            Wrote = Wrote || result.Written.Count > 0;
            if (result.Written.Count > 0)
            {
                // Preferences are saved only after at least one voucher was written, so a failed
                // or all-duplicate run keeps the previous ones.
                DetraccionAsientoPreferences.Set(_companyContext.CompanyId, IsVentas, CuentaBanco, Origen ?? string.Empty);
            }
            // The list is copied because clearing Llevar inside the loop changes which rows match
            // the filter.
            foreach (var item in Items.Where(i => i.Llevar && i.Listo).ToList())
            {
                // Rows are matched to results by rebuilding their voucher key; a row whose build
                // now fails gets no key and keeps its state.
                var key = BuildOne(item).Voucher?.Key;
                var w = result.Written.FirstOrDefault(w => w.Key == key);
                if (w is not null)
                {
                    item.Estado = $"Grabado: {w.Origen}-{w.Vou:0000} mes {w.Mes}";
                    item.Llevar = false;
                }
                else if (key is not null && result.SkippedDuplicates.Contains(key))
                {
                    item.Estado = "Ya estaba en FENRINO";
                    item.Llevar = false;
                }
            }
            UpdateSummary();
            StatusMessage = $"Listo: {result.Written.Count} asiento(s) grabados"
                + (result.SkippedDuplicates.Count > 0 ? $", {result.SkippedDuplicates.Count} ya estaban" : string.Empty)
                + (result.BackupPath is not null ? ". Copia de la base: " + result.BackupPath : ".");
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones: error al grabar en FENRINO");
            StatusMessage = "No se grabó: " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            ProgressMessage = string.Empty;
            // Progress is reset to indeterminate so the next operation starts without a stale
            // percent.
            ProgressIndeterminate = true;
            ProgressValue = 0;
            IsBusy = false;
        }
    }
}
