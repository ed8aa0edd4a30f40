/*
 * One row of the query builder: a column, an operator and one or two values. Setting Field
 * rebuilds the operator list from the set for that column kind, keeping the previous operator when
 * the new set has it and otherwise taking the first entry. Changing the operator re-raises the
 * computed properties NeedsValue, NeedsSecondValue, IsList and ValueHint. The parent supplies a
 * callback that RemoveCommand invokes with the row itself.
 */
using System.Collections.ObjectModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Utilities.Queries;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Fila del generador de consultas: <c>[columna ▾] [operador ▾] [valor]</c>.
/// El ViewModel padre le pasa una acción para que se quite a sí misma.
/// </summary>
public partial class QueryFilterRowViewModel : ObservableObject
{
    /// <summary>
    /// Text set, which is also what the constructor loads and the fallback for a null field or any
    /// unlisted kind. The first entry of each set is the default pick when the current operator is
    /// missing from it.
    /// </summary>
    private static readonly QueryOperatorOption[] TextOperators =
    [
        new(FilterOperator.Equals,              "es igual a"),
        new(FilterOperator.NotEquals,           "es distinto de"),
        new(FilterOperator.Contains,            "contiene"),
        new(FilterOperator.NotContains,         "no contiene"),
        new(FilterOperator.StartsWith,          "empieza con"),
        new(FilterOperator.Between,             "está entre"),
        new(FilterOperator.IsEmpty,             "está vacío"),
        new(FilterOperator.IsNotEmpty,          "no está vacío"),
        new(FilterOperator.InList,              "está en la lista"),
        new(FilterOperator.NotInList,           "no está en la lista"),
        new(FilterOperator.LengthEquals,        "tiene largo igual a"),
        new(FilterOperator.LengthLessThan,      "tiene largo menor que"),
        new(FilterOperator.LengthGreaterThan,   "tiene largo mayor que"),
        new(FilterOperator.ColumnEquals,        "es igual a la columna"),
        new(FilterOperator.ColumnNotEquals,     "es distinto de la columna"),
    ];

    /// <summary>
    /// Number set: adds ordering and column comparisons but drops Contains, StartsWith and the
    /// length operators. For example, a row on Contains whose field changes to a number falls back
    /// to Equals.
    /// </summary>
    private static readonly QueryOperatorOption[] NumberOperators =
    [
        new(FilterOperator.Equals,           "es igual a"),
        new(FilterOperator.NotEquals,         "es distinto de"),
        new(FilterOperator.GreaterThan,       "mayor que"),
        new(FilterOperator.GreaterOrEqual,"mayor o igual a"),
        new(FilterOperator.LessThan,           "menor que"),
        new(FilterOperator.LessOrEqual,    "menor o igual a"),
        new(FilterOperator.Between,            "está entre"),
        new(FilterOperator.IsEmpty,            "es cero o vacío"),
        new(FilterOperator.IsNotEmpty,         "no es cero"),
        new(FilterOperator.InList,             "está en la lista"),
        new(FilterOperator.NotInList,          "no está en la lista"),
        new(FilterOperator.ColumnEquals,       "es igual a la columna"),
        new(FilterOperator.ColumnNotEquals,    "es distinto de la columna"),
        new(FilterOperator.ColumnGreaterThan,  "es mayor que la columna"),
        new(FilterOperator.ColumnLessThan,     "es menor que la columna"),
    ];

    /// <summary>
    /// Date set: the same enum values as numbers but with day-oriented labels, so GreaterOrEqual
    /// reads as "from". It has no list or length operators.
    /// </summary>
    private static readonly QueryOperatorOption[] DateOperators =
    [
        new(FilterOperator.Equals,            "es el día"),
        new(FilterOperator.NotEquals,          "no es el día"),
        new(FilterOperator.GreaterOrEqual, "desde"),
        new(FilterOperator.LessOrEqual,    "hasta"),
        new(FilterOperator.GreaterThan,        "después de"),
        new(FilterOperator.LessThan,           "antes de"),
        new(FilterOperator.Between,            "entre"),
        new(FilterOperator.IsEmpty,            "está vacía"),
        new(FilterOperator.IsNotEmpty,         "no está vacía"),
        new(FilterOperator.ColumnEquals,       "es igual a la columna"),
        new(FilterOperator.ColumnNotEquals,    "es distinta de la columna"),
        new(FilterOperator.ColumnGreaterThan,  "es posterior a la columna"),
        new(FilterOperator.ColumnLessThan,     "es anterior a la columna"),
    ];

