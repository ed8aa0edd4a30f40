using Solvedex.Application.Integrations;
using Solvedex.Application.Utilities.Queries;

namespace Solvedex.Application.Utilities.Updates;

/// <summary>
/// El UPDATE resultante de una <see cref="UpdateDefinition"/>: el SQL "a mostrar"
/// lleva los valores literales —que el usuario vea exactamente lo que se aplica—,
/// pero la ejecución y el recuento van parametrizados.
/// </summary>
public sealed class BuiltUpdate
{
    public required FenrinoSqlDialect Dialect { get; init; }
    public required string Table { get; init; }

    public required IReadOnlyList<UpdateNewValue> NewValues { get; init; }

    /// <summary>
    /// Executed with UpdateParameters; never run DisplaySql, which contains literal values.
    /// </summary>
    public required string UpdateSql { get; init; }
    public required IReadOnlyList<object?> UpdateParameters { get; init; }

    public required string CountSql { get; init; }
    /// <summary>
    /// Counts the table's rows without the filters, giving the "out of how many" figure in the
    /// preview.
    /// </summary>
    public required string TotalCountSql { get; init; }

    /// <summary>
    /// Lectura de lo que va a cambiar: <b>su valor ANTES</b> de aplicar, para poder
    /// deshacer.
    /// </summary>
    public required string SnapshotSql { get; init; }

    /// <summary>
    /// Shared by CountSql, TotalCountSql and SnapshotSql, which all use the same WHERE, so their
    /// placeholders must line up in the same order.
    /// </summary>
    public required IReadOnlyList<object?> WhereParameters { get; init; }

    /// <summary>
    /// Las columnas de la instantánea, confirmadas contra el esquema.
    /// </summary>
    public required IReadOnlyList<SchemaColumn> SnapshotColumns { get; init; }

    /// <summary>
    /// La misma lectura con los valores literales: es lo que se enseña al usuario
    /// para que vea exactamente a qué filas se refiere antes de aplicar.
    /// </summary>
    public required string DisplaySql { get; init; }

    public required string Description { get; init; }

    /// <summary>
    /// La definición con la que se construyó.
    /// </summary>
    public UpdateDefinition? Definition { get; init; }

    public FenrinoSchema? Schema { get; init; }

    /// <summary>
    /// Las columnas que exige respetar el cliente:
    /// escribirlas no es un error, pero el usuario tiene que saberlo antes de
    /// confirmar.
    /// </summary>
    public bool HasSensitiveColumns => NewValues.Any(v => v.Protection == ColumnProtection.Sensitive);

    /// <summary>
    /// ¿Hay algún valor que se calcula fila a fila quitando un carácter
    /// (<see cref="UpdateMode.RemoveDigitAt"/>)?
    /// </summary>
    public bool NeedsGroupedExecution => NewValues.Any(v => v.Mode == UpdateMode.RemoveDigitAt);
}
