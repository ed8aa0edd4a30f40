/*
 * Asks for the database password of one company, tests it by opening a real connection, and stores
 * it only if the connection opens. The test uses the SQL Server or MySQL client, as the provider
 * selects. The password is saved in the credential store under a key derived from the company id.
 * While the command runs, the view can follow IsBusy and StatusMessage, and Saved tells it the
 * password was accepted.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Solvedex.Persistence;
using Solvedex.Persistence.Routing;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Pide la contraseña de la base de datos de una empresa. La valida contra
/// el servidor antes de guardarla.
/// </summary>
public partial class CompanyConnectionCredentialViewModel : ObservableObject
{
    private readonly ICredentialStore _credentialStore;
    private readonly Company _company;
    /// <summary>
    /// Only SqlServer uses SqlConnection; every other provider value is tested as MySQL.
    /// </summary>
    private readonly DatabaseProvider _databaseProvider;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public CompanyConnectionCredentialViewModel(
        ICredentialStore credentialStore,
        Company company,
        DatabaseProvider databaseProvider)
    {
        _credentialStore = credentialStore;
        _company = company;
        _databaseProvider = databaseProvider;
    }

    public string RazonSocial => _company.RazonSocial;

    public string Host => _company.Host;

    public string DatabaseName => _company.DatabaseName;

    public event EventHandler? Saved;

    [RelayCommand]
    private async Task TestAndSaveAsync(string password)
    {
        // Clears any message left by an earlier attempt before retrying.
        StatusMessage = string.Empty;

        // Blank or whitespace-only input stops here, before IsBusy is set or the server is
        // contacted.
        if (string.IsNullOrWhiteSpace(password))
        {
            StatusMessage = "Ingresa la contraseña.";
            return;
        }

        IsBusy = true;
        try
        {
            string connectionString = CompanyDbContextFactory.BuildConnectionString(
                _databaseProvider,
                _company,
                password);

            // Probamos la cadena de conexion antes de guardarla, asi no llega
            // a quedar guardada una contraseña mal escrita.
            try
            {
                if (_databaseProvider == DatabaseProvider.SqlServer)
                {
                    await using var connection = new SqlConnection(connectionString);
                    // The connection is only a test; it is disposed when this block ends.
                    await connection.OpenAsync();
                }
                else
                {
                    await using var connection = new MySqlConnection(connectionString);
                    await connection.OpenAsync();
                }
            }
            catch (Exception ex)
            {
                // A wrong password and an unreachable server both land here; only the company id
                // is logged, never the password.
                Log.Warning(
                    ex,
                    "Error al probar la credencial de conexión para la empresa {CompanyId}",
                    _company.Id);
                StatusMessage = "No se pudo conectar con esa contraseña. Verifica que sea la correcta (pídesela a quien creó esta empresa) y que el servidor sea accesible desde esta PC.";
                return;
            }

            // An exception from the store is not caught, so Saved is skipped, though the finally
            // block still resets IsBusy.
            await _credentialStore.SetSecretAsync(
                CompanyDbContextFactory.GetCredentialKey(_company.Id),
                password);

            Saved?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