    /// <summary>
    /// Boolean set allows only equality against a value or another column, so a row left on Between
    /// falls back to Equals here.
    /// </summary>
    private static readonly QueryOperatorOption[] BooleanOperators =
    [
        new(FilterOperator.Equals,         "es igual a"),
        new(FilterOperator.NotEquals,      "es distinto de"),
        new(FilterOperator.ColumnEquals,   "es igual a la columna"),
        new(FilterOperator.ColumnNotEquals,"es distinto de la columna"),
    ];

    /// <summary>
    /// Stays null until assigned; ValueHint and OnFieldChanged both treat a null field as text.
    /// </summary>
    [ObservableProperty] private QueryFieldOption field = null!;
    [ObservableProperty] private QueryOperatorOption selectedOperator = null!;
    /// <summary>
    /// Cleared and refilled in place, never replaced, so anything bound to this instance keeps
    /// seeing the current set.
    /// </summary>
    public ObservableCollection<QueryOperatorOption> Operators { get; } = [];

    [ObservableProperty] private string filterValue = string.Empty;
    /// <summary>
    /// Second bound for Between, the only operator for which NeedsSecondValue is true.
    /// </summary>
    [ObservableProperty] private string filterValue2 = string.Empty;

    public QueryFilterRowViewModel(Action<QueryFilterRowViewModel> remove)
    {
        // The lambda captures this, so the parent receives the exact row to remove.
        RemoveCommand = new RelayCommand(() => remove(this));

        // Valores por defecto asignados al campo, sin disparar las notificaciones
        // de cambio durante la construcción.
        foreach (var op in TextOperators) Operators.Add(op);
        // Writing the backing field skips OnSelectedOperatorChanged; the computed properties read
        // SelectedOperator on demand, so their first read is still correct.
        selectedOperator = Operators[0];
    }

    public IRelayCommand RemoveCommand { get; }

    /// <summary>
    /// Also true when no operator is selected, since null matches neither IsEmpty nor IsNotEmpty.
    /// </summary>
    public bool NeedsValue => SelectedOperator?.Operator is
        not (FilterOperator.IsEmpty or FilterOperator.IsNotEmpty);

    /// <summary>
    /// False when no operator is selected.
    /// </summary>
    public bool NeedsSecondValue => SelectedOperator?.Operator == FilterOperator.Between;

    public bool IsList => SelectedOperator?.Operator
        is FilterOperator.InList or FilterOperator.NotInList;

    /// <summary>
    /// Operator-specific hints win; only the remaining operators fall through to the field kind,
    /// e.g. Between on a Number field yields "número".
    /// </summary>
    public string ValueHint => SelectedOperator?.Operator switch
    {
        FilterOperator.InList or FilterOperator.NotInList => "valores separados por ; (o uno por línea)",
        FilterOperator.LengthEquals or FilterOperator.LengthLessThan or FilterOperator.LengthGreaterThan =>
            "cantidad de caracteres (ej. 11)",
        FilterOperator.ColumnEquals or FilterOperator.ColumnNotEquals or
        FilterOperator.ColumnGreaterThan or FilterOperator.ColumnLessThan =>
            "nombre de otra columna de la misma tabla (ej. FECHA)",
        _ => Field?.Kind switch
        {
            ColumnKind.Date    => "dd/mm/aaaa",
            ColumnKind.Number  => "número",
            ColumnKind.Boolean => "sí / no",
            _                  => "texto",
        },
    };

    partial void OnFieldChanged(QueryFieldOption value)
    {
        // A null field selects the Text set.
        var ops = (value?.Kind ?? ColumnKind.Text) switch
        {
            ColumnKind.Number  => NumberOperators,
            ColumnKind.Date    => DateOperators,
            ColumnKind.Boolean => BooleanOperators,
            _                  => TextOperators,
        };

        // Read before the list is rebuilt so the same operator can be found in the new set.
        var current = SelectedOperator?.Operator;
        Operators.Clear();
        foreach (var op in ops) Operators.Add(op);

        // Mantiene el mismo operador si existe en el conjunto; si no, el primero.
        SelectedOperator = Operators.FirstOrDefault(o => o.Operator == current) ?? Operators[0];
        // ValueHint also depends on the field kind; if the kept operator compares equal to the old
        // one, the setter raises nothing, so this raise covers that case.
        OnPropertyChanged(nameof(ValueHint));
    }

    /// <summary>
    /// Every computed property reads SelectedOperator, so all four are re-raised on each change.
    /// </summary>
    partial void OnSelectedOperatorChanged(QueryOperatorOption value)
    {
        OnPropertyChanged(nameof(ValueHint));
        OnPropertyChanged(nameof(IsList));
        OnPropertyChanged(nameof(NeedsValue));
        OnPropertyChanged(nameof(NeedsSecondValue));
    }
}
