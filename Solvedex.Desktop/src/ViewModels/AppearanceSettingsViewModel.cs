using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Banking;
using Solvedex.Application.Parties;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Apariencia: tema y tipo de letra, opciones, glosas, flujo/medio de pago por defecto, diferencias
/// (detracción, retención, comisión) y no identificados se guardan en ui-preferences.json
/// (<see cref="UiPreferencesService"/>); las cuentas generales y de Bolsas/Otros tributos son cuentas
/// de la empresa con los códigos «*», «*ICBPER», ...; el tipo de cambio es opción de la empresa.
/// </summary>
public partial class AppearanceSettingsViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly UiPreferencesService _preferences = new();
    private UiPreferences _saved;
    private bool _savedUseExchangeRate;
    /// <summary>Las cuentas de la empresa leídas en la última carga, por fila de la vista.</summary>
    private readonly Dictionary<DirectExpenseLineInputRow, PartyAccountingAccountDto?> _savedAccounts = new();
    private List<CatalogOption> _chart = [];

    public AppearanceSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        // The file read here is the baseline that HasOtherUnsavedChanges compares against until
        // the next save.
        _saved = _preferences.Load();
        Themes = new ObservableCollection<ThemeOption>(ThemeCatalog.Select(t => new ThemeOption
        {
            Key = t.Key, DisplayName = t.Name,
            PrimaryPreview = Preview(t.Primary), AccentPreview = Preview(t.Accent), SkyPreview = Preview(t.Sky),
            IsSelected = t.Key == _saved.Theme,
        }));
        Fonts = new ObservableCollection<FontOption>(FontCatalog.Select(f => new FontOption
        {
            Key = f.Key, DisplayName = f.Name, PreviewFontSize = f.Size, IsSelected = f.Key == _saved.Font,
        }));
        ReadPreferences(_saved);
        // Builds the rows with no accounts and an empty chart, so the non-null row properties are
        // set before the view binds. LoadCatalogsAsync rebuilds them.
        BuildAccountRows([]);
    }

    private static readonly (string Key, string Name, string Primary, string Accent, string Sky)[] ThemeCatalog =
    [
        ("Corporativa", "Corporativa", "#FF14807A", "#FF1F2937", "#FFE0F2F1"),
        ("Light", "Claro", "#FF2563EB", "#FFF59E0B", "#FFE0F2FE"),
        ("Dark", "Oscuro", "#FF111827", "#FF38BDF8", "#FF374151"),
        ("Emerald", "Esmeralda", "#FF047857", "#FF10B981", "#FFD1FAE5"),
    ];

    private static readonly (string Key, string Name, double Size)[] FontCatalog =
    [
        ("Normal", "Segoe UI", 14),
        ("Calibri", "Calibri", 15),
        ("Times", "Times New Roman", 15),
    ];

    private static Brush Preview(string color)
    {
        // ConvertFromString throws on a malformed string. The catalog values use the #AARRGGBB
        // form, for example "#FF14807A".
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // A frozen brush is immutable and can be shared by every preview, including across
        // threads.
        brush.Freeze();
        return brush;
    }

    public ObservableCollection<ThemeOption> Themes { get; }
    public ObservableCollection<FontOption> Fonts { get; }
    public ObservableCollection<CatalogOption> FlujoEfectivoOptions { get; } = new();
    public ObservableCollection<CatalogOption> MedioPagoOptions { get; } = new();

    public IReadOnlyList<string> CargoSuggestions => GlosaTemplates.CargoSuggestions;
    public IReadOnlyList<string> AbonoSuggestions => GlosaTemplates.AbonoSuggestions;
    public IReadOnlyList<string> RuleSuggestions => GlosaTemplates.RuleSuggestions;
    public IReadOnlyList<string> UnidentifiedIncomeSuggestions => UnidentifiedMovementDefaults.IncomeSuggestions;
    public IReadOnlyList<string> UnidentifiedExpenseSuggestions => UnidentifiedMovementDefaults.ExpenseSuggestions;

    [ObservableProperty] private ThemeOption? selectedTheme;
    [ObservableProperty] private FontOption? selectedFont;

    [ObservableProperty] private bool useTabbedWindows;
    [ObservableProperty] private bool sendDirectToFenrino;
    [ObservableProperty] private bool softwareRendering;
    [ObservableProperty] private string glosaCargo = string.Empty;
    [ObservableProperty] private string glosaAbono = string.Empty;
    [ObservableProperty] private string glosaReglas = string.Empty;
    [ObservableProperty] private string defaultFlujoEfectivoIngreso = string.Empty;
    [ObservableProperty] private string defaultFlujoEfectivoEgreso = string.Empty;
    [ObservableProperty] private string defaultMedioPago = string.Empty;
    [ObservableProperty] private decimal detraccionPercent;
    [ObservableProperty] private decimal retencionPercent;
    [ObservableProperty] private decimal comisionPercent;
    [ObservableProperty] private string unidentifiedIncomeGlosa = string.Empty;
    [ObservableProperty] private string unidentifiedExpenseGlosa = string.Empty;
    [ObservableProperty] private bool useExchangeRate;

    // Una fila por combo de cuenta de la vista (el combo toma la fila como DataContext).
    [ObservableProperty] private DirectExpenseLineInputRow generalPurchaseAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow generalSalesAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow icbperAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow otrosTributosAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow icbperVentaAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow otrosTributosVentaAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow detraccionAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow retencionAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow comisionAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow unidentifiedIncomeAccount = null!;
    [ObservableProperty] private DirectExpenseLineInputRow unidentifiedExpenseAccount = null!;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string errorMessage = string.Empty;

    [RelayCommand]
    private void SelectTheme(ThemeOption? option)
    {
        if (option is null) return;
        // Marks only the clicked instance and clears the flag on all the others, so exactly one
        // option shows as selected.
        foreach (var t in Themes) t.IsSelected = ReferenceEquals(t, option);
        SelectedTheme = option;
    }

    [RelayCommand]
    private void SelectFont(FontOption? option)
    {
        if (option is null) return;
        foreach (var f in Fonts) f.IsSelected = ReferenceEquals(f, option);
        SelectedFont = option;
    }

    /// <summary>Cuentas de la empresa de cada combo: código de partida y uso.</summary>
    private IEnumerable<(DirectExpenseLineInputRow Row, string PartyCode, string Name, PartyAccountUsage Usage)> PartyRows()
    {
        yield return (GeneralPurchaseAccount, PartyProfileTexts.GeneralPartyCode, "Cuenta general de compras", PartyAccountUsage.Purchases);
        yield return (GeneralSalesAccount, PartyProfileTexts.GeneralPartyCode, "Cuenta general de ventas", PartyAccountUsage.Sales);
        yield return (IcbperAccount, PartyProfileTexts.IcbperPartyCode, "Bolsas (ICBPER) compras", PartyAccountUsage.Taxes);
        yield return (OtrosTributosAccount, PartyProfileTexts.OtrosTributosPartyCode, "Otros tributos compras", PartyAccountUsage.Taxes);
        yield return (IcbperVentaAccount, PartyProfileTexts.IcbperVentaPartyCode, "Bolsas (ICBPER) ventas", PartyAccountUsage.Taxes);
        yield return (OtrosTributosVentaAccount, PartyProfileTexts.OtrosTributosVentaPartyCode, "Otros tributos ventas", PartyAccountUsage.Taxes);
    }

    private void ReadPreferences(UiPreferences p)
    {
        // Selection follows the IsSelected flags set in the constructor by key. A saved key that
        // is missing from the catalog leaves it null.
        SelectedTheme = Themes.FirstOrDefault(t => t.IsSelected);
        SelectedFont = Fonts.FirstOrDefault(f => f.IsSelected);
        UseTabbedWindows = p.UseTabbedWindows;
        SendDirectToFenrino = p.SendDirectToFenrino;
        SoftwareRendering = p.SoftwareRendering;
        GlosaCargo = p.GlosaCargo;
        GlosaAbono = p.GlosaAbono;
        GlosaReglas = p.GlosaReglas;
        DefaultFlujoEfectivoIngreso = p.DefaultFlujoEfectivoIngreso;
        DefaultFlujoEfectivoEgreso = p.DefaultFlujoEfectivoEgreso;
        DefaultMedioPago = p.DefaultMedioPago;
        DetraccionPercent = p.DetraccionPercent;
        RetencionPercent = p.RetencionPercent;
        ComisionPercent = p.ComisionPercent;
        UnidentifiedIncomeGlosa = p.UnidentifiedIncomeGlosa;
        UnidentifiedExpenseGlosa = p.UnidentifiedExpenseGlosa;
    }

    /// <summary>Las preferencias con lo que hay en pantalla, salvo tema y letra (los de <paramref name="basis"/>).</summary>
    private UiPreferences Current(UiPreferences basis) => basis with
    {
        UseTabbedWindows = UseTabbedWindows,
        SendDirectToFenrino = SendDirectToFenrino,
        SoftwareRendering = SoftwareRendering,
        GlosaCargo = GlosaCargo,
        GlosaAbono = GlosaAbono,
        GlosaReglas = GlosaReglas,
        DefaultFlujoEfectivoIngreso = DefaultFlujoEfectivoIngreso ?? string.Empty,
        DefaultFlujoEfectivoEgreso = DefaultFlujoEfectivoEgreso ?? string.Empty,
        DefaultMedioPago = DefaultMedioPago ?? string.Empty,
        DetraccionPercent = DetraccionPercent,
        DetraccionAccount = DetraccionAccount.AccountCode.Trim(),
        RetencionPercent = RetencionPercent,
        RetencionAccount = RetencionAccount.AccountCode.Trim(),
        ComisionPercent = ComisionPercent,
        ComisionAccount = ComisionAccount.AccountCode.Trim(),
        UnidentifiedIncomeAccount = UnidentifiedIncomeAccount.AccountCode.Trim(),
        UnidentifiedIncomeGlosa = UnidentifiedIncomeGlosa,
        UnidentifiedExpenseAccount = UnidentifiedExpenseAccount.AccountCode.Trim(),
        UnidentifiedExpenseGlosa = UnidentifiedExpenseGlosa,
    };

    /// <summary>Hay algo cambiado fuera de tema y letra que no se guardó.</summary>
    public bool HasOtherUnsavedChanges =>
        Current(_saved) != _saved
        || UseExchangeRate != _savedUseExchangeRate
        || PartyRows().Any(r => r.Row.AccountCode.Trim() != (_savedAccounts.GetValueOrDefault(r.Row)?.AccountCode.Trim() ?? string.Empty));

    /// <summary>Rehace las filas de cuenta con el plan de cuentas y los códigos guardados.</summary>
    private void BuildAccountRows(IReadOnlyList<PartyAccountingAccountDto> accounts)
    {
        // All rows share the current _chart list. After a reload they have to be rebuilt to see
        // the new chart.
        DirectExpenseLineInputRow Row(string code) => new(_chart) { AccountCode = code ?? string.Empty };
        GeneralPurchaseAccount = Row(string.Empty);
        GeneralSalesAccount = Row(string.Empty);
        IcbperAccount = Row(string.Empty);
        OtrosTributosAccount = Row(string.Empty);
        IcbperVentaAccount = Row(string.Empty);
        OtrosTributosVentaAccount = Row(string.Empty);
        // The difference and unidentified-movement rows take their codes from ui-preferences.json.
        // The six party rows start blank and are filled from the company accounts below.
        DetraccionAccount = Row(_saved.DetraccionAccount);
        RetencionAccount = Row(_saved.RetencionAccount);
        ComisionAccount = Row(_saved.ComisionAccount);
        UnidentifiedIncomeAccount = Row(_saved.UnidentifiedIncomeAccount);
        UnidentifiedExpenseAccount = Row(_saved.UnidentifiedExpenseAccount);

        // Every row was just replaced by a new instance, so entries keyed by the previous rows
        // could never match again.
        _savedAccounts.Clear();
        foreach (var (row, partyCode, _, usage) in PartyRows())
        {
            // Blank currency: the general account of every currency.
            var saved = accounts.FirstOrDefault(a =>
                string.Equals(a.PartyCode.Trim(), partyCode, StringComparison.OrdinalIgnoreCase)
                && a.Usage == usage && string.IsNullOrWhiteSpace(a.Currency));
            // A null is stored as well, so a row with no company account still compares against an
            // empty code.
            _savedAccounts[row] = saved;
            row.AccountCode = saved?.AccountCode.Trim() ?? string.Empty;
        }
    }

    public async Task LoadCatalogsAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        // One scope serves both blocks and is disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        try
        {
            var integration = services.GetRequiredService<IIntegrationConfigurationService>();
            var flujos = await integration.FetchFenrinoFlujoEfectivoRowsAsync();
            FlujoEfectivoOptions.Clear();
            // Codes are ordered ordinally without regard to case, so "a01" and "A01" sort
            // together.
            foreach (var row in flujos.OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase))
                FlujoEfectivoOptions.Add(new CatalogOption(row.Code, row.Description));
            var medios = await integration.FetchFenrinoMedioPagoRowsAsync();
            MedioPagoOptions.Clear();
            foreach (var row in medios.OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase))
                MedioPagoOptions.Add(new CatalogOption(row.Code, row.Description));
        }
        catch (Exception ex)
        {
            // The catalog failure is only logged, and the lists stay as they were cleared or
            // filled up to that point.
            Log.Warning(ex, "Apariencia: no se pudieron cargar Flujo de Efectivo / Medio de Pago de FENRINO");
        }

        // This block runs even when the FENRINO catalogs failed. Only a failure here is shown to
        // the user.
        try
        {
            var chart = await services.GetRequiredService<IChartOfAccountService>().ListAsync();
            // Inactive accounts are left out of every combo.
            _chart = chart.Where(a => a.IsActive).OrderBy(a => a.Code).Select(a => new CatalogOption(a.Code, a.Name)).ToList();
            var accounts = await services.GetRequiredService<IPartyProfileService>().ListAccountsAsync();
            BuildAccountRows(accounts);
            // Both values are set together, so a freshly loaded option does not count as an
            // unsaved change.
            UseExchangeRate = _savedUseExchangeRate = await services.GetRequiredService<ICompanySettingsService>().UsesExchangeRateAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Apariencia: no se pudieron cargar las cuentas de la empresa");
            ErrorMessage = "No se pudieron cargar las cuentas de la empresa.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>Guarda tema y letra (se aplican al reiniciar); lo demás queda como estaba guardado.</summary>
    public void SaveThemeAndFont()
    {
        // Reloads the file rather than using the screen values, so only theme and font change and
        // every other field keeps its stored value. When nothing is selected, the last saved key
        // is kept.
        var prefs = _preferences.Load() with
        {
            Theme = SelectedTheme?.Key ?? _saved.Theme,
            Font = SelectedFont?.Key ?? _saved.Font,
        };
        _preferences.Save(prefs);
        // _saved now carries the new theme and font. Current(_saved) reuses them from its basis,
        // so HasOtherUnsavedChanges keeps ignoring theme and font.
        _saved = prefs;
        AuditTrail.Record(AuditActions.ConfigApariencia, $"Tema {prefs.Theme}, letra {prefs.Font}");
    }

    /// <summary>Guarda las preferencias de todas las secciones, salvo tema y letra, y las aplica ya.</summary>
    [RelayCommand]
    private void SavePreferences()
    {
        ErrorMessage = string.Empty;
        try
        {
            // Built on the file's contents, so a theme or font picked on screen but not saved
            // through SaveThemeAndFont is not written here.
            var prefs = Current(_preferences.Load());
            _preferences.Save(prefs);
            _saved = prefs;
            // Runs only after Save succeeds. If writing the file throws, the values used by the
            // services stay unchanged.
            Apply(prefs);
            AuditTrail.Record(AuditActions.ConfigApariencia, "Preferencias guardadas");
            StatusMessage = "Preferencias guardadas.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Apariencia: no se pudieron guardar las preferencias");
            ErrorMessage = "No se pudieron guardar las preferencias.";
        }
    }

    /// <summary>Pone las preferencias en los valores que usan los servicios.</summary>
    public static void Apply(UiPreferences p)
    {
        // Each glosa template is normalized when applied, not when saved, so the file keeps the
        // text as typed.
        GlosaTemplates.Cargo = GlosaTemplates.Normalize(p.GlosaCargo);
        GlosaTemplates.Abono = GlosaTemplates.Normalize(p.GlosaAbono);
        GlosaTemplates.Reglas = GlosaTemplates.Normalize(p.GlosaReglas);
        CatalogDefaults.FlujoEfectivoIngreso = p.DefaultFlujoEfectivoIngreso;
        CatalogDefaults.FlujoEfectivoEgreso = p.DefaultFlujoEfectivoEgreso;
        CatalogDefaults.MedioPago = p.DefaultMedioPago;
        DifferenceJustifications.DetraccionPercent = p.DetraccionPercent;
        DifferenceJustifications.DetraccionAccount = p.DetraccionAccount;
        DifferenceJustifications.RetencionPercent = p.RetencionPercent;
        DifferenceJustifications.RetencionAccount = p.RetencionAccount;
        DifferenceJustifications.ComisionPercent = p.ComisionPercent;
        DifferenceJustifications.ComisionAccount = p.ComisionAccount;
        UnidentifiedMovementDefaults.IncomeAccount = p.UnidentifiedIncomeAccount;
        UnidentifiedMovementDefaults.IncomeGlosa = p.UnidentifiedIncomeGlosa;
        UnidentifiedMovementDefaults.ExpenseAccount = p.UnidentifiedExpenseAccount;
        UnidentifiedMovementDefaults.ExpenseGlosa = p.UnidentifiedExpenseGlosa;
    }

    /// <summary>Guarda las cuentas generales y de Bolsas / Otros tributos de la empresa.</summary>
    [RelayCommand]
    private async Task SaveAccountsAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            // The rows are snapshotted before the first await, so every save and delete in this
            // pass refers to the same row instances that are keys in _savedAccounts.
            foreach (var (row, partyCode, name, usage) in PartyRows().ToList())
            {
                var saved = _savedAccounts.GetValueOrDefault(row);
                var code = row.AccountCode.Trim();
                // Rows whose trimmed code still matches the last loaded or saved account are
                // skipped, so pressing save without changes makes no service calls.
                if (code == (saved?.AccountCode.Trim() ?? string.Empty)) continue;
                if (code.Length == 0)
                {
                    // A blank combo deletes the account only when the user cleared it.
                    if (saved is not null && row.ClearRequestedByUser)
                    {
                        await service.DeleteAccountAsync(saved.Id);
                        _savedAccounts[row] = null;
                    }
                    continue;
                }

                // The returned account becomes the new baseline, so a second save compares against
                // it and reuses its Id. When nothing was stored for the row, Id is Guid.Empty.
                _savedAccounts[row] = await service.SaveAccountAsync(new SavePartyAccountingAccountRequest
                {
                    Id = saved?.Id ?? Guid.Empty,
                    PartyCode = partyCode,
                    PartyName = name,
                    AccountCode = code,
                    Usage = usage,
                    Currency = null,
                });
            }

            StatusMessage = "Cuentas guardadas.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Apariencia: no se pudieron guardar las cuentas predeterminadas");
            ErrorMessage = "No se pudieron guardar las cuentas.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>Guarda si la empresa registra diferencia de cambio.</summary>
    [RelayCommand]
    private async Task SaveExchangeRateAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ICompanySettingsService>().SaveExchangeRateAsync(UseExchangeRate);
            _savedUseExchangeRate = UseExchangeRate;
            StatusMessage = "Tipo de cambio guardado.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Apariencia: no se pudo guardar la opción de tipo de cambio");
            ErrorMessage = "No se pudo guardar la opción de tipo de cambio.";
        }
        finally { IsBusy = false; }
    }
}
