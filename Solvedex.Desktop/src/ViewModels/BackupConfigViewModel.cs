using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Backups;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Frecuencia del respaldo: el valor y el texto que se muestra en el combo.
/// </summary>
public sealed record BackupFrequencyOption(BackupFrequency Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Día de la semana para el respaldo semanal; valor y rotulo de la misma forma que <see cref="BackupFrequencyOption"/>.
/// </summary>
public sealed record BackupWeekDayOption(DayOfWeek Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Fila de la tabla de destinos del respaldo: la seleccion se marca o desmarca con la casilla.
/// </summary>
public partial class BackupTargetItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    public BackupTargetItemViewModel(BackupTarget target, bool selected)
    {
        Target = target;
        // A target that is not available never starts selected, even when the saved configuration
        // had it checked, so unavailable rows cannot be carried into a backup selection.
        IsSelected = selected && target.IsAvailable;
    }

    public BackupTarget Target { get; }

    public bool IsAvailable => Target.IsAvailable;

    public string? BlockedReason => Target.BlockedReason;

    /// <summary>
    /// Falls back to the database label when the name is null, empty or only whitespace.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Target.Name) ? Target.DatabaseLabel : Target.Name;

    public string Detail
    {
        get
        {
            // Only the location value "remota" is shown as a network server; any other non-cloud
            // location is shown as local.
            var destino = Target.IsCloud
                ? "Nube" + (Target.CloudProvider is null ? string.Empty : $" ({Target.CloudProvider})")
                : Target.Location == "remota" ? "Servidor de la red" : "Local";
            // File targets show the file path; database targets show host, then ":port" only when
            // a port is set, then the database name only when it is non-empty, e.g. "srv01:1433 ·
            // base conta".
            var origen = Target.Engine == BackupEngineKind.File
                ? Target.FilePath
                : Target.Host + (Target.Port is int p ? ":" + p : string.Empty) + (Target.DatabaseName is { Length: > 0 } d ? " · base " + d : string.Empty);
            return $"{Target.EngineLabel} · {destino}\n{origen}";
        }
    }

    /// <summary>
    /// Same-machine SQL Server gets a native .bak; any other SQL Server, and every engine that is
    /// neither File nor SqlServer, is described as a zipped SQL script.
    /// </summary>
    public string MethodInfo => Target.Engine switch
    {
        BackupEngineKind.File => "Se copia el archivo comprimido en .zip. Conviene que nadie esté grabando en FENRINO en ese momento.",
        BackupEngineKind.SqlServer when Persistence.Backups.BackupEngine.IsThisMachine(Target.Host)
            => "SQL Server de esta PC: BACKUP DATABASE (.bak, copia de solo lectura). Si el servicio no puede escribir en la carpeta, script SQL en .zip.",
        BackupEngineKind.SqlServer => "SQL Server en otra PC o en la nube: script SQL en .zip con la estructura y los datos.",
        _ => "MySQL: script SQL en .zip con la estructura y los datos."
    };

    public string? Notes => Target.Notes;

    /// <summary>
    /// Empty unless the target is available and has a catalog name, so the text only appears when
    /// the catalog actually supplied the connection details.
    /// </summary>
    public string CatalogInfo => Target.IsAvailable && !string.IsNullOrWhiteSpace(Target.CatalogName)
        ? (Target.Engine == BackupEngineKind.File
            ? $"Archivo tomado del catálogo de FENRINO (empresa {Target.CatalogName})."
            : $"Servidor, usuario y contraseña tomados del catálogo de FENRINO (empresa {Target.CatalogName}); la contraseña se guarda cifrada en esta PC al guardar la configuración.")
        : string.Empty;
}

/// <summary>
/// Elemento de un selector de unidad o carpeta destino: el texto visible y lo que se escribe en el campo Ruta.
/// </summary>
public sealed record DriveLocationOption(string Label, string Path)
{
    public override string ToString() => Label;
}
