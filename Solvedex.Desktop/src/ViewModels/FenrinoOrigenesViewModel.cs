using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Fila de la pantalla de catálogo: el Origen tal como vive en FENRINO (Código,
/// Descripción, Activo) más cuántas cuentas bancarias de Gestión lo usan.
/// </summary>
public sealed record FenrinoOrigenRow(
    string Code,
    string Description,
    bool IsActive,
    int UsedByCount,
    string UsedByText);

/// <summary>
/// Catálogo de Orígenes (BankID) copiado de FENRINO por <c>IBankingService</c>.
/// Solo lectura (salvo «Traer de FENRINO», que vuelve a sincronizar la copia):
/// la idea es que el usuario vea si lo que aparece en FENRINO es lo mismo que
/// tiene Gestión y qué cuentas bancarias usan cada Origen.
/// </summary>
public partial class FenrinoOrigenesViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private List<FenrinoOrigenRow> _all = [];

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private int totalCount;

    [ObservableProperty]
    private int usedCount;

    public ObservableCollection<FenrinoOrigenRow> Rows { get; } = [];

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public FenrinoOrigenesViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Sincroniza automáticamente al abrir la pantalla: FENRINO puede agregar o
            // quitar Orígenes (BankID) en cualquier momento, y no tiene sentido dejar
            // la copia guardada congelada en algo desactualizado hasta que alguien
            // pulse «Traer de FENRINO» a mano. Si la sincronización falla no rompe
            // nada: simplemente se muestra la copia guardada.
            try
            {
                // This sync gets its own scope, so a failure here leaves nothing half-used for
                // ReloadAsync, which always creates a fresh scope.
                using var syncScope = _scopeFactory.CreateScope();
                var banking = syncScope.ServiceProvider.GetRequiredService<IBankingService>();
                var result = await banking.ImportFenrinoOrigenesAsync();
                // When nothing changed, StatusMessage is left as it was, because LoadAsync does
                // not clear it.
                if (result.AnyChange)
                    StatusMessage = SyncSummary(result);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Orígenes: no se pudo sincronizar con FENRINO al abrir; se muestra la copia guardada");
            }

            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar los Orígenes");
            ErrorMessage = "No se pudo cargar la lista de Orígenes.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ImportFromFenrinoAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var banking = scope.ServiceProvider.GetRequiredService<IBankingService>();
            var result = await banking.ImportFenrinoOrigenesAsync();

            // A result with no changes is ambiguous: the data may already match, or the
            // integration may be off. The configuration check tells the two apart so a disabled
            // integration isn't reported as success.
            if (!result.AnyChange)
            {
                var integrationConfig = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
                if (await integrationConfig.IsFenrinoEnabledAsync())
                    StatusMessage = "Los Orígenes ya están iguales a los de FENRINO.";
                else
                    ErrorMessage = "No se importó ningún Origen porque la integración con FENRINO no está configurada o está deshabilitada. Revísala en Utilitarios → Integraciones.";
            }
            else
            {
                StatusMessage = SyncSummary(result);
            }

            // The list is reloaded even when nothing changed, so the counts and usage reflect any
            // account edits made since the screen opened.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al importar Orígenes desde Fenrino");
            ErrorMessage = "No se pudo conectar con FENRINO para traer los Orígenes.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resumen de una sincronización: qué cambió y, si algún Origen que ya no está en
    /// FENRINO lo usaba una cuenta bancaria, que se quedó marcado Inactivo.
    /// </summary>
    private static string SyncSummary(ImportFenrinoOrigenesResult r)
    {
        var parts = new List<string>();
        if (r.Created > 0) parts.Add($"{r.Created} nuevo(s)");
        if (r.Updated > 0) parts.Add($"{r.Updated} actualizado(s)");
        if (r.Removed > 0) parts.Add($"{r.Removed} quitado(s) porque ya no están en FENRINO");

        // The caller only uses this when AnyChange is true. If AnyChange can be true with all
        // three counts at zero, the text ends in ": ." followed only by the Inactivo note.
        var summary = "Orígenes sincronizados con FENRINO: " + string.Join(", ", parts) + ".";
        if (r.Deactivated > 0)
        {
            // DeactivatedCodes is joined as given; its count is assumed to match Deactivated.
            summary += $" {string.Join(", ", r.DeactivatedCodes)} ya no está(n) en FENRINO pero" +
                $" lo usa una cuenta bancaria: quedó Inactivo. Cámbiale el Origen a esa cuenta en Bancos → Configuración de Cuentas.";
        }

        return summary;
    }

    private async Task ReloadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var banking = scope.ServiceProvider.GetRequiredService<IBankingService>();
        var origenes = await banking.ListFenrinoOrigenesAsync();
        var accounts = await banking.ListBankAccountsAsync();

        // Para cada Origen (por su código exacto), las cuentas de Gestión que lo usan.
        var usage = accounts
            .Where(a => !string.IsNullOrWhiteSpace(a.FenrinoOrigenCode))
            .GroupBy(a => a.FenrinoOrigenCode!)
            .ToDictionary(
                g => g.Key,
                g => g.Select(a => string.IsNullOrWhiteSpace(a.ChartAccountCode)
                        ? a.Alias
                        : a.ChartAccountCode + " " + a.Alias)
                    .ToList());

        _all = origenes
            .OrderBy(o => o.Code)
            .Select(o =>
            {
                // An Origen no account uses has no key in usage, so TryGetValue leaves used as
                // null; the next line turns that into an empty list so the row shows a count of 0
                // and "—".
                usage.TryGetValue(o.Code, out var used);
                used ??= [];
                return new FenrinoOrigenRow(
                    o.Code,
                    o.Description,
                    o.IsActive,
                    used.Count,
                    used.Count == 0 ? "—" : string.Join(", ", used));
            })
            .ToList();

        TotalCount = _all.Count;
        // This counts Origenes with at least one account. It is not the number of accounts: two
        // accounts sharing one Origen add 1.
        UsedCount = _all.Count(r => r.UsedByCount > 0);

        ApplyFilter();
    }

    /// <summary>
    /// The filter reruns on every keystroke against _all, so searching never goes back to FENRINO
    /// or the database.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // SearchText can hold null even though it starts empty, so the term falls back to empty,
        // and an empty term keeps every row.
        var term = SearchText?.Trim() ?? string.Empty;
        // Rows is the collection the view is bound to, so it is cleared and refilled in place
        // rather than replaced with a new instance.
        Rows.Clear();
        var filtered = _all.Where(r =>
            term.Length == 0 ||
            r.Code.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            r.Description.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            r.UsedByText.Contains(term, StringComparison.OrdinalIgnoreCase));

        foreach (var row in filtered)
            Rows.Add(row);
    }
}

