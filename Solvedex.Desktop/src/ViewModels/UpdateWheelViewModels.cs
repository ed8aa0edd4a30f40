using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Application.Utilities.Updates;

namespace Solvedex.Desktop.ViewModels;

// ViewModels del asistente de actualización masiva (updatewheel): columnas y tipos de cambio que la
// pantalla ofrece, y las filas de asignaciones.

public sealed record UpdateColumnOption(
    string Column,
    ColumnKind Kind,
    ColumnProtection Protection,
    string Reason,
    string Label)
{
    public bool IsSensitive => Protection == ColumnProtection.Sensitive;

    /// <summary>
    /// ToString returns Label so a combo box shows the label without a display member.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Tipo de cambio ofrecido para cada columna.</summary>
public sealed record UpdateModeOption(UpdateMode Mode, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Una fila del formulario: columna a completar, tipo de cambio y valor (si lo lleva).</summary>
public partial class UpdateAssignmentRowViewModel : ObservableObject
{
    /// <summary>Los tipos de cambio disponibles, en el orden en que se ofrecen.</summary>
    public static IReadOnlyList<UpdateModeOption> ModeOptions { get; } =
    [
        new(UpdateMode.SetLiteral, "Poner el valor"),
        new(UpdateMode.SetNull, "Dejar vacío"),
        new(UpdateMode.CopyColumn, "Copiar de otra columna"),
        new(UpdateMode.RemoveDigit, "Quitar un carácter (posición)")
    ];

    [ObservableProperty]
    private UpdateColumnOption? column;

    [ObservableProperty]
    private UpdateModeOption selectedMode;

    [ObservableProperty]
    private string newValue = string.Empty;

    public UpdateAssignmentRowViewModel(Action<UpdateAssignmentRowViewModel> remove)
    {
        // The row hands itself to the owner's callback; the owner decides how it leaves the list.
        RemoveCommand = new RelayCommand(() => remove(this));
        // Starts every row on the first option, SetLiteral, so SelectedMode is never null and the
        // mode switches need no null check.
        selectedMode = ModeOptions[0];
    }

    public IRelayCommand RemoveCommand { get; }

    public IReadOnlyList<UpdateModeOption> Modes => ModeOptions;

    /// <summary>Establecer a nulo no lleva valor.</summary>
    public bool NeedsValue => SelectedMode.Mode != UpdateMode.SetNull;

    /// <summary>
    /// A null column counts as not sensitive.
    /// </summary>
    public bool IsSensitive => Column?.IsSensitive == true;

    public string ColumnNote => Column?.Reason ?? string.Empty;

    /// <summary>Orientación bajo la caja de valor: en copiar y quitar lo que se escribe es otro tipo de valor que el de la columna.</summary>
    public string ValueHint => SelectedMode.Mode switch
    {
        UpdateMode.CopyColumn => "columna de la misma tabla a copiar (ej. FECHA)",
        UpdateMode.RemoveDigit => "posición del carácter a quitar, contando signo, dígitos y punto (ej. 1: -250.00 → 250.00; 3: 150000.00 → 15000.00)",
        _ => Column?.Kind switch
        {
            ColumnKind.Date => "dd/mm/aaaa",
            ColumnKind.Number => "número (ej. 1500.50)",
            ColumnKind.Logical => "sí / no",
            _ => "texto"
        }
    };

    /// <summary>
    /// Column feeds IsSensitive, ColumnNote and ValueHint, which the generator does not notify, so
    /// they are raised here or the screen keeps stale text.
    /// </summary>
    partial void OnColumnChanged(UpdateColumnOption? value)
    {
        OnPropertyChanged(nameof(IsSensitive));
        OnPropertyChanged(nameof(ColumnNote));
        OnPropertyChanged(nameof(ValueHint));
    }

    /// <summary>
    /// NeedsValue and ValueHint depend on the mode; raising them keeps the value box and its hint
    /// in step with the chosen change.
    /// </summary>
    partial void OnSelectedModeChanged(UpdateModeOption value)
    {
        OnPropertyChanged(nameof(NeedsValue));
        OnPropertyChanged(nameof(ValueHint));
    }
}
