/*
 * Drives a desktop screen for the SUNAT mailbox and the SUNAFIL inbox. Most commands open a fresh
 * DI scope and read the SOL login prefill (RUC, user, password) from the SIRE service. They stop
 * with an error status unless the RUC has exactly 11 characters and the user is non-empty, and
 * otherwise pass the credentials to a delegate the view assigns: browse, fetch or capture. Fetched
 * messages are saved through the mailbox service, and the returned result replaces a cached row
 * list that is re-filtered into DisplayedRows whenever OnlyNew or SearchText changes. IsBusy
 * blocks overlapping fetch and capture runs, and StatusMessage with StatusIsError reports outcomes
 * and failures.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class SunatBuzonViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Full unfiltered rows from the last load or save. They survive a failed result that brings no
    /// rows, so a failed review does not empty the grid.
    /// </summary>
    private List<BuzonMessage> _allRows = [];

    /// <summary>
    /// Filtered view of _allRows. ApplyFilter clears and refills this same instance, so existing
    /// bindings keep working.
    /// </summary>
    public ObservableCollection<BuzonMessage> DisplayedRows { get; } = new();

    [ObservableProperty] private bool hasRows;
    [ObservableProperty] private bool onlyNew;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private int countTotal;
    [ObservableProperty] private int countNew;
    [ObservableProperty] private string lastReview = "Sin revisar";
    /// <summary>
    /// Raising IsIdle together with IsBusy keeps controls bound to IsIdle in step with the busy
    /// flag.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))] private bool isBusy;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;

    public SunatBuzonViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Assigned by the view. It receives ruc, user and password and returns the fetched messages
    /// keyed by string, each with an attachment count and text. A null or empty result counts as a
    /// cancelled review.
    /// </summary>
    public Func<string, string, string, Task<IReadOnlyDictionary<string, (int Adjuntos, string Texto)>>>?
        RequestBuzonFetchAsync { get; set; }

    public Func<string, string, string, Task>? RequestBuzonBrowseAsync { get; set; }

    [RelayCommand]
    private async Task BrowseBuzonAsync()
    {
        // Browsing never sets IsBusy itself, so this guard only blocks while a review or capture
        // is running.
        if (RequestBuzonBrowseAsync is null || IsBusy)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var (ruc, user, password) = await sire.GetSolLoginPrefillAsync();
            // The same prefill check repeats in every SOL command: it needs a RUC of exactly 11
            // characters and a non-empty user before anything is opened.
            if (ruc.Length != 11 || user.Length == 0)
            {
                this.StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            await RequestBuzonBrowseAsync(ruc, user, password);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Buzón: error al abrir SUNAT");
            this.StatusMessage = "No se pudo abrir SUNAT: " + ex.Message;
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task OpenMessageAsync(BuzonMessage? message)
    {
        if (message is null)
        {
            return;
        }

        // No existe una URL deep-link a cada mensaje del buzón (es una SPA de
        // JSF sin identificadores estables en la URL), así que no se intenta
        // perforar hasta el detalle automáticamente: se abre el buzón y el
        // resto lo navega el usuario dentro de SUNAT, con todos los pasos de
        // seguridad (CAPTCHA) que el login requiere — algo que ninguna
        // automatización puede ni debe intentar saltarse.
        StatusMessage = string.Empty;
        // Status is reset first, so StatusIsError after the call reflects only this browse
        // attempt. If browsing failed, its error text is left in place.
        StatusIsError = false;
        await BrowseBuzonAsync();
        if (StatusIsError)
        {
            return;
        }

        // Invariant culture keeps the dd/MM/yyyy HH:mm text identical on any machine culture. A
        // missing publication date becomes "sin fecha".
        var fecha = message.FechaPublicacion?.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) ?? "sin fecha";
        // With 2 attachments the message ends in " (2 adjunto(s))."; with 0 it ends in a plain
        // period.
        StatusMessage = $"Se abrió el Buzón en la ventana de SUNAT: busca la {message.Tipo.ToLowerInvariant()} «{message.Asunto}» del {fecha}" +
                        (message.Adjuntos > 0 ? $" ({message.Adjuntos} adjunto(s))." : ".");
        StatusIsError = false;
    }

    /// <summary>
    /// Assigned by the view and used exactly like the mailbox browse delegate, but for the SUNAFIL
    /// inbox.
    /// </summary>
    public Func<string, string, string, Task>? RequestSunafilBrowseAsync { get; set; }

    [RelayCommand]
    private async Task BrowseSunafilAsync()
    {
        if (RequestSunafilBrowseAsync is null || IsBusy)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var (ruc, user, password) = await sire.GetSolLoginPrefillAsync();
            if (ruc.Length != 11 || user.Length == 0)
            {
                this.StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            await RequestSunafilBrowseAsync(ruc, user, password);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SUNAFIL: error al abrir la casilla");
            this.StatusMessage = "No se pudo abrir la casilla de SUNAFIL: " + ex.Message;
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatBuzonService>();
            // Reads the stored result of the last review without contacting SUNAT. It neither
            // checks nor sets IsBusy.
            var result = await service.LoadAsync();
            SetRows(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Buzón: error al cargar la última revisión");
            this.StatusMessage = "No se pudo cargar: " + ex.Message;
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task ReviewBuzonAsync()
    {
        if (RequestBuzonFetchAsync is null || IsBusy)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var (ruc, user, password) = await sire.GetSolLoginPrefillAsync();
            if (ruc.Length != 11 || user.Length == 0)
            {
                this.StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            var messages = await RequestBuzonFetchAsync(ruc, user, password);
            // Treated as a cancellation. The cached rows are not touched, so the previous review
            // stays on screen.
            if (messages is null || messages.Count == 0)
            {
                this.StatusMessage = "Revisión cancelada: no se consultó el buzón.";
                StatusIsError = true;
                return;
            }

            // Busy is raised only after the interactive fetch returns, so it covers the save. The
            // finally clears it on every path inside the try.
            IsBusy = true;
            // The same scope serves both the SIRE lookup and the mailbox save.
            var service = scope.ServiceProvider.GetRequiredService<ISunatBuzonService>();
            var result = await service.SaveAsync(messages);
            SetRows(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Buzón: error al revisar");
            this.StatusMessage = "No se pudo revisar el buzón: " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Called by the view with a chosen path. It exports only the rows the current filter shows,
    /// copied to a list, then opens the file in the shell's default application. A failure to open
    /// the file is also reported as an export failure.
    /// </summary>
    public async Task ExportAsync(string filePath)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatBuzonService>();
            await service.ExportAsync(DisplayedRows.ToList(), filePath);
            this.StatusMessage = "Excel guardado: " + Path.GetFileName(filePath);
            StatusIsError = false;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            this.StatusMessage = "No se pudo exportar: " + ex.Message;
            StatusIsError = true;
        }
    }

    private void SetRows(BuzonResult result)
    {
        // A failed result with no rows keeps the old rows, while a successful empty result clears
        // them. Example: Succeeded=false with 0 rows leaves 12 cached rows; Succeeded=true with 0
        // rows leaves none.
        if (result.Rows.Count > 0 || result.Succeeded)
        {
            _allRows = result.Rows.ToList();
        }

        // Counts come from the full list, not the filtered one, so searching does not change them.
        CountTotal = _allRows.Count;
        CountNew = _allRows.Count(m => m.IsNew);
        LastReview = result.RevisadoEl?.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) ?? "Sin revisar";
        ApplyFilter();
        this.StatusMessage = result.Message;
        // The error flag mirrors the service outcome even when old rows were kept.
        StatusIsError = !result.Succeeded;
    }

    private void ApplyFilter()
    {
        // Whitespace-only search text trims to empty and applies no text filter.
        var q = SearchText.Trim();
        IEnumerable<BuzonMessage> query = _allRows;
        if (OnlyNew)
        {
            query = query.Where(m => m.IsNew);
        }

        if (q.Length > 0)
        {
            // Case-insensitive ordinal match on subject or label. It is combined with the OnlyNew
            // filter, so a row must pass both.
            query = query.Where(m =>
                m.Asunto.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                m.Etiqueta.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        DisplayedRows.Clear();
        foreach (var row in query)
        {
            DisplayedRows.Add(row);
        }

        // Based on the cached list rather than the filtered one, so this stays true when a filter
        // hides every row.
        HasRows = _allRows.Count > 0;
    }

    /// <summary>
    /// Toolkit-generated change hooks re-filter immediately on each toggle or keystroke.
    /// </summary>
    partial void OnOnlyNewChanged(bool value) => ApplyFilter();
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Abre SOL en modo registro: las respuestas se guardan en la carpeta indicada
    /// y de ahí sale la lectura automática. Recibe (ruc, user, password, carpeta, area)
    /// y devuelve cuántas respuestas se guardaron.
    /// </summary>
    public Func<string, string, string, string, string, Task<int>>? RequestSolCaptureAsync { get; set; }

    /// <summary>Se deshabilitan los comandos mientras hay una operación en curso.</summary>
    public bool IsIdle => !IsBusy;

    /// <summary>
    /// The area keys "buzon" and "sunafil" select the capture folder, are passed to the capture
    /// delegate and choose the name shown in the status.
    /// </summary>
    [RelayCommand] private Task RegisterBuzonAsync() => RegisterAsync("buzon");

    [RelayCommand] private Task RegisterSunafilAsync() => RegisterAsync("sunafil");

    private async Task RegisterAsync(string area)
    {
        if (RequestSolCaptureAsync is null || IsBusy)
        {
            return;
        }

        // Busy is set before the try, so the login lookup, folder creation and capture all run
        // under it. The finally clears it even after the early prefill return.
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var service = scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>();
            var (ruc, user, password) = await sire.GetSolLoginPrefillAsync();
            if (ruc.Length != 11 || user.Length == 0)
            {
                this.StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            // The capture folder for the area is created before SOL opens, and its path is handed
            // to the delegate that stores the responses.
            var folder = await service.CreateCaptureFolderAsync(area);
            var saved = await RequestSolCaptureAsync(ruc, user, password, folder, area);
            var nombre = area == "buzon" ? "Buzón SOL" : "SUNAFIL";
            this.StatusMessage = saved > 0
                ? $"{nombre}: se guardaron {saved} respuestas en la carpeta de registro. Con esto se arma la lectura automática."
                : $"{nombre}: no se guardó ninguna respuesta (¿se cerró la ventana antes de abrir los mensajes?).";
            // Saving zero responses is reported as an error, matching the status text that
            // suggests the window was closed early.
            StatusIsError = saved == 0;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Buzón/SUNAFIL: error en el registro");
            this.StatusMessage = "No se pudo abrir SOL: " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenFolderAsync(string? area)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>();
            // A null area falls back to the mailbox folder. This command does not check IsBusy and
            // reports only failures.
            var folder = await service.GetAreaFolderAsync(area ?? "buzon");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            this.StatusMessage = "No se pudo abrir la carpeta: " + ex.Message;
            StatusIsError = true;
        }
    }
}
