/*
 * Writes the SUNAT detracción certificates the user ticked in the grid into FENRINO, and provides
 * small helpers for status text, JSON files and opening folders. The save command filters the
 * ticked rows, checks permission and the user's confirmation, builds one update per purchase, and
 * sends them through an update service resolved from a fresh DI scope. If the month is open, it
 * asks again and retries with the override flag. It then reloads the grid and reports the outcome
 * through SetStatus, which feeds both status areas.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Detracciones de compras: bajar y leer las constancias de SUNAT y grabarlas en FENRINO.</summary>
public partial class DetraccionesComprasViewModel : ObservableObject
{
    /// <summary>Grabar en FENRINO las constancias marcadas. Cambia SOLO SNUMERO y SFECHA de la
    /// línea «C» del asiento de cada compra; nada más.
    /// Copia de respaldo antes; deshacible en Utilitarios → Actualizar FENRINO.</summary>
    [RelayCommand]
    private async Task GrabarConstanciasAsync()
    {
        // Returning while busy keeps a second click from starting an overlapping save.
        if (IsBusy)
            return;

        // Las que el usuario marcó en la grilla; las demás se quedan pendientes para otra pasada.
        var marcadas = _rows
            .Where(r => r.IsSelected)
            .Select(r => r.Item)
            .Where(i => i.ConstanciaPorGrabar && i.FechaConstancia.HasValue)
            .ToList();
        if (marcadas.Count == 0)
        {
            // The hint depends on whether anything is pending at all: unticked pending rows ask
            // the user to tick them, and no pending rows ask them to download first.
            SetStatus(_rows.Any(r => r.Item.ConstanciaPorGrabar)
                ? "No hay constancias marcadas: marca en la primera columna de la grilla las que quieres grabar en FENRINO."
                : "No hay constancias por grabar: baja primero las constancias de SUNAT.", false);
            return;
        }

        if (!CanWriteFenrino)
        {
            SetStatus("Tu usuario no tiene permiso para actualizar FENRINO (se requiere «Integraciones → Configurar»).", true);
            return;
        }

        var sinFecha = marcadas.Where(i => i.FechaConstancia is null).ToList();
        var updates = marcadas
            .Where(i => i.FechaConstancia is not null)
            .Select(i => new DetraccionConstanciaUpdate(
                i.FenrinoMes, i.FenrinoOrigen, i.FenrinoVoucher, i.FenrinoRut, i.FenrinoDoc, i.FenrinoNumero,
                i.Constancia, (DateTime)i.FechaConstancia!, "C"))
            .ToList();

        if (updates.Count == 0)
        {
            SetStatus("SUNAT no informó la fecha de esas constancias; vuelve a bajarlas.", true);
            return;
        }

        // Only the first eight purchases are listed. For example, with 12 ticked the prompt shows
        // 8 lines followed by "…", while the count in the question still says 12.
        var resumen = string.Join("\n", marcadas.Take(8).Select(i =>
            $"  {i.Documento} → { MonedaHelper.AbbreviateAmount(i.Monto ?? 0m)}"));
        var pregunta =
            $"Se grabará en FENRINO la constancia de {updates.Count} compra(s) (SNUMERO y SFECHA de la línea «C» del asiento):\n\n" +
            $"{resumen}{(marcadas.Count > 8 ? "\n…" : string.Empty)}\n\n" +
            "Antes se saca una copia de la base y queda en Utilitarios → Actualizar FENRINO, " +
            "con «Deshacer». No cambia importes ni cuentas. ¿Continuar?";
        // When no Confirm callback is set, the save goes ahead without asking.
        if (Confirm is not null && !Confirm(pregunta))
            return;

        IsBusy = true;
        BusyText = "Grabando las constancias en FENRINO…";
        try
        {
            // The scope lives only for this save, so the query and update services are disposed
            // when it ends. The schema is loaded first because the update call needs it.
            using var scope = _scopeFactory.CreateScope();
            var schema = await scope.ServiceProvider
                .GetRequiredService<IFenrinoQueryService>().LoadSchemaAsync();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoUpdateService>();
            Solvedex.Application.Utilities.Updates.UpdateExecutionResult result;
            try
            {
                result = await service.RegisterDetraccionConstanciasAsync(schema, updates, false, UserName);
            }
            catch (QueryValidationException ex) when (ex.Message.Contains("está abierto", StringComparison.OrdinalIgnoreCase))
            {
                // The month is still open; the service refuses unless the user confirms.
                if (Confirm is null || !Confirm(ex.Message + "\n\nLo recomendable es cerrarlo antes. ¿Grabar igual?"))
                    return;
                // The retry sends the same updates with the override flag set to true. Other
                // validation errors skip this handler and reach the outer catch.
                result = await service.RegisterDetraccionConstanciasAsync(schema, updates, true, UserName);
            }

            // The finally block clears IsBusy again, so it also ends up false on the error paths.
            IsBusy = false;
            await ReloadAsync();

            var suffix = sinFecha.Count > 0
                ? $" {sinFecha.Count} sin fecha quedaron pendientes."
                : string.Empty;
            // Zero affected rows means FENRINO already held the same values, which is reported as
            // success, not as an error.
            SetStatus(result.Rows != 0
                    ? $"Listo: {updates.Count} constancia(s) grabadas en FENRINO ({result.Rows} línea(s)). " +
                      $"Se puede deshacer en Utilitarios → Actualizar FENRINO.{suffix}"
                    : "FENRINO ya tenía esas constancias: no hubo nada que cambiar.", false);
        }
        catch (QueryValidationException ex)
        {
            // Validation messages are shown to the user as they are and are not logged. Any other
            // exception is logged and then shown with a prefix.
            SetStatus(ex.Message, true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Detracciones de compras: error al grabar las constancias en FENRINO");
            SetStatus("No se grabaron las constancias: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The session login is preferred when it is present and not blank. Otherwise the
    /// operating-system account name is used.
    /// </summary>
    private string UserName => _companyContext is SessionCompanyContext session && !string.IsNullOrWhiteSpace(session.Username)
        ? session.Username
        : Environment.UserName;

    [RelayCommand]
    private void OpenFolder()
    {
        // With no base folder set there is nothing to open. Otherwise the folder for the current
        // tax period is opened if it exists, falling back to the base folder.
        if (_baseFolder.Length == 0)
            return;
        var perFolder = Path.Combine(_baseFolder, PerTributario);
        OpenPath(Directory.Exists(perFolder) ? perFolder : _baseFolder);
    }

    /// <summary>
    /// The same message and error flag go to both the general status pair and the lote message
    /// pair, so both displays always agree.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        LoteMessage = message;
        LoteMessageIsError = isError;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The codes file is kept per period under the base folder, while the lotes file sits directly
    /// in the base folder.
    /// </summary>
    private string CodigosPath(string period) => Path.Combine(_baseFolder, period, CodigosFile);
    private string LotesPath() => Path.Combine(_baseFolder, LotesFile);

    private static async Task WriteJsonAsync<T>(string path, T value)
    {
        // Creates the target folder when it is missing. The JSON is written to a ".tmp" sibling
        // first and then moved over the real file, so a failed write leaves the previous file in
        // place.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8);
        File.Move(temp, path, overwrite: true);
    }

    private static void OpenPath(string path)
    {
        try
        {
            // Shell execution opens the path with its default handler. A missing path is ignored,
            // and a failed launch is logged as a warning instead of being thrown.
            if (File.Exists(path) || Directory.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Detracciones: no se pudo abrir {Path}", path);
        }
    }
}
