/*
 * Builds one card per integration key from the configuration service, dropping duplicate keys and
 * the SIRE key, and fills the SUNAT card with extra API data from the SIRE service. Each save goes
 * to one of these two services and then re-reads that card, so the saved-secret markers and the
 * test status show what was actually stored. Every operation opens its own dependency-injection
 * scope. The AI card is a separate view model that is loaded after the cards and receives the
 * permission value when it is constructed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Utilitarios → Integraciones: una tarjeta por sistema externo (FENRINO, SUNAT, …) con sus datos
/// de conexión, más la tarjeta de la IA. Las claves nunca llegan aquí: solo se escriben.
/// </summary>
public partial class IntegrationsViewModel : ObservableObject
{
    /// <summary>
    /// Every load, save and test opens and disposes its own scope from this factory.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;

    public IntegrationsViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        // CanConfigure is evaluated once here and passed to the AI card as a plain value.
        Ai = new AiSettingsSectionViewModel(scopeFactory, CanConfigure);
    }

    /// <summary>
    /// Checked on each save, not on load, so users without the permission can still see the cards.
    /// </summary>
    public bool CanConfigure => _companyContext.HasPermission("Integraciones.Configurar");

    /// <summary>
    /// LoadAsync clears and refills this list; the test commands find their card in it.
    /// </summary>
    public ObservableCollection<IntegrationSectionViewModel> Sections { get; } = [];

    public AiSettingsSectionViewModel Ai { get; }

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorMessage = string.Empty;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // One scope serves the whole load, including each SUNAT lookup.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var configurations = await scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>().ListAsync();

            // The list is cleared only after ListAsync returns, so a failed call leaves the
            // previous cards in place.
            Sections.Clear();
            // The SIRE row has no card of its own: its OAuth data is edited in the SUNAT card.
            foreach (var dto in configurations.DistinctBy(c => c.SystemKey).Where(c => c.SystemKey != IntegrationSystemKey.SunatSire))
            {
                // Unknown keys get the enum name as their title and an empty description.
                var (title, description) = Describe(dto.SystemKey);
                var section = new IntegrationSectionViewModel(dto.SystemKey, title, description);
                // LoadSunatAsync runs after LoadFrom, so the ClientId, status and last-test values
                // it assigns are the ones that remain on the SUNAT card.
                section.LoadFrom(dto);
                if (section.ShowSunatApiFields)
                {
                    await LoadSunatAsync(scope, section);
                }
                Sections.Add(section);
            }

            // If any card fails to load, the exception skips the AI load and goes to the catch.
            await Ai.LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar las integraciones");
            // Only a generic message is shown; the details go to the log.
            ErrorMessage = "No se pudieron cargar las integraciones.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Guarda una tarjeta. <c>Password</c> null deja la clave guardada como está.</summary>
    [RelayCommand]
    private async Task SaveSectionAsync((IntegrationSectionViewModel Section, string? Password) args)
    {
        // The command parameter carries the card together with the password entered for it.
        var (section, password) = args;
        // Permission is checked before any service call, and the refusal is shown on the card
        // itself.
        if (!CanConfigure)
        {
            section.StatusMessage = "Tu usuario no tiene permiso para configurar integraciones.";
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
            // Blank turns empty text into null and trims the rest; DatabaseType is sent only when
            // the card shows database fields, and a port such as "abc" becomes null while "1433"
            // becomes 1433.
            await service.SaveAsync(new SaveIntegrationConfigurationRequest
            {
                SystemKey = section.SystemKey,
                IsEnabled = section.IsEnabled,
                AccountingSystem = section.AccountingSystem,
                DatabaseType = section.ShowDatabaseFields ? section.DatabaseType : null,
                Host = Blank(section.Host),
                Port = int.TryParse(section.Port, out var port) ? port : null,
                DatabaseName = Blank(section.DatabaseName),
                DatabaseUsername = Blank(section.DatabaseUsername),
                FilePath = Blank(section.FilePath),
                Ruc = Blank(section.Ruc),
                PortalUsername = Blank(section.PortalUsername),
                ApiEndpoint = Blank(section.ApiEndpoint),
                Credential = password,
                NetworkUsername = section.NetworkUsername,
                NetworkPassword = section.PendingNetworkPassword
            });
            // Clearing the pending network password after a successful save stops a later save
            // from sending it again; after a failure it stays pending.
            section.PendingNetworkPassword = null;
            // The card is re-read before "Guardado." is set, because the SUNAT re-read assigns
            // StatusMessage and would otherwise overwrite it.
            await RefreshAsync(scope, section);
            section.StatusMessage = "Guardado.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar la integración {SystemKey}", section.SystemKey);
            section.StatusMessage = "No se pudo guardar: " + ex.Message;
        }
    }

    /// <summary>
    /// Tarjeta SUNAT: RUC, usuario y clave SOL más el Client Id/Secret y la URL del API del SIRE.
    /// Un valor null deja la clave guardada como está.
    /// </summary>
    public async Task SaveSunatAsync(IntegrationSectionViewModel section, string? solPassword, string? clientSecret)
    {
        // Uses the same permission check as the general save.
        if (!CanConfigure)
        {
            section.StatusMessage = "Tu usuario no tiene permiso para configurar integraciones.";
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // SUNAT credentials go through the SIRE service rather than the configuration service;
            // null secrets keep the stored ones.
            await scope.ServiceProvider.GetRequiredService<ISunatSireService>().SaveCredentialsAsync(new SaveSunatCredentialsRequest
            {
                Ruc = section.Ruc,
                SolUser = section.PortalUsername,
                ClientId = section.ClientId,
                SolPassword = solPassword,
                ClientSecret = clientSecret,
                ApiBaseUrl = section.SunatApiBaseUrl
            });
            // The re-read comes first so the final "Guardado." is not overwritten.
            await RefreshAsync(scope, section);
            section.StatusMessage = "Guardado.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar las credenciales de SUNAT");
            section.StatusMessage = "No se pudo guardar: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task TestFenrinoConnectionAsync()
    {
        // The card is found by its key; when no such card exists, nothing happens.
        var section = Sections.FirstOrDefault(s => s.SystemKey == IntegrationSystemKey.Fenrino);
        if (section is null) return;

        section.StatusMessage = "Probando conexión…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var result = await scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>().TestFenrinoConnectionAsync();
            // The card shows the service's result even when the test fails without throwing.
            section.LastTestSucceeded = result.Succeeded;
            section.StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al probar la conexión con FENRINO");
            section.LastTestSucceeded = false;
            section.StatusMessage = "No se pudo probar la conexión: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task TestSunatConnectionAsync()
    {
        // The SUNAT card is found by the flag that shows its API fields rather than by its key.
        var section = Sections.FirstOrDefault(s => s.ShowSunatApiFields);
        if (section is null) return;

        section.StatusMessage = "Probando conexión…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var result = await scope.ServiceProvider.GetRequiredService<ISunatSireService>().TestConnectionAsync();
            section.LastTestSucceeded = result.Succeeded;
            section.StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al probar la conexión con SUNAT");
            section.LastTestSucceeded = false;
            section.StatusMessage = "No se pudo probar la conexión: " + ex.Message;
        }
    }

    /// <summary>Vuelve a leer una tarjeta tras guardarla (marcas de «guardada», estado de la prueba).</summary>
    private async Task RefreshAsync(IServiceScope scope, IntegrationSectionViewModel section)
    {
        // Re-reads the full list and picks the matching key; if the key is missing, the card keeps
        // its current values.
        var configurations = await scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>().ListAsync();
        var dto = configurations.FirstOrDefault(c => c.SystemKey == section.SystemKey);
        if (dto is not null) section.LoadFrom(dto);
        if (section.ShowSunatApiFields) await LoadSunatAsync(scope, section);
    }

    /// <summary>Datos del API del SIRE y preferencias SOL/PLE de la tarjeta SUNAT.</summary>
    private static async Task LoadSunatAsync(IServiceScope scope, IntegrationSectionViewModel section)
    {
        // Only a flag tells whether a client secret exists; the secret itself is never read into
        // the card.
        var info = await scope.ServiceProvider.GetRequiredService<ISunatSireService>().GetCredentialsAsync();
        section.ClientId = info.ClientId;
        section.SunatApiBaseUrl = info.ApiBaseUrl;
        section.ClientSecretPlaceholder = info.HasClientSecret ? "•••••••• (guardado)" : "(sin guardar)";
        section.LastTestSucceeded = info.LastTestSucceeded;
        // Shows, for example, "Última prueba: 05/03/2024 10:15 — <message>", using local time;
        // with no test yet the status is cleared.
        section.StatusMessage = info.LastTestedAt.HasValue
            ? $"Última prueba: {info.LastTestedAt.Value.ToLocalTime():dd/MM/yyyy HH:mm} — {info.LastTestMessage}"
            : string.Empty;
        section.LoadSolAutoLogin();
    }

    /// <summary>
    /// "  x " becomes "x", and a blank or whitespace value becomes null.
    /// </summary>
    private static string? Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static (string Title, string Description) Describe(IntegrationSystemKey key)
    {
        if (key == IntegrationSystemKey.Fenrino)
            return ("FENRINO", "Sistema contable: la base de datos de FENRINO de esta empresa.");
        if (key == IntegrationSystemKey.SunatClaveSol)
            return ("SUNAT", "Clave SOL de la empresa y acceso al API del SIRE.");
        if (key == IntegrationSystemKey.Sunafil)
            return ("SUNAFIL", "Casilla electrónica de SUNAFIL.");
        if (key == IntegrationSystemKey.SunatRucValidation)
            return ("Consulta RUC", "Validación de RUC en SUNAT.");
        if (key == IntegrationSystemKey.DniLookup)
            return ("Consulta DNI / RUC", "Nombres de clientes y proveedores a partir de su DNI o RUC.");
        // Keys without a fixed description fall back to their enum name.
        return (key.ToString(), string.Empty);
    }
}
