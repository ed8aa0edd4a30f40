using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Desktop.Configuration;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Registro (log) del programa: lista los archivos diarios que escribe Serilog en la carpeta
/// de logs, muestra el elegido (o solo los renglones que contienen lo buscado) y guarda una copia.
/// Solo lee: nunca toca los archivos.
/// </summary>
public partial class LogViewerViewModel : ObservableObject
{
    /// <summary>El sufijo yyyyMMdd que el archivo diario lleva en el nombre.</summary>
    private static readonly Regex DateInName = new(@"(\d{8})(?:_\d+)?\.log$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private string _fullText = string.Empty;

    /// <summary>Carpeta donde Serilog deja los archivos de log.</summary>
    public string LogsDirectory { get; } = Path.Combine(AppPaths.DataDirectory, "logs");

    public ObservableCollection<LogFileOption> Files { get; } = [];

    [ObservableProperty] private LogFileOption? selectedFile;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private string displayedText = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;

    /// <summary>Vuelve a listar los archivos y abre el más reciente.</summary>
    [RelayCommand]
    private void Load()
    {
        Files.Clear();
        if (Directory.Exists(LogsDirectory))
        {
            foreach (var file in new DirectoryInfo(LogsDirectory).GetFiles("*.log")
                         .Select(f => new LogFileOption(f.FullName, DateOf(f), f.Length))
                         .OrderByDescending(f => f.Date).ThenByDescending(f => f.Path, StringComparer.OrdinalIgnoreCase))
            {
                Files.Add(file);
            }
        }

        // Setting the selection reloads the text; when the newest file is already selected the
        // property does not change, so the text is read again here.
        var newest = Files.FirstOrDefault();
        if (SelectedFile == newest) ReadSelected();
        else SelectedFile = newest;

        if (Files.Count == 0) StatusMessage = $"No hay archivos de log en {LogsDirectory}.";
    }

    partial void OnSelectedFileChanged(LogFileOption? value) => ReadSelected();

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>Copia el archivo elegido entero (no solo lo filtrado) en <paramref name="destination"/>.</summary>
    public void SaveCopy(string destination)
    {
        if (SelectedFile is null) return;
        // Serilog keeps today's file open for writing, so it is read with shared access.
        using var source = new FileStream(SelectedFile.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var target = new FileStream(destination, FileMode.Create, FileAccess.Write);
        source.CopyTo(target);
    }

    private void ReadSelected()
    {
        _fullText = string.Empty;
        StatusMessage = string.Empty;
        if (SelectedFile is not null)
        {
            try
            {
                using var stream = new FileStream(SelectedFile.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                _fullText = reader.ReadToEnd();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "Registro (log): no se pudo leer {Path}", SelectedFile.Path);
                StatusMessage = $"No se pudo leer el archivo: {ex.Message}";
            }
        }

        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var term = SearchText.Trim();
        DisplayedText = term.Length == 0
            ? _fullText
            : string.Join(Environment.NewLine, _fullText.Split('\n')
                .Select(line => line.TrimEnd('\r'))
                .Where(line => line.Contains(term, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>La fecha del nombre (solvedex-20240305.log) o, si no la trae, la de la última escritura.</summary>
    private static DateTime DateOf(FileInfo file)
    {
        var match = DateInName.Match(file.Name);
        return match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : file.LastWriteTime.Date;
    }
}
