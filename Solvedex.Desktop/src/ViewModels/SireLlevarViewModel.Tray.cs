using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Sunat;
using Solvedex.Application.Utilities.SalesImport;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using Solvedex.Application.Parties;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Bandeja «Llevar a FENRINO»: prepara, muestra y graba en FENRINO los comprobantes SIRE que faltan.</summary>
public sealed partial class SireLlevarViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;
    private readonly IReadOnlyList<SireComparisonRow> _rows;
    private FenrinoAppDefaults _defaults = new();

    /// <summary>Tipo de cambio a la venta de SUNAT consultado, por fecha (null si no se encontró).</summary>
    private readonly Dictionary<DateTime, decimal?> _tcSunatPorFecha = new();

    /// <summary>Cuentas predeterminadas de clientes/proveedores, agrupadas por RUC.</summary>
    private Dictionary<string, List<PartyAccountingAccountDto>> _partyAccounts = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<SireLlevarItem> Items { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteCommand))]
    private bool canWriteDirect;

    /// <summary>En qué columna guarda FENRINO la base de las ventas (NETO 1 o 2), detectado al cargar.</summary>
    private SalesNetoLayout? _salesLayout;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteCommand))]
    private bool isBusy;
    [ObservableProperty] private string progressMessage = string.Empty;
    [ObservableProperty] private double progressValue;
    [ObservableProperty] private bool progressIndeterminate = true;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private int countReady;
    [ObservableProperty] private int countNeedData;
    [ObservableProperty] private int countMissingGlosa;
    [ObservableProperty] private int countSelected;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteCommand))]
    private bool fenrinoConnected;

    /// <summary>RUC → cuenta más usada, sacada del historial de FENRINO.</summary>
    private IReadOnlyDictionary<string, FenrinoCuentaPorRut> _fenrinoPorRut =
        new Dictionary<string, FenrinoCuentaPorRut>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Memoria de la cuenta y el centro de costo por ítem del XML, guardada en <c>items_cuentas.json</c>.</summary>
    private Dictionary<string, SireItemChoice> _itemMemory =
        new(StringComparer.Ordinal);

    private const string ItemMemoryFile = "items_cuentas.json";
    private string _itemMemoryPath = string.Empty;

    // --- Corrección masiva de los marcados ---
    [ObservableProperty] private string bulkCuenta = string.Empty;
    [ObservableProperty] private string bulkCentroCosto = string.Empty;
    [ObservableProperty] private string bulkPresupuesto = string.Empty;
    [ObservableProperty] private string bulkGlosa = string.Empty;

    /// <summary>Cuentas de FENRINO ofrecidas como lista desplegable.</summary>
    [ObservableProperty] private IReadOnlyList<CatalogOption> accountOptions = Array.Empty<CatalogOption>();

    /// <summary>Centros de costo de FENRINO.</summary>
    [ObservableProperty] private IReadOnlyList<CatalogOption> costCenterOptions = Array.Empty<CatalogOption>();

    /// <summary>Presupuestos de FENRINO.</summary>
    [ObservableProperty] private IReadOnlyList<CatalogOption> presupuestoOptions = Array.Empty<CatalogOption>();

    [ObservableProperty] private int countReviewAccount;

    /// <summary>Clave del voucher a grabar → comprobante de la bandeja.</summary>
    private readonly Dictionary<string, SireLlevarItem> _voucherItems = new(StringComparer.Ordinal);

    public SireLlevarViewModel(
        IServiceScopeFactory scopeFactory,
        ICompanyContext companyContext,
        SireBook book,
        string perTributario,
        string periodDisplay,
        IReadOnlyList<SireComparisonRow> rows)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        Book = book;
        PerTributario = perTributario;
        PeriodDisplay = periodDisplay;
        _rows = rows;
        BancosHabilitado = LicenseModules.BancosVinculaciones(scopeFactory);
    }

    public SireBook Book { get; }
    public string PerTributario { get; }
    public string PeriodDisplay { get; }
    public bool IsVentas => Book == SireBook.VentasPropias;

    /// <summary>Si la licencia trae Bancos: entonces hay pagos que reconocer y vincular.</summary>
    public bool BancosHabilitado { get; }

    /// <summary>Movimiento del banco elegido desde Bancos: se propone como pago de los comprobantes.</summary>
    public Guid? PreselectedTransactionId { get; init; }

    private string LibroText => IsVentas ? "ventas" : "compras";

    public string Title => $"Llevar a FENRINO · {Items.Count} {(IsVentas ? "ventas" : "compras")} de {PeriodDisplay}";

    /// <summary>Cabecera de la columna de contraparte según el libro.</summary>
    public string CounterpartHeader => IsVentas ? "Cliente" : "Proveedor";

    /// <summary>Cabecera de la columna de cuenta según el libro.</summary>
    public string AccountHeader => IsVentas ? "Cuenta de ingreso" : "Cuenta de gasto";

    /// <summary>Texto del pie: que se revise la cuenta, el centro de costo y la glosa.</summary>
    public string FooterText
        => "Revisa la cuenta, el centro de costo y la glosa de cada comprobante antes de grabar.";

    /// <summary>Actualiza el cartel, el porcentaje y el modo de la barra.</summary>
    private void OnWriteProgress(FenrinoWriteProgress p)
    {
        ProgressMessage = p.Message;
        ProgressIndeterminate = !p.Percent.HasValue;
        ProgressValue = p.Percent ?? 0;
    }

    /// <summary>True si se grabó al menos un comprobante (para avisar al cerrar).</summary>
    public bool WroteSomething { get; private set; }

    /// <summary>Texto del botón de grabado directo.</summary>
    public string WriteButtonText => $"Grabar {CountReadySelected} en FENRINO";

    public int CountReadySelected => Items.Count(i => i.Include && i.IsReady);

    /// <summary>Usuario de la sesión (o el de Windows) que queda como autor de lo grabado.</summary>
    private string UserName
        => (_companyContext as SessionCompanyContext)?.Username is { Length: > 0 } name ? name : Environment.UserName;

    /// <summary>Nombre de la cuenta en el catálogo de FENRINO (vacío si no está).</summary>
    public string AccountName(string cuenta)
    {
        return _defaults.Accounts.TryGetValue(cuenta.Trim(), out var nombre) ? nombre.Trim() : string.Empty;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ProgressMessage = "Leyendo cuentas e historial de FENRINO…";

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatSireService>();

            _defaults = await service.GetFenrinoDefaultsAsync(Book, PerTributario);
            await LoadPartyAccountsAsync(scope);
            FenrinoConnected = _defaults.FromFenrino;
            // Purchases can be written directly whenever FENRINO is connected. Sales stay blocked
            // until the NETO column has been detected without a mismatch.
            CanWriteDirect = !IsVentas && _defaults.FromFenrino;

            AccountOptions = ToOptions(_defaults.Accounts);
            CostCenterOptions = ToOptions(_defaults.CentrosCosto);
            PresupuestoOptions = ToOptions(_defaults.Presupuestos);

            string? layoutProblem = null;
            if (IsVentas && _defaults.FromFenrino)
            {
                // Ventas: se detecta en qué columna NETO guarda FENRINO la base. Si no coincide
                // o no se puede averiguar, se avisa y no se graba directo.
                try
                {
                    var detection = await scope.ServiceProvider
                        .GetRequiredService<IFenrinoBatchWriterService>()
                        .DetectSalesLayoutAsync();
                    if (detection.Mismatch)
                    {
                        layoutProblem = detection.Message;
                    }
                    else
                    {
                        _salesLayout = detection.Layout;
                        CanWriteDirect = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "SIRE: no se pudo comprobar la columna NETO de las ventas en FENRINO");
                    layoutProblem = "No se pudo comprobar en qué columna guarda FENRINO la base de las ventas, así que no se graban directo.";
                }
            }

            Items.Clear();
            // Rows are ordered by date, then series, then number padded to 12 digits, so that "9"
            // comes before "10". Rows without a date go last.
            foreach (var row in _rows.OrderBy(r => r.FechaEmision ?? DateTime.MaxValue)
                         .ThenBy(r => r.Serie,  StringComparer.Ordinal)
                         .ThenBy(r => r.Numero.PadLeft(12, '0'), StringComparer.Ordinal))
            {
                var item = new SireLlevarItem(this, row, Suggest(row));
                Items.Add(item);
                // refresh is false because the counts are recalculated once at the end of loading.
                Revalidate(item, refresh: false);
            }

            if (BancosHabilitado)
            {
                await LoadPaymentCandidatesAsync(scope);
            }

            // The item memory and the SUNAT rates are loaded after the rows are built.
            // LoadTipoCambioSunatAsync validates every row again so the final exchange rate is
            // taken into account.
            await LoadItemMemoryAsync(scope);

            // This runs last among the loads because it validates every row again using the cached
            // SUNAT rates.
            await LoadTipoCambioSunatAsync(scope);

            OnPropertyChanged(nameof(Title));
            RefreshCounts();

            if (!_defaults.FromFenrino)
            {
                SetStatus("FENRINO no está conectado: no hay cuentas sugeridas ni se puede grabar. Revisa la conexión en Utilitarios → Integraciones.", isError: true);
            }
            else if (SinTipoCambioTexto() is { Length: > 0 } sinTc)
            {
                SetStatus(sinTc, isError: true);
            }
            else if (layoutProblem is not null)
            {
                SetStatus(layoutProblem + " Las ventas se pueden llevar con «Exportar Excel de FENRINO».", isError: true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al preparar «Llevar a FENRINO»");
            SetStatus("No se pudo leer FENRINO: " + ex.Message, isError: true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    /// <summary>
    /// Lee, por RUC, las cuentas predeterminadas de clientes y proveedores, las cuentas
    /// especiales de ICBPER y otros tributos, y la cuenta más usada en FENRINO por RUC.
    /// </summary>
    private async Task LoadPartyAccountsAsync(IServiceScope scope)
    {
        try
        {
            var accounts = await scope.ServiceProvider.GetRequiredService<IPartyProfileService>().ListAccountsAsync();
            _partyAccounts = accounts
                .GroupBy(a => a.PartyCode.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Special accounts registered under the codes "*ICBPER"/"*OTROSTRIB" (with a V suffix
            // for sales) replace the FENRINO defaults when they exist.
            _defaults = _defaults with
            {
                CuentaIcbper = SpecialAccount(IsVentas ? "*ICBPERV" : "*ICBPER") ?? _defaults.CuentaIcbper,
                CuentaOtrosTributos = SpecialAccount(IsVentas ? "*OTROSTRIBV" : "*OTROSTRIB") ?? _defaults.CuentaOtrosTributos
            };
            _fenrinoPorRut = await Solvedex.Desktop.Services.FenrinoCuentasSync.GetAsync(
                _scopeFactory, IsVentas ? "V" : "C");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudieron leer las cuentas predeterminadas de clientes/proveedores");
            // If the read fails, there are no party defaults, and suggestions fall back to the
            // FENRINO history and parameters.
            _partyAccounts = new(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>RUC de la fila: el de la propuesta SUNAT y, si falta, el del comprobante.</summary>
    private static string RutDe(SireComparisonRow row)
        => (row.Sunat?.NroDocIdentidad ?? row.DocumentoContraparte).Trim();

    /// <summary>La moneda del comprobante: dólares o soles.</summary>
    private static string MonedaDe(SireComparisonRow row)
    {
        var moneda = SireComparer.NormalizeCurrency(row.Moneda);
        return moneda == "USD" ? "USD" : "PEN";
    }

    /// <summary>Uso de la cuenta de ingreso/gasto según el libro.</summary>
    private PartyAccountUsage UsoCuenta => IsVentas ? PartyAccountUsage.Sales : PartyAccountUsage.Purchases;

    /// <summary>Uso de la cuenta por cobrar/pagar según el libro.</summary>
    private PartyAccountUsage UsoContraparte => IsVentas ? PartyAccountUsage.Customer : PartyAccountUsage.Vendor;

    /// <summary>Cliente o proveedor, según el libro: para los avisos de la grilla.</summary>
    private string Parte => IsVentas ? "cliente" : "proveedor";

    /// <summary>Cuenta predeterminada del cliente/proveedor para uso y moneda; null si no tiene.</summary>
    private PartyAccountingAccountDto? PartyAccount(SireComparisonRow row, PartyAccountUsage usage)
    {
        return _partyAccounts.TryGetValue(RutDe(row), out var accounts)
            ? PartyProfileTexts.Pick(accounts, usage, MonedaDe(row))
            : null;
    }

    /// <summary>True si el centro de costo existe en FENRINO o no hay catálogo con qué comparar.</summary>
    private bool CostCenterExists(string code)
        => _defaults.CentrosCosto.Count == 0 || _defaults.CentrosCosto.ContainsKey(code.Trim());

    /// <summary>La cuenta sugerida: la predeterminada del cliente/proveedor, la más usada en FENRINO, la de parámetros o la general.</summary>
    private SireAccountSuggestion Suggest(SireComparisonRow row)
    {
        var suggestion = SireCompraVoucherBuilder.Suggest(row, _defaults);
        // A suggested cost center that is not in the FENRINO catalog is dropped. With an empty
        // catalog, every code is accepted.
        if (suggestion.CentroCosto.Trim().Length > 0 && !CostCenterExists(suggestion.CentroCosto))
        {
            suggestion = suggestion with { CentroCosto = string.Empty };
        }

        // En compras el centro de costo sugerido va en blanco.
        if (!IsVentas) suggestion = suggestion with { CentroCosto = string.Empty };

        // Suggestions are tried in order: the party default, then the account most used in FENRINO
        // for the RUC, then the parameter account, then the general account "*" for the currency.
        var party = PartyAccount(row, UsoCuenta);
        if (party is not null)
        {
            var costCenter = party.CostCenter?.Trim();
            return new SireAccountSuggestion(
                party.AccountCode.Trim(),
                costCenter is { Length: > 0 } ? costCenter : suggestion.CentroCosto,
                "Predeterminada del " + Parte,
                suggestion.Presupuesto);
        }

        // Luego la cuenta más usada en FENRINO para el RUC.
        if (_fenrinoPorRut.TryGetValue(RutDe(row), out var habitual) && habitual.Cuenta.Length > 0)
        {
            return new SireAccountSuggestion(
                habitual.Cuenta,
                IsVentas && habitual.CentroCosto.Length > 0 && CostCenterExists(habitual.CentroCosto)
                    ? habitual.CentroCosto : suggestion.CentroCosto,
                $"La más usada en FENRINO ({habitual.Veces} de {habitual.Comprobantes} comprobantes)",
                suggestion.Presupuesto);
        }

        var fallback = (IsVentas ? _defaults.CuentaVentas : _defaults.CuentaCompras).Trim();
        if (fallback.Length > 0)
        {
            return new SireAccountSuggestion(fallback, suggestion.CentroCosto, MotivoParametrosFenrino, suggestion.Presupuesto);
        }

        var (generalCuenta, generalMotivo) = GeneralAccount(MonedaDe(row));
        return generalCuenta.Length > 0
            ? new SireAccountSuggestion(generalCuenta, string.Empty, generalMotivo, "")
            : new SireAccountSuggestion(string.Empty, string.Empty, NoAccountMotivo, "");
    }

    private string MotivoParametrosFenrino => IsVentas
        ? "Cuenta Venta de FENRINO (Parámetros de Cuentas)"
        : "Cuenta Compra de FENRINO (Parámetros de Cuentas)";

    private string NoAccountMotivo
        => "Sin cuenta: escríbela, o regístrala en Clientes y Proveedores o en Apariencia → Cuentas predeterminadas";

    /// <summary>La cuenta general de la moneda (registrada con el código «*») y su motivo.</summary>
    private (string Cuenta, string Nombre) GeneralAccount(string monedaIso)
    {
        if (_partyAccounts.TryGetValue("*", out var generales)
            && PartyProfileTexts.Pick(generales, UsoCuenta, monedaIso) is { } general)
        {
            return (general.AccountCode.Trim(),
                IsVentas ? "Cuenta general de ventas" : "Cuenta general de compras");
        }

        return (string.Empty, string.Empty);
    }

    /// <summary>La cuenta por cobrar/pagar propia del cliente/proveedor en la moneda del comprobante; vacío si no tiene.</summary>
    private string ContraparteDe(SireLlevarItem item)
    {
        if (!_partyAccounts.TryGetValue(RutDe(item.Row), out var accounts))
        {
            return string.Empty;
        }

        // Only a receivable or payable account in the receipt's own currency counts. Otherwise the
        // general account for that currency is used.
        PartyAccountingAccountDto? entry = accounts.FirstOrDefault(a => a.Usage == UsoContraparte &&
            a.AccountCode.Trim().Length > 0 &&
            string.Equals(a.Currency, MonedaDe(item.Row), StringComparison.OrdinalIgnoreCase));

        return entry?.AccountCode.Trim() ?? string.Empty;
    }

    /// <summary>True si la cuenta de una compra es una sugerencia genérica (general, la más usada o la de parámetros).</summary>
    public bool IsGenericAccount(SireLlevarItem item, SireAccountSuggestion suggestion)
    {
        if (IsVentas || item.Cuenta.Trim().Length == 0 ||
            !string.Equals(item.Cuenta.Trim(), suggestion.Cuenta, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var motivo = suggestion.Motivo;
        // Only the exact text "La más usada en FENRINO" matches here, while the motivo set in
        // Suggest adds the counts after it.
        return motivo == "Cuenta general de compras" || motivo == "La más usada en FENRINO"
            || suggestion.Motivo == MotivoParametrosFenrino;
    }

    /// <summary>Texto de la columna: la contraparte que se dejará en el asiento.</summary>
    public string ContraparteText(SireLlevarItem item)
    {
        var cuenta = ContraparteDe(item);
        var prefijo = IsVentas ? "Por cobrar" : "Por pagar";
        if (cuenta.Length > 0)
        {
            return $"{prefijo} {cuenta} (del {Parte})";
        }

        var dolares = MonedaDe(item.Row) == "USD";
        var codigo = IsVentas
            ? (dolares ? _defaults.CuentaPorCobrarDolares : _defaults.CuentaPorCobrarSoles)
            : (dolares ? _defaults.CuentaPorPagarDolares : _defaults.CuentaPorPagarSoles);
        return prefijo + " " + codigo;    // la general de la moneda
    }

    /// <summary>True si la cuenta y el centro de costo vigentes son los predeterminados del cliente/proveedor.</summary>
    public bool IsPartyDefault(SireLlevarItem item)
    {
        var party = PartyAccount(item.Row, UsoCuenta);
        return party is not null
            && string.Equals(party.AccountCode.Trim(), item.Cuenta.Trim(), StringComparison.OrdinalIgnoreCase)
            && (item.CentroCosto.Trim().Length == 0
                || string.Equals((party.CostCenter ?? string.Empty).Trim(), item.CentroCosto.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True si el comprobante tiene RUC del que colgar una cuenta predeterminada.</summary>
    public static bool HasPartyCode(SireLlevarItem item)
    {
        var rut = RutDe(item.Row);
        return rut.Length > 0 && rut != "-";
    }

    [RelayCommand]
    private async Task SaveAsDefaultAsync(SireLlevarItem item)
    {
        if (item is null) return;

        var rut = RutDe(item.Row);
        var cuenta = item.Cuenta.Trim();
        if (rut.Length == 0 || rut == "-" || cuenta.Length == 0)
        {
            return;
        }

        if (_defaults.Accounts.Count > 0 && !_defaults.Accounts.ContainsKey(cuenta))
        {
            SetStatus($"La cuenta {cuenta} no existe en FENRINO: corrígela antes de guardarla como predeterminada.", isError: true);
            return;
        }

        var centroCosto = item.CentroCosto.Trim();
        if (centroCosto is { Length: > 0 } && _defaults.CentrosCosto.Count > 0 &&
            !_defaults.CentrosCosto.ContainsKey(centroCosto))
        {
            SetStatus($"El centro de costo {centroCosto} no existe en FENRINO: corrígelo antes de guardarlo como predeterminado.", isError: true);
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            var existing = PartyAccount(item.Row, UsoCuenta);
            await service.SaveAccountAsync(new SavePartyAccountingAccountRequest
            {
                Id = existing?.Id ?? Guid.Empty,
                PartyCode = rut,
                PartyName = item.Row.Sunat?.RazonSocial ?? existing?.PartyName,
                AccountCode = cuenta,
                Usage = UsoCuenta,
                Currency = existing?.Currency,
                CostCenter = item.CentroCosto.Trim(),
                Notes = existing?.Notes ?? "Guardada desde SIRE → Llevar a FENRINO"
            });

            await LoadPartyAccountsAsync(scope);
            foreach (var it in Items.Where(i => string.Equals(RutDe(i.Row), rut, StringComparison.OrdinalIgnoreCase)))
            {
                it.SetSuggestion(Suggest(it.Row));
                Revalidate(it, refresh: false);
            }

            RefreshCounts();
            SetStatus($"Cuenta {cuenta}{(item.CentroCosto.Trim() is { Length: > 0 } cc ? $" (C. costo {cc})" : string.Empty)} guardada como predeterminada de {item.Row.Sunat?.RazonSocial?.Trim() ?? rut}{(existing?.Currency is { Length: > 0 } mm ? $" (en {(mm == "USD" ? "dólares" : "soles")})." : ".")}", isError: false);
        }
        catch (InvalidOperationException ex)
        {
            SetStatus(ex.Message, isError: true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo guardar la cuenta predeterminada de {Rut}", rut);
            SetStatus("No se pudo guardar la cuenta predeterminada: " + ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Arma el asiento del comprobante con lo elegido y deja en <c>Problem</c> lo que falta
    /// (vacío si está listo para grabar).
    /// </summary>
    public void Revalidate(SireLlevarItem item, bool refresh = true)
    {
        if (item.IsWritten) return;

        string problem;
        if (IsVentas)
        {
            var sale = SireVentaVoucherBuilder.ToSale(item.Row, Choice(item), _defaults, PerTributario, 1, out var messages);
            if (sale is not null && _salesLayout is not null)
            {
                // Las reglas del paquete de venta según la columna NETO detectada.
                messages.AddRange(SireVentaVoucherBuilder.Check(sale, _salesLayout));
            }
            // Only the first problem is shown, followed by how many more there are. For example,
            // three messages show the first one with " (+2)".
            problem = messages.Count == 0 ? string.Empty : Capitalize(messages[0]) + (messages.Count > 1 ? $" (+{messages.Count - 1})" : string.Empty);
        }
        else
        {
            SireCompraVoucherBuilder.Build(item.Row, Choice(item), _defaults, PerTributario, out var messages);
            problem = messages.Count == 0 ? string.Empty : Capitalize(messages[0]) + (messages.Count > 1 ? $" (+{messages.Count - 1})" : string.Empty);
        }

        // A missing account takes priority over any builder message, except on rows done by items,
        // where each item brings its own account.
        if (!item.PorItems && item.Cuenta.Trim().Length == 0)
        {
            problem = $"Falta la cuenta contable: escríbela aquí, o regístrala en Clientes y Proveedores (del {Parte}) o en Apariencia → Cuentas predeterminadas";
        }

        // Falta el tipo de cambio y no está ni en FENRINO ni en SUNAT.
        if (problem.Length == 0 && !item.IsWritten && SinTipoCambio(item.Row))
        {
            problem = $"Falta el T.C. del {FechaTc(item.Row):dd/MM/yyyy}: cárgalo en FENRINO (tipo de cambio) o escríbelo en la columna TC";
        }

        // Va por ítems pero no se pudieron leer los ítems del XML.
        if (problem.Length == 0 && item.PorItems && PartesDe(item) is not { Count: > 0 })
        {
            problem = "Va por ítems, pero no se pudieron leer los ítems del XML: vuelve a «Una línea» o importa el XML";
        }

        item.Problem = problem;
        if (refresh) RefreshCounts();
    }

    private static string Capitalize(string text)
        => text.Length == 0 ? text : char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) + text[1..];

    /// <summary>True si el comprobante necesita un TC por fecha porque no trae uno.</summary>
    private bool NecesitaTcPorFecha(SireComparisonRow row)
    {
        if (row.TipoCambioElegido is { } elegido && elegido > 0)
        {
            return false; // el TC ya está elegido
        }

        // A receipt in dollars needs a date rate only if SUNAT gave none. Purchases in soles
        // always need one, and sales in soles never do.
        return MonedaDe(row) == "USD"
            ? !(row.Sunat?.TipoCambio is > 0)   // un doc. en dólares necesita su TC
            : !IsVentas;                       // las compras en soles también lo piden
    }

    /// <summary>Fecha para el TC: la de emisión del comprobante (o la de la propuesta SUNAT).</summary>
    private static DateTime? FechaTc(SireComparisonRow row)
        => (row.FechaEmision ?? row.Sunat?.FechaEmision)?.Date;

    /// <summary>El TC a la venta de SUNAT consultado en línea cuando FENRINO no lo tiene, o null.</summary>
    private decimal? TcSunatSiFalta(SireComparisonRow row)
    {
        if (!NecesitaTcPorFecha(row) || FechaTc(row) is not { } fecha)
        {
            return null;
        }

        // A FENRINO rate for that date makes the SUNAT lookup unnecessary.
        if (_defaults.SellRate(fecha) is > 0m)
        {
            return null;
        }

        return _tcSunatPorFecha.TryGetValue(fecha, out var rate) ? rate : null;
    }

    /// <summary>True si el comprobante necesita TC y no hay en FENRINO ni en SUNAT (o no tiene fecha).</summary>
    private bool SinTipoCambio(SireComparisonRow row)
    {
        if (!NecesitaTcPorFecha(row))
        {
            return false;
        }

        if (FechaTc(row) is not { } fecha)
        {
            return true;
        }

        // Del catálogo de FENRINO o de lo consultado a SUNAT.
        if (_defaults.SellRate(fecha) is > 0m)
        {
            return false;
        }

        return TcSunatSiFalta(row) is not > 0m;
    }

    /// <summary>
    /// Consulta el tipo de cambio a la venta de SUNAT de las fechas que lo necesitan y que
    /// FENRINO no tiene, y vuelve a validar los comprobantes.
    /// </summary>
    private async Task LoadTipoCambioSunatAsync(IServiceScope scope)
    {
        var fechas = Items
            .Select(i => i.Row)
            .Where(NecesitaTcPorFecha)
            .Select(FechaTc)
            .Where(f => f is not null && _defaults.SellRate(f.Value) is not > 0m)
            .Select(f => f!.Value)
            .Distinct()
            .ToList();

        if (fechas.Count == 0)
        {
            return;
        }

        try
        {
            var rates = scope.ServiceProvider.GetRequiredService<IExchangeRateService>();
            foreach (var fecha in fechas)
            {
                var lookup = await rates.GetSellRateAsync(fecha);
                // A date that was looked up but not found is stored as null, so it reads as
                // missing instead of being requested again.
                _tcSunatPorFecha[fecha] = lookup.Found ? lookup.Rate : null;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo leer el tipo de cambio de SUNAT");
        }

        foreach (var item in Items)
        {
            Revalidate(item, refresh: false);
        }
    }

    /// <summary>Resumen de los comprobantes sin TC (hasta cinco fechas); vacío si no falta ninguno.</summary>
    public string SinTipoCambioTexto()
    {
        var faltan = Items.Where(i => !i.IsWritten && SinTipoCambio(i.Row)).ToList();
        if (faltan.Count == 0)
        {
            return string.Empty;
        }

        var fechas = string.Join(", ",
            faltan.Select(i => FechaTc(i.Row)).Where(f => f is not null).Distinct().OrderBy(f => f).Take(5)
                .Select(f => f!.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)));

        return $"Falta el T.C. en {faltan.Count} comprobante(s) (no está en FENRINO ni en SUNAT para su fecha: {fechas}): no se graban. " +
               $"Cárgalo en FENRINO (tipo de cambio) o escríbelo en la columna TC / ventana Datos.";
    }

    private SireAsientoChoice Choice(SireLlevarItem item)
    {
        return new SireAsientoChoice(item.Cuenta, item.CentroCosto, item.Glosa, item.Presupuesto,
            item.PorItems ? PartesDe(item) : null, ContraparteDe(item), item.Row.TipoCambioElegido ?? TcSunatSiFalta(item.Row),
            item.Row.TipoBienElegido ?? string.Empty,
            item.Row.NoGravadoElegido);
    }

    /// <summary>Los ítems del XML del comprobante (leídos una sola vez); vacío si no hay.</summary>
    public IReadOnlyList<CpeItem> ItemsDe(SireLlevarItem item)
    {
        // The XML is parsed only once per row. A failure is cached as an empty list, so it is not
        // retried.
        if (item.XmlItems is { } cached)
        {
            return cached;
        }

        try
        {
            item.XmlItems = item.HasXml
                ? CpeDocumentReader.ParseDocumentFile(item.Row.XmlPath!).Items
                : Array.Empty<CpeItem>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudieron leer los ítems del XML {Path}", item.Row.XmlPath);
            item.XmlItems = Array.Empty<CpeItem>();
        }

        return item.XmlItems;
    }

    /// <summary>Lo que se reparte entre los ítems: bases gravadas + no gravado + ISC.</summary>
    public static decimal GastoDe(SireLlevarItem item)
    {
        var p = item.Row.Sunat;
        if (p is null) return 0m;
        // When any of the detailed base or IGV columns is non-zero, the bases are added up from
        // those columns. Otherwise the single BaseImponible is used. Each amount is taken as an
        // absolute value, so credit notes split positive amounts.
        var totalGravado = (p.BaseDg != 0m || p.IgvDg != 0m || p.BaseDgng != 0m || p.IgvDgng != 0m || p.BaseDng != 0m || p.IgvDng != 0m)
            ? Math.Abs(p.BaseDg) + Math.Abs(p.BaseDgng) + Math.Abs(p.BaseDng)
            : Math.Abs(p.BaseImponible);
        return totalGravado + Math.Abs(p.NoGravadoTotal) + Math.Abs(p.Isc);
    }

    /// <summary>Las líneas del gasto prorrateado para un comprobante.</summary>
    public List<SireGastoParte> PartesDe(SireLlevarItem item)
        => SireItemAllocator.Allocate(GastoDe(item), ItemsDe(item), item.ItemChoices, item.Cuenta, item.CentroCosto, item.Presupuesto);

    /// <summary>Clave de la memoria por ítem: RUC + descripción en mayúsculas, solo letras y dígitos, hasta 60.</summary>
    public static string ItemKey(string ruc, string descripcion)
    {
        // The key keeps only letters and digits in uppercase and is cut to 60 characters. Spacing
        // and punctuation in a description therefore do not produce separate entries.
        var d = new string(descripcion.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return ruc.Trim() + "|" + (d.Length > 60 ? d[..60] : d);
    }

    /// <summary>La cuenta y centro de costo recordados para el ítem del XML, o null.</summary>
    public SireItemChoice? Recordado(SireLlevarItem item, CpeItem cpe)
        => _itemMemory.TryGetValue(ItemKey(item.Row.DocumentoContraparte, cpe.Descripcion), out var choice)
            ? choice : null;

    /// <summary>Guarda en la memoria las elecciones por ítem del comprobante.</summary>
    public async Task RememberItemsAsync(SireLlevarItem item)
    {
        var cpe = ItemsDe(item);
        foreach (var choice in item.ItemChoices)
        {
            // Out-of-range lines or lines with no account are not remembered. The line number is
            // stored as 0 because the memory key goes by description, not by position.
            if (choice.Linea < 1 || choice.Linea > cpe.Count || choice.Cuenta.Trim().Length == 0) continue;
            _itemMemory[ItemKey(item.Row.DocumentoContraparte, cpe[choice.Linea - 1].Descripcion)] = choice with { Linea = 0 };
        }

        if (_itemMemoryPath.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_itemMemoryPath)!);
            // The memory is written to a temporary file and then moved over the old one, so an
            // interrupted save never leaves a half-written file.
            var temp = _itemMemoryPath + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(_itemMemory, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _itemMemoryPath, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo guardar {Path}", _itemMemoryPath);
        }
    }

    private async Task LoadItemMemoryAsync(IServiceScope scope)
    {
        try
        {
            var periodFolder = await scope.ServiceProvider.GetRequiredService<ISunatSireService>().GetPeriodFolderAsync(Book, PerTributario);
            // The memory file sits two levels above the period folder, so it is shared by every
            // period and book.
            var appRoot = Path.GetDirectoryName(Path.GetDirectoryName(periodFolder.TrimEnd(Path.DirectorySeparatorChar)) ?? periodFolder) ?? periodFolder;
            _itemMemoryPath = Path.Combine(appRoot, ItemMemoryFile);
            if (File.Exists(_itemMemoryPath))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, SireItemChoice>>(await File.ReadAllTextAsync(_itemMemoryPath));
                if (loaded is not null) _itemMemory = new(loaded, StringComparer.Ordinal);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo leer la memoria de cuentas por ítem");
        }
    }

    /// <summary>Pide abrir el desplegable de cuenta, centro de costo y presupuesto de cada ítem.</summary>
    public event Action<SireLlevarItem>? ItemsRequested;

    [RelayCommand]
    private void OpenItems(SireLlevarItem item)
    {
        if (item is null || IsVentas || item.IsWritten) return;
        if (!item.HasXml)
        {
            SetStatus($"{item.Documento} no tiene su XML: bájalo o impórtalo en la bandeja para registrarlo por ítems.", isError: true);
            return;
        }

        if (ItemsDe(item).Count == 0)
        {
            SetStatus($"No se pudieron leer los ítems del XML de {item.Documento}.", isError: true);
            return;
        }

        ItemsRequested?.Invoke(item);
    }

    /// <summary>Registrar por ítems está disponible en los dos libros.</summary>
    public bool CanUsePorItems => true;

    /// <summary>La hoja con formato tipo SIRE solo se usa para compras; para ventas solo sirve el formato
    /// de FENRINO.</summary>
    public bool CanUseSireFormat => !IsVentas;

    [RelayCommand]
    private void ApplyBulk()
    {
        var marcados = Items.Where(i => i.Include && !i.IsWritten).ToList();
        if (marcados.Count == 0)
        {
            SetStatus("Marca en «Llevar» los comprobantes a los que quieres aplicar los cambios.", isError: true);
            return;
        }

        if (BulkCuenta.Trim().Length + BulkCentroCosto.Trim().Length + BulkPresupuesto.Trim().Length + BulkGlosa.Trim().Length == 0)
        {
            SetStatus("Escribe la cuenta, el C. costo, el PRE o la glosa que quieres poner a los marcados.", isError: true);
            return;
        }

        foreach (var item in marcados)
        {
            if (BulkCuenta.Trim().Length > 0) item.Cuenta = BulkCuenta.Trim();
            if (BulkCentroCosto.Trim().Length > 0) item.CentroCosto = BulkCentroCosto.Trim();
            if (BulkPresupuesto.Trim().Length > 0) item.Presupuesto = BulkPresupuesto.Trim();
            if (BulkGlosa.Trim().Length > 0) item.Glosa = BulkGlosa.Trim();
        }

        var cambios = new[] { BulkCuenta.Trim().Length > 0 ? "cuenta " + BulkCuenta.Trim() : null, BulkCentroCosto.Trim().Length > 0 ? "C. costo " + BulkCentroCosto.Trim() : null, BulkPresupuesto.Trim().Length > 0 ? "PRE " + BulkPresupuesto.Trim() : null, BulkGlosa.Trim().Length > 0 ? "glosa" : null }
            .Where(c => c is not null);
        SetStatus($"Se puso {string.Join(", ", cambios)} a {marcados.Count} comprobante(s). En los que van por ítems, solo cambian los ítems sin cuenta propia.", isError: false);

        BulkCuenta = BulkCentroCosto = BulkPresupuesto = BulkGlosa = string.Empty;
        RefreshCounts();
    }

    private static IReadOnlyList<CatalogOption> ToOptions(IReadOnlyDictionary<string, string> source)
        => source.Where(p => p.Key.Trim().Length > 0)
                 .Select(p => new CatalogOption(p.Key.Trim(), (p.Value ?? string.Empty).Trim()))
                 .OrderBy(o => o.Code, StringComparer.Ordinal)
                 .ToList();

    /// <summary>Nombre del presupuesto en FENRINO; vacío si no hay catálogo o el código no existe.</summary>
    public string PresupuestoNombre(string codigo)
        => _defaults.Presupuestos.TryGetValue(codigo.Trim(), out var nombre) ? nombre.Trim() : string.Empty;

    /// <summary>True/False/null según los marcados de los comprobantes pendientes (para la cabecera).</summary>
    public bool? AllIncluded
    {
        get => RowSelection.State(Items.Where(i => !i.IsWritten), i => i.Include);
        set
        {
            // A null value from the three-state header checks every pending row.
            var incluir = value != false;
            foreach (var item in Items.Where(i => !i.IsWritten))
            {
                item.Include = incluir;
            }

            RefreshCounts();
        }
    }

    public void RefreshCounts()
    {
        OnPropertyChanged(nameof(AllIncluded));
        CountReady = Items.Count(i => i.IsReady);
        CountReviewAccount = Items.Count(i => i.NeedsAccountReview);
        CountNeedData = Items.Count(i => !i.IsReady && !i.IsWritten);
        CountMissingGlosa = Items.Count(i => !i.IsWritten && i.Glosa.Trim().Length == 0);
        CountSelected = Items.Count(i => i.Include && !i.IsWritten);
        OnPropertyChanged(nameof(CountReadySelected));
        OnPropertyChanged(nameof(WriteButtonText));
        WriteCommand.NotifyCanExecuteChanged();
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    /// <summary>Guarda en el XML de trabajo las cuentas, centros de costo, glosas y presupuestos elegidos.</summary>
    public async Task SaveChoicesAsync()
    {
        var dirty = Items.Where(i => i.Dirty).ToList();
        if (dirty.Count == 0)
        {
            return;
        }

        var glosas = new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal);
        foreach (var item in dirty)
        {
            var glosa = SireGlosaPrompt.Clean(item.Glosa);
            var cuenta = item.Cuenta.Trim();
            var centroCosto = item.CentroCosto.Trim();
            var origenGlosa = item.GlosaIsAi ? "IA" : "Manual";
            // A field that still holds the suggested value is saved empty, so it follows future
            // suggestions. A cost center or budget cleared on purpose is saved as "-" so that the
            // blank value is kept.
            var cuentaWork = item.IsSuggestedAccount ? string.Empty : cuenta;
            var centroCostoWork = item.IsSuggestedCostCenter ? string.Empty : (centroCosto.Length == 0 ? "-" : centroCosto);
            var presupuestoWork = item.IsSuggestedPresupuesto ? (string?)null : item.Presupuesto.Trim();
            glosas[item.Row.Key] = new SireGlosaEntry(glosa, origenGlosa, cuentaWork, centroCostoWork,
                presupuestoWork is null ? string.Empty : (presupuestoWork.Length == 0 ? "-" : presupuestoWork),
                item.PorItems,
                item.ItemChoices.ToList());

            // La fila se actualiza enseguida, igual que lo que queda en el XML.
            item.Row.PresupuestoElegido = presupuestoWork;
            item.Row.PorItems = item.PorItems;
            item.Row.ItemsElegidos = item.ItemChoices.Count > 0 ? item.ItemChoices.ToList() : null;
            item.Row.Glosa = glosa;
            item.Row.GlosaOrigen = glosa.Length > 0 ? origenGlosa : string.Empty;
            item.Row.CuentaElegida = cuentaWork.Length > 0 ? cuentaWork : null;
            // The row is updated together with what is sent to the working XML, so rebuilding the
            // entry uses the same choices without having to reload.
            item.Row.CentroCostoElegido = item.IsSuggestedCostCenter ? null : centroCosto;
        }

        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ISunatSireService>().SaveGlosasAsync(Book, PerTributario, glosas);
        foreach (var item in dirty)
        {
            item.Dirty = false;
        }
    }

    [RelayCommand]
    private async Task ProposeGlosasAsync()
    {
        var targets = Items.Where(i => !i.IsWritten && i.Glosa.Trim().Length == 0).ToList();
        if (targets.Count == 0)
        {
            SetStatus("Todos tienen glosa.", isError: false);
            return;
        }

        IsBusy = true;
        try
        {
            var progress = new Progress<string>(m => ProgressMessage = m);
            using var scope = _scopeFactory.CreateScope();
            var proposal = await scope.ServiceProvider.GetRequiredService<ISireGlosaService>()
                .ProposeAsync(Book, targets.Select(t => t.Row).ToList(), null, progress);

            foreach (var item in targets)
            {
                if (proposal.Glosas.TryGetValue(item.Row.Key, out var glosa))
                {
                    item.SetProposedGlosa(glosa, proposal.FromAi.Contains(item.Row.Key));
                }
            }

            await SaveChoicesAsync();
            RefreshCounts();
            SetStatus(proposal.Message.Length > 0 ? proposal.Message + " Revísalas en la columna Glosa." : "No se pudo proponer glosas.", proposal.IsError);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al proponer glosas en «Llevar a FENRINO»");
            SetStatus("No se pudo proponer las glosas: " + ex.Message, isError: true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    /// <summary>Nombre sugerido para el Excel de importación de FENRINO.</summary>
    public string SuggestedExportFileName => $"FENRINO_{(IsVentas ? "ventaAPP" : "COMPRA")}_{PerTributario}.xlsx";

    /// <summary>Nombre sugerido para el formato tipo SIRE: mismo asiento, distinta plantilla.</summary>
    public string SuggestedSireFormatFileName => $"FENRINO_Sire_compras_{PerTributario}.xlsx";

    public async Task<bool> ExportAsync(string filePath, bool formatoSire = false)
    {
        var selected = Items.Where(i => i.Include && !i.IsWritten).Select(i => i.Row).ToList();
        if (selected.Count == 0)
        {
            SetStatus("Marca al menos un comprobante.", isError: true);
            return false;
        }

        IsBusy = true;
        ProgressMessage = "Armando el Excel de importación de FENRINO…";

        // Cuenta cambiada a mano que no quedó guardada: se usa solo para este Excel y luego se restaura.
        var overrides = new List<(SireComparisonRow Row, string? Previous)>();
        try
        {
            // Primero se guardan las elecciones en el XML de trabajo.
            await SaveChoicesAsync();

            foreach (var item in Items.Where(i => i.Include && !i.IsWritten))
            {
                if (item.Row.CuentaElegida is { Length: > 0 })
                {
                    continue;
                }

                var cuentaActual = item.Cuenta.Trim();
                // An account is forced onto the row for this Excel only when it differs from the
                // one the exporter would use on its own. Rows that already have a saved choice are
                // left as they are.
                if (cuentaActual.Length > 0 &&
                    !string.Equals(cuentaActual, CuentaDelExcel(item.Row), StringComparison.OrdinalIgnoreCase))
                {
                    overrides.Add((item.Row, item.Row.CuentaElegida));
                    item.Row.CuentaElegida = cuentaActual;
                }
            }

            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var result = formatoSire && !IsVentas
                ? await service.ExportMissingSireFormatAsync(Book, PerTributario, selected, filePath)
                : await service.ExportMissingFenrinoAppAsync(Book, PerTributario, selected, filePath);

            SetStatus(result.Message, isError: false);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al exportar desde «Llevar a FENRINO»");
            SetStatus("No se pudo guardar el Excel: " + ex.Message, isError: true);
            return false;
        }
        finally
        {
            // The temporary account overrides are always put back, even when the export fails.
            // This way an unsaved manual account never stays on the row as if it had been chosen.
            foreach (var (row, previous) in overrides)
            {
                row.CuentaElegida = previous;
            }

            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    /// <summary>La cuenta que llevaba el Excel sin que el usuario la hubiera cambiado.</summary>
    private string CuentaDelExcel(SireComparisonRow row)
    {
        var sugerida = SireCompraVoucherBuilder.Suggest(row, _defaults).Cuenta.Trim();
        return sugerida.Length > 0 ? sugerida : (IsVentas ? _defaults.CuentaVentas : _defaults.CuentaCompras).Trim();
    }

    /// <summary>Se puede grabar directo: hay conexión con FENRINO, no está ocupado y hay marcados listos.</summary>
    private bool CanWrite() => CanWriteDirect && !IsBusy && FenrinoConnected && CountReadySelected > 0;

    /// <summary>Por qué no se puede todavía grabar directo (null si se puede).</summary>
    public string? DirectWriteProblem()
    {
        if (Items.Count == 0) return "No hay comprobantes.";
        if (!FenrinoConnected) return "No hay conexión con FENRINO.";
        // When direct writing is off, the status message already explains why, for example a NETO
        // column that could not be matched.
        if (!CanWriteDirect) return StatusMessage.Length == 0 ? "La grabación directa en FENRINO no está disponible para este libro." : StatusMessage;

        foreach (var item in Items)
        {
            string? why = null;
            if (item.IsWritten) why = "ya se grabó";
            else if (item.Problem.Length > 0) why = item.Problem;
            else if (!item.PorItems && item.Cuenta.Trim().Length == 0) why = "falta la cuenta contable";
            else if (item.NeedsAccountReview) why = "la cuenta es la general de compras (el proveedor no tiene cuenta propia): revísala";
            else if (PreselectedTransactionId is { } movement && item.Pago?.Candidate?.Movement.TransactionId != movement)
            {
                // El movimiento elegido en Bancos no quedó como pago de este comprobante.
                why = "este movimiento no se pudo elegir como su pago";
            }

            if (why is not null)
            {
                return $"{item.Documento} ({item.Row.RazonSocial.Trim()}): {why}.";
            }
        }

        return null;
    }

    /// <summary>Si es true, los asientos de los pagos vinculados no se envían solos a FENRINO.</summary>
    public bool SkipDirectSend { get; init; }

    /// <summary>Solo registra los comprobantes: no busca ni vincula pagos del banco.</summary>
    public bool RegisterOnly { get; init; }

    /// <summary>Aviso de SSCO de las compras a grabar (null si no hay).</summary>
    public string? SscoWarning { get; private set; }

    /// <summary>Resumen de qué cuenta y centro de costo lleva cada comprobante, para la cabecera del aviso.</summary>
    public string DirectSummary
    {
        get
        {
            var lines = string.Join(Environment.NewLine, Items.Select(item =>
            {
                var cuentaTexto = item.PorItems ? "por ítems" : (item.Cuenta.Trim() + " " + item.CuentaNombre).Trim();
                var centro = item.CentroCosto.Trim().Length > 0 ? " · C. costo " + item.CentroCosto.Trim() : string.Empty;
                return $"•  {item.Documento} · {item.Row.RazonSocial.Trim()} · {item.TotalText}{Environment.NewLine}     Cuenta {cuentaTexto}{centro} ({item.CuentaMotivo})";
            }));
            var aviso = SscoWarning;
            return lines + (aviso is { Length: > 0 } ? Environment.NewLine + Environment.NewLine + aviso : string.Empty);
        }
    }

    /// <summary>Pide la confirmación a la vista; al aceptar se graban los asientos.</summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void Write() => WriteRequested?.Invoke();

    public event Action? WriteRequested;

    /// <summary>
    /// Arma el plan de grabado (vouchers y, si faltan, clientes/proveedores) y el texto del aviso de confirmación.
    /// Null si no se puede grabar todavía: en <see cref="StatusMessage"/> queda por qué (salvo que no haya nada listo).
    /// </summary>
    public async Task<FenrinoSendPlan?> PrepareWriteAsync()
    {
        var selected = Items.Where(i => i.Include && i.IsReady).ToList();
        if (selected.Count == 0)
        {
            return null;
        }

        // Un mismo movimiento del banco no puede quedar como pago de dos comprobantes.
        var repetido = selected.Where(HasOtherPayment)
            .GroupBy(i => i.Pago!.Candidate!.Movement.TransactionId)
            .FirstOrDefault(g => g.Count() > 1);
        if (repetido is not null)
        {
            SetStatus("El mismo movimiento del banco está elegido como pago de " + string.Join(" y ", repetido.Select(i => i.Documento)) + ": deja uno.", isError: true);
            return null;
        }

        IsBusy = true;
        ProgressMessage = "Preparando los asientos…";

        try
        {
            // Pending edits are saved before any vouchers are built, so the entries match what
            // stays in the working XML.
            await SaveChoicesAsync();

            using var scope = _scopeFactory.CreateScope();
            var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();
            if (!writer.CanWrite)
            {
                SetStatus("Tu usuario no tiene permiso para grabar en FENRINO (Integraciones.Configurar).", isError: true);
                return null;
            }

            var preflight = await writer.PreflightAsync();
            if (preflight.Problem is not null)
            {
                SetStatus(preflight.Problem, isError: true);
                return null;
            }

            var vouchers = new List<FenrinoVoucherToWrite>();
            var parties = new Dictionary<string, FenrinoPartyToCreate>(StringComparer.OrdinalIgnoreCase);
            // The voucher-to-row map is cleared on every preparation. WriteAsync and
            // WritePagosCajaAsync then only see the keys of the current plan.
            _voucherItems.Clear();

            if (IsVentas)
            {
                // Ventas: cada comprobante se convierte en una venta y el armador del paquete
                // aplica la columna NETO detectada y los tipos de cambio.
                var converted = new List<ConvertedSale>();
                var itemPorVenta = new Dictionary<int, SireLlevarItem>();
                foreach (var item in selected)
                {
                    // The line number is counted from the sales actually converted, not from the
                    // position in the selection. Skipped rows therefore leave no gaps, and each
                    // number maps back to exactly one row through itemPorVenta.
                    var nroLinea = converted.Count + 1;
                    var venta = SireVentaVoucherBuilder.ToSale(item.Row, Choice(item), _defaults, PerTributario, nroLinea, out var ventaProblems);
                    if (venta is null)
                    {
                        item.Problem = Capitalize(ventaProblems.FirstOrDefault() ?? "no se pudo armar el asiento");
                        continue;
                    }

                    converted.Add(venta);
                    itemPorVenta[nroLinea] = item;
                }

                var preparado = SalesVoucherBuilder.Build(converted, _salesLayout ?? SalesNetoLayout.Default,
                    SireVentaVoucherBuilder.RatesFor(converted, _defaults.SellRate));
                foreach (var paquete in preparado.Vouchers)
                {
                    // El segundo campo de la clave del voucher es el número de línea de la venta.
                    vouchers.Add(paquete);
                    // The voucher key is split on spaces into at most three parts and the second
                    // part is read as the sale's line number; that number is the key into
                    // itemPorVenta, so a key in any other shape leaves the voucher without a tray
                    // row and it is never marked as written.
                    if (int.TryParse(paquete.Key.Split(' ', 3)[1], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var nroLinea) && itemPorVenta.TryGetValue(nroLinea, out var filaVenta))
                    {
                        _voucherItems[paquete.Key] = filaVenta;
                        if (filaVenta.Presupuesto.Trim().Length > 0)
                        {
                            // Las líneas de la cuenta de ingreso llevan el presupuesto elegido.
                            foreach (var linea in paquete.Lines.Where(l => string.Equals(l.Cuenta.Trim(), filaVenta.Cuenta.Trim(), StringComparison.OrdinalIgnoreCase)))
                            {
                                linea.Presupuesto = filaVenta.Presupuesto.Trim();
                            }
                        }
                    }
                }

                foreach (var party in preparado.Parties.Where(p => p.Rut.Length > 0))
                {
                    parties.TryAdd(party.Rut, party);
                }

                foreach (var filaProblem in preparado.Problems)
                {
                    // Problems from the sales package builder carry the same line number as their
                    // second space-separated field. Only the text after "): " is kept, so the grid
                    // shows the reason without the row prefix.
                    var partes = filaProblem.Split(' ', 3);
                    if (partes.Length >= 2 && int.TryParse(partes[1], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var nro) &&
                        itemPorVenta.TryGetValue(nro, out var itemConProblema))
                    {
                        var coma = filaProblem.IndexOf("): ", StringComparison.Ordinal);
                        itemConProblema.Problem = Capitalize(coma >= 0 ? filaProblem[(coma + 3)..] : filaProblem);
                    }
                }
            }
            else
            {
                foreach (var item in selected)
                {
                    var voucher = SireCompraVoucherBuilder.Build(item.Row, Choice(item), _defaults, PerTributario, out var itemProblems);
                    if (voucher is null)
                    {
                        item.Problem = Capitalize(itemProblems.FirstOrDefault() ?? "no se pudo armar el asiento");
                        continue;
                    }

                    vouchers.Add(voucher);
                    _voucherItems[voucher.Key] = item;

                    // El proveedor a crear sale de la propuesta SUNAT.
                    var party = SireCompraVoucherBuilder.Party(item.Row.Sunat);
                    if (party.Rut.Length > 0)
                    {
                        parties.TryAdd(party.Rut, party);
                    }
                }
            }

            RefreshCounts();

            if (vouchers.Count == 0)
            {
                SetStatus($"No hay {LibroText} listas para grabar.", isError: true);
                return null;
            }

            // Aviso de SSCO solo para compras.
            SscoWarning = IsVentas
                ? null
                : await Solvedex.Desktop.Services.SunatSscoList.WarningForAsync(_voucherItems.Values.Select(i => (i.Row.DocumentoContraparte, i.Row.RazonSocial)), false);

            var lines = vouchers.Sum(v => v.Lines.Count);
            var warning =
                $"Se van a grabar en FENRINO {vouchers.Count} {LibroText} de {PeriodDisplay} en el origen " +
                $"{(IsVentas ? _defaults.OrigenVentas : _defaults.OrigenCompras)} " +
                (IsVentas
                    ? $"({lines} líneas de asiento: cuenta por cobrar, IGV con el registro de ventas e ingreso)."
                    : $"({lines} líneas de asiento: gasto, IGV con el registro de compras y cuenta por pagar).") +
                $"{Environment.NewLine}{Environment.NewLine}" +
                "FENRINO les asigna el número de voucher siguiente del mes. Son comprobantes que hoy no están en FENRINO. " +
                $"Por seguridad, al grabar Solvedex revisa otra vez el registro de {LibroText}: si alguno ya se registró (mismo RUC, tipo y número), lo salta y no lo duplica. " +
                $"Los {(IsVentas ? "clientes" : "proveedores")} que no existan se crean." +
                (preflight.WillBackup ? " Antes se hace una copia de la base de FENRINO." : string.Empty) +
                $"{Environment.NewLine}{Environment.NewLine}Después, en FENRINO, actualiza los saldos (reproceso): Solvedex graba los asientos, no los saldos acumulados." +
                (selected.Count(i => i.Row.PagoCaja is not null) is var nCaja and > 0
                    ? Environment.NewLine + Environment.NewLine + (IsVentas
                        ? $"{nCaja} venta(s) tienen cobro en caja: después de grabarlas se graba su cobro (caja al Debe, 12 al Haber) en el origen elegido."
                        : $"{nCaja} compra(s) tienen pago con caja: después de grabarlas se graba su pago (42 al Debe, caja al Haber) en el origen elegido.")
                    : string.Empty) +
                (SinTipoCambioTexto() is { Length: > 0 } tcFalta ? $"{Environment.NewLine}{Environment.NewLine}Atención: {tcFalta}" : string.Empty) +
                (SscoWarning is { Length: > 0 } ? $"{Environment.NewLine}{Environment.NewLine}{SscoWarning}" : string.Empty) +
                $"{Environment.NewLine}{Environment.NewLine}¿Continuar?";

            var description = $"SIRE {(IsVentas ? "Ventas" : "Compras")} {PerTributario}: {vouchers.Count} comprobantes";
            return new FenrinoSendPlan(new FenrinoWriteRequest
            {
                Description = description,
                Vouchers = vouchers,
                Parties = parties.Values.ToList(),
                DuplicateRule = FenrinoDuplicateRule.SkipExisting,
            }, warning, preflight.OpenElsewhere);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al preparar la grabación en FENRINO");
            SetStatus("No se pudo preparar la grabación: " + ex.Message, isError: true);
            return null;
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    /// <summary>Pide mostrar la vista previa del asiento de un comprobante, sin grabar nada.</summary>
    public event Action<SireAsientoPreview>? PreviewRequested;

    /// <summary>Pide mostrar el asiento tal como quedó grabado en FENRINO.</summary>
    public event Action<FenrinoVoucherDetailViewModel>? VoucherDetailRequested;

    [RelayCommand]
    private void PreviewEntry(SireLlevarItem item)
    {
        if (item is null || item.IsWritten) return;

        try
        {
            FenrinoVoucherToWrite? voucher = null;
            var problems = new List<string>();
            if (IsVentas)
            {
                var sale = SireVentaVoucherBuilder.ToSale(item.Row, Choice(item), _defaults, PerTributario, 1, out var saleProblems);
                problems.AddRange(saleProblems);
                if (sale is not null)
                {
                    var sales = new List<ConvertedSale> { sale };
                    var built = SalesVoucherBuilder.Build(sales, _salesLayout ?? SalesNetoLayout.Default,
                        SireVentaVoucherBuilder.RatesFor(sales, _defaults.SellRate));
                    foreach (var problem in built.Problems)
                    {
                        var coma = problem.IndexOf("): ", StringComparison.Ordinal);
                        problems.Add(coma >= 0 ? problem[(coma + 3)..] : problem);
                    }

                    voucher = built.Vouchers.FirstOrDefault();
                    if (voucher is not null && item.Presupuesto.Trim().Length > 0)
                    {
                        foreach (var linea in voucher.Lines.Where(l => string.Equals(l.Cuenta.Trim(), item.Cuenta.Trim(), StringComparison.OrdinalIgnoreCase)))
                        {
                            linea.Presupuesto = item.Presupuesto.Trim();
                        }
                    }
                }
            }
            else
            {
                voucher = SireCompraVoucherBuilder.Build(item.Row, Choice(item), _defaults, PerTributario, out var buildProblems);
                problems.AddRange(buildProblems);
            }

            if (voucher is null || voucher.Lines.Count == 0)
            {
                SetStatus($"No se puede armar el asiento de {item.Documento}: {Capitalize(problems.FirstOrDefault() ?? "faltan datos")}.", isError: true);
                return;
            }

            PreviewRequested?.Invoke(BuildPreview(item, voucher, problems));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo armar la vista previa del asiento de {Documento}", item.Documento);
            SetStatus("No se pudo armar la vista previa del asiento: " + ex.Message, isError: true);
        }
    }

    private SireAsientoPreview BuildPreview(SireLlevarItem item, FenrinoVoucherToWrite voucher, IReadOnlyList<string> problems)
    {
        var lines = voucher.Lines.Select(l =>
        {
            var detraccion = l.DetraccionNumero.Trim();
            return new SireAsientoPreviewLine(
                l.Cuenta.Trim(),
                AccountName(l.Cuenta),
                AmountText(l.Debe),
                AmountText(l.Haber),
                l.CentroCosto.Trim(),
                l.Presupuesto.Trim(),
                l.Doc.Trim(),
                l.Numero.Trim(),
                l.Rut.Trim(),
                l.Moneda.Trim(),
                l.TipoCambio != 1m ? l.TipoCambio.ToString("N3", CultureInfo.InvariantCulture) : string.Empty,
                l.Libro.Trim().Length > 0 ? l.Libro.Trim() + " · IGV " + l.Igv.ToString("N2", CultureInfo.InvariantCulture) : string.Empty,
                l.Glosa.Trim(),
                detraccion.Length > 0 ? (detraccion.Trim('0').Length == 0 ? "Sujeta (sin constancia)" : detraccion) : string.Empty);
        }).ToList();

        var debe = voucher.Lines.Sum(l => l.Debe);
        var haber = voucher.Lines.Sum(l => l.Haber);
        // The totals are rounded to two decimals before comparing, so tiny decimal remainders do
        // not count as a difference.
        var cuadra = Math.Round(debe - haber, 2) == 0m;
        var detail = $"Vista previa: aún no se graba nada. Origen {voucher.Origen.Trim()}, mes {voucher.Mes.Trim()}, fecha {voucher.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}. FENRINO le pone el número de voucher al grabar."
            + (item.PorItems ? " Registrado por ítems." : string.Empty)
            + (problems.Count > 0 ? " Aviso: " + Capitalize(problems[0]) + "." : string.Empty);

        return new SireAsientoPreview(
            "Asiento de " + item.Documento + " · " + item.Row.RazonSocial,
            detail,
            lines,
            debe.ToString("N2", CultureInfo.InvariantCulture),
            haber.ToString("N2", CultureInfo.InvariantCulture),
            cuadra ? "Cuadra: Debe = Haber" : "No cuadra: diferencia " + (debe - haber).ToString("N2", CultureInfo.InvariantCulture),
            cuadra);
    }

    [RelayCommand]
    private void ViewInFenrino(SireLlevarItem item)
    {
        if (item is null || !item.CanViewInFenrino) return;

        VoucherDetailRequested?.Invoke(new FenrinoVoucherDetailViewModel(_scopeFactory, item.WrittenOrigen, item.WrittenVou, item.WrittenMes));
    }

    /// <summary>Tipo de documento a vincular en Bancos según el libro.</summary>
    private ReconciliationTargetType TargetType
        => IsVentas ? ReconciliationTargetType.AccountReceivable : ReconciliationTargetType.AccountPayable;

    /// <summary>Busca en Bancos los movimientos que pueden ser el pago de cada comprobante y propone uno.</summary>
    private async Task LoadPaymentCandidatesAsync(IServiceScope scope)
    {
        if (RegisterOnly) return;

        try
        {
            ProgressMessage = "Buscando los pagos en Bancos…";
            var reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            var movements = await reconciliation.GetPendingMovementsAsync(TargetType, null, 2000);
            var picked = new HashSet<Guid>();

            foreach (var item in Items)
            {
                // Receipts paid with cash do not get bank payment candidates.
                if (item.Row.PagoCaja is not null) continue;

                var candidates = SirePagoMatcher.Find(item.Row.Sunat, DetraccionDelXml(item.Row), movements, 5);
                foreach (var candidate in candidates)
                {
                    item.PagoOptions.Add(new SireLlevarPagoOption(candidate));
                }

                // The movement preselected in Bancos is forced onto every receipt, even when the
                // matcher did not suggest it.
                if (PreselectedTransactionId is { } pre && movements.FirstOrDefault(m => m.TransactionId == pre) is { } movement)
                {
                    var option = item.PagoOptions.FirstOrDefault(o => o.Candidate?.Movement.TransactionId == pre);
                    if (option is null)
                    {
                        option = new SireLlevarPagoOption(new SirePagoCandidate(movement, movement.Remaining, false, "Elegido en Bancos"));
                        item.PagoOptions.Add(option);
                    }

                    item.Pago = option;
                }
                else
                {
                    var pick = SirePagoMatcher.AutoPick(candidates);
                    // Each automatic pick can be used by only one receipt. A movement that was
                    // already picked is not offered as the automatic pick again.
                    if (pick is not null && picked.Add(pick.Movement.TransactionId))
                    {
                        item.Pago = item.PagoOptions.First(o => o.Candidate == pick);
                    }
                }

                item.NotifyPagoOptions();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudieron leer los movimientos del banco para los pagos");
        }
    }

    /// <summary>Monto de la detracción leído del XML (redondeado), o null si no hay.</summary>
    private static decimal? DetraccionDelXml(SireComparisonRow row)
    {
        var path = row.XmlPath;
        if (path is null || !File.Exists(path))
        {
            return null;
        }

        try
        {
            return CpeDocumentReader.ParseDocumentFile(path).DetraccionMonto is { } monto && monto > 0m
                ? DetraccionCompraBuilder.Redondear(monto)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Vincula los pagos elegidos de los comprobantes grabados con sus movimientos del banco; devuelve el texto para el estado.</summary>
    private async Task<string> LinkPaymentsAsync(IReadOnlyList<SireLlevarItem> written)
    {
        if (RegisterOnly) return string.Empty;

        var withPayment = written.Where(i => i.Pago?.Candidate is not null && i.Row.PagoCaja is null).ToList();
        if (withPayment.Count == 0) return string.Empty;

        var direct = DirectFenrinoDispatch.IsEnabled && !SkipDirectSend;
        var sent = 0;
        var sentVouchers = new List<string>();
        var remaining = new Dictionary<Guid, decimal>();
        ProgressMessage = "Vinculando los pagos con los movimientos del banco…";
        var linked = 0;
        var problems = new List<string>();

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // The pending documents are imported from FENRINO first, because the receipts just
            // written have to show up as open documents before SearchOpenDocumentsAsync can find
            // them for linking.
            var import = IsVentas
                ? await scope.ServiceProvider.GetRequiredService<IAccountReceivableService>().ImportFromFenrinoAsync()
                : await scope.ServiceProvider.GetRequiredService<IAccountPayableService>().ImportFromFenrinoAsync();
            if (!import.Succeeded)
            {
                return " Los pagos no se vincularon: no se pudieron traer los pendientes de FENRINO (" + import.ErrorMessage + "). Vincúlalos desde Bancos.";
            }

            var reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            foreach (var item in withPayment)
            {
                try
                {
                    var sunat = item.Row.Sunat!;
                    var candidate = item.Pago!.Candidate!;
                    var numero = FenrinoAppExport.DocumentNumber(sunat.Serie, sunat.Numero);
                    var open = await reconciliation.SearchOpenDocumentsAsync(numero, TargetType);
                    var ruc = sunat.NroDocIdentidad.Trim();
                    var document = open.FirstOrDefault(d =>
                        string.Equals(d.PartyCode.Trim(), ruc, StringComparison.OrdinalIgnoreCase) &&
                        SameNumber(d.DocumentNumber, sunat.Serie, sunat.Numero));
                    if (document is null)
                    {
                        problems.Add(item.Documento + ": no aparece en los pendientes");
                        continue;
                    }

                    var movementId = candidate.Movement.TransactionId;
                    // The remaining amount of each movement is carried across receipts, so two
                    // documents paid by one movement use up its balance in order. For example,
                    // with 1,000.00 left and balances of 600.00 and 700.00, the links are 600.00
                    // and then 400.00.
                    var left = remaining.TryGetValue(movementId, out var rest) ? rest : candidate.Movement.Remaining;
                    var amount = Math.Min(left, Math.Abs(document.Balance));
                    // A movement already used up by earlier receipts, or a document with a zero
                    // balance, produces no link. It is reported as a problem instead.
                    if (amount <= 0m)
                    {
                        problems.Add(item.Documento + ": el movimiento ya quedó cubierto por los anteriores");
                        continue;
                    }

                    await reconciliation.CreateLinkAsync(new CreateReconciliationLinkRequest
                    {
                        BankTransactionId = movementId,
                        TargetType = TargetType,
                        DocumentId = document.DocumentId,
                        Amount = amount,
                        Notes = item.Glosa.Trim().Length > 0 ? item.Glosa.Trim() : null
                    });
                    remaining[movementId] = left - amount;
                    item.PagoResultado = $"Vinculado: {candidate.Movement.TransactionDate:dd/MM} {candidate.Movement.CurrencyLabel} {amount:N2}";
                    linked++;

                    if (direct)
                    {
                        ProgressMessage = $"Enviando a FENRINO el asiento del {(IsVentas ? "cobro" : "pago")} de {item.Documento}…";
                        // With direct sending turned on, each link is sent to FENRINO right away.
                        // If sending fails, the link stays in the Integration Queue.
                        var send = await DirectFenrinoDispatch.PrepareAndSendAsync(scope.ServiceProvider, movementId, CancellationToken.None, true);
                        if (send.Sent)
                        {
                            sent++;
                            sentVouchers.Add(send.Voucher?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
                            item.PagoResultado += $" · enviado ({send.Voucher})";
                            continue;
                        }

                        item.PagoResultado += send.Prepared ? " · quedó en la Cola de Integración" : " · asiento no preparado";
                        problems.Add($"{item.Documento}: el asiento del {(IsVentas ? "cobro" : "pago")} no se envió ({send.Error})");
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "SIRE: no se pudo vincular el pago de {Documento}", item.Documento);
                    item.PagoResultado = "No se vinculó: " + ex.Message;
                    problems.Add(item.Documento + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al vincular los pagos");
            problems.Add(ex.Message);
        }

        var summary = linked == 0
            ? string.Empty
            : direct
                ? $" {linked} {(IsVentas ? "cobranza(s)" : "pago(s)")} vinculado(s) al banco; {sent} asiento(s) enviado(s) a FENRINO"
                  + (sentVouchers.Count > 0 ? " (" + string.Join(", ", sentVouchers.Where(v => v.Length > 0)) + ")" : string.Empty) + "."
                : $" {linked} {(IsVentas ? "cobranza(s)" : "pago(s)")} vinculado(s) a su movimiento del banco: procésalos en Bancos para que el asiento llegue a FENRINO.";

        if (problems.Count > 0)
        {
            summary += $" No se vincularon {problems.Count}: {string.Join("; ", problems.Take(3))}. Vincúlalos desde Bancos.";
        }

        return summary;
    }

    /// <summary>True si el número del documento pendiente es el de la serie y número del comprobante.</summary>
    private static bool SameNumber(string documentNumber, string serie, string numero)
    {
        var parts = documentNumber.Trim().ToUpperInvariant()
            .Split(new[] { '-', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // If the number does not split into series and number, both sides are normalized whole and
        // compared.
        if (parts.Length != 2)
        {
            return SireProposalParser.NormalizeNumero(documentNumber) == SireProposalParser.NormalizeNumero(serie + numero);
        }

        return parts[0] == serie.Trim().ToUpperInvariant()
            && SireProposalParser.NormalizeNumero(parts[1]) == SireProposalParser.NormalizeNumero(numero);
    }

    /// <summary>Graba los pagos/cobros con caja de los comprobantes recién grabados; devuelve el texto para el estado.</summary>
    private async Task<string> WritePagosCajaAsync(FenrinoSendPlan plan, FenrinoWriteResult result, bool acknowledgedOpenElsewhere)
    {
        var writtenKeys = result.Written.Select(w => w.Key).ToHashSet(StringComparer.Ordinal);
        var vouchersByKey = plan.Request.Vouchers.ToDictionary(v => v.Key, StringComparer.Ordinal);
        var grupos = _voucherItems
            .Where(kv => writtenKeys.Contains(kv.Key) && kv.Value.Row.PagoCaja is not null)
            .GroupBy(kv => kv.Value.Row.PagoCaja!.Grupo, StringComparer.Ordinal)
            .ToList();
        if (grupos.Count == 0)
        {
            return string.Empty;
        }

        var pagos = new List<FenrinoVoucherToWrite>();
        var avisos = new List<string>();
        foreach (var grupo in grupos)
        {
            var pago = grupo.First().Value.Row.PagoCaja!;
            // A cash payment covers its whole group. If any row of the group was not written in
            // this run, the payment is skipped rather than recorded for only part of the group.
            var faltan = Items.Where(i => i.Row.PagoCaja?.Grupo == pago.Grupo).ToList()
                .Where(i => !grupo.Any(kv => kv.Value == i))
                .ToList();
            if (faltan.Count > 0)
            {
                avisos.Add($"el pago con caja de {string.Join(", ", grupo.Select(kv => kv.Value.Documento))} no se grabó porque {string.Join(", ", faltan.Select(i => i.Documento))} no se grabaron ahora");
                continue;
            }

            var comprobantes = grupo
                .Select(kv => vouchersByKey.GetValueOrDefault(kv.Key))
                .Where(v => v is not null)
                .Select(v => v!)
                .ToList();
            // The cash-payment builder is given the vouchers just written for the group. A payment
            // with problems is not written; its problems go to the notices.
            var voucher = SirePagoCajaBuilder.Build(pago, comprobantes, out var buildProblems);
            if (buildProblems.Count > 0)
            {
                avisos.Add("pago con caja: " + string.Join("; ", buildProblems));
            }
            else
            {
                pagos.Add(voucher);
            }
        }

        if (pagos.Count == 0)
        {
            return avisos.Count > 0 ? " Atención: " + string.Join(". ", avisos) + "." : string.Empty;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var written = await scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>().WriteAsync(
                new FenrinoWriteRequest
                {
                    Description = IsVentas
                        ? $"SIRE Ventas {PerTributario}: {pagos.Count} cobros en caja"
                        : $"SIRE Compras {PerTributario}: {pagos.Count} pagos con caja",
                    Vouchers = pagos,
                    DuplicateRule = FenrinoDuplicateRule.SkipSameEntry,
                    AcknowledgedOpenElsewhere = acknowledgedOpenElsewhere
                },
                UserName,
                new Progress<FenrinoWriteProgress>(OnWriteProgress));

            var texto = written.Written.Count == 0
                ? string.Empty
                : $" {(IsVentas ? "Cobros en caja" : "Pagos con caja")}: {written.Written.Count} voucher(s) ("
                  + string.Join(", ", written.Written.Select(w => $"{w.Origen}-{w.Mes}-{w.Vou.ToString("0000", CultureInfo.InvariantCulture)}"))
                  + ").";
            if (written.SkippedDuplicates.Count > 0)
            {
                texto += $" {written.SkippedDuplicates.Count} pago(s) ya estaban.";
            }

            return texto + (avisos.Count > 0 ? " Atención: " + string.Join(". ", avisos) + "." : string.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudieron grabar los pagos con caja");
            return IsVentas
                ? " Las ventas se grabaron, pero los cobros en caja no: " + ex.Message + ". Regístralos en FENRINO."
                : " Las compras se grabaron, pero los pagos con caja no: " + ex.Message + ". Regístralos en FENRINO.";
        }
    }

    /// <summary>Graba en FENRINO el plan confirmado, marca los comprobantes grabados y vincula sus pagos.</summary>
    public async Task WriteAsync(FenrinoSendPlan plan, bool acknowledgedOpenElsewhere)
    {
        IsBusy = true;
        ProgressMessage = "Grabando en FENRINO…";
        ProgressIndeterminate = true;

        try
        {
            FenrinoWriteResult result;
            using (var scope = _scopeFactory.CreateScope())
            {
                var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();
                var request = plan.WithAcknowledgement(acknowledgedOpenElsewhere);
                var progress = new Progress<FenrinoWriteProgress>(OnWriteProgress);
                // The write runs on a pool thread so the UI stays responsive. Progress is still
                // reported back through Progress, which captures the UI context when it is
                // created.
                result = await Task.Run(() => writer.WriteAsync(request, UserName, progress));
            }

            // This resets the bar after the write. The linking and cash-payment steps that follow
            // report only text messages.
            ProgressIndeterminate = true;
            WroteSomething = result.Written.Count > 0;

            var writtenItems = result.Written
                .Select(w => _voucherItems.TryGetValue(w.Key, out var found) ? found : null)
                .Where(it => it is not null)
                .Select(it => it!)
                .ToList();

            // Rows that were written get their voucher and are unchecked. Rows skipped as
            // duplicates are unchecked as well, but they get no voucher number.
            foreach (var written in result.Written)
            {
                if (_voucherItems.TryGetValue(written.Key, out var item))
                {
                    item.WrittenOrigen = written.Origen.Trim();
                    item.WrittenMes = written.Mes.Trim();
                    item.WrittenVou = written.Vou.ToString(CultureInfo.InvariantCulture);
                    item.WrittenAs = $"{written.Origen}-{written.Mes}-{written.Vou.ToString("0000", CultureInfo.InvariantCulture)}";
                    item.Include = false;
                }
            }

            foreach (var key in result.SkippedDuplicates)
            {
                if (_voucherItems.TryGetValue(key, out var item))
                {
                    item.WrittenAs = "ya estaba en FENRINO";
                    item.Include = false;
                }
            }

            RefreshCounts();

            // Payments are linked only for vouchers that were actually written, not for the ones
            // skipped as duplicates.
            var pagos = BancosHabilitado && writtenItems.Count > 0 ? await LinkPaymentsAsync(writtenItems) : string.Empty;
            pagos += await WritePagosCajaAsync(plan, result, acknowledgedOpenElsewhere);

            var rango = result.Written.Count == 0
                ? string.Empty
                : " (vouchers " + string.Join(", ", result.Written
                    .GroupBy(w => (w.Origen, w.Mes))
                    .Select(g => $"{g.Key.Origen}-{g.Key.Mes}: {g.Min(w => w.Vou)} al {g.Max(w => w.Vou)}")) + ")";

            SetStatus(
                $"Se grabaron {result.Written.Count} {LibroText} en FENRINO{rango}." +
                (result.SkippedDuplicates.Count > 0 ? $" {result.SkippedDuplicates.Count} ya estaban y no se repitieron." : string.Empty) +
                (result.PartiesCreated > 0 ? $" {result.PartiesCreated} {(IsVentas ? "clientes" : "proveedores")} nuevos." : string.Empty) +
                (result.BackupPath is not null ? " Copia previa: " + Path.GetFileName(result.BackupPath) + "." : string.Empty) +
                pagos +
                " Con «Ver en FENRINO» (columna Estado) ves cada asiento tal como quedó. Al cerrar, la bandeja vuelve a comparar.",
                isError: false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al grabar {Libro} en FENRINO", LibroText);
            SetStatus(ex is InvalidOperationException or UnauthorizedAccessException
                ? ex.Message
                : "No se pudo grabar en FENRINO (no se grabó nada): " + ex.Message, isError: true);
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
            ProgressIndeterminate = true;
            ProgressValue = 0d;
        }
    }

    /// <summary>La primera cuenta registrada bajo un código especial (como <c>*ICBPER</c>); null si no hay.</summary>
    private string? SpecialAccount(string code)
        => _partyAccounts.TryGetValue(code, out var accounts)
            ? accounts.Select(a => a.AccountCode.Trim()).FirstOrDefault(c => c.Length > 0)
            : null;

    /// <summary>True si el comprobante tiene un pago elegido que no es el movimiento preseleccionado desde Bancos.</summary>
    private bool HasOtherPayment(SireLlevarItem item)
        => item.Pago?.Candidate is { } candidate && candidate.Movement.TransactionId != PreselectedTransactionId;

    /// <summary>Monto con dos decimales; vacío si es cero.</summary>
    internal static string AmountText(decimal value)
        => value != 0m ? value.ToString("N2", CultureInfo.InvariantCulture) : string.Empty;
}
