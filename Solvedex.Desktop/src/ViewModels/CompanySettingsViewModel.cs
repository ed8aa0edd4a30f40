/*
 * Backs the company settings screen: it loads and saves the base currency and fiscal year through
 * ICompanySettingsService, keeps the license API URL and token, and builds two read-only check
 * lists that compare the company's RUC and legal name with the SUNAT integration settings and with
 * the connected FENRINO database. Each operation opens its own DI scope from the factory, resolves
 * what it needs and disposes it when done. LoadAsync is the entry point: settings first, then the
 * cached license status and stored token, then the identity and accounting checks, which read
 * CurrentFiscalYear and CompanyRuc. Saving settings, testing the connection and applying the
 * suggested legal name all end by rebuilding those checks.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Licensing;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Master;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public partial class CompanySettingsViewModel : ObservableObject
{
    /// <summary>
    /// Scoped services are never held in fields: every command creates a scope from this factory,
    /// so they live for one operation only.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Supplies the CompanyId that every company lookup, legal-name update and license credential
    /// key here is keyed by.
    /// </summary>
    private readonly ICompanyContext _companyContext;
    /// <summary>
    /// Holds the license token outside the settings service; it is read under a key derived from
    /// the company id.
    /// </summary>
    private readonly ICredentialStore _credentialStore;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// Starts as "PEN" while SelectedCurrency starts null, which is why LoadAsync has to resolve
    /// the combo box explicitly even when the loaded code is the same.
    /// </summary>
    [ObservableProperty]
    private string baseCurrency = "PEN";

    /// <summary>
    /// Grows at runtime: OnBaseCurrencyChanged appends an entry for any code loaded from the
    /// database that is not already listed.
    /// </summary>
    public ObservableCollection<CurrencyOption> CurrencyOptions { get; } =
    [
        new("PEN", "Soles"),
        new("USD", "Dólares americanos"),
    ];

    [ObservableProperty]
    private CurrencyOption? selectedCurrency;

    /// <summary>
    /// Defaults to the current UTC year until LoadAsync replaces it; FiscalYearWarning is re-raised
    /// on every change because it compares this value with FenrinoYears.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FiscalYearWarning))]
    private int currentFiscalYear = DateTime.UtcNow.Year;

    [ObservableProperty]
    private string companyRuc = string.Empty;

    [ObservableProperty]
    private string companyName = string.Empty;

    /// <summary>
    /// Rows comparing the company's RUC and legal name with other sources; the list is rebuilt as a
    /// whole by LoadIdentityAndAccountingAsync and never edited in place.
    /// </summary>
    public ObservableCollection<CompanyCheckRow> IdentityChecks { get; } = [];

    /// <summary>
    /// True when any identity row is not Ok, so a Missing row counts as a warning too.
    /// </summary>
    [ObservableProperty]
    private bool identityHasWarnings;

    /// <summary>
    /// Non-empty only when FENRINO shows the same RUC but writes the legal name differently;
    /// UseFenrinoRazonSocialAsync reads it.
    /// </summary>
    [ObservableProperty]
    private string fenrinoRazonSocialSuggestion = string.Empty;

    [RelayCommand]
    private async Task UseFenrinoRazonSocialAsync()
    {
        // The suggestion is trimmed again here; a blank value makes the command do nothing.
        var nombre = FenrinoRazonSocialSuggestion.Trim();
        if (nombre.Length == 0)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var admin = scope.ServiceProvider.GetRequiredService<ICompanyAdminService>();
            // Writes the FENRINO spelling as the company's legal name in the master data, keyed by
            // the current company id.
            await admin.UpdateRazonSocialAsync(_companyContext.CompanyId, nombre);
            StatusMessage = $"Razón social actualizada: {nombre}.";
            // After the reload both names normalize the same, so the name row turns Ok and the
            // suggestion is cleared.
            await LoadIdentityAndAccountingAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudo actualizar la razón social");
            ErrorMessage = "No se pudo actualizar la razón social.";
        }
    }

    /// <summary>
    /// Rows describing the FENRINO connection: engine, location, file, last test and fiscal years
    /// found in the database.
    /// </summary>
    public ObservableCollection<CompanyCheckRow> AccountingRows { get; } = [];

    [ObservableProperty]
    private string accountingSystemName = "FENRINO";

    [ObservableProperty]
    private bool accountingIsBusy;

    [ObservableProperty]
    private string accountingMessage = string.Empty;

    [ObservableProperty]
    private bool accountingMessageIsError;

    /// <summary>
    /// Filled from the MIN/MAX voucher dates read from the database; stays null when no valid year
    /// range could be read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FiscalYearWarning))]
    private YearRange? fenrinoYears;

    public string FiscalYearWarning
    {
        get
        {
            // No warning without a known range or when the year falls inside it; with a 2023–2024
            // range, a year of 2023 or 2024 returns empty and 2025 returns the warning.
            if (FenrinoYears is not { } years || (CurrentFiscalYear >= years.From && CurrentFiscalYear <= years.To))
            {
                return string.Empty;
            }

            // A single-year range prints as one number, e.g. 2024, instead of 2024–2024.
            var range = years.From == years.To
                ? years.From.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : $"{years.From}–{years.To}";
            return $"Ojo: la base de FENRINO conectada tiene movimientos de {range}, " +
                   $"pero aquí el ejercicio es {CurrentFiscalYear}. Revisa cuál de los dos está mal.";
        }
    }

    /// <summary>
    /// Both dependent properties are re-raised so the masked block and the editor swap as soon as
    /// the toggle changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LicenseTokenMasked))]
    [NotifyPropertyChangedFor(nameof(ShowTokenEditor))]
    private bool isTokenRevealed;

    [ObservableProperty]
    private string licenseApiUrl = string.Empty;

    [ObservableProperty]
    private string licenseToken = string.Empty;

    [ObservableProperty]
    private bool licenseIsBusy;

    [ObservableProperty]
    private string licenseErrorMessage = string.Empty;

    [ObservableProperty]
    private string licenseStatusSummary = "Sin verificar todavía.";

    [ObservableProperty]
    private bool licenseIsValid;

    [ObservableProperty]
    private string licensePlanNombre = string.Empty;

    [ObservableProperty]
    private string licenseFechaRenovacion = string.Empty;

    [ObservableProperty]
    private string licenseModulos = string.Empty;

    [ObservableProperty]
    private string licenseLastCheck = string.Empty;

    [ObservableProperty]
    private string licenseLimiteSesiones = string.Empty;

    public CompanySettingsViewModel(
        IServiceScopeFactory scopeFactory,
        ICompanyContext companyContext,
        ICredentialStore credentialStore)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        _credentialStore = credentialStore;
    }

    /// <summary>«Ver» / «Ocultar» en el campo de token de licencia.</summary>
    public bool ShowTokenEditor => IsTokenRevealed || string.IsNullOrEmpty(LicenseToken);

    /// <summary>Token enmascarado para el bloque de solo lectura.</summary>
    public string LicenseTokenMasked
    {
        get
        {
            // Longer tokens show the first ten and last four characters with ten bullets between,
            // so a 20-character token becomes 24 characters; tokens of up to 12 characters are
            // fully bulleted.
            var token = LicenseToken ?? string.Empty;
            if (token.Length == 0)
            {
                return string.Empty;
            }

            return token.Length <= 12
                ? new string('•', token.Length)
                : token[..10] + new string('•', 10) + token[^4..];
        }
    }

    /// <summary>
    /// The masked text and editor visibility derive from LicenseToken, so the views bound to them
    /// must be told of each change.
    /// </summary>
    partial void OnLicenseTokenChanged(string value)
    {
        OnPropertyChanged(nameof(LicenseTokenMasked));
        OnPropertyChanged(nameof(ShowTokenEditor));
    }

    [RelayCommand]
    private void ToggleToken() => IsTokenRevealed = !IsTokenRevealed;

    /// <summary>
    /// Keeps the combo box in step with a currency code that may arrive in lowercase or with
    /// spaces; a blank code leaves the selection unchanged.
    /// </summary>
    partial void OnBaseCurrencyChanged(string value)
    {
        var code = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (code.Length == 0)
        {
            return;
        }

        // La base puede traer una moneda inesperada: se representa con su código tal cual.
        var option = CurrencyOptions.FirstOrDefault(o => o.Code == code);
        if (option is null)
        {
            option = new CurrencyOption(code, "otra moneda");
            CurrencyOptions.Add(option);
        }

        // Equals avoids re-assigning the same option. The two change handlers call each other, but
        // they stop because the generated setters ignore equal values: "usd" selects the USD
        // option, that sets BaseCurrency to "USD", and the second pass finds USD already selected.
        if (!Equals(SelectedCurrency, option))
        {
            SelectedCurrency = option;
        }
    }

    /// <summary>
    /// A null selection, such as the combo box being cleared, leaves BaseCurrency as it was.
    /// </summary>
    partial void OnSelectedCurrencyChanged(CurrencyOption? value)
    {
        if (value is not null)
        {
            BaseCurrency = value.Code;
        }
    }

    /// <summary>
    /// The scope is disposed only after the awaited action completes, so the service must not be
    /// kept or used after it returns.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<ICompanySettingsService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ICompanySettingsService>();
        return await action(service);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Clears the previous error before loading; IsBusy covers only the settings read, not the
        // license and check steps that follow.
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            var settings = await UseServiceAsync(s => s.GetAsync());
            BaseCurrency = settings.BaseCurrency;
            // The generated setter skips the change handler when the value is unchanged, so
            // loading "PEN" over the default "PEN" would otherwise leave SelectedCurrency null.
            OnBaseCurrencyChanged(BaseCurrency); // aunque no cambie, hay que resolver el ComboBox
            // Must be set before the checks are rebuilt, since the year rows and FiscalYearWarning
            // compare against it.
            CurrentFiscalYear = settings.CurrentFiscalYear;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al cargar los datos de la empresa");
            ErrorMessage = "No se pudieron cargar los datos de la empresa.";
        }
        finally
        {
            IsBusy = false;
        }

        // Runs even if the settings load failed, so the license block and checks still fill in;
        // the token starts hidden after each load.
        await LoadLicenseStatusAsync();
        IsTokenRevealed = false;
        await LoadIdentityAndAccountingAsync();
    }

    /// <summary>
    /// Compara los datos de identificación de la empresa (Master) contra el RUC configurado
    /// para SUNAT en Integraciones y contra la base FENRINO conectada. Ninguna comparación modifica datos.
    /// </summary>
    private async Task LoadIdentityAndAccountingAsync()
    {
        // Any failure in the body only sets AccountingMessage; the two row collections keep their
        // previous contents.
        AccountingIsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sp = scope.ServiceProvider;
            var administration = sp.GetRequiredService<ICompanyAdminService>();
            // The master RUC and name become the reference values that every other source is
            // compared with; null values are shown as empty.
            var (ruc, name) = await administration.GetCompanyIdentifiersAsync(_companyContext.CompanyId);
            CompanyRuc = ruc ?? string.Empty;
            CompanyName = name ?? string.Empty;

            var integration = sp.GetRequiredService<IIntegrationConfigurationService>();
            var configurations = await integration.ListAsync();
            // Picks the first configuration for each system key; either may be absent, and each
            // later check handles the null case.
            var fenrino = configurations.FirstOrDefault(c => c.SystemKey == IntegrationSystemKey.Fenrino);
            var sol = configurations.FirstOrDefault(c => c.SystemKey == IntegrationSystemKey.SunatClaveSol);
            AccountingSystemName = await integration.GetAccountingSystemDisplayNameAsync();
            // The database read runs on a thread pool thread with its own scope (the method is
            // static and gets only the factory), so a slow or blocking driver does not freeze the
            // window.
            var fenrinoFacts = await Task.Run(() => ReadFenrinoFactsAsync(_scopeFactory));
            FenrinoYears = fenrinoFacts.Years;

            var identity = new List<CompanyCheckRow>();
            // SUNAT solo responde sobre el contribuyente cuyo RUC figura en
            // Utilitarios → Integraciones.
            var solRuc = (sol?.Ruc ?? string.Empty).Trim();
            // Three outcomes: no RUC set gives Missing; the same RUC as the company gives Ok with
            // no note; any other RUC gives Warning. Comparison is exact after trimming only the
            // integration value.
            identity.Add(solRuc.Length == 0
                ? new CompanyCheckRow("RUC en Integraciones (SUNAT)", "—", CompanyCheckState.Missing,
                    "No configurado: lo usan SIRE, PLE, detracciones y el Buzón.")
                : new CompanyCheckRow("RUC en Integraciones (SUNAT)", solRuc,
                    solRuc == CompanyRuc ? CompanyCheckState.Ok : CompanyCheckState.Warning,
                    solRuc == CompanyRuc
                        ? string.Empty
                        : "No es el RUC de esta empresa: SUNAT devolvería datos de otro contribuyente."));

            // When the database could not be opened, a single Missing row with the error replaces
            // both the RUC row and the name row.
            if (fenrinoFacts.Error is not null)
            {
                identity.Add(new CompanyCheckRow("Datos en " + AccountingSystemName, "—",
                    CompanyCheckState.Missing, fenrinoFacts.Error));
            }
            else
            {
                var fenrinoRuc = fenrinoFacts.Ruc ?? string.Empty;
                identity.Add(fenrinoRuc.Length == 0
                    ? new CompanyCheckRow("RUC en " + AccountingSystemName, "—", CompanyCheckState.Missing,
                        "La base no tiene el RUC (mdh_var.VAR33).")
                    : new CompanyCheckRow("RUC en " + AccountingSystemName, fenrinoRuc,
                        fenrinoRuc == CompanyRuc ? CompanyCheckState.Ok : CompanyCheckState.Warning,
                        fenrinoRuc == CompanyRuc
                            ? string.Empty
                            : "La base conectada es de otro RUC: revisa la ruta en Integraciones."));

                var fenrinoName = fenrinoFacts.Name ?? string.Empty;
                // Cleared before comparing so a suggestion from an earlier load does not survive a
                // reload that no longer warrants it.
                FenrinoRazonSocialSuggestion = string.Empty;
                if (fenrinoName.Length > 0)
                {
                    var normalizedFenrino = Normalize(fenrinoName);
                    // Names are compared after Normalize, so case, accents, punctuation and the
                    // long or short company form do not count as differences.
                    var sameCompany = normalizedFenrino == Normalize(CompanyName);

                    // Solo se sugiere como reemplazo si el otro dato ya coincide (mismo
                    // RUC): la razón social de FENRINO suele ser una forma corta de la
                    // oficial, y reescribir por nombre no tiene sentido.
                    if (!sameCompany && fenrinoRuc == CompanyRuc)
                    {
                        FenrinoRazonSocialSuggestion = fenrinoName.Trim();
                    }

                    // The name row appears only when FENRINO has a name; an empty name adds no row
                    // at all.
                    identity.Add(new CompanyCheckRow(
                        "Razón social en " + AccountingSystemName,
                        fenrinoName,
                        sameCompany ? CompanyCheckState.Ok : CompanyCheckState.Warning,
                        sameCompany
                            ? string.Empty
                            : "Escrita distinto que en Solvedex (puede ser solo una abreviatura)."));
                }
            }

            Replace(IdentityChecks, identity);
            // Computed from the new list after the collection swap, so the flag and the rows shown
            // always come from the same load.
            IdentityHasWarnings = identity.Any(c => c.State != CompanyCheckState.Ok);

            var accounting = new List<CompanyCheckRow>();
            // A missing configuration and a disabled one produce the same single row; the
            // remaining rows are built only when the connection is enabled.
            if (fenrino is null || !fenrino.IsEnabled)
            {
                accounting.Add(new CompanyCheckRow("Conexión", "No habilitada", CompanyCheckState.Missing,
                    "Actívala en Utilitarios → Integraciones."));
            }
            else
            {
                accounting.Add(new CompanyCheckRow("Motor", fenrino.DatabaseType?.ToString() ?? "—",
                    CompanyCheckState.Ok, ""));
                // Access databases are located by file path; other engines print host, an optional
                // ":port" and the database name, e.g. "srv:1433 · base CONTA".
                var location = fenrino.DatabaseType == FenrinoDatabaseType.Access
                    ? fenrino.FilePath ?? "—"
                    : $"{fenrino.Host}{(fenrino.Port is { } p ? $":{p}" : string.Empty)} · base {fenrino.DatabaseName}";
                accounting.Add(new CompanyCheckRow("Ubicación", location, CompanyCheckState.Ok, ""));
                // The file check runs only for Access with a non-blank path, and reports the size
                // and local modification time or a Warning when the path is not found on this
                // machine.
                if (fenrino.DatabaseType == FenrinoDatabaseType.Access && !string.IsNullOrWhiteSpace(fenrino.FilePath))
                {
                    var file = new FileInfo(fenrino.FilePath);
                    accounting.Add(file.Exists
                        ? new CompanyCheckRow("Archivo", $"{SizeLabel(file.Length)} · modificado {file.LastWriteTime:dd/MM/yyyy HH:mm}",
                            CompanyCheckState.Ok, "")
                        : new CompanyCheckRow("Archivo", "No se encuentra", CompanyCheckState.Warning,
                            "La ruta no existe en esta PC (¿unidad de red desconectada?)."));
                }

                // A last test counts as Ok only when LastTestSucceeded is exactly true; a failed
                // or unknown result shows the stored message, or a generic failure text.
                accounting.Add(fenrino.LastTestedAt is { } tested
                    ? new CompanyCheckRow("Última prueba", $"{tested.ToLocalTime():dd/MM/yyyy HH:mm}",
                        fenrino.LastTestSucceeded == true ? CompanyCheckState.Ok : CompanyCheckState.Warning,
                        fenrino.LastTestSucceeded == true ? string.Empty : fenrino.LastTestMessage ?? "Falló.")
                    : new CompanyCheckRow("Última prueba", "Nunca", CompanyCheckState.Missing,
                        "Pulsa «Probar conexión»."));

                // Same range test as FiscalYearWarning; with no range, the note is the open error
                // if there was one, otherwise the message that the table has no movements.
                accounting.Add(fenrinoFacts.Years is { } years
                    ? new CompanyCheckRow("Ejercicio en la base",
                        years.From == years.To
                            ? years.From.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            : $"{years.From}–{years.To}",
                        CurrentFiscalYear >= years.From && CurrentFiscalYear <= years.To
                            ? CompanyCheckState.Ok : CompanyCheckState.Warning,
                        CurrentFiscalYear >= years.From && CurrentFiscalYear <= years.To
                            ? string.Empty
                            : $"No coincide con el ejercicio de Solvedex ({CurrentFiscalYear})." )
                    : new CompanyCheckRow("Ejercicio en la base", "—", CompanyCheckState.Missing,
                        fenrinoFacts.Error ?? "Sin movimientos en mdh_vou."));
            }

            Replace(AccountingRows, accounting);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Datos de la Empresa: no se pudo leer identificación/contabilidad");
            AccountingMessage = "No se pudo leer la identificación o la conexión contable: " + ex.Message;
            AccountingMessageIsError = true;
        }
        finally
        {
            AccountingIsBusy = false;
        }
    }

    /// <summary>
    /// Result of one read of the FENRINO database; Error is set only when the connection is not
    /// enabled or could not be opened, while partial read failures just leave fields null.
    /// </summary>
    private sealed record FenrinoFacts(string? Ruc, string? Name, YearRange? Years, string? Error);

    /// <summary>
    /// Abre la base FENRINO y lee RUC/razón social de mdh_var
    /// y el rango de ejercicios de mdh_vou. Nunca escribe.
    /// </summary>
    private static async Task<FenrinoFacts> ReadFenrinoFactsAsync(IServiceScopeFactory scopeFactory)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            var integration = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
            // A null connection means the integration is not enabled, which is reported as an
            // error instead of an exception.
            await using var connection = await integration.OpenFenrinoConnectionAsync();
            if (connection is null)
            {
                return new FenrinoFacts(null, null, null, "La integración contable no está habilitada.");
            }

            string? ruc = null;
            string? name = null;
            // Each query has its own try, so a failure reading mdh_var still lets the year range
            // be read, and the reverse.
            try
            {
                await using var cmd = connection.CreateCommand("SELECT * FROM mdh_var");
                await using var reader = await cmd.ExecuteReaderAsync();
                var iRuc = -1;
                var iName = -1;
                // Columns are located by name, ignoring case, over all columns returned by SELECT
                // *; a missing column leaves its index at -1 and the value null.
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (string.Equals(reader.GetName(i), "VAR33", StringComparison.OrdinalIgnoreCase))
                    {
                        iRuc = i;
                    }

                    if (string.Equals(reader.GetName(i), "VAR30", StringComparison.OrdinalIgnoreCase))
                    {
                        iName = i;
                    }
                }

                // Only the first row is read; an empty table leaves both RUC and name null.
                if (await reader.ReadAsync())
                {
                    ruc = iRuc >= 0 && !reader.IsDBNull(iRuc)
                        ? Convert.ToString(reader.GetValue(iRuc), System.Globalization.CultureInfo.InvariantCulture)?.Trim()
                        : null;
                    // Values are converted to text with the invariant culture and trimmed, so
                    // numeric or padded columns compare cleanly with the master RUC.
                    name = iName >= 0 && !reader.IsDBNull(iName)
                        ? Convert.ToString(reader.GetValue(iName), System.Globalization.CultureInfo.InvariantCulture)?.Trim()
                        : null;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Datos de la Empresa: no se pudo leer mdh_var");
            }

            YearRange? years = null;
            try
            {
                // Se lee el rango y el año se decodifica aparte.
                await using var cmd = connection.CreateCommand("SELECT MIN(FECHA), MAX(FECHA) FROM mdh_vou");
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    var from = YearOf(reader.IsDBNull(0) ? null : reader.GetValue(0));
                    var to = YearOf(reader.IsDBNull(1) ? null : reader.GetValue(1));
                    // A range is built only when both ends yield a valid year; one unreadable end
                    // leaves the whole range null.
                    if (from is not null && to is not null)
                    {
                        years = new YearRange(from.Value, to.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Datos de la Empresa: no se pudo leer el rango de fechas de mdh_vou");
            }

            return new FenrinoFacts(ruc, name, years, null);
        }
        catch (Exception ex)
        {
            // Failures opening the connection become the Error text rather than propagating, so
            // the caller can still build its rows.
            return new FenrinoFacts(null, null, null, "No se pudo abrir la base: " + ex.Message);
        }
    }

    /// <summary>
    /// Año de un valor de FECHA de FENRINO: DateTime o texto con fecha.
    /// </summary>
    private static int? YearOf(object? value)
    {
        if (value is DateTime dt)
        {
            // Years outside 1991–2099 are rejected as not usable for the range.
            return dt.Year > 1990 && dt.Year < 2100 ? dt.Year : null;
        }

        // Text values are cut to their first ten characters before parsing, so "2024-03-15
        // 00:00:00" parses as 2024-03-15 and "20240315" as yyyyMMdd; a null value becomes an empty
        // string and returns null.
        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        if (DateTime.TryParseExact(text.Length >= 10 ? text[..10] : text,
                new[] { "dd/MM/yyyy", "yyyy-MM-dd", "yyyyMMdd", "d/M/yyyy" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed) &&
            parsed.Year > 1990 && parsed.Year < 2100)
        {
            return parsed.Year;
        }

        return null;
    }

    [RelayCommand]
    private async Task TestAccountingAsync()
    {
        // Clears only the message; the reload at the end repaints the rows with the new last-test
        // result.
        AccountingIsBusy = true;
        AccountingMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var integration = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
            // La prueba puede hacer IO síncrono: se ejecuta fuera del hilo de la UI
            // para no congelar la ventana.
            var result = await Task.Run(() => integration.TestFenrinoConnectionAsync());
            AccountingMessage = result.Message;
            // The service's message is shown whether the test passed or failed; only the error
            // flag differs.
            AccountingMessageIsError = !result.Succeeded;
        }
        catch (Exception ex)
        {
            AccountingMessage = "No se pudo probar la conexión: " + ex.Message;
            AccountingMessageIsError = true;
        }
        finally
        {
            AccountingIsBusy = false;
        }

        // Tras conectar puede aparecer la razón social y el verde de la comparación.
        await LoadIdentityAndAccountingAsync();
    }

    /// <summary>Mayúsculas, sin acentos ni puntuación, con las formas societarias abreviadas.</summary>
    private static string Normalize(string value)
    {
        // FormD splits accented letters into base letter plus mark, and keeping only letters and
        // digits drops the marks, spaces and punctuation: "Comercial Pérez S.A.C." becomes
        // "COMERCIALPEREZSAC".
        var sinAcentos = new string(value.Normalize(System.Text.NormalizationForm.FormD)
            .Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();

        // The longer form is replaced first; the other order would turn "SOCIEDADANONIMACERRADA"
        // into "SACERRADA" instead of "SAC".
        return sinAcentos
            .Replace("SOCIEDADANONIMACERRADA", "SAC", StringComparison.Ordinal)
            .Replace("SOCIEDADANONIMA", "SA", StringComparison.Ordinal);
    }

    /// <summary>
    /// Binary units with one decimal for GB and MB and none for KB, e.g. 1,572,864 bytes gives 1.5
    /// MB and 512,000 bytes gives 500 KB; the decimal separator follows the current culture.
    /// </summary>
    private static string SizeLabel(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824d:0.0} GB",
        >= 1_048_576 => $"{bytes / 1_048_576d:0.0} MB",
        _ => $"{bytes / 1024d:0} KB",
    };

    /// <summary>
    /// Clears and re-adds one item at a time instead of assigning a new collection, so bindings
    /// keep the same ObservableCollection instance.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    private async Task LoadLicenseStatusAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseValidationService>();
            // Reads the last stored status without a network call; ApplyLicenseStatus handles a
            // null result.
            var status = await licenseService.GetCachedStatusAsync(_companyContext.CompanyId);
            ApplyLicenseStatus(status);

            // A blank stored URL falls back to the default API address so the field is never
            // empty.
            LicenseApiUrl = string.IsNullOrWhiteSpace(status?.ApiUrl)
                ? "https://coreapi.example"
                : status.ApiUrl;
            // The token comes from the credential store, not from the status; a missing secret
            // yields an empty token, which makes ShowTokenEditor true.
            var token = await _credentialStore.GetSecretAsync(
                CompanyAdminService.GetLicenseCredentialKey(_companyContext.CompanyId));
            LicenseToken = token ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Failures are only logged; the license fields keep whatever values they had before.
            Serilog.Log.Warning(ex, "No se pudo leer el estado cacheado de la licencia");
        }
    }

    private void ApplyLicenseStatus(LicenseStatusDto? status)
    {
        // Without a recorded check time, every field returns to the "not verified" defaults even
        // if other status data exists.
        if (status is null || status.LastCheckAt is null)
        {
            LicenseStatusSummary = "Sin verificar todavía.";
            LicenseIsValid = false;
            LicensePlanNombre = string.Empty;
            LicenseFechaRenovacion = string.Empty;
            LicenseModulos = string.Empty;
            LicenseLastCheck = string.Empty;
            LicenseLimiteSesiones = string.Empty;
            return;
        }

        // A null IsValid counts as invalid; when the status has no message, the summary falls back
        // to one based on validity.
        LicenseIsValid = status.IsValid == true;
        LicenseStatusSummary = status.StatusMessage
            ?? (LicenseIsValid ? "Licencia válida." : "Licencia no válida.");
        LicensePlanNombre = status.PlanNombre ?? "—";
        LicenseFechaRenovacion = status.FechaRenovacion?.ToString("dd/MM/yyyy") ?? "—";
        LicenseModulos = status.Modulos.Count > 0
            ? string.Join(", ", status.Modulos)
            : "—";
        LicenseLastCheck = status.LastCheckAt.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        LicenseLimiteSesiones = status.LimiteSesiones?.ToString() ?? "—";
    }

    [RelayCommand]
    private async Task SaveLicenseAsync()
    {
        LicenseErrorMessage = string.Empty;

        // A blank URL is replaced with the default before validating rather than rejected; a blank
        // token stops the command before it becomes busy.
        if (string.IsNullOrWhiteSpace(LicenseApiUrl))
        {
            LicenseApiUrl = "https://coreapi.example";
        }

        if (string.IsNullOrWhiteSpace(LicenseToken))
        {
            LicenseErrorMessage = "Escribe el token de la licencia.";
            return;
        }

        LicenseIsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var administration = scope.ServiceProvider.GetRequiredService<ICompanyAdminService>();
            var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseValidationService>();

            // Credentials are stored before validation, so they stay saved even when the check
            // that follows fails.
            await administration.UpdateLicenseCredentialsAsync(
                _companyContext.CompanyId,
                LicenseApiUrl,
                LicenseToken);

            // Validates the values typed here directly; the result fills the fields without going
            // through ApplyLicenseStatus.
            var result = await licenseService.ValidateNowAsync(LicenseApiUrl, LicenseToken);

            if (!result.Success)
            {
                LicenseErrorMessage = result.Message;
            }

            LicenseIsValid = result.Success;
            LicenseStatusSummary = result.Message;
            LicensePlanNombre = result.PlanNombre ?? "—";
            LicenseFechaRenovacion = result.FechaRenovacion?.ToString("dd/MM/yyyy") ?? "—";
            LicenseModulos = result.Modulos.Count > 0
                ? string.Join(", ", result.Modulos)
                : "—";
            // The check time is the local time of this call, not a time returned by the service.
            LicenseLastCheck = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            LicenseLimiteSesiones = result.LimiteSesiones?.ToString() ?? "—";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al guardar/verificar la licencia");
            LicenseErrorMessage = "No se pudo guardar o verificar la licencia — revisa la URL y la conexión.";
        }
        finally
        {
            LicenseIsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            // The helper needs a result type, so the lambda returns a throwaway true.
            await UseServiceAsync(async s =>
            {
                await s.SaveAsync(new SaveCompanySettingsRequest
                {
                    BaseCurrency = BaseCurrency,
                    CurrentFiscalYear = CurrentFiscalYear,
                });
                return true;
            });

            StatusMessage = "Datos guardados.";
            // Rebuilds the checks so the fiscal-year rows reflect the year just saved.
            await LoadIdentityAndAccountingAsync();
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al guardar los datos de la empresa");
            ErrorMessage = "No se pudieron guardar los datos.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
