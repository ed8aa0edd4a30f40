/*
 * Drives the window where a user picks the company to work in, creates a new one, or deactivates
 * and reactivates existing ones. Companies is filled from the constructor and shown through a
 * filtered default collection view that SearchText refreshes. The new-company form can be
 * pre-filled from a FENRINO catalog: picking an entry starts an unawaited read of RUC and razón
 * social, and a version counter drops any result that arrives stale. CreateCompanyAsync validates
 * the form by provider kind, resolves a license token, creates the company and grants access, and
 * treats an already registered RUC as a company to re-add. Outcomes reach the view through the
 * CompanySelected and CompanyCreated events and through ErrorMessage.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Security;
using Solvedex.Domain.Interfaces;
using Solvedex.Desktop.Configuration;
using Solvedex.Persistence;
using Solvedex.Persistence.Integrations;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class CompanySelectionViewModel : ObservableObject
{
    private readonly ICompanyAdminService _companyAdminService;
    private readonly ICompanyContext _companyContext;
    /// <summary>
    /// The user who is granted access to each company created or re-added here, and whose inactive
    /// companies are listed.
    /// </summary>
    private readonly Guid _userId;
    private readonly DatabaseProvider _databaseProvider;

    /// <summary>
    /// Because this is the default view of Companies, its filter also applies to controls bound
    /// straight to Companies.
    /// </summary>
    public ICollectionView CompaniesView { get; }
    public ObservableCollection<CompanySummary> Companies { get; } = new();

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private CompanySummary? selectedCompany;

    [ObservableProperty]
    private string errorMessage = string.Empty;
    [ObservableProperty]
    private bool showNewCompanyForm;
    [ObservableProperty]
    private bool showInactiveCompanies;
    [ObservableProperty]
    private bool isBusy;

    public ObservableCollection<CompanySummary> InactiveCompanies { get; } = new();

    [ObservableProperty]
    private string newRuc = string.Empty;
    [ObservableProperty]
    private string newRazonSocial = string.Empty;
    [ObservableProperty]
    private string newHost = "localhost";
    [ObservableProperty]
    private string newPort = "3306";
    [ObservableProperty]
    private string newDatabaseName = string.Empty;
    [ObservableProperty]
    private string newDatabaseUsername = string.Empty;
    [ObservableProperty]
    private bool newUseSsl;
    /// <summary>
    /// Used only by file-based providers; SuggestFilePath keeps overwriting it until
    /// SetFilePathManually sets _filePathChosenByUser.
    /// </summary>
    [ObservableProperty]
    private string newFilePath = string.Empty;
    [ObservableProperty]
    private string newLicenseApiUrl = "https://coreapi.example";
    public const string DefaultLicenseApiUrl = "https://coreapi.example";
    [ObservableProperty]
    private string newLicenseToken = string.Empty;
    [ObservableProperty]
    private bool hasExistingLicense;
    /// <summary>
    /// Set by LoadExistingLicenseAsync; CreateCompanyAsync falls back to its URL and token when no
    /// token is typed.
    /// </summary>
    private (string ApiUrl, string Token)? _existingLicense;
    /// <summary>
    /// Optional lookup; when null, no stored license is ever loaded and a token must be typed.
    /// </summary>
    private readonly Func<Task<(string ApiUrl, string Token)?>>? _findExistingLicense;

    public ObservableCollection<FenrinoCatalogCompany> CatalogCompanies { get; } = new();
    [ObservableProperty]
    private FenrinoCatalogCompany? selectedCatalogCompany;
    [ObservableProperty]
    private string catalogMessage = string.Empty;
    [ObservableProperty]
    private bool integrateFenrinoOnCreate = true;
    /// <summary>
    /// Each catalog read captures this value before awaiting and discards its result if the value
    /// has changed by the time it returns. It is bumped on every catalog selection change and
    /// around company creation.
    /// </summary>
    private int _catalogReadVersion;

    /// <summary>
    /// True only after a read for the current catalog selection returned data; each selection
    /// change resets it.
    /// </summary>
    [ObservableProperty]
    private bool fenrinoConnectionOk;

    public CompanySelectionViewModel(
        ICompanyAdminService companyAdminService,
        ICompanyContext companyContext,
        Guid userId,
        IReadOnlyList<CompanySummary> initialCompanies,
        DatabaseProvider databaseProvider,
        Func<Task<(string ApiUrl, string Token)?>>? findExistingLicense = null)
    {
        _findExistingLicense = findExistingLicense;
        _companyAdminService = companyAdminService;
        _companyContext = companyContext;
        _userId = userId;
        _databaseProvider = databaseProvider;
        foreach (var company in initialCompanies)
        {
            Companies.Add(company);
        }
        // The view is built after seeding, so the initial companies go through FilterCompany from
        // the start.
        CompaniesView = CollectionViewSource.GetDefaultView(Companies);
        CompaniesView.Filter = FilterCompany;
        // 1433 is SQL Server's usual port; every other provider starts with 3306.
        NewPort = databaseProvider == DatabaseProvider.SqlServer ? "1433" : "3306";
        // Started without awaiting, so HasExistingLicense and NewLicenseApiUrl may change after
        // construction returns.
        LoadExistingLicenseAsync();
    }

    /// <summary>
    /// Computed on each read and never raised as changed, so the view only sees the permission it
    /// had when it bound.
    /// </summary>
    public bool CanCrearEmpresa => _companyContext.HasPermission("Empresas.Crear");

    /// <summary>
    /// Switches both the form and CreateCompanyAsync's validation between a file path and host,
    /// port and credentials.
    /// </summary>
    public bool IsFilePathProvider => DatabaseConnectionStringBuilder.RequiresFilePath(_databaseProvider);

    partial void OnSearchTextChanged(string value)
    {
        // Refresh re-runs FilterCompany on every item in Companies.
        CompaniesView.Refresh();
    }

    partial void OnNewRazonSocialChanged(string value)
    {
        // Only has an effect while no catalog company is selected, because SuggestFilePath prefers
        // the catalog name.
        SuggestFilePath();
    }

    partial void OnSelectedCatalogCompanyChanged(FenrinoCatalogCompany? value)
    {
        // The version is bumped first so that a read still pending for the previous selection is
        // thrown away when it returns.
        _catalogReadVersion++;
        FenrinoConnectionOk = false;
        SuggestFilePath();
        // Clearing the selection (for example after creation) only bumps the version and resets
        // the flag; no read starts.
        if (value is not null)
            ApplyCatalogCompanyAsync(value);
    }

    private bool FilterCompany(object obj)
    {
        // Blank or whitespace search shows every item; with search text, a company matches if
        // either field contains it, e.g. "20" matches any RUC containing "20".
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        if (obj is not CompanySummary company) return false;

        return company.RazonSocial.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
            || company.RUC.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
    }

    private async Task LoadExistingLicenseAsync()
    {
        if (_findExistingLicense is null) return;
        try
        {
            var license = await _findExistingLicense();
            // A null result leaves HasExistingLicense false, so CreateCompanyAsync will need a
            // typed token.
            if (license is null) return;
            _existingLicense = license;
            HasExistingLicense = true;
            // Only the URL is copied to the form; the token stays in _existingLicense.
            NewLicenseApiUrl = license.Value.ApiUrl;
        }
        catch (Exception ex)
        {
            // Lookup failures are only logged; the form still works with a typed token.
            Log.Warning("No se pudo leer la licencia del catálogo central: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Raised by Continue with the chosen summary; CompanyCreated carries the text to show after a
    /// creation or re-add.
    /// </summary>
    public event EventHandler<CompanySummary>? CompanySelected;
    public event EventHandler<string>? CompanyCreated;

    /// <summary>Avisa (p. ej., mostrando un globo) de la empresa recién creada; un fallo del
    /// aviso no echa abajo el guardado.</summary>
    private void RaiseCompanyCreated(string message)
    {
        try
        {
            CompanyCreated?.Invoke(this, message);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error al avisar de la empresa creada");
        }
    }

    /// <summary>
    /// Carga el catálogo de empresas de FENRINO (del archivo indicado o, si no se indica, del
    /// que se use por defecto).
    /// </summary>
    public void LoadCatalog(string? path = null)
    {
        var result = FenrinoCompanyCatalog.Read(path);
        // Clearing first makes a reload replace the list; whatever companies the result holds are
        // added even when Success is false.
        CatalogCompanies.Clear();
        foreach (var company in result.Companies)
            CatalogCompanies.Add(company);

        CatalogMessage = result.Success ? string.Empty : result.Error + " También puedes escribir el RUC y la razón social a mano.";
    }

    /// <summary>
    /// Elegir la empresa del catálogo rellena lo que ya se sepa y después lee el RUC y la razón
    /// social desde la base de datos de FENRINO de esa empresa.
    /// </summary>
    private async Task ApplyCatalogCompanyAsync(FenrinoCatalogCompany company)
    {
        // Captured before any await so the check after the read can tell whether the selection
        // changed in between.
        var version = _catalogReadVersion;
        // The catalog name is shown at once and remains if the read fails or returns no razón
        // social.
        NewRazonSocial = company.Name;
        CatalogMessage = "Leyendo el RUC desde FENRINO…";

        FenrinoCompanyInfo? info;
        string? problem;
        try
        {
            (info, problem) = await FenrinoCompanyInfoReader.ReadAsync(company);
        }
        catch (Exception ex)
        {
            Log.Warning("No se pudo leer el RUC de {Company}: {Message}", company.Name, ex.Message);
            // A thrown exception becomes the same null-info outcome as a reported problem, just
            // with a generic message.
            info = null;
            problem = "No se pudo leer la base de FENRINO.";
        }

        // Si mientras tanto se eligió otra empresa, o la ventana se ocupó, no se pisa nada.
        if (version != _catalogReadVersion || IsBusy)
            return;

        if (info is null)
        {
            CatalogMessage = (problem ?? "No se pudo leer el RUC.") + " Escríbelo a mano.";
            return;
        }

        FenrinoConnectionOk = true;
        // Empty values from FENRINO never blank the fields. RazonSocial keeps the catalog name
        // set above, and RUC keeps whatever was typed.
        if (info.Ruc.Length > 0) NewRuc = info.Ruc;
        if (info.RazonSocial.Length > 0) NewRazonSocial = info.RazonSocial;

        CatalogMessage = info.Ruc.Length > 0
            ? "RUC y razón social leídos de FENRINO. Revísalos antes de crear la empresa."
            : "FENRINO no tiene RUC cargado. Escríbelo a mano.";
    }

    /// <summary>Indica la ruta a mano; desde ese momento ya no se sustituye por la sugerida.</summary>
    public void SetFilePathManually(string path)
    {
        // The flag survives until a successful creation or re-add resets it, so later selections
        // no longer move the path.
        _filePathChosenByUser = true;
        NewFilePath = path;
    }

    private bool _filePathChosenByUser;

    /// <summary>
    /// Rellena la ruta de la base con la empresa elegida del catálogo de FENRINO, salvo que el
    /// usuario ya hubiera escrito una ruta a mano — no se machaca nunca su trabajo.
    /// </summary>
    private void SuggestFilePath()
    {
        // Server providers never get a suggested path.
        if (_filePathChosenByUser || !IsFilePathProvider) return;

        var name = SelectedCatalogCompany?.Name;
        // Without a catalog pick the typed razón social is used; e.g. catalog entry "Acme Sur"
        // suggests Empresas\Acme_Sur.accdb.
        if (string.IsNullOrWhiteSpace(name))
            name = NewRazonSocial;

        NewFilePath = BuildCompanyFilePath(name);
    }

    /// <summary>
    /// Ruta por defecto del archivo .accdb de una empresa: dentro de la carpeta de datos de
    /// Solvedex (Empresas\) y con el nombre de la empresa. Si ya existe uno con ese nombre,
    /// propone otro libre.
    /// </summary>
    public static string BuildCompanyFilePath(string? companyName)
    {
        // Each run of characters outside ASCII letters, digits and underscore becomes one
        // underscore; e.g. "Comercial Ñandú S.A." becomes "Comercial_and_S_A" after trimming.
        var safe = System.Text.RegularExpressions.Regex.Replace(companyName ?? string.Empty, "[^A-Za-z0-9_]+", "_").Trim('_');
        // An empty result leaves the path empty, which CreateCompanyAsync then rejects as missing.
        if (safe.Length == 0) return string.Empty;
        // Names are cut to 60 characters, and an underscore left at the cut is trimmed.
        if (safe.Length > 60) safe = safe[..60].TrimEnd('_');

        var folder = Path.Combine(AppPaths.DataDirectory, "Empresas");
        var path = Path.Combine(folder, safe + ".accdb");
        // Tries _2 through _999 in turn; if all of them exist the loop stops and returns the _999
        // path anyway.
        for (var n = 2; File.Exists(path) && n < 1000; n++)
            path = Path.Combine(folder, $"{safe}_{n}.accdb");

        return path;
    }

    [RelayCommand]
    private void Continue()
    {
        // ErrorMessage is only cleared by CreateCompanyAsync, so this message stays after a later
        // valid selection.
        if (SelectedCompany is null)
        {
            ErrorMessage = "Selecciona una empresa para continuar.";
            return;
        }

        CompanySelected?.Invoke(this, SelectedCompany);
    }

    [RelayCommand]
    private void ToggleNewCompanyForm()
    {
        ShowNewCompanyForm = !ShowNewCompanyForm;
        // Loads the catalog when the form opens and the list is empty, including after an earlier
        // read returned nothing.
        if (ShowNewCompanyForm && CatalogCompanies.Count == 0)
            LoadCatalog();
    }

    [RelayCommand]
    private async Task CreateCompanyAsync(string databasePassword)
    {
        ErrorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(NewRuc) || string.IsNullOrWhiteSpace(NewRazonSocial))
        {
            ErrorMessage = "Completa RUC y razón social.";
            return;
        }

        string databaseName;
        string host = NewHost;
        int port = 0;
        string username = NewDatabaseUsername;
        var password = databasePassword;

        // File-based providers use the path as the database name and send host, user and password
        // empty with port 0.
        if (IsFilePathProvider)
        {
            if (string.IsNullOrWhiteSpace(NewFilePath))
            {
                ErrorMessage = "Completa la ruta del archivo de base de datos.";
                return;
            }

            databaseName = NewFilePath;
            host = string.Empty;
            username = string.Empty;
            password = string.Empty;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(NewDatabaseName) ||
                string.IsNullOrWhiteSpace(NewDatabaseUsername) ||
                string.IsNullOrWhiteSpace(databasePassword))
            {
                ErrorMessage = "Completa base de datos, usuario y contraseña.";
                return;
            }

            // Only checks that the text parses as an integer.
            if (!int.TryParse(NewPort, out port))
            {
                ErrorMessage = "El puerto debe ser un número.";
                return;
            }

            databaseName = NewDatabaseName;
        }

        // Crea la carpeta si no existe; si no se puede, se pide elegir otra.
        if (IsFilePathProvider)
        {
            // A path with no directory part yields an empty folder, and folder creation is
            // skipped.
            var targetFolder = Path.GetDirectoryName(NewFilePath);
            if (!string.IsNullOrEmpty(targetFolder))
            {
                try
                {
                    Directory.CreateDirectory(targetFolder);
                }
                catch (Exception ex)
                {
                    Log.Warning("No se pudo crear la carpeta de la empresa: {Message}", ex.Message);
                    ErrorMessage = "No se pudo crear la carpeta del archivo de base de datos. " +
                                   "Usa «Cambiar…» para elegir otra.";
                    return;
                }
            }
        }

        // A typed token wins and is paired with DefaultLicenseApiUrl; otherwise the stored license
        // supplies both URL and token.
        var licenseApiUrl = DefaultLicenseApiUrl;
        var licenseToken = NewLicenseToken?.Trim() ?? string.Empty;
        if (licenseToken.Length == 0 && _existingLicense is { } existing)
        {
            licenseApiUrl = existing.ApiUrl;
            licenseToken = existing.Token;
        }

        if (licenseToken.Length == 0)
        {
            ErrorMessage = "Esta PC no tiene licencia registrada: regístrala en la ventana de inicio " +
                           "de sesión («Licencia de esta PC») y vuelve a crear la empresa.";
            return;
        }

        // Snapshot before the await so the list entry and messages use the values that were
        // actually sent.
        var ruc = NewRuc;
        var razonSocial = NewRazonSocial;

        // Lo elegido del catálogo se recuerda, ligado a la empresa que se crea.
        var pickedCatalogName = SelectedCatalogCompany?.Name;

        // Bumping the read version before saving means a FENRINO read still in flight is
        // discarded when it returns. Otherwise it could overwrite RUC or razón social in the form
        // while the company is being created, or just after.
        _catalogReadVersion++;

        // IsBusy also makes ApplyCatalogCompanyAsync discard a read that returns during the save.
        IsBusy = true;
        try
        {
            var companyId = await _companyAdminService.CreateCompanyAsync(
                new CreateCompanyRequest
                {
                    RUC = ruc,
                    RazonSocial = razonSocial,
                    Host = host,
                    Port = port,
                    DatabaseName = databaseName,
                    DatabaseUsername = username,
                    UseSsl = NewUseSsl,
                    DatabasePassword = password,
                    LicenseApiUrl = licenseApiUrl,
                    LicenseToken = licenseToken
                });

            // Access is granted to the creating user right after creation so the new company can
            // be chosen at once.
            await _companyAdminService.GrantAccessAsync(_userId, companyId);

            // Catalog pick memory is best effort: a failure here is only logged and the creation
            // still counts as done.
            if (pickedCatalogName is not null)
            {
                try
                {
                    FenrinoCatalogPicks.Remember(companyId, pickedCatalogName);
                    if (IntegrateFenrinoOnCreate)
                        FenrinoCatalogPicks.MarkAutoIntegrate(companyId);
                }
                catch (Exception ex)
                {
                    Log.Warning("No se pudo recordar la empresa de FENRINO elegida: {Message}", ex.Message);
                }
            }

            Companies.Add(new CompanySummary { CompanyId = companyId, RUC = ruc, RazonSocial = razonSocial });
            ShowNewCompanyForm = false;
            // Host, port, username and SSL are kept so the next company on the same server needs
            // less typing.
            NewRuc = NewRazonSocial = NewDatabaseName = NewFilePath = string.Empty;
            NewLicenseToken = string.Empty;
            NewLicenseApiUrl = DefaultLicenseApiUrl;
            // Started without awaiting, so the license fields refill after this method moves on.
            LoadExistingLicenseAsync();
            _filePathChosenByUser = false;
            // Bumping the version here and clearing SelectedCatalogCompany drops any read still
            // pending. The selection change also bumps the version and resets
            // FenrinoConnectionOk.
            _catalogReadVersion++;
            SelectedCatalogCompany = null;
            CatalogMessage = string.Empty;
            // Raised last, after the form is reset; exceptions from its handlers are caught inside
            // RaiseCompanyCreated.
            RaiseCompanyCreated($"{razonSocial} (RUC {ruc}) creada.");
        }
        catch (CompanyAlreadyRegisteredException registered)
        {
            // El RUC ya estaba en este catálogo central: NO es un fallo. Se reactiva si hacía falta,
            // se le da acceso y se añade a la lista con su base de datos de siempre — el usuario
            // podía pensar que ese RUC todavía no estaba registrado.
            try
            {
                // Reactivation is only requested when the existing record is inactive.
                if (!registered.IsActive)
                    await _companyAdminService.ReactivateCompanyAsync(registered.CompanyId);

                await _companyAdminService.GrantAccessAsync(_userId, registered.CompanyId);

                // Prevents a second list entry when the registered company is already shown.
                if (Companies.All(c => c.CompanyId != registered.CompanyId))
                {
                    Companies.Add(new CompanySummary
                    {
                        CompanyId = registered.CompanyId,
                        RUC = registered.Ruc,
                        RazonSocial = registered.RazonSocial,
                        IsActive = true
                    });
                }

                ShowNewCompanyForm = false;
                NewRuc = NewRazonSocial = NewDatabaseName = NewFilePath = string.Empty;
                _filePathChosenByUser = false;

                // The outcome is reported through ErrorMessage even though it is not a failure, so
                // the user sees it in the form.
                ErrorMessage =
                    $"{registered.RazonSocial} (RUC {registered.Ruc}) ya estaba registrada en Solvedex" +
                    (registered.IsActive ? string.Empty : " (desactivada; se reactivó)") +
                    ": se agregó a tu lista con su base de datos de siempre. Elígela y pulsa Continuar.";

                RaiseCompanyCreated(
                    $"{registered.RazonSocial} (RUC {registered.Ruc}) ya estaba registrada en Solvedex" +
                    (registered.IsActive ? string.Empty : " (estaba dada de baja; se reactivó)") +
                    ": se agregó a tu lista con su base de datos de siempre.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "No se pudo agregar la empresa ya registrada {Ruc}", registered.Ruc);
                // Combines the registration message with the innermost cause of the failed re-add.
                ErrorMessage = registered.Message + " No se pudo agregar a tu lista: " + ex.GetBaseException().Message;
            }
        }
        catch (InvalidOperationException ex)
        {
            Log.Warning(ex, "No se creó la empresa");
            // Messages from InvalidOperationException are shown to the user verbatim.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al crear empresa");
            ErrorMessage = $"No se pudo crear la empresa: {ex.GetBaseException().Message}";
        }
        finally
        {
            // Runs on every path, so the form never stays stuck in the busy state.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleInactiveCompaniesAsync()
    {
        ShowInactiveCompanies = !ShowInactiveCompanies;
        // Inactive companies are fetched only when the panel opens with an empty list; a non-empty
        // list is reused on later toggles.
        if (!ShowInactiveCompanies || InactiveCompanies.Count > 0)
            return;

        try
        {
            var companies = await _companyAdminService.ListInactiveCompaniesAsync(_userId);
            // Cleared again after the await, in case items arrived while the fetch was running.
            InactiveCompanies.Clear();
            foreach (var c in companies)
                InactiveCompanies.Add(c);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al listar empresas desactivadas");
            ErrorMessage = "No se pudieron cargar las empresas desactivadas.";
        }
    }

    [RelayCommand]
    private async Task DeactivateCompanyAsync(CompanySummary company)
    {
        try
        {
            // The company leaves the list only after the service succeeds; it is not added to
            // InactiveCompanies here.
            await _companyAdminService.DeactivateCompanyAsync(company.CompanyId);
            Companies.Remove(company);
            // Clears the selection only if the removed company was the selected one.
            if (SelectedCompany?.CompanyId == company.CompanyId)
                SelectedCompany = null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al desactivar empresa {CompanyId}", company.CompanyId);
            ErrorMessage = "No se pudo desactivar la empresa.";
        }
    }

    [RelayCommand]
    private async Task ReactivateCompanyAsync(CompanySummary company)
    {
        try
        {
            await _companyAdminService.ReactivateCompanyAsync(company.CompanyId);
            InactiveCompanies.Remove(company);
            // A new summary marked active is added instead of moving the inactive instance across.
            Companies.Add(new CompanySummary
            {
                CompanyId = company.CompanyId,
                RUC = company.RUC,
                RazonSocial = company.RazonSocial,
                IsActive = true
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al reactivar empresa {CompanyId}", company.CompanyId);
            ErrorMessage = "No se pudo reactivar la empresa.";
        }
    }
}
