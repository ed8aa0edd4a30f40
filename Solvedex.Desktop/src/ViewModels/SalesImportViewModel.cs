using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Utilities.SalesImport;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Un campo del sistema junto a la columna del archivo que se le asignó.</summary>
public partial class SalesFieldMappingRow : ObservableObject
{
    /// <summary>Opción explícita de "no usar este campo" en el asistente de columnas.</summary>
    public const string NoColumn = "(no usar)";

    /// <summary>
    /// A new row starts with NoColumn selected, so MappedHeader is null until the user picks a real
    /// column. Required fields show a trailing " *" in their label.
    /// </summary>
    public SalesFieldMappingRow(SalesFieldInfo info)
    {
        // Info is fixed for the life of the row, and Field, Label and Hint are read from it on
        // every access, so they never raise change notifications.
        Info = info;
    }

    /// <summary>Metadatos del campo del sistema (descripción y si es obligatorio).</summary>
    public SalesFieldInfo Info { get; }

    /// <summary>Campo del sistema que esta fila representa.</summary>
    public SalesField Field => Info.Field;

    /// <summary>Nombre amigable que se muestra en el asistente de columnas.</summary>
    public string Label => Info.Required ? Info.Label + " *" : Info.Label;

    /// <summary>Descripción de la función del campo.</summary>
    public string Hint => Info.Hint;

    /// <summary>Columna del archivo asignada, o <c>null</c> si el campo no se usa.</summary>
    public string? MappedHeader => SelectedHeader == NoColumn ? null : SelectedHeader;

    /// <summary>Columna elegida en el combo (<see cref="NoColumn"/> si no se usa).</summary>
    [ObservableProperty]
    private string selectedHeader = NoColumn;

    /// <summary>Valor de ejemplo para esta columna (vista previa de ayuda).</summary>
    [ObservableProperty]
    private string sampleValue = string.Empty;
}

/// <summary>Un paso de la cinta del asistente de importación.</summary>
public partial class WizardStepItem : ObservableObject
{
    /// <summary>
    /// The number is only shown in the step circle. IsCurrent and IsDone both start false and are
    /// set by the wizard as it advances.
    /// </summary>
    public WizardStepItem(int number, string title)
    {
        Number = number;
        Title = title;
    }

    /// <summary>Número del paso que se muestra en su círculo.</summary>
    public int Number { get; }

    /// <summary>Nombre del paso.</summary>
    public string Title { get; }

    /// <summary>Indica si este es el paso actual.</summary>
    [ObservableProperty]
    private bool isCurrent;

    /// <summary>Indica si el paso ya se completó.</summary>
    [ObservableProperty]
    private bool isDone;
}
