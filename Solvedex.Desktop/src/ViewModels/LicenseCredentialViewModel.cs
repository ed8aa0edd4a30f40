/*
 * Takes a license token for one company, checks it with the license validation service and, only
 * if the check succeeds, stores it through the company admin service and raises Saved. ApiUrl is
 * reset to the fixed default before every check, and ServerText shows only that URL's host.
 * Results reach the view through StatusMessage, and IsBusy covers the validation and the save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Lets a company enter its license token and validate it against the License API.
/// </summary>
public partial class LicenseCredentialViewModel : ObservableObject
{
    private readonly ICompanyAdminService _companyAdminService;
    private readonly ILicenseValidationService _licenseService;
    /// <summary>
    /// After a successful save, this same instance gets the new LicenseApiUrl, so the caller's
    /// object reflects it.
    /// </summary>
    private readonly Company _company;

    public string RazonSocial => _company.RazonSocial;

    /// <summary>
    /// ServerText is computed from ApiUrl, so each change here also raises a change notification
    /// for ServerText.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServerText))]
    private string apiUrl = "https://licensing.example";

    [ObservableProperty]
    private string token = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>Host of the configured License API.</summary>
    public string ServerText
    {
        get
        {
            // Returns an empty string when ApiUrl is not a valid absolute URI.
            return Uri.TryCreate(ApiUrl, UriKind.Absolute, out var uri)
                ? $"Servidor de licencias: {uri.Host}"
                : string.Empty;
        }
    }

    /// <summary>Raised when the entered credentials validated and were saved — the host
    /// can then retry the affected company.</summary>
    public event EventHandler? Saved;

    public LicenseCredentialViewModel(
        ICompanyAdminService companyAdminService,
        ILicenseValidationService licenseService,
        Company company)
    {
        _companyAdminService = companyAdminService;
        _licenseService = licenseService;
        _company = company;
    }

    [RelayCommand]
    private async Task TestAndSaveAsync()
    {
        StatusMessage = string.Empty;

        // Always the central one.
        ApiUrl = "https://licensing.example";
        // An empty or whitespace token stops here, before any network call and without setting
        // IsBusy.
        if (string.IsNullOrWhiteSpace(Token))
        {
            StatusMessage = "Escribe el token de la licencia.";
            return;
        }

        IsBusy = true;
        try
        {
            Solvedex.Application.Licensing.LicenseApiResult validation;
            // This inner catch covers only validation, so an exception from saving leaves the
            // method, and finally still clears IsBusy.
            try
            {
                validation = await _licenseService.ValidateNowAsync(ApiUrl, Token);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error al probar la licencia para la empresa {CompanyId}", _company.Id);
                StatusMessage = "No se pudo conectar con esa URL — revisa que sea correcta y que el servidor sea accesible desde esta PC.";
                return;
            }

            if (!validation.Success)
            {
                // A rejected token shows the service's own message unchanged, and nothing is
                // saved.
                StatusMessage = validation.Message;
                return;
            }

            // The in-memory company changes only after this save completes. The token is stored
            // only through the service, not on _company.
            await _companyAdminService.UpdateLicenseCredentialsAsync(_company.Id, ApiUrl, Token);
            _company.LicenseApiUrl = ApiUrl;

            // Raised only after validation and persistence both succeeded.
            Saved?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
