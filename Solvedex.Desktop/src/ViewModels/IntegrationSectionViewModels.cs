/*
 * Backs one integration section of the settings screen: it holds the editable connection fields,
 * fills them from a stored IntegrationConfigurationDto through LoadFrom, and can overwrite them
 * from a FENRINO catalog entry. LoadCatalog or ApplyCatalog fills CatalogCompanies, and choosing
 * SelectedCatalogCompany runs ApplyCatalogCompany to copy that company's engine, server and
 * password into the fields. The Show* and label properties derive from SystemKey and DatabaseType,
 * and the DatabaseType change handler refreshes the ones that depend on it. LoadSolAutoLogin reads
 * the SOL and PLE preferences for the current Ruc, so Ruc must be set first, for example by
 * LoadFrom; other changes to those properties write straight back to the preference stores.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Integrations;
using Solvedex.Desktop.Configuration;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.Integrations;

namespace Solvedex.Desktop.ViewModels;

public partial class IntegrationSectionViewModel : ObservableObject
{
    /// <summary>
    /// SystemKey is fixed here, so flags derived only from it never change and raise no change
    /// notifications.
    /// </summary>
    public IntegrationSectionViewModel(IntegrationSystemKey systemKey, string title, string description)
    {
        SystemKey = systemKey;
        Title = title;
        Description = description;
    }

    public IntegrationSystemKey SystemKey { get; }
    public string Title { get; }
    public string Description { get; }

    /// <summary>Contraseña de red escrita por el usuario.</summary>
    public string? PendingNetworkPassword { get; set; }

    // Sección compartida de FENRINO: la base de datos local.
    public bool ShowDatabaseFields => SystemKey == IntegrationSystemKey.Fenrino;

    /// <summary>
    /// Rellena la lista de empresas a partir del catálogo de FENRINO.
    /// </summary>
    public void LoadCatalog(string? path = null) => ApplyCatalog(FenrinoCompanyCatalog.Read(path));

    /// <summary>
    /// The list is cleared and refilled from result.Companies whether or not the read succeeded;
    /// for example, 12 companies read gives the message "12 empresas en" followed by the path, and
    /// a failure shows Error or an empty message.
    /// </summary>
    public void ApplyCatalog(FenrinoCatalogResult result)
    {
        CatalogCompanies.Clear();
        foreach (var company in result.Companies)
        {
            CatalogCompanies.Add(company);
        }

        CatalogMessage = result.Success
            ? $"{result.Companies.Count} empresas en {result.Path}"
            : result.Error ?? string.Empty;
    }

    /// <summary>
    /// DatabaseType is set first, so its change handler refreshes ShowServerFields and
    /// ShowCredentialField before the connection fields are filled.
    /// </summary>
    public void ApplyCatalogCompany(FenrinoCatalogCompany company)
    {
        DatabaseType = company.Engine;

        // Access no tiene servidor ni base remota: basta con el archivo de la empresa.
        if (company.Engine == FenrinoDatabaseType.Access)
        {
            FilePath = company.FilePath ?? string.Empty;
            // Clears the server fields so values from an earlier server company don't stay next to
            // an Access file path.
            Host = Port = DatabaseName = DatabaseUsername = string.Empty;
        }
        else
        {
            FilePath = string.Empty;
            Host = company.Host ?? string.Empty;
            // A missing port becomes an empty string rather than "0".
            Port = company.Port?.ToString() ?? string.Empty;
            DatabaseName = company.DatabaseName ?? string.Empty;
            DatabaseUsername = company.Username ?? string.Empty;
        }

        // Choosing a catalog company also turns the integration on.
        IsEnabled = true;
        // The generated setter only raises a notification when the value differs, so resetting to
        // empty first makes the final value notify even when it equals the previous password.
        CatalogPassword = string.Empty;
        CatalogPassword = company.Password ?? string.Empty;

        // Si el catálogo no dice el motor, se deduce, y el usuario debe ver que eso es una suposición.
        CatalogMessage = company.EngineIsGuess
            ? $"«{company.Name}»: el catálogo no indica el motor; se dedujo {company.EngineLabel}. "
              + "Si no es, cámbialo abajo. Luego pulsa Guardar y Probar conexión."
            : $"«{company.Name}»: Access. Pulsa Guardar y luego Probar conexión.";

        // Access needs no password, so only server engines with a null or empty catalog password
        // get the extra prompt.
        if (company.Engine != FenrinoDatabaseType.Access && string.IsNullOrEmpty(company.Password))
        {
            CatalogMessage += " El catálogo no trae contraseña para esta empresa: escríbela abajo.";
        }
    }

    /// <summary>
    /// Computed from DatabaseType, so it relies on OnDatabaseTypeChanged to notify bindings.
    /// </summary>
    public bool ShowServerFields => DatabaseType != FenrinoDatabaseType.Access;

    // RUC y usuario del portal: FENRINO no los necesita.
    public bool ShowRucAndPortalFields => SystemKey is IntegrationSystemKey.SunatClaveSol or IntegrationSystemKey.SunatSire;

    public bool ShowApiEndpointField => SystemKey is IntegrationSystemKey.Rh or IntegrationSystemKey.Deposit;

    public bool ShowNoOwnFieldsNotice => false;

    public bool CanTestConnection => SystemKey is IntegrationSystemKey.Fenrino or IntegrationSystemKey.SunatClaveSol;

    public bool ShowSunatApiFields => SystemKey == IntegrationSystemKey.SunatClaveSol;

    /// <summary>
    /// The flag makes the three preference handlers skip writing back values that are only being
    /// read; finally clears it even if a read throws.
    /// </summary>
    public void LoadSolAutoLogin()
    {
        _loadingSolAutoLogin = true;
        try
        {
            SolAutoLogin = SolLoginPreferences.IsAutoLogin(Ruc);
            PlePresentWithPle = PlePreferences.GetPresentWithPle(Ruc);
            PleProgramPath = PlePreferences.GetProgramPath() ?? string.Empty;
        }
        finally
        {
            _loadingSolAutoLogin = false;
        }
    }

    /// <summary>
    /// Inverse of PlePresentWithPle; setting it to true stores false there, which persists through
    /// OnPlePresentWithPleChanged.
    /// </summary>
    public bool PleOnlyGenerate
    {
        get => !PlePresentWithPle;
        set => PlePresentWithPle = !value;
    }

    [ObservableProperty] private bool isEnabled;
    [ObservableProperty] private AccountingSystemKey accountingSystem;
    [ObservableProperty] private FenrinoDatabaseType databaseType;
    [ObservableProperty] private string host = string.Empty;
    [ObservableProperty] private string port = string.Empty;
    [ObservableProperty] private string databaseName = string.Empty;
    [ObservableProperty] private string databaseUsername = string.Empty;
    [ObservableProperty] private string filePath = string.Empty;
    [ObservableProperty] private string ruc = string.Empty;
    [ObservableProperty] private string portalUsername = string.Empty;
    [ObservableProperty] private string apiEndpoint = string.Empty;
    [ObservableProperty] private string credentialPlaceholder = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    /// <summary>
    /// Null means no test result is known, which leaves TestStatusTooltip empty.
    /// </summary>
    [ObservableProperty] private bool? lastTestSucceeded;
    [ObservableProperty] private string networkUsername = string.Empty;
    [ObservableProperty] private string networkPasswordPlaceholder = "Contraseña de red: (sin guardar)";

    /// <summary>
    /// Empresas del catálogo de FENRINO. Al elegir una se rellenan motor, servidor, base, usuario y
    /// contraseña sin que el usuario tenga que escribir nada.
    /// </summary>
    public ObservableCollection<FenrinoCatalogCompany> CatalogCompanies { get; } = [];

    [ObservableProperty] private FenrinoCatalogCompany? selectedCatalogCompany;

    [ObservableProperty] private string catalogMessage = string.Empty;

    /// <summary>
    /// Contraseña de la empresa elegida en el catálogo. Si el catálogo no la trae,
    /// se escribe a mano.
    /// </summary>
    [ObservableProperty] private string catalogPassword = string.Empty;

    [ObservableProperty] private string clientId = string.Empty;
    [ObservableProperty] private string sunatApiBaseUrl = string.Empty;
    [ObservableProperty] private string clientSecretPlaceholder = "(sin guardar)";

    /// <summary>
    /// Carpeta del programa PLE. Es global: la misma en todas las secciones.
    /// </summary>
    [ObservableProperty] private string pleProgramPath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PleOnlyGenerate))]
    private bool plePresentWithPle;

    [ObservableProperty] private bool solAutoLogin;
    /// <summary>
    /// Guards all three preference handlers, PLE ones included, not only the SOL one.
    /// </summary>
    private bool _loadingSolAutoLogin;

    public string TestStatusTooltip => LastTestSucceeded switch
    {
        true => "Última prueba de conexión: exitosa",
        false => "Última prueba de conexión: falló",
        null => string.Empty
    };

    public string PortalUserLabel => SystemKey == IntegrationSystemKey.SunatClaveSol ? "Usuario SOL" : "Usuario del portal";

    public string CredentialLabel => SystemKey == IntegrationSystemKey.SunatClaveSol ? "Clave SOL" : "Contraseña / API key";

    /// <summary>
    /// The field is hidden for PLE, and for FENRINO only when the engine is Access.
    /// </summary>
    public bool ShowCredentialField =>
        SystemKey != IntegrationSystemKey.Ple &&
        (SystemKey != IntegrationSystemKey.Fenrino || DatabaseType != FenrinoDatabaseType.Access);

    /// <summary>
    /// Stored secrets are never loaded: only the placeholders show whether they exist, and
    /// PendingNetworkPassword is dropped so a password typed before a reload isn't kept.
    /// </summary>
    public void LoadFrom(IntegrationConfigurationDto dto)
    {
        IsEnabled = dto.IsEnabled;
        AccountingSystem = dto.AccountingSystem;
        // A missing engine falls back to the enum's default value.
        DatabaseType = dto.DatabaseType.GetValueOrDefault();
        Host = dto.Host ?? string.Empty;
        Port = dto.Port?.ToString() ?? string.Empty;
        DatabaseName = dto.DatabaseName ?? string.Empty;
        DatabaseUsername = dto.DatabaseUsername ?? string.Empty;
        FilePath = dto.FilePath ?? string.Empty;
        Ruc = dto.Ruc ?? string.Empty;
        PortalUsername = dto.PortalUsername ?? string.Empty;
        ApiEndpoint = dto.ApiEndpoint ?? string.Empty;
        CredentialPlaceholder = dto.HasCredential ? "•••••••• (guardada)" : "(sin guardar)";
        NetworkUsername = dto.NetworkUsername ?? string.Empty;
        NetworkPasswordPlaceholder = dto.HasNetworkPassword ? "Contraseña de red: •••••••• (guardada, sirve en todas las PC)" : "Contraseña de red: (sin guardar)";
        PendingNetworkPassword = null;
        LastTestSucceeded = dto.LastTestSucceeded;
        // Clearing the selection here does nothing else, because OnSelectedCatalogCompanyChanged
        // ignores null.
        SelectedCatalogCompany = null;
        CatalogPassword = string.Empty;
        // The test time is shown in local time, for example "Última prueba: 05/03/2024 14:30 — "
        // followed by the stored message.
        StatusMessage = dto.LastTestedAt.HasValue
            ? $"Última prueba: {dto.LastTestedAt.Value.ToLocalTime():dd/MM/yyyy HH:mm} — {dto.LastTestMessage}"
            : string.Empty;
    }

    /// <summary>
    /// Static, so one list of every AccountingSystemKey value is shared by all sections.
    /// </summary>
    public static IReadOnlyList<AccountingSystemKey> AccountingSystemOptions { get; } =
        Enum.GetValues<AccountingSystemKey>();

    /// <summary>
    /// ShowCredentialField and ShowServerFields are plain computed properties and raise no
    /// notifications of their own.
    /// </summary>
    partial void OnDatabaseTypeChanged(FenrinoDatabaseType value)
    {
        OnPropertyChanged(nameof(ShowCredentialField));
        OnPropertyChanged(nameof(ShowServerFields));
    }

    partial void OnLastTestSucceededChanged(bool? value)
    {
        OnPropertyChanged(nameof(TestStatusTooltip));
    }

    /// <summary>
    /// A null selection leaves the current fields untouched.
    /// </summary>
    partial void OnSelectedCatalogCompanyChanged(FenrinoCatalogCompany? value)
    {
        if (value is not null)
        {
            ApplyCatalogCompany(value);
        }
    }

    partial void OnSolAutoLoginChanged(bool value)
    {
        if (_loadingSolAutoLogin)
        {
            return;
        }

        // The preference is stored per RUC, using whatever Ruc holds at this moment.
        SolLoginPreferences.SetAutoLogin(Ruc, value);
    }

    partial void OnPlePresentWithPleChanged(bool value)
    {
        if (_loadingSolAutoLogin)
        {
            return;
        }

        PlePreferences.SetPresentWithPle(Ruc, value);
    }

    partial void OnPleProgramPathChanged(string value)
    {
        if (_loadingSolAutoLogin)
        {
            return;
        }

        // The program path is stored once for all RUCs, unlike the other two preferences.
        PlePreferences.SetProgramPath(value);
    }
}