/// <summary>
/// Aplicación masiva a terceros: subcuenta, moneda, rol y datos de detracción,
/// retención y percepción de las cuentas seleccionadas.
/// </summary>
public sealed class PartyBulkRequest
{
    public bool SetAccount { get; init; }
    public string AccountCode { get; init; } = string.Empty;
    public string Currency { get; init; } = string.Empty;
    /// <summary>
    /// Usage has no default, so it is the enum's zero value unless the request sets it.
    /// </summary>
    public PartyAccountUsage Usage { get; init; }

    /// <summary>
    /// The nullable flags below follow a rule: null means leave the current value untouched, while
    /// true or false overwrite it.
    /// </summary>
    public bool? Detraccion { get; init; }

    public string? DetraccionCode { get; init; }

    public decimal? DetraccionPercent { get; init; }

    public bool? RetentionAgent { get; init; }
    public bool? PerceptionAgent { get; init; }

    /// <summary>Algún dato tributario se cambia (no todos en «No cambiar»).</summary>
    public bool SetsTax => Detraccion is not null || RetentionAgent is not null || PerceptionAgent is not null;

    /// <summary>
    /// This defaults to true, so a request that doesn't set it replaces existing entries with the
    /// same Usage.
    /// </summary>
    public bool ReplaceSameUsage { get; init; } = true;
}

public sealed record PartyBulkResult(
    int Accounts,
    int AccountsSkipped,
    int Profiles,
    IReadOnlyList<string> Errors);
