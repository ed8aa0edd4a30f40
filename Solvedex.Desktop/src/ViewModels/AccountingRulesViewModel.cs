/*
 * Manages accounting rules that map a bank movement's description text to a chart-of-accounts
 * code, and the movements each rule matches. It keeps the loaded rules, the catalog option lists,
 * the bank and account filters, an edit form that suggestions and templates can prefill, and a
 * panel of unprocessed matches grouped by rule. Every service call runs inside its own DI scope
 * created from the injected factory. LoadCatalogsAsync fills the option lists that the form,
 * FindBestAccount and each RuleMatchGroupViewModel read. LoadAsync fills Rules and the
 * suggestions. ProcessGroupAsync links, prepares and optionally sends the marked movements of one
 * rule, one at a time, under one change-notification batch.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Banking;
using Solvedex.Application.Filtering;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class AccountingRulesViewModel : ObservableObject
{
    /// <summary>
    /// Every service access creates a fresh scope from this factory and disposes it when the call
    /// ends, so no service instance or its state is kept between commands.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Null Id on the selected option means all accounts. A change from the UI remembers the id and
    /// reloads the match panel through OnSelectedBankAccountFilterChanged.
    /// </summary>
    [ObservableProperty]
    private BankAccountFilterOption? selectedBankAccountFilter;

    // Mientras se cargan las cuentas, no se relanza la carga de movimientos.
    private bool _loadingBankAccounts;

    /// <summary>Sugerencias de «Reglas nuevas sugeridas», filtradas por descripción.</summary>
    public ObservableCollection<NewRuleSuggestionDto> DisplayedNewRuleSuggestions { get; } = new();

    /// <summary>Plantillas de «Reglas comunes de bancos Perú», filtradas por descripción.</summary>
    public ObservableCollection<BankRuleTemplate> DisplayedBankRuleTemplates { get; } = new();

    /// <summary>
    /// Bound to the suggestions search box; each change rebuilds DisplayedNewRuleSuggestions
    /// through the partial change hook.
    /// </summary>
    [ObservableProperty]
    private string newRuleSuggestionsSearch = string.Empty;

    [ObservableProperty]
    private string bankTemplatesSearch = string.Empty;

    partial void OnNewRuleSuggestionsSearchChanged(string value) => RefreshDisplayedNewRuleSuggestions();
    partial void OnBankTemplatesSearchChanged(string value) => RefreshDisplayedBankRuleTemplates();
    /// <summary>
    /// Returns early while LoadBankAccountsAsync is filling the list. The selection that method
    /// sets therefore neither updates the remembered id nor starts LoadMatchesAsync.
    /// </summary>
    partial void OnSelectedBankAccountFilterChanged(BankAccountFilterOption? value)
    {
        if (_loadingBankAccounts) return;
        if (value?.Id is { } id)
        {
            // Only a real account id is remembered. Choosing "Todas las cuentas" (null Id) leaves
            // the previously remembered account in place.
            BankAccountSelectionMemory.LastAccountId = id;
        }
        // Clears the old account's groups before the reload starts, so rows from the previous
        // selection cannot be processed while the new list is loading. The task is discarded
        // because LoadMatchesAsync catches and reports its own errors.
        MatchGroups.Clear();
        MatchesStatusMessage = string.Empty;
        _ = LoadMatchesAsync();
    }

    /// <summary>
    /// HasCatalogStatus is computed from CatalogStatus, so it has to be notified explicitly
    /// whenever the status text changes.
    /// </summary>
    partial void OnCatalogStatusChanged(string value) => OnPropertyChanged(nameof(HasCatalogStatus));
    partial void OnRuleNameFilterTextChanged(string value) => RefreshDisplayedRules();
    partial void OnRuleDescriptionFilterTextChanged(string value) => RefreshDisplayedRules();
    partial void OnRuleAccountFilterTextChanged(string value) => RefreshDisplayedRules();
    /// <summary>
    /// Pushes the new date text to every loaded group, then recounts the summary. Groups created
    /// later get the same filter inside LoadMatchesAsync.
    /// </summary>
    partial void OnMatchesDateFilterTextChanged(string value)
    {
        foreach (var group in MatchGroups)
            group.ApplyGlobalDateFilter(value);
        RefreshMatchesDateSummary();
    }

    /// <summary>
    /// After LoadBankAccountsAsync, the first entry is always the null-id "Todas las cuentas"
    /// option. The active accounts follow it.
    /// </summary>
    public ObservableCollection<BankAccountFilterOption> BankAccountFilterOptions { get; } = new();

    [ObservableProperty]
    private string catalogStatus = string.Empty;

    /// <summary>
    /// Rebuilt by LoadCatalogsAsync. Starts with the "no flow" option, possibly preceded by default
    /// entries that EnsureOption inserts.
    /// </summary>
    public ObservableCollection<CatalogOption> FlujoEfectivoOptions { get; } = new();
    /// <summary>
    /// Rebuilt the same way as FlujoEfectivoOptions, starting from the "no payment method" option.
    /// </summary>
    public ObservableCollection<CatalogOption> MedioPagoOptions { get; } = new();
    /// <summary>
    /// Active chart accounts ordered by code. FindBestAccount reads it, and each match group
    /// receives this same collection instance.
    /// </summary>
    public ObservableCollection<CatalogOption> AllChartAccountOptions { get; } = new();

    /// <summary>
    /// Full list as returned by the service. Changes to it do not refilter by themselves; callers
    /// run RefreshDisplayedRules after filling it.
    /// </summary>
    public ObservableCollection<AccountingRuleDto> Rules { get; } = new();
    /// <summary>
    /// Filtered view of Rules, rebuilt from scratch by RefreshDisplayedRules.
    /// </summary>
    public ObservableCollection<AccountingRuleDto> DisplayedRules { get; } = new();

    [ObservableProperty]
    private string ruleNameFilterText = string.Empty;
    [ObservableProperty]
    private string ruleDescriptionFilterText = string.Empty;
    [ObservableProperty]
    private string ruleAccountFilterText = string.Empty;

    /// <summary>
    /// Set by the rule commands. LoadAsync sets it back to false when it finishes, even when it
    /// runs inside another command.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;
    [ObservableProperty]
    private string errorMessage = string.Empty;
    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// Null means the form creates a new rule. A value is sent as Id to SaveAsync so the existing
    /// rule is updated, and LoadCatalogsAsync uses it to re-pick that rule's catalog options.
    /// </summary>
    [ObservableProperty]
    private Guid? formEditingId;
    [ObservableProperty]
    private string formName = string.Empty;
    [ObservableProperty]
    private string formDescriptionContains = string.Empty;
    [ObservableProperty]
    private string formAccountCode = string.Empty;
    [ObservableProperty]
    private int formPriority;
    [ObservableProperty]
    private bool formIsActive = true;

    [ObservableProperty]
    private CatalogOption? formFlujoEfectivo;
    [ObservableProperty]
    private CatalogOption? formMedioPago;
    /// <summary>
    /// Clearing this on a rule that Rules shows as shared makes SaveRuleAsync ask for confirmation
    /// before saving.
    /// </summary>
    [ObservableProperty]
    private bool formIsShared;
    [ObservableProperty]
    private bool formGroupIntoSingleEntry;

    /// <summary>"¿A qué bancos se aplica?" — los bancos registrados en esta empresa, más "Cualquiera".</summary>
    public ObservableCollection<RuleBankOption> BankScopeOptions { get; } = new() { RuleBankOption.Any };

    /// <summary>"¿Solo para qué tipo de cuenta?" — Cualquiera / Corriente / Ahorros / …</summary>
    public IReadOnlyList<RuleAccountTypeOption> AccountTypeScopeOptions { get; } = new[]
    {
        RuleAccountTypeOption.Any,
        new RuleAccountTypeOption(BankAccountType.Corriente, "Corriente"),
        new RuleAccountTypeOption(BankAccountType.Ahorros, "Ahorros"),
        new RuleAccountTypeOption(BankAccountType.CTS, "CTS"),
        new RuleAccountTypeOption(BankAccountType.Otra, "Otra"),
    };

    /// <summary>
    /// Holds an entry of BankScopeOptions. LoadBankScopeOptionsAsync re-resolves it by code
    /// whenever that list is rebuilt.
    /// </summary>
    [ObservableProperty]
    private RuleBankOption formBank = RuleBankOption.Any;
    [ObservableProperty]
    private RuleAccountTypeOption formAccountType = RuleAccountTypeOption.Any;

    /// <summary>Posibles reglas nuevas sugeridas a partir de los movimientos.</summary>
    public ObservableCollection<NewRuleSuggestionDto> NewRuleSuggestions { get; } = new();

    [ObservableProperty]
    private bool showNewRuleSuggestions = true;

    /// <summary>
    /// True only when at least one rule is loaded. The constructor raises its change notification
    /// on every change to Rules.
    /// </summary>
    public bool ShowNewRuleSuggestionsSection => Rules.Count > 0;
    public bool HasNoNewRuleSuggestions => NewRuleSuggestions.Count == 0;

    /// <summary>«Reglas comunes de bancos Perú»: plantillas de reglas frecuentes.</summary>
    public IReadOnlyList<BankRuleTemplate> BankRuleTemplates { get; } = PeruBankRuleCatalog.All;

    /// <summary>
    /// One entry per rule that has unprocessed matches. Groups with no pending rows are dropped
    /// after processing.
    /// </summary>
    public ObservableCollection<RuleMatchGroupViewModel> MatchGroups { get; } = new();

    [ObservableProperty]
    private string matchesErrorMessage = string.Empty;
    [ObservableProperty]
    private string matchesStatusMessage = string.Empty;

    [ObservableProperty]
    private bool showBankTemplates;

    [ObservableProperty]
    private bool isLoadingMatches;

    [ObservableProperty]
    private bool isProcessingMatches;
    /// <summary>
    /// Increased once per candidate in ProcessGroupAsync before that candidate is worked on, so
    /// skipped and failed rows also advance it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MatchesProgressCounter))]
    private int matchesProgressValue;
    /// <summary>
    /// Set to the number of marked candidates when a run starts and reset to 0 when it ends.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MatchesProgressCounter))]
    private int matchesProgressMaximum;

    /// <summary>
    /// Filtro por rango de fechas aplicado de golpe a todas las tarjetas de reglas.
    /// </summary>
    [ObservableProperty]
    private string matchesDateFilterText = string.Empty;

    [ObservableProperty]
    private string matchesDateSummary = string.Empty;

    /// <summary>
    /// The value is clamped to the maximum: value 5 with maximum 3 shows "3 de 3". After a run, the
    /// maximum is reset to 0 and the text becomes "0 de 0".
    /// </summary>
    public string MatchesProgressCounter => $"{Math.Min(MatchesProgressValue, MatchesProgressMaximum)} de {MatchesProgressMaximum}";

    public bool HasCatalogStatus => !string.IsNullOrEmpty(CatalogStatus);

    /// <summary>
    /// Wires the collection handlers before any data arrives. The suggestion handler runs on every
    /// Clear and every Add, so loading 20 suggestions rebuilds the filtered list 21 times.
    /// </summary>
    public AccountingRulesViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        Rules.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ShowNewRuleSuggestionsSection));
        NewRuleSuggestions.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasNoNewRuleSuggestions));
            RefreshDisplayedNewRuleSuggestions();
        };
        // Templates come from a fixed catalog, so they are filtered once here and again only when
        // their search text changes.
        RefreshDisplayedBankRuleTemplates();
    }

    /// <summary>
    /// A blank search matches everything. Otherwise the trimmed search is looked up as a
    /// culture-invariant substring, ignoring case and accents, and null text counts as empty:
    /// "comision" finds "COMISIÓN MANTENIMIENTO".
    /// </summary>
    private static bool MatchesSearch(string? text, string search) =>
        string.IsNullOrWhiteSpace(search) ||
        CultureInfo.InvariantCulture.CompareInfo.IndexOf(text ?? string.Empty, search.Trim(),
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    /// <summary>
    /// Rebuilds the visible suggestions from NewRuleSuggestions, keeping the original order and
    /// dropping rows whose Description does not match the search.
    /// </summary>
    private void RefreshDisplayedNewRuleSuggestions()
    {
        DisplayedNewRuleSuggestions.Clear();
        foreach (var s in NewRuleSuggestions.Where(s => MatchesSearch(s.Description, NewRuleSuggestionsSearch)))
            DisplayedNewRuleSuggestions.Add(s);
    }

    /// <summary>
    /// Searches one string built from Group, Keyword and Name together, so a term found in any of
    /// the three keeps the template visible.
    /// </summary>
    private void RefreshDisplayedBankRuleTemplates()
    {
        DisplayedBankRuleTemplates.Clear();
        foreach (var t in BankRuleTemplates.Where(t =>
                     MatchesSearch($"{t.Group} {t.Keyword} {t.Name}", BankTemplatesSearch)))
            DisplayedBankRuleTemplates.Add(t);
    }

    /// <summary>Id de la cuenta seleccionada en el filtro de movimientos; null = todas las cuentas.</summary>
    private Guid? SelectedBankAccountId => SelectedBankAccountFilter?.Id;

    /// <summary>Llena el selector de bancos y el filtro de cuentas bancarias (todas las cuentas de esta empresa), con la cuenta recordada.</summary>
    public async Task LoadBankAccountsAsync()
    {
        // Bank scope options are loaded first and outside the loading flag. That method logs its
        // own failures, so a bank error does not stop the account list from loading.
        await LoadBankScopeOptionsAsync();
        // Raised before the list is cleared, so neither clearing nor the final selection below
        // runs the selection handler's reload.
        _loadingBankAccounts = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IBankingService>();
            var accounts = await service.ListBankAccountsAsync();

            BankAccountFilterOptions.Clear();
            BankAccountFilterOptions.Add(new BankAccountFilterOption(null, "Todas las cuentas"));
            // Inactive accounts are left out, so a remembered inactive account cannot be selected.
            foreach (var account in accounts.Where(a => a.IsActive))
            {
                // The label uses the alias when one is set, and otherwise bank name plus currency,
                // each followed by the account number.
                var description = !string.IsNullOrWhiteSpace(account.Alias)
                    ? $"{account.Alias} · {account.AccountNumber}"
                    : $"{account.BankName} {account.Currency} · {account.AccountNumber}";
                BankAccountFilterOptions.Add(new BankAccountFilterOption(account.Id, description));
            }

            // Selection order: the remembered account if it is still listed, else the first real
            // account (Skip(1) passes over "Todas las cuentas"), else "Todas las cuentas" itself.
            // If the remembered account was deactivated, the first active account is chosen.
            var remembered = BankAccountSelectionMemory.LastAccountId;
            SelectedBankAccountFilter =
                BankAccountFilterOptions.FirstOrDefault(o => o.Id != null && o.Id == remembered) ??
                BankAccountFilterOptions.Skip(1).FirstOrDefault() ??
                BankAccountFilterOptions[0];
        }
        catch (Exception ex)
        {
            // A failure may leave the list only partly filled, and the selection keeps whatever it
            // held before.
            Log.Warning(ex, "Reglas: no se pudieron cargar las cuentas bancarias");
        }
        finally
        {
            // Reset in finally so later user selections reload matches again, even after a failed
            // load.
            _loadingBankAccounts = false;
        }
    }

    /// <summary>Recarga solo la lista de reglas nuevas sugeridas.</summary>
    private async Task ReloadSuggestionsAsync()
    {
        // Fetches with the same null account argument as LoadAsync. If the fetch fails, the
        // current list is left untouched because Clear is only reached after a successful call.
        try
        {
            var fresh = await UseServiceAsync(s => s.GetNewRuleSuggestionsForAccountAsync(null));
            NewRuleSuggestions.Clear();
            foreach (var row in fresh)
                NewRuleSuggestions.Add(row);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reglas: no se pudieron recargar las sugerencias");
        }
    }

    /// <summary>
    /// One scope serves all three catalog loads. Each load has its own try, so a failure in one is
    /// recorded or logged and the next one still runs.
    /// </summary>
    [RelayCommand]
    private async Task LoadCatalogsAsync()
    {
        var problems = new List<string>();
        using var catalogScope = _scopeFactory.CreateScope();
        var integrationService = catalogScope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
        try
        {
            // If this fetch throws, the catch runs before Clear, so the previous flow options stay
            // in place.
            var rows = await integrationService.FetchFenrinoFlujoEfectivoRowsAsync();

            FlujoEfectivoOptions.Clear();
            FlujoEfectivoOptions.Add(ReconciliationLinkViewModel.NoFlujoEfectivo);
            // Rows are ordered by code, case-insensitively, after the leading "no flow" entry.
            foreach (var row in rows.OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase))
                FlujoEfectivoOptions.Add(new CatalogOption(row.Code, row.Description));
            // An empty table is reported as a problem even though the list still holds the "no
            // flow" option.
            if (rows.Count == 0)
                problems.Add("la tabla de Flujo de Efectivo de FENRINO (MDH_FE) vino vacía o la integración con FENRINO no está activa");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo cargar el catálogo de Flujo de Efectivo para Reglas Contables");
            problems.Add($"Flujo de Efectivo: {ex.Message}");
        }

        try
        {
            var rows = await integrationService.FetchFenrinoMedioPagoRowsAsync();

            MedioPagoOptions.Clear();
            MedioPagoOptions.Add(ReconciliationLinkViewModel.NoMedioPago);
            // Ordered by code, case-insensitively, after the leading "no payment method" entry,
            // just like the flow list.
            foreach (var row in rows.OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase))
                MedioPagoOptions.Add(new CatalogOption(row.Code, row.Description));
            if (rows.Count == 0)
                problems.Add("la tabla de Medios de Pago de FENRINO (MDH_PAGO) vino vacía");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo cargar el catálogo de Medio de Pago para Reglas Contables");
            problems.Add($"Medio de Pago: {ex.Message}");
        }

        // Valores por defecto aunque el catálogo de FENRINO no los trajera.
        EnsureOption(FlujoEfectivoOptions, "O101", "Flujo por defecto de ingresos");
        EnsureOption(FlujoEfectivoOptions, "O110", "Flujo por defecto de egresos");
        EnsureOption(MedioPagoOptions, "001", "Medio de pago por defecto");

        try
        {
            // Only active accounts are kept, ordered by Code with the default string ordering.
            var accounts = await catalogScope.ServiceProvider.GetRequiredService<IChartOfAccountService>().ListAsync();
            AllChartAccountOptions.Clear();
            foreach (var account in accounts.Where(a => a.IsActive).OrderBy(a => a.Code))
                AllChartAccountOptions.Add(new CatalogOption(account.Code, account.Name));
        }
        catch (Exception ex)
        {
            // Chart-of-accounts failures are only logged and not added to problems, so
            // CatalogStatus reports only the two catalog lists.
            Log.Warning(ex, "No se pudo cargar el plan de cuentas para Reglas Contables");
        }

        // Problems are joined with " · " into one message. With no problems, the status is
        // cleared, which hides it through HasCatalogStatus.
        CatalogStatus = problems.Count == 0
            ? string.Empty
            : "No se cargó la lista desde FENRINO: " + string.Join(" · ", problems) + ". Revisa Integraciones y pulsa «Recargar listas».";

        // Si quedó un formulario "nuevo" sin valores (p.ej. se abrió antes de cargar los
        // catálogos), los pone ya, en memoria, sin hacer nada contra la base. Lo que sí se
        // escribe es el siguiente guardado normal. No se aplica sobre una regla en edición:
        // ahí los campos en null quieren decir "pendiente a propósito" y hay que vaciarlos.
        if (FormEditingId is { } editingId)
        {
            // The lists were just rebuilt, so the edited rule's codes are looked up again. A code
            // missing from the new list leaves that field null. If the rule is no longer in Rules,
            // the form is left as it is.
            var rule = Rules.FirstOrDefault(r => r.Id == editingId);
            if (rule != null)
            {
                FormFlujoEfectivo = FlujoEfectivoOptions.FirstOrDefault(o => o.Code == rule.FlujoEfectivoCode);
                FormMedioPago = MedioPagoOptions.FirstOrDefault(o => o.Code == rule.MedioPagoCode);
            }
            // Returns here so the defaults below never overwrite the null fields of a rule being
            // edited.
            return;
        }

        // ??= keeps any choice already made on an unsaved new form and fills only the empty
        // fields.
        FormFlujoEfectivo ??= DefaultFlujoEfectivoOption();
        FormMedioPago ??= DefaultMedioPagoOption();
    }

    /// <summary>La opción por defecto del catálogo como <see cref="CatalogOption"/>, o null si no
    /// existe o el catálogo aún no cargó.</summary>
    private CatalogOption? DefaultFlujoEfectivoOption()
    {
        // Returns the option only if the default code from CatalogDefaults is present in the
        // loaded list. Before the catalogs load, this yields null.
        var code = CatalogDefaults.FlujoEfectivoOr(null, false);
        return code == null ? null : FlujoEfectivoOptions.FirstOrDefault(o => o.Code == code);
    }

    /// <summary>
    /// Same lookup as DefaultFlujoEfectivoOption, using the payment-method default and list.
    /// </summary>
    private CatalogOption? DefaultMedioPagoOption()
    {
        var code = CatalogDefaults.MedioPagoOr(null);
        return code == null ? null : MedioPagoOptions.FirstOrDefault(o => o.Code == code);
    }

    /// <summary>
    /// Codes are compared case-insensitively, so an existing "o101" counts as present and no
    /// duplicate is inserted.
    /// </summary>
    private static void EnsureOption(ObservableCollection<CatalogOption> list, string code, string description)
    {
        if (list.All(o => !string.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase)))
            list.Insert(0, new CatalogOption(code, description));
    }

    /// <summary>
    /// Filters combine with AND, each as an ordinal case-insensitive substring test. Unlike
    /// MatchesSearch, accents matter and the filter text is not trimmed: "comision" does not match
    /// "COMISIÓN", and a trailing space must also appear in the field.
    /// </summary>
    private void RefreshDisplayedRules()
    {
        IEnumerable<AccountingRuleDto> query = Rules;
        if (!string.IsNullOrWhiteSpace(RuleNameFilterText))
            query = query.Where(r => r.Name.Contains(RuleNameFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(RuleDescriptionFilterText))
            query = query.Where(r => r.DescriptionContains.Contains(RuleDescriptionFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(RuleAccountFilterText))
            query = query.Where(r => r.AccountCode.Contains(RuleAccountFilterText, StringComparison.OrdinalIgnoreCase));

        DisplayedRules.Clear();
        foreach (var rule in query)
            DisplayedRules.Add(rule);
    }

    /// <summary>Pregunta de confirmación (la inyecta la ventana). Null = se asume que sí.</summary>
    public Func<string, bool>? Confirm { get; set; }

    /// <summary>
    /// Blank maps to "Any". Otherwise the trimmed code is matched case-insensitively. An unknown
    /// code gets a placeholder option added to the list, so saving the form keeps the rule's
    /// original bank code, and later calls for that code find the placeholder instead of adding
    /// another.
    /// </summary>
    private RuleBankOption BankOptionFor(string? shortCode)
    {
        if (string.IsNullOrWhiteSpace(shortCode)) return RuleBankOption.Any;
        var match = BankScopeOptions.FirstOrDefault(o =>
            string.Equals(o.Code, shortCode.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match != null) return match;
        // El banco de la regla ya no está (o es de otra empresa): se muestra el código tal cual.
        var extra = new RuleBankOption(shortCode.Trim(), shortCode.Trim() + " (no está en tus bancos)");
        BankScopeOptions.Add(extra);
        return extra;
    }

    /// <summary>
    /// Picks the first option whose Type equals the given value, and otherwise falls back to "Any".
    /// </summary>
    private RuleAccountTypeOption AccountTypeOptionFor(BankAccountType? type) =>
        AccountTypeScopeOptions.FirstOrDefault(o => o.Type == type) ?? RuleAccountTypeOption.Any;

    /// <summary>Llena el selector de bancos con los bancos registrados en esta empresa.</summary>
    private async Task LoadBankScopeOptionsAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var banks = await scope.ServiceProvider.GetRequiredService<IBankingService>().ListBanksAsync();
            // No se pisa la elección de un formulario que ya está abierto ni se duplican códigos.
            var current = FormBank?.Code;
            BankScopeOptions.Clear();
            BankScopeOptions.Add(RuleBankOption.Any);
            // Only active banks are listed, sorted with the current culture ignoring case, by
            // short code or by name when there is no short code.
            foreach (var bank in banks.Where(b => b.IsActive).OrderBy(b => string.IsNullOrWhiteSpace(b.ShortCode) ? b.Name : b.ShortCode, StringComparer.CurrentCultureIgnoreCase))
            {
                // The code is the trimmed short code, or the trimmed name when there is none. A
                // bank whose code is already listed, compared case-insensitively, is skipped.
                var code = string.IsNullOrWhiteSpace(bank.ShortCode) ? bank.Name.Trim() : bank.ShortCode.Trim();
                if (BankScopeOptions.Any(o => string.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase)))
                    continue;
                BankScopeOptions.Add(new RuleBankOption(code,
                    string.Equals(code, bank.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                        ? code               // El código ya es el nombre: no se repite.
                        : $"{code} — {bank.Name}"));
            }
            // Re-resolves the form's bank against the rebuilt list. Placeholders added earlier
            // were dropped by Clear, so an unknown code gets a new one here.
            FormBank = BankOptionFor(current);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reglas: no se pudieron cargar los bancos");
        }
    }

    /// <summary>
    /// Al abrir el módulo: pone al día las reglas compartidas y limpia las copias duplicadas.
    /// </summary>
    public async Task AutoSyncSharedRulesAsync()
    {
        // Runs without touching IsBusy or ErrorMessage. A failure is only logged.
        IsSyncingShared = true;
        try
        {
            var result = await UseServiceAsync(s => s.AutoSyncSharedRulesAsync());
            if (result == null) return;
            // The rule list is reloaded only when the sync created, updated or removed something.
            // A sync that changed nothing leaves the screen untouched.
            if (result.RulesCreated + result.RulesUpdated + result.CopiesRemoved > 0)
            {
                StatusMessage = $"Reglas compartidas puestas al día: {result.Summary}";
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reglas: no se pudieron poner al día las reglas compartidas al abrir");
        }
        finally
        {
            IsSyncingShared = false;
        }
    }

    [ObservableProperty]
    private bool isSyncingShared;

    /// <summary>
    /// Unlike AutoSyncSharedRulesAsync, this always reloads after a successful pull and shows any
    /// failure in ErrorMessage using the base exception's message.
    /// </summary>
    [RelayCommand]
    private async Task PullSharedRulesAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            var result = await UseServiceAsync(s => s.PullSharedRulesAsync());
            StatusMessage = $"Reglas compartidas: {result.Summary}";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al traer reglas compartidas");
            ErrorMessage = $"No se pudieron traer las reglas compartidas: {ex.GetBaseException().Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The scope is disposed once the awaited action completes, so the service is used only inside
    /// the action. Two calls in a row, as in LoadAsync, each get their own service instance.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<IAccountingRuleService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IAccountingRuleService>();
        return await action(service);
    }

    /// <summary>
    /// Loads rules, refreshes the filtered view, then loads suggestions. If the suggestion call
    /// fails, the freshly loaded rules stay and only ErrorMessage is set. StatusMessage is not
    /// cleared, so text set by a caller before calling this survives.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var list = await UseServiceAsync(s => s.ListAsync());
            Rules.Clear();
            foreach (var rule in list)
            {
                Rules.Add(rule);
            }

            // Needed because filling Rules does not rebuild DisplayedRules on its own.
            RefreshDisplayedRules();

            // Posibles reglas nuevas a partir de los movimientos.
            var withKey = await UseServiceAsync(s => s.GetNewRuleSuggestionsForAccountAsync(null));
            NewRuleSuggestions.Clear();
            foreach (var row in withKey)
                NewRuleSuggestions.Add(row);
            Log.Information("Reglas: {Rules} reglas, {Suggestions} posibles reglas nuevas", Rules.Count, withKey.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar Reglas Contables");
            ErrorMessage = "No se pudieron cargar las reglas para gastos.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Prepara el formulario con una de las «Reglas nuevas sugeridas»: si la descripción encaja con
    /// una regla de bancos conocida, la propuesta viene completa; si no, hay que elegir la cuenta a mano.
    /// </summary>
    [RelayCommand]
    private void UseSuggestion(NewRuleSuggestionDto suggestion)
    {
        FormEditingId = null;
        FormIsActive = true;
        FormFlujoEfectivo = DefaultFlujoEfectivoOption();
        FormMedioPago = DefaultMedioPagoOption();

        // Si la descripción cae en alguna regla de bancos, la propuesta viene completa.
        var template = FindTemplateForDescription(suggestion.Description);
        if (template != null)
        {
            FormName = template.Name;
            FormDescriptionContains = template.Keyword;
            FormPriority = template.Priority;
            // Fallback is allowed here, so a template whose group has accounts always yields one.
            // Exact then chooses between the "proposed" text and the "first of the group" text.
            var account = FindBestAccount(template, true);
            if (account == null)
            {
                FormAccountCode = string.Empty;
                StatusMessage = $"Elige la cuenta contable para «{template.Keyword}»: en tu plan de cuentas no hay ninguna cuenta del grupo {template.AccountPrefix}.";
            }
            else
            {
                FormAccountCode = account.Value.Code;
                StatusMessage = account.Value.Exact
                    ? $"Regla propuesta para «{template.Keyword}» — cuenta {account.Value.Code} — {account.Value.Name}, prioridad {template.Priority}. Revísala y guarda."
                    : $"Regla propuesta para «{template.Keyword}»; no encontré una cuenta con un nombre parecido y propuse {account.Value.Code} — {account.Value.Name} (primera del grupo {template.AccountPrefix}). Cámbiala si no corresponde.";
            }
            return;
        }

        // Without a matching template, the name is derived from the description, priority defaults
        // to 50, and the account is left for the user to pick.
        FormName = NameFromDescription(suggestion.Description);
        FormDescriptionContains = suggestion.Description;
        FormPriority = 50;
        FormAccountCode = string.Empty;
        StatusMessage = "Esta descripción no coincide con ninguna regla conocida de bancos: elige la cuenta contable y revisa el nombre y la prioridad.";
    }

    /// <summary>
    /// La regla de la lista cuyo texto "contiene" entra en la descripción de la sugerencia.
    /// Si hay varias, gana la más específica (texto más largo); en empate, la de menor valor
    /// de prioridad. null = ninguna regla de la lista encaja.
    /// </summary>
    private BankRuleTemplate? FindTemplateForDescription(string description)
    {
        var text = Normalize(description);
        if (text.Length == 0) return null;
        return BankRuleTemplates
            .Where(t => t.Keyword.Length > 0 && text.Contains(Normalize(t.Keyword), StringComparison.Ordinal))
            .OrderByDescending(t => t.Keyword.Length)
            .ThenBy(t => t.Priority)
            .FirstOrDefault();
    }

    /// <summary>Nombre provisional para una regla nueva hecha a mano desde una sugerencia.</summary>
    private static string NameFromDescription(string description)
    {
        // Split with a null separator splits on whitespace, so runs of spaces collapse. The text
        // is cut to 60 characters, then lowercased and title-cased: "  PAGO   SERVICIO AGUA "
        // becomes "Pago Servicio Agua".
        var text = string.Join(' ', (description ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (text.Length > 60) text = text[..60].TrimEnd();
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
    }

    /// <summary>
    /// Minúsculas/mayúsculas y tildes no distinguen: «COMISIÓN», «Comisión» y «comision» son la misma
    /// palabra para cualquiera que mire los movimientos.
    /// </summary>
    private static string Normalize(string? text)
    {
        // Null, empty or whitespace-only input yields an empty string. Other whitespace is kept as
        // it is.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Decomposition (FormD) splits accented letters into base letter plus combining mark.
        // Dropping the NonSpacingMark characters and uppercasing turns "Comisión" into "COMISION".
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Elige, entre las cuentas hoja del plan, la del grupo de la plantilla cuyo nombre mejor encaja
    /// con la operación. El nombre de la cuenta se compara sin tildes y sin mayúsculas: +100 si contiene
    /// la pista «NameHint», +10 por cada palabra (pista, sinónimos, nombre y texto de la plantilla) que
    /// contenga y +5 si es del prefijo exacto. Sin ninguna coincidencia: la primera de la lista y
    /// <c>Exact = false</c>, solo si <paramref name="allowFallback"/>.
    /// </summary>
    private (string Code, string Name, bool Exact)? FindBestAccount(BankRuleTemplate t, bool allowFallback)
    {
        // Keeps only leaf accounts: a code is dropped when another, longer code starts with it.
        // With 63, 631 and 6311, only 6311 stays. The check compares every pair of accounts.
        var options = AllChartAccountOptions
            .Where(a => !AllChartAccountOptions.Any(o => o.Code.Length > a.Code.Length &&
                                                        o.Code.StartsWith(a.Code, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var prefix = t.AccountPrefix;
        var candidates = options.Where(a => a.Code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        // If no leaf starts with the full prefix and fallback is allowed, the first two characters
        // are tried: prefix "6391" with no leaves falls back to "63". A prefix of two characters
        // or fewer gets no second try.
        var group = prefix.Length > 2 ? prefix[..2] : prefix;
        if (candidates.Count == 0 && allowFallback && group != prefix)
            candidates = options.Where(a => a.Code.StartsWith(group, StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 0) return null;

        // Tokens are the hint, the synonyms stored under the raw hint (case-insensitive key), and
        // each word of the template name and keyword that is at least four characters long and not
        // a stop word.
        var tokens = new HashSet<string>();
        if (t.NameHint.Length > 0)
            tokens.Add(Normalize(t.NameHint));
        if (TemplateSynonyms.TryGetValue(t.NameHint, out var synonyms))
            foreach (var synonym in synonyms) tokens.Add(Normalize(synonym));
        foreach (var raw in (t.Name + " " + t.Keyword).Split(new[] { ' ', '.', '/', '—', '-', '(', ')', ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var token = Normalize(raw);
            if (token.Length >= 4 && !StopWords.Contains(token))
                tokens.Add(token);
        }

        // The hint earns 100 and, being a token too, another 10, so a name containing it scores at
        // least 110. With hint "ITF" and account name "IMPUESTO A LAS TRANSACCIONES FINANCIERAS"
        // under the exact prefix, IMPUESTO, TRANSACCION and FINANCIER give 30, plus 5 for the
        // prefix, for 35.
        var hintNorm = Normalize(t.NameHint);
        var scored = candidates.Select(a =>
        {
            var name = Normalize(a.Label);
            var score = 0;
            if (hintNorm.Length > 0 && name.Contains(hintNorm)) score += 100;
            foreach (var token in tokens)
                if (token.Length > 0 && name.Contains(token)) score += 10;
            if (a.Code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) score += 5;
            return new { a, score };
        }).ToList();

        // Ties go to the lowest code, compared case-insensitively. When no candidate matched a
        // token, this is the first leaf of the prefix, or of the group if that was the fallback.
        var best = scored.OrderByDescending(x => x.score).ThenBy(x => x.a.Code, StringComparer.OrdinalIgnoreCase).First();
        // The 5 points from the prefix alone do not count. At least one token has to appear in the
        // name for Exact. Without fallback, a result with no token match is discarded.
        var exact = best.score >= 10;
        if (!exact && !allowFallback) return null;
        return (best.a.Code, best.a.Label, exact);
    }

    /// <summary>Sinónimos por palabra de pista, solo para descubrir la cuenta.</summary>
    private static readonly Dictionary<string, string[]> TemplateSynonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ITF"] = ["ITF", "TRANSACCION", "FINANCIER", "IMPUESTO", "TRIBUTO"],
        ["BANC"] = ["BANCARI", "BANCO", "COMISION", "FINANCIER", "SERVICIOS BANC"],
        ["INTERES"] = ["INTERES", "FINANCIER"],
        ["SEGURO"] = ["SEGURO", "PRIMA"],
        ["ENERG"] = ["ENERG", "LUZ", "ELECTR", "SERVICIOS"],
        ["AGUA"] = ["AGUA", "SERVICIOS"],
        ["GAS"] = ["GAS", "SERVICIOS"],
        ["TELEF"] = ["TELEF", "COMUNICAC", "INTERNET", "SERVICIOS"],
        ["REMUNER"] = ["REMUNER", "SUELDO", "SALARIO", "PERSONAL"],
        ["AFP"] = ["AFP", "PENSION", "PREVISION"],
        ["ONP"] = ["ONP", "PENSION", "PREVISION"],
        ["ESSALUD"] = ["ESSALUD", "SEGURIDAD SOCIAL", "SALUD"],
    };
    /// <summary>
    /// The length-four filter already removes most of these words, so only PARA, GENERICA,
    /// ABREVIADO and ABREVIADA actually change the token set.
    /// </summary>
    private static readonly HashSet<string> StopWords = new()
    {
        "DE", "DEL", "LA", "LAS", "EL", "LOS", "POR", "Y", "EN", "A", "AL", "CON", "PARA",
        "GENERICA", "ABREVIADO", "ABREVIADA",
    };

    /// <summary>La cuenta para una plantilla al agregarla en bloque: la que encaja por nombre; la primera del grupo solo si la plantilla no trae pista.</summary>
    private string? ResolveTemplateAccount(BankRuleTemplate t)
    {
        // Bulk adding tries a name-based match first. A template that has a hint but no account
        // name matching it returns null and is reported as having no account, instead of taking
        // the first account of the group.
        var exact = FindBestAccount(t, allowFallback: false);
        if (exact != null) return exact.Value.Code;
        if (t.NameHint.Length == 0)
        {
            var any = FindBestAccount(t, allowFallback: true);
            return any?.Code;
        }
        return null;
    }

    /// <summary>
    /// Fills the form the same way the template branch of UseSuggestion does, with its own status
    /// texts. Bank, account type, shared and grouping fields are left as they were.
    /// </summary>
    [RelayCommand]
    private void UseTemplate(BankRuleTemplate template)
    {
        FormEditingId = null;
        FormName = template.Name;
        FormDescriptionContains = template.Keyword;
        FormPriority = template.Priority;
        FormIsActive = true;
        FormFlujoEfectivo = DefaultFlujoEfectivoOption();
        FormMedioPago = DefaultMedioPagoOption();
        var account = FindBestAccount(template, allowFallback: true);
        if (account == null)
        {
            FormAccountCode = string.Empty;
            StatusMessage = $"Elige la cuenta contable para «{template.Keyword}»: en tu plan de cuentas no hay ninguna cuenta del grupo {template.AccountPrefix}.";
            return;
        }
        FormAccountCode = account.Value.Code;
        StatusMessage = account.Value.Exact
            ? $"Cuenta sugerida para «{template.Keyword}»: {account.Value.Code} — {account.Value.Name}. Revísala y guarda."
            : $"No encontré una cuenta con un nombre parecido; propuse {account.Value.Code} — {account.Value.Name} (primera del grupo {template.AccountPrefix}). Cámbiala si no corresponde.";
    }

    [RelayCommand]
    private async Task AddAllTemplatesAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            // Chart accounts are loaded only if they have not been yet, so FindBestAccount has
            // candidates. This call does not touch IsBusy.
            if (AllChartAccountOptions.Count == 0) await LoadCatalogsAsync();
            // Existing rules are keyed by trimmed, uppercased DescriptionContains. Template
            // keywords are only uppercased and not accent-normalized, so "COMISIÓN" and "COMISION"
            // count as different.
            var existing = Rules.Select(r => r.DescriptionContains.Trim().ToUpperInvariant()).ToHashSet();
            var added = 0;
            var already = 0;
            var noAccount = 0;
            var manual = 0;
            foreach (var t in BankRuleTemplates)
            {
                // Templates not marked for bulk add are counted as manual, templates already
                // covered as existing, and templates with no resolvable account as no account.
                if (!t.BulkAdd) { manual++; continue; }
                if (existing.Contains(t.Keyword.ToUpperInvariant())) { already++; continue; }
                var account = ResolveTemplateAccount(t);
                if (account == null) { noAccount++; continue; }
                // Each save uses its own scope. Rules created here carry only name, keyword,
                // account, priority and the active flag; flow, payment method, bank and
                // account-type fields are left unset.
                var saveResult = await UseServiceAsync(s => s.SaveAsync(new SaveAccountingRuleRequest { Name = t.Name, DescriptionContains = t.Keyword, AccountCode = account, Priority = t.Priority, IsActive = true }));
                // The keyword is added to the set after a successful save, so two templates with
                // the same keyword create only one rule. A save that fails is counted under no
                // account.
                if (saveResult.Succeeded) { added++; existing.Add(t.Keyword.ToUpperInvariant()); }
                else noAccount++;
            }
            await LoadAsync();
            // With 4 added, 3 existing, 1 without account and 2 manual, the message lists all four
            // counts. The no-account and manual clauses appear only when their count is above
            // zero.
            StatusMessage = $"Reglas sugeridas: {added} agregadas, {already} ya existían{(noAccount > 0 ? $", {noAccount} no se agregaron porque tu plan de cuentas no tiene la cuenta habitual (usa «Usar» y elige la cuenta)" : "")}{(manual > 0 ? $". {manual} reglas de palabras cortas o ambiguas (SUNAT, AFP, servicios, seguros…) no se agregan en bloque: agrégalas una por una con «Usar»." : ".")}";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al agregar las reglas sugeridas de bancos");
            ErrorMessage = "No se pudieron agregar las reglas sugeridas.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void EditRule(AccountingRuleDto rule)
    {
        // Catalog fields are matched by code with ==, so a code absent from the current lists
        // leaves that field empty. The bank lookup may add a placeholder option for an unknown
        // code.
        FormEditingId = rule.Id;
        FormName = rule.Name;
        FormDescriptionContains = rule.DescriptionContains;
        FormAccountCode = rule.AccountCode;
        FormPriority = rule.Priority;
        FormIsActive = rule.IsActive;
        FormFlujoEfectivo = FlujoEfectivoOptions.FirstOrDefault(o => o.Code == rule.FlujoEfectivoCode);
        FormMedioPago = MedioPagoOptions.FirstOrDefault(o => o.Code == rule.MedioPagoCode);
        FormIsShared = rule.IsShared;
        FormGroupIntoSingleEntry = rule.GroupIntoSingleEntry;
        FormBank = BankOptionFor(rule.BankShortCode);
        FormAccountType = AccountTypeOptionFor(rule.BankAccountTypeFilter);
    }

    [RelayCommand]
    private void ClearForm()
    {
        // Restores the state of a new, empty form. Priority returns to 0, and the catalog fields
        // get the defaults, or null if the catalogs are not loaded yet.
        FormEditingId = null;
        FormName = FormDescriptionContains = FormAccountCode = string.Empty;
        FormPriority = 0;
        FormIsActive = true;
        FormFlujoEfectivo = DefaultFlujoEfectivoOption();
        FormMedioPago = DefaultMedioPagoOption();
        FormIsShared = false;
        FormGroupIntoSingleEntry = false;
        FormBank = RuleBankOption.Any;
        FormAccountType = RuleAccountTypeOption.Any;
    }

    [RelayCommand]
    private async Task SaveRuleAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            // Dejar de compartir una regla que antes estaba marcada afecta a las otras empresas
            // (cada una se queda con su copia), así que se pide confirmación.
            if (FormEditingId is { } editingId
                && Rules.FirstOrDefault(r => r.Id == editingId) is { IsShared: true } previouslyShared
                && !FormIsShared
                && Confirm?.Invoke($"La regla dejará de ser compartida en todas tus empresas: cada una se queda con su copia y los cambios ya no se repiten.\n\n¿Continuar?") is false)
            {
                return;
            }

            // Optional fields are taken from the selected options and become null when nothing is
            // selected.
            var result = await UseServiceAsync(s => s.SaveAsync(new SaveAccountingRuleRequest
            {
                Id = FormEditingId,
                Name = FormName,
                DescriptionContains = FormDescriptionContains,
                AccountCode = FormAccountCode,
                Priority = FormPriority,
                IsActive = FormIsActive,
                FlujoEfectivoCode = FormFlujoEfectivo?.Code,
                MedioPagoCode = FormMedioPago?.Code,
                IsShared = FormIsShared,
                BankShortCode = FormBank?.Code,
                BankAccountTypeFilter = FormAccountType?.Type,
                GroupIntoSingleEntry = FormGroupIntoSingleEntry
            }));
            if (result.Succeeded)
            {
                // The prefix depends on whether the share result carries a Notice. With no share
                // result, the status is just "Regla guardada.".
                StatusMessage = result.Shared is { } shared
                    ? (shared.Notice != null ? $"Regla guardada: " : $"Regla guardada. Compartida: ") + shared.Summary
                    : "Regla guardada.";
                // The form is cleared and the list reloaded only on success. On a failed save the
                // form is kept so the user can correct it.
                ClearForm();
                await LoadAsync();
            }
            else
            {
                ErrorMessage = result.ErrorMessage ?? "No se pudo guardar la regla.";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar Regla Contable");
            ErrorMessage = "No se pudo guardar la regla.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteRuleAsync(AccountingRuleDto rule)
    {
        // The question is asked before IsBusy is set, so cancelling leaves the screen state
        // untouched. ErrorMessage is not cleared by this command.
        if (rule.IsShared)
        {
            if (Confirm?.Invoke($"«{rule.Name}» es una regla compartida: se eliminará en esta empresa y en todas tus otras empresas.\n\nSi quieres conservarla en las otras, primero edítala, quita «Compartir con mis otras empresas» y guarda.\n\n¿Eliminar en todas?") is false)
                return;
        }

        IsBusy = true;
        try
        {
            if (rule.IsShared)
            {
                var result = await UseServiceAsync(s => s.DeleteEverywhereAsync(rule.Id));
                StatusMessage = $"Regla eliminada. {result.Summary}";
            }
            else
            {
                // DeleteAsync is wrapped to return true only to fit the Task<T> shape of
                // UseServiceAsync.
                await UseServiceAsync(async s =>
                {
                    await s.DeleteAsync(rule.Id);
                    return true;
                });
            }
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar Regla Contable {RuleId}", rule.Id);
            ErrorMessage = "No se pudo eliminar la regla.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleRuleActiveAsync(AccountingRuleDto rule)
    {
        IsBusy = true;
        try
        {
            // A rule with a pending account is refused before any service call. The return still
            // runs finally, which clears IsBusy.
            if (rule.AccountCodePending)
            {
                ErrorMessage = $"«{rule.Name}» no tiene cuenta contable en esta empresa: edítala y elige la cuenta.";
                return;
            }

            // Sends a full copy of the rule with only IsActive flipped, so the save leaves every
            // other field unchanged.
            var saveResult = await UseServiceAsync(s => s.SaveAsync(new SaveAccountingRuleRequest
            {
                Id = rule.Id,
                Name = rule.Name,
                DescriptionContains = rule.DescriptionContains,
                AccountCode = rule.AccountCode,
                Priority = rule.Priority,
                IsActive = !rule.IsActive,
                FlujoEfectivoCode = rule.FlujoEfectivoCode,
                MedioPagoCode = rule.MedioPagoCode,
                IsShared = rule.IsShared,
                BankShortCode = rule.BankShortCode,
                BankAccountTypeFilter = rule.BankAccountTypeFilter,
                GroupIntoSingleEntry = rule.GroupIntoSingleEntry
            }));
            // The save error is held aside and written after LoadAsync, because LoadAsync clears
            // ErrorMessage when it starts.
            string? toggleError = null;
            if (!saveResult.Succeeded)
                toggleError = saveResult.ErrorMessage ?? "No se pudo cambiar el estado de la regla.";
            else if (saveResult.Shared is { } shared)
                StatusMessage = (shared.Notice != null ? string.Empty : "Compartida: ") + shared.Summary;
            await LoadAsync();
            if (toggleError != null)
                ErrorMessage = toggleError;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al activar/desactivar Regla Contable {RuleId}", rule.Id);
            ErrorMessage = "No se pudo cambiar el estado de la regla.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Setting the text runs OnMatchesDateFilterTextChanged, which clears the filter on every group
    /// and empties the summary.
    /// </summary>
    [RelayCommand]
    private void ClearMatchesDateFilter() => MatchesDateFilterText = string.Empty;

    /// <summary>
    /// Counts unprocessed rows across all groups that pass DateFilter, and counts groups by their
    /// own ShowGroup flag. An empty filter or an empty panel clears the summary.
    /// </summary>
    private void RefreshMatchesDateSummary()
    {
        if (string.IsNullOrWhiteSpace(MatchesDateFilterText) || MatchGroups.Count == 0)
        {
            MatchesDateSummary = string.Empty;
            return;
        }

        var totalVisible = MatchGroups.Sum(g => g.Candidates.Count(c =>
            !c.IsProcessed && DateFilter.Matches(c.TransactionDate, MatchesDateFilterText)));
        var groupsVisible = MatchGroups.Count(g => g.ShowGroup);
        MatchesDateSummary = totalVisible == 0
            ? "No hay movimientos pendientes en esas fechas."
            : $"{totalVisible} movimiento(s) en {groupsVisible} regla(s) con esas fechas.";
    }

    /// <summary>
    /// The account id is read before the await, and MatchGroups is replaced only after a successful
    /// fetch. On a failure the panel keeps what it showed before.
    /// </summary>
    [RelayCommand]
    private async Task LoadMatchesAsync()
    {
        IsLoadingMatches = true;
        MatchesErrorMessage = string.Empty;
        MatchesStatusMessage = string.Empty;

        try
        {
            var accountId = SelectedBankAccountId;
            var list = await UseServiceAsync(s => s.GetUnprocessedMatchesForAccountAsync(accountId));
            MatchGroups.Clear();
            foreach (var group in list)
            {
                // Each group receives the shared chart-of-accounts collection, so accounts loaded
                // later appear in every group without rebuilding it.
                var groupVm = new RuleMatchGroupViewModel(group, AllChartAccountOptions);
                if (!string.IsNullOrWhiteSpace(MatchesDateFilterText))
                    groupVm.ApplyGlobalDateFilter(MatchesDateFilterText);
                MatchGroups.Add(groupVm);
            }
            RefreshMatchesDateSummary();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar candidatos de Reglas Contables");
            MatchesErrorMessage = "No se pudieron cargar los movimientos candidatos.";
        }
        finally
        {
            IsLoadingMatches = false;
        }
    }

    /// <summary>
    /// Works on the group's candidates one by one. Each candidate has its own try, so one failure
    /// does not stop the rest. Errors outside that per-candidate work are not caught here, but
    /// finally still resets progress and disposes the batch.
    /// </summary>
    [RelayCommand]
    private async Task ProcessGroupAsync(RuleMatchGroupViewModel group)
    {
        var candidates = group.CandidatesToProcess();
        // Nothing marked means no service call and no progress. Only the hint message is shown.
        if (candidates.Count == 0)
        {
            MatchesErrorMessage = string.Empty;
            MatchesStatusMessage = "Marca primero el o los movimientos que quieres procesar.";
            return;
        }

        IsProcessingMatches = true;
        MatchesErrorMessage = string.Empty;
        MatchesStatusMessage = string.Empty;
        MatchesProgressValue = 0;
        MatchesProgressMaximum = candidates.Count;
        // Declared outside the try so the finally block can dispose it on every exit path,
        // including an exception thrown while creating the scope.
        IDisposable? notifierBatch = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Lote abierto (misma garantía que en Conciliación): todas las notificaciones de todos
            // los movimientos y asientos se mandan como una sola actualización, al soltar el lote.
            notifierBatch = scope.ServiceProvider.GetRequiredService<IBankTransactionsChangeNotifier>().BeginBatch();
            var reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            var journalPreparation = scope.ServiceProvider.GetRequiredService<IJournalPreparationService>();
            var tx = scope.ServiceProvider.GetRequiredService<IBankTransactionService>();
            // Read once, so every candidate in this run uses the same send mode even if the
            // setting changes during the run.
            var sendDirect = DirectFenrinoDispatch.IsEnabled;
            var failedToSendCount = 0;
            // Con «Agrupar en un solo asiento» y más de un movimiento marcado, los preparados se
            // agrupan al terminar en un asiento por mes.
            var nowGrouping = group.Rule.GroupIntoSingleEntry && candidates.Count > 1;
            var newlyGrouped = new List<(RuleMatchCandidateRow Row, Guid OutboxId)>();
            var processed = 0;

            foreach (var candidate in candidates)
            {
                MatchesProgressValue++;
                // Ceder tiempo a la UI entre movimientos: sin esto, procesar una regla con muchos
                // movimientos monopoliza el hilo de UI y el usuario no ve nada hasta que termina todo.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                var directLinkApplied = false;
                var entryPrepared = false;
                try
                {
                    IReadOnlyList<DirectExpenseLineRequestDto>? splitLines = null;
                    // A split with no lines, or with lines whose total differs from the amount, is
                    // rejected before anything is linked, so there is nothing to undo.
                    if (candidate.IsSplit)
                    {
                        if (candidate.SplitLines.Count == 0 || !candidate.SplitLinesMatch)
                        {
                            candidate.ResultIsError = true;
                            candidate.ResultMessage = candidate.SplitLines.Count == 0
                                ? "Marcaste \"Desglosar\" pero no agregaste ninguna línea."
                                : $"El desglose ({candidate.SplitLinesTotal:N2}) no calza con el monto ({candidate.SplitTargetAmount:N2}).";
                            continue;
                        }

                        // Account codes are trimmed, and blank line descriptions are sent as null.
                        splitLines = candidate.SplitLines
                            .Select(l => new DirectExpenseLineRequestDto
                            {
                                AccountCode = l.AccountCode.Trim(),
                                Description = string.IsNullOrWhiteSpace(l.Description) ? null : l.Description.Trim(),
                                Amount = l.Amount
                            })
                            .ToList();
                    }

                    // A split row is linked without a single account, rule id or rule name, and
                    // its lines carry the accounts. Otherwise the rule's account and identity are
                    // recorded.
                    await reconciliation.SetDirectExpenseAsync(new SetDirectExpenseRequest
                    {
                        BankTransactionId = candidate.BankTransactionId,
                        AccountCode = candidate.IsSplit ? string.Empty : group.Rule.AccountCode,
                        RuleId = candidate.IsSplit ? null : group.Rule.Id,
                        RuleName = candidate.IsSplit ? null : group.Rule.Name,
                        Lines = splitLines
                    });
                    // From this point until the entry is prepared, an exception must undo the
                    // direct-expense link, so the movement does not stay linked without a prepared entry.
                    directLinkApplied = true;

                    // Only written when at least one code is set, so a row with neither keeps the
                    // values the movement already has.
                    if (candidate.FlujoEfectivoCode != null || candidate.MedioPagoCode != null)
                    {
                        await tx.SetFlujoEfectivoAndMedioPagoAsync(
                            candidate.BankTransactionId, candidate.FlujoEfectivoCode, candidate.MedioPagoCode);
                    }

                    // A failed preparation unlinks the movement so it does not stay linked without
                    // an entry, then moves on.
                    var result = await journalPreparation.PrepareAsync(candidate.BankTransactionId);
                    if (!result.Succeeded)
                    {
                        candidate.ResultIsError = true;
                        candidate.ResultMessage = result.ErrorMessage ?? "No se pudo preparar el asiento.";
                        await TryUnlinkAsync(reconciliation, candidate);
                        continue;
                    }
                    entryPrepared = true;

                    // Se guarda el id de la operación en cola; el asiento agrupado se arma al terminar.
                    if (nowGrouping && result.OutboxId is { } newJournalOutboxId)
                    {
                        newlyGrouped.Add((candidate, newJournalOutboxId));
                        candidate.IsProcessed = true;
                        candidate.IsSelected = false;
                        candidate.ResultIsError = false;
                        candidate.ResultMessage = "Preparado (asiento agrupado).";
                        processed++;
                        continue;
                    }

                    // When direct sending is on but no outbox id comes back, the row falls through
                    // to the plain "Preparado." branch.
                    if (sendDirect && result.OutboxId is { } outboxId)
                    {
                        var sent = await Solvedex.Desktop.Services.DirectFenrinoDispatch.SendPreparedAsync(scope.ServiceProvider, outboxId);
                        // A failed send still marks the row processed, because the prepared entry
                        // stays queued. It counts toward failedToSendCount and not toward
                        // processed.
                        if (!sent.Sent)
                        {
                            candidate.IsProcessed = true;
                            candidate.IsSelected = false;
                            candidate.ResultIsError = true;
                            candidate.ResultMessage = $"Preparado, pero no se pudo enviar a FENRINO: {sent.Error} Quedó en la Cola de Integración.";
                            failedToSendCount++;
                            continue;
                        }

                        candidate.IsProcessed = true;
                        candidate.IsSelected = false;
                        candidate.ResultIsError = false;
                        candidate.ResultMessage = $"Enviado a FENRINO — comprobante {sent.Voucher}.";
                        processed++;
                        continue;
                    }

                    candidate.IsProcessed = true;
                    candidate.IsSelected = false;
                    candidate.ResultIsError = false;
                    candidate.ResultMessage = "Preparado.";
                    processed++;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error al procesar por regla el movimiento {TransactionId}", candidate.BankTransactionId);
                    candidate.ResultIsError = true;
                    candidate.ResultMessage = ex.Message;
                    // Once the entry is prepared it stays queued, so the link is kept and the row
                    // counts as a failed send.
                    if (entryPrepared)
                    {
                        candidate.IsProcessed = true;
                        candidate.IsSelected = false;
                        candidate.ResultMessage = $"Preparado, pero no se pudo enviar a FENRINO: {ex.Message} Quedó en la Cola de Integración.";
                        failedToSendCount++;
                    }
                    // Otherwise the link is only undone when SetDirectExpenseAsync succeeded.
                    // Failures that happen earlier have nothing to unlink.
                    else if (directLinkApplied)
                        await TryUnlinkAsync(reconciliation, candidate);
                }
            }

            // Asiento agrupado: los recién preparados en este lote que corresponden a un mismo
            // mes se combinan en un solo asiento.
            var groupingNote = string.Empty;
            // Grouping only happens when at least one row went down the grouped path. All of them
            // are passed to GroupAsync in one call.
            if (newlyGrouped.Count > 0)
            {
                IReadOnlyList<OutboxGroup>? groups = null;
                try
                {
                    var outbox = scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>();
                    groups = await outbox.GroupAsync(newlyGrouped.Select(x => x.OutboxId).ToList());
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Reglas: no se pudo armar el asiento agrupado de {Rule}", group.Rule.Name);
                    // If grouping fails, rows stay processed with their own separate queued
                    // entries, and only the message and note change.
                    foreach (var (row, _) in newlyGrouped)
                        row.ResultMessage = "Preparado (asiento propio: no se pudo agrupar).";
                    groupingNote = " No se pudo armar el asiento agrupado: quedaron en la Cola de Integración como asientos separados.";
                }

                if (groups != null)
                {
                    // Outbox ids that no returned group contains get a plain "Preparado." message.
                    var handled = groups.SelectMany(g => g.OutboxIds).ToHashSet();
                    foreach (var (row, outboxId) in newlyGrouped)
                    {
                        if (!handled.Contains(outboxId))
                            row.ResultMessage = "Preparado.";
                    }

                    var vouchers = new List<string>();
                    foreach (var grouped in groups)
                    {
                        var rows = newlyGrouped.Where(x => grouped.OutboxIds.Contains(x.OutboxId)).Select(x => x.Row).ToList();
                        // A null GroupKey is labelled as a standalone entry. Otherwise the label
                        // shows the voucher date and how many rows were combined.
                        var groupLabel = grouped.GroupKey == null ? "asiento propio (único del mes)" : $"asiento agrupado del {grouped.VoucherDate:dd/MM/yyyy} con {rows.Count} movimientos";
                        foreach (var row in rows)
                            row.ResultMessage = $"Preparado — {groupLabel}.";

                        // Without direct sending, or for a group with no ids, the rows keep their
                        // prepared label and nothing is sent here.
                        if (!sendDirect || grouped.OutboxIds.Count == 0)
                            continue;

                        DirectSendResult grupoResult;
                        try
                        {
                            // Only the first outbox id of the group is passed to
                            // SendPreparedAsync.
                            grupoResult = await Solvedex.Desktop.Services.DirectFenrinoDispatch.SendPreparedAsync(scope.ServiceProvider, grouped.OutboxIds[0]);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Reglas: no se pudo enviar el asiento agrupado de {Rule}", group.Rule.Name);
                            // The exception is turned into a result carrying its message, so one
                            // failing group does not stop the groups after it from being sent.
                            grupoResult = new DirectSendResult(true, false, null, ex.Message);
                        }

                        if (grupoResult.Sent)
                        {
                            foreach (var row in rows)
                                row.ResultMessage = $"Enviado a FENRINO — comprobante {grupoResult.Voucher} ({groupLabel}).";
                            vouchers.Add($"{grupoResult.Voucher}");
                        }
                        else
                        {
                            foreach (var row in rows)
                            {
                                row.ResultIsError = true;
                                row.ResultMessage = $"Preparado ({groupLabel}), pero no se pudo enviar a FENRINO: {grupoResult.Error} Quedó en la Cola de Integración.";
                            }

                            // Ya se habían contado como procesados: pasan a contarse como errores al enviar.
                            failedToSendCount += rows.Count;
                            // Moves these rows from processed to failed: with 4 rows in a group
                            // whose send fails, processed drops by 4 and failedToSendCount rises
                            // by 4.
                            processed -= rows.Count;
                        }
                    }

                    // Only groups with more than one entry count as grouped entries in the note.
                    // The vouchers are listed only when something was actually sent.
                    var groupedMonths = groups.Count(g => g.OutboxIds.Count > 1);
                    if (groupedMonths > 0)
                    {
                        groupingNote = $" Se armaron {groupedMonths} asiento(s) agrupado(s)"
                                       + (vouchers.Count > 0 ? $" (comprobante {string.Join(", ", vouchers)})." : sendDirect ? "." : "; se envían juntos desde la Cola de Integración.");
                    }
                }
            }

            // Las reglas sin movimientos pendientes salen del panel.
            OnPropertyChanged(nameof(MatchGroups));
            // Groups with nothing pending are removed after the explicit notification. The summary
            // is recomputed over what remains.
            RemoveFullyProcessedGroups();
            RefreshMatchesDateSummary();

            var verb = sendDirect ? "enviado(s) a FENRINO" : "procesado(s)";
            // With 5 marked, 3 done and 2 failed sends, the message reads "3 de 5 …" followed by
            // the count left in the queue. When all succeed, it gives the plain total. Any
            // grouping note is appended in both cases.
            MatchesStatusMessage = (processed != candidates.Count
                ? $"{processed} de {candidates.Count} {verb} — revisa el detalle de los que quedaron con error" +
                  (failedToSendCount > 0 ? $" ({failedToSendCount} quedaron en la Cola de Integración por un error al enviar)." : ".")
                : $"{processed} movimiento(s) {verb}.") + groupingNote;
        }
        finally
        {
            // Setting the maximum to 0 hides the progress. The batch is disposed last, so all
            // notifications collected during the run go out together.
            MatchesProgressMaximum = 0;
            IsProcessingMatches = false;
            notifierBatch?.Dispose();
        }
    }

    /// <summary>
    /// Errors are logged and swallowed, so the row keeps its original error message and the loop
    /// continues with the next candidate.
    /// </summary>
    private static async Task TryUnlinkAsync(IReconciliationService service, RuleMatchCandidateRow candidate)
    {
        try
        {
            await service.ClearDirectExpenseAsync(candidate.BankTransactionId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo deshacer el vínculo del movimiento {TransactionId} tras el error", candidate.BankTransactionId);
        }
    }

    /// <summary>Quita del panel las reglas que ya no tienen movimientos pendientes.</summary>
    private void RemoveFullyProcessedGroups()
    {
        // Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        for (var index = MatchGroups.Count - 1; index >= 0; index--)
        {
            if (MatchGroups[index].PendingCount == 0)
                MatchGroups.RemoveAt(index);
        }
    }

    /// <summary>Vuelve editable un movimiento ya procesado desde este panel: cancela su operación
    /// en la Cola de Integración y lo deja marcado para reintentarlo.</summary>
    [RelayCommand]
    private async Task EditProcessedCandidateAsync(RuleMatchCandidateRow candidate)
    {
        // Cancels the queued operation only for a processed row. Afterwards the row's result is
        // cleared and it is marked selected, so the next ProcessGroupAsync can pick it up. If the
        // cancel fails, the row is left unchanged.
        MatchesErrorMessage = string.Empty;

        try
        {
            if (candidate.IsProcessed)
            {
                using var scope = _scopeFactory.CreateScope();
                var outboxService = scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>();
                await outboxService.CancelByBankTransactionIdAsync(candidate.BankTransactionId);
            }

            candidate.IsProcessed = false;
            candidate.ResultMessage = null;
            candidate.ResultIsError = false;
            candidate.IsSelected = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cancelar la operación en cola del movimiento {TransactionId} para editarlo", candidate.BankTransactionId);
            MatchesErrorMessage = "No se pudo preparar este movimiento para edición — revisa Cola de Integración manualmente.";
        }
    }
}
