using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Configuration;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Generación de los libros electrónicos TXT (PLE) que se presentan a la
/// SUNAT: Registro de Ventas e Ingresos (14.1), Registro de Compras (8.1),
/// Libro Diario (5.1) y Libro Mayor (6.1).
/// </summary>
public partial class SunatPleViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SessionCompanyContext _session;
    private bool _loadingPrefs;

    private const string PleNotFoundNote =
        " No se encontró el PLE de SUNAT en esta PC: indica dónde está con el botón «Abrir PLE de SUNAT» o en Utilitarios → Integraciones → SUNAT → Libros electrónicos.";

    private const string PleOpenedNote =
        " En el PLE: «Validar y Enviar» → agrega los archivos de la carpeta → «Validar» → «Enviar» con tu Clave SOL; guarda la constancia y pulsa «Marcar como presentado».";

    public SunatPleViewModel(IServiceScopeFactory scopeFactory, SessionCompanyContext session)
    {
        _scopeFactory = scopeFactory;
        _session = session;

        // Por defecto se propone el mes anterior, que es el que se presenta.
        var last = DateTime.Today.AddMonths(-1);
        Years = Enumerable.Range(0, 5).Select(i => DateTime.Today.Year - i).ToList();
        // Backing fields are written directly so that no change handler (and so no refresh) runs
        // before the view calls LoadAsync. Example: in January 2025 this proposes December 2024,
        // and Years is 2025 down to 2021, which still includes 2024.
        selectedYear = last.Year;
        // Months is indexed 0..11, hence Month - 1.
        selectedMonth = Months[last.Month - 1];
    }

    /// <summary>
    /// Pide a la vista el archivo de la constancia para adjuntarlo a la
    /// marca de «presentado». Devuelve (aceptado, ruta).
    /// </summary>
    public Func<(bool ok, string? path)>? RequestConstanciaFile { get; set; }

    /// <summary>
    /// Pide al componente de vista que ubique manualmente el programa del PLE
    /// porque no se halló en el disco. Devuelve la ruta elegida o null.
    /// </summary>
    public Func<string?>? RequestPleProgramFile { get; set; }

    /// <summary>
    /// Quita de <see cref="SunatPleViewModel.StatusMessage"/> las notas de
    /// «validar y enviar» y de no encontrar el PLE, antes de añadir un nuevo estado.
    /// </summary>
    private void ClearPleNotes()
    {
        // Strips both notes plus an older wording of the not-found note, so notes from earlier
        // openings never pile up when OpenPle runs again. Matching is ordinal and exact: changing
        // the text of a note constant without updating this removal leaves stale notes in the
        // status.
        StatusMessage = StatusMessage
            .Replace(PleNotFoundNote, string.Empty, StringComparison.Ordinal)
            .Replace(PleOpenedNote, string.Empty, StringComparison.Ordinal)
            .Replace(
                " No se encontró el PLE de SUNAT en esta PC: indica dónde está en Utilitarios → Integraciones → SUNAT → Libros electrónicos.",
                string.Empty,
                StringComparison.Ordinal);
    }

    public IReadOnlyList<int> Years { get; }

    public IReadOnlyList<SireMonthOption> Months { get; } =
        Enumerable.Range(1, 12)
            .Select(m => new SireMonthOption(
                m,
                CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(m) is { Length: > 0 } n
                    ? char.ToUpper(n[0], CultureInfo.GetCultureInfo("es-PE")) + n[1..]
                    : m.ToString("00", CultureInfo.InvariantCulture)))
            .ToList();

    public string PeriodDisplay => $"{SelectedMonth!.Name} {SelectedYear}";

    /// <summary>
    /// RUC del contribuyente: se resuelve al cargar la vista (la clave del
    /// ajuste «simplificar el Libro Diario» es por empresa).
    /// </summary>
    private string _ruc = string.Empty;

    [ObservableProperty] private int selectedYear;
    [ObservableProperty] private SireMonthOption? selectedMonth;
    [ObservableProperty] private bool includeDiario = true;
    [ObservableProperty] private bool includeMayor = true;
    [ObservableProperty] private bool includeCajaEfectivo = true;
    [ObservableProperty] private bool includeCajaCuentaCorriente = true;
    [ObservableProperty] private bool includeFullPlan;

    /// <summary>
    /// «Simplificar Libro Diario»: el 5.2 Libro Diario simplificado lleva el
    /// 5.4 Plan contable en su lugar. Se guarda por empresa y maquina.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DiarioLabel), nameof(PlanLabel))] private bool simplifiedDiario;

    /// <summary>Etiqueta del Libro Diario según el ajuste de simplificación.</summary>
    public string DiarioLabel => SimplifiedDiario ? "5.2 Libro Diario simplificado" : "5.1 Libro Diario";

    /// <summary>Etiqueta del Plan contable según el ajuste de simplificación.</summary>
    public string PlanLabel => SimplifiedDiario ? "con su 5.4 Plan contable" : "con su 5.3 Plan contable";

    /// <summary>
    /// «Liberar el PLE» (ajuste por maquina): tras generar, abre el PLE de
    /// SUNAT y la carpeta de libros para validar y enviar.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeText), nameof(GenerateButtonText))]
    private bool presentWithPle;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private string periodStatusText = string.Empty;
    [ObservableProperty] private bool isPresented;
    [ObservableProperty] private bool hasFiles;
    [ObservableProperty] private bool hasIssues;
    [ObservableProperty] private int errorCount;
    [ObservableProperty] private int warningCount;
    [ObservableProperty] private int fileCount;
    [ObservableProperty] private string folderPath = string.Empty;

    public ObservableCollection<PleGeneratedFile> Files { get; } = [];
    public ObservableCollection<PleIssue> Issues { get; } = [];

    /// <summary>
    /// Descripción de lo que hace el botón según el modo «liberar el PLE».
    /// Se anuncia aquí, antes de pulsar, para no depender del mensaje que
    /// aparece al final.
    /// </summary>
    public string ModeText => PresentWithPle
        ? "Modo «Generar y presentar»: al terminar, Solvedex abre el PLE de SUNAT y la carpeta con los archivos para «Validar y Enviar» con tu Clave SOL."
        : "Modo «Solo generar»: Solvedex deja los archivos en la carpeta del periodo; tú los validas y envías con el PLE de SUNAT.";

    public string GenerateButtonText => PresentWithPle ? "Generar y abrir el PLE" : "Generar libros";

    public bool IsIdle => !IsBusy;

    /// <summary>
    /// Fire-and-forget reload; RefreshAsync catches its own exceptions, so the discarded task
    /// doesn't go unobserved. These handlers also fire when the constructor's assignments run
    /// through the properties, but there the backing fields are set directly, so no refresh starts
    /// before LoadAsync.
    /// </summary>
    partial void OnSelectedYearChanged(int value) => _ = RefreshAsync();

    partial void OnSelectedMonthChanged(SireMonthOption? value) => _ = RefreshAsync();

    partial void OnSimplifiedDiarioChanged(bool value)
    {
        // Saves only user changes; loads done by ReloadPreferences are skipped through
        // _loadingPrefs.
        if (!_loadingPrefs)
        {
            PlePreferences.SetSimplifiedDiario(_ruc, value);
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // El RUC se lee del login SOL guardado: es la clave del ajuste del
        // Libro Diario, que se resuelve antes de la primera consulta.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // If the RUC can't be read it stays empty and the failure is only logged; preferences
            // and the refresh still run.
            _ruc = (await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
                .GetSolLoginPrefillAsync())
                .Ruc;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PLE: no se pudo leer el RUC");
        }

        ReloadPreferences();
        await RefreshAsync();
    }

    /// <summary>
    /// Recarga los ajustes guardados en esta maquina (por empresa): el
    /// Libro Diario simplificado y «liberar el PLE».
    /// </summary>
    public void ReloadPreferences()
    {
        // Setting SimplifiedDiario here raises OnSimplifiedDiarioChanged; the flag stops that
        // handler from writing back the value it just read. The finally always resets it, so a
        // throwing read can't leave saving disabled.
        _loadingPrefs = true;
        try
        {
            PresentWithPle = PlePreferences.GetPresentWithPle(_ruc);
            // With an empty RUC (login not read) the per-company setting has no key, so the
            // current value is kept instead of reading a shared one.
            if (_ruc.Length > 0)
            {
                SimplifiedDiario = PlePreferences.GetSimplifiedDiario(_ruc);
            }
        }
        finally
        {
            _loadingPrefs = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (SelectedMonth is null)
        {
            return;
        }

        // PeriodDisplay is computed, so the view has to be told about it whenever the year or
        // month changes.
        OnPropertyChanged(nameof(PeriodDisplay));
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatPleService>();

            var files = await service.ListFilesAsync(SelectedYear, SelectedMonth.Number);
            SetFiles(files);
            // Issues belong to the last generation run; they are dropped when the period is
            // reloaded.
            Issues.Clear();
            HasIssues = false;
            ErrorCount = 0;
            WarningCount = 0;
            var folder = await service.GetPeriodFolderAsync(SelectedYear, SelectedMonth.Number);
            FolderPath = folder;

            var status = await service.GetStatusAsync(SelectedYear, SelectedMonth.Number);
            SetStatus(status);

            StatusMessage = files.Count == 0
                ? $"Aún no hay libros generados de {PeriodDisplay}. Elige los libros y pulsa «{GenerateButtonText}»."
                : $"Libros de {PeriodDisplay} ya generados. Vuelve a generarlos si cambiaste algo en FENRINO.";
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PLE: no se pudo leer la carpeta del periodo");
            StatusMessage = "No se pudo leer la carpeta del periodo: " + ex.Message;
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task GenerateAsync()
    {
        // Guards against a second run while one is in progress; IsIdle reflects the same state for
        // the view.
        if (IsBusy)
        {
            return;
        }

        // El interruptor «liberar el PLE» se lee antes de generar: es un
        // ajuste de esta maquina.
        ReloadPreferences();

        if (!IncludeDiario && !IncludeMayor && !IncludeCajaEfectivo && !IncludeCajaCuentaCorriente)
        {
            StatusMessage = "Elige al menos un libro.";
            StatusIsError = true;
            return;
        }

        IsBusy = true;
        StatusMessage = $"Leyendo FENRINO y armando los libros de {PeriodDisplay}…";
        StatusIsError = false;

        try
        {
            var request = new PleGenerationRequest
            {
                Year = SelectedYear,
                Month = SelectedMonth!.Number,
                SimplifiedDiario = SimplifiedDiario,
                IncludeDiario = IncludeDiario,
                IncludeMayor = IncludeMayor,
                IncludeCajaEfectivo = IncludeCajaEfectivo,
                IncludeCajaCuentaCorriente = IncludeCajaCuentaCorriente,
                IncludeFullPlan = IncludeFullPlan,
            };

            // Generation runs on a worker thread with its own scope. Everything after the await
            // touches observable collections and properties, so it has to resume on the UI
            // context, which is why there is no ConfigureAwait(false).
            var result = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<ISunatPleService>()
                    .GenerateAsync(request);
            });

            Issues.Clear();
            // The highest severity goes first, so errors are listed above warnings.
            foreach (var issue in result.Issues.OrderByDescending(i => i.Severity))
            {
                Issues.Add(issue);
            }

            HasIssues = Issues.Count > 0;
            ErrorCount = result.ErrorCount;
            WarningCount = result.WarningCount;
            // On a failed run, the files are listed again from disk instead of taken from the
            // result, so the list shows what is actually in the folder. The period status is not
            // re-read.
            if (!result.Succeeded)
            {
                using var scope = _scopeFactory.CreateScope();
                var blockedFiles = await scope.ServiceProvider.GetRequiredService<ISunatPleService>()
                    .ListFilesAsync(SelectedYear, SelectedMonth.Number);
                SetFiles(blockedFiles);
                StatusMessage = result.Message;
                StatusIsError = true;
                return;
            }

            SetFiles(result.Files);
            FolderPath = result.Folder;

            using var statusScope = _scopeFactory.CreateScope();
            var status = await statusScope.ServiceProvider.GetRequiredService<ISunatPleService>()
                .GetStatusAsync(SelectedYear, SelectedMonth.Number);
            SetStatus(status);

            StatusMessage = result.Message;
            // A run can succeed and still carry errors; the message is then shown as an error, and
            // the PLE won't be opened below.
            StatusIsError = result.ErrorCount > 0;

            if (PresentWithPle)
            {
                // Los libros ya están recién generados: se abre la carpeta y el
                // PLE de SUNAT para validar y enviar. Sin errores bloqueantes.
                if (result.ErrorCount > 0)
                {
                    StatusMessage += " No se abre el PLE hasta corregir los errores.";
                }
                else
                {
                    OpenFolder();
                    // The folder is opened first so the files are at hand when the PLE asks for
                    // them.
                    OpenPle();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PLE: error al generar");
            StatusMessage = "No se pudieron generar los libros: " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (string.IsNullOrEmpty(FolderPath) || !Directory.Exists(FolderPath))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(FolderPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = "No se pudo abrir la carpeta: " + ex.Message;
            StatusIsError = true;
        }
    }

    /// <summary>
    /// Abre el programa del PLE de SUNAT. Si no se halla o no abre, se avisa
    /// por qué.
    /// </summary>
    [RelayCommand]
    private void OpenPle()
    {
        ClearPleNotes();

        var command = PlePreferences.GetProgramPath();
        if (string.IsNullOrEmpty(command))
        {
            // No se halló: ofrece ubicarlo a mano y se guarda para la próxima.
            var picked = RequestPleProgramFile?.Invoke();
            // Only an existing file is saved as the program path; a cancelled or invalid pick
            // leaves the setting unchanged.
            if (!string.IsNullOrEmpty(picked) && File.Exists(picked))
            {
                PlePreferences.SetProgramPath(picked);
                command = picked;
            }
        }

        if (string.IsNullOrEmpty(command))
        {
            // Appended rather than assigned, so the generation result message stays visible.
            StatusMessage += PleNotFoundNote;
            StatusIsError = true;
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(command)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(command) ?? string.Empty,
            });
            StatusMessage += PleOpenedNote;
            // The error flag is cleared only when no "No se" text remains in the appended status,
            // so a failure reported earlier in the same message keeps it red. Any new error
            // wording that doesn't contain "No se" would be hidden by this check.
            if (!StatusMessage.Contains("No se", StringComparison.Ordinal))
            {
                StatusIsError = false;
            }
        }
        catch (Exception ex)
        {
            StatusMessage += $" No se pudo abrir el PLE ({ex.Message}).";
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task MarkPresentedAsync()
    {
        if (!HasFiles)
        {
            StatusMessage = "Primero genera los libros del periodo.";
            StatusIsError = true;
            return;
        }

        // Adjuntar la constancia de recepción es opcional aquí.
        var (ok, constanciaPath) = RequestConstanciaFile?.Invoke()
            ?? (true, null);

        if (!ok)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // The local Windows user is recorded when the session has no user name.
            var user = string.IsNullOrWhiteSpace(_session.Username)
                ? Environment.UserName
                : _session.Username;

            var status = await scope.ServiceProvider.GetRequiredService<ISunatPleService>()
                .MarkPresentedAsync(SelectedYear, SelectedMonth!.Number, constanciaPath, user);
            SetStatus(status);

            StatusMessage = $"{PeriodDisplay} marcado como presentado.";
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            StatusMessage = "No se pudo guardar: " + ex.Message;
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task ClearPresentedAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var status = await scope.ServiceProvider.GetRequiredService<ISunatPleService>()
                .ClearPresentedAsync(SelectedYear, SelectedMonth!.Number);
            SetStatus(status);

            StatusMessage = $"{PeriodDisplay}: se quitó la marca de presentado.";
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            StatusMessage = "No se pudo guardar: " + ex.Message;
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private void OpenFile(PleGeneratedFile? file)
    {
        if (file is null || !File.Exists(file.FullPath))
        {
            return;
        }

        // Se abre con el Bloc de notas.
        try
        {
            // The path is quoted so that paths with spaces reach Notepad as a single argument.
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{file.FullPath}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            StatusMessage = "No se pudo abrir el archivo: " + ex.Message;
            StatusIsError = true;
        }
    }

    private void SetFiles(IReadOnlyList<PleGeneratedFile> files)
    {
        Files.Clear();
        foreach (var f in files)
        {
            Files.Add(f);
        }

        // HasFiles drives MarkPresentedAsync: a period can't be marked until at least one file is
        // listed.
        HasFiles = Files.Count > 0;
        FileCount = Files.Count;
    }

    /// <summary>Muestra el estado del periodo: si ya se presentó, cuándo y quién.</summary>
    private void SetStatus(PlePeriodStatus status)
    {
        IsPresented = status.PresentedAt is not null;
        PeriodStatusText = status.PresentedAt is { } presented
            ? $"Presentado el {presented:dd/MM/yyyy HH:mm}" + (string.IsNullOrWhiteSpace(status.PresentedBy) ? string.Empty : $" por {status.PresentedBy}")
            : status.GeneratedAt is { } generated
                ? $"Generado el {generated:dd/MM/yyyy HH:mm}, sin presentar"
                : "Sin generar";
    }
}
