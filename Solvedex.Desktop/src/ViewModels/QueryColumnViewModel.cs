using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Utilities.Queries;
namespace Solvedex.Desktop.ViewModels
{
    /// <summary>
    /// Una columna del asistente: el check para elegir y el menú de calcular, con su
    /// descripción de Fenrino a un lado para saber qué significa cada una sin consultar
    /// la documentación aparte.
    /// </summary>
    public partial class QueryColumnViewModel : ObservableObject
    {
        /// <summary>Todas las funciones de cálculo que se le pueden aplicar a una columna.</summary>
        public static IReadOnlyList<QueryAggregateOption> AllAggregates { get; } =
        [
            new(AggregateFunction.None, "sin cálculo"),
            new(AggregateFunction.Sum, "Suma"),
            new(AggregateFunction.Count, "Cantidad"),
            new(AggregateFunction.Avg, "Promedio"),
            new(AggregateFunction.Min, "Mínimo"),
            new(AggregateFunction.Max, "Máximo"),
        ];

        public QueryColumnViewModel(string alias, SchemaTable table, SchemaColumn column)
        {
            Alias = alias;
            Column = column.Name;
            Kind = column.Kind;
            // A column with no catalog entry gets an empty description, and the tooltip then shows
            // only the name, for example "proId" instead of "proId: Código".
            Description = FenrinoCatalog.ColumnDescription(table.Name, column.Name) ?? string.Empty;
            Tooltip = Description.Length > 0 ? $"{column.Name}: {Description}" : column.Name;
        }

        public string Alias { get; }
        public string Column { get; }
        public ColumnKind Kind { get; }
        public string Description { get; }
        public string Tooltip { get; }

        /// <summary>
        /// Las funciones que se le pueden aplicar. Solo se pueden sumar o promediar los números.
        /// </summary>
        public IReadOnlyList<QueryAggregateOption> Aggregates => Kind == ColumnKind.Numeric
            ? AllAggregates
            : [.. AllAggregates.Where(a => a.Function is not (AggregateFunction.Sum or AggregateFunction.Avg))];

        /// <summary>
        /// Reads the chosen option, which starts as "sin cálculo", so a column with no choice
        /// yields AggregateFunction.None.
        /// </summary>
        public AggregateFunction Aggregate => SelectedAggregate.Function;

        [ObservableProperty]
        private bool isSelected;

        [ObservableProperty]
        private QueryAggregateOption selectedAggregate = AllAggregates[0];

        /// <summary>Si se ve según la búsqueda del selector.</summary>
        [ObservableProperty]
        private bool isVisible = true;
    }
}
