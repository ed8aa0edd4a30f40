/*
 * Lists the operators a query or update filter can use: value comparisons, text and length tests,
 * emptiness checks, list membership and comparisons against another column.
 */
namespace Solvedex.Application.Utilities.Queries;

/// <summary>Operador de un filtro de consulta o actualización.</summary>
public enum FilterOperator
{
    Equals,
    NotEquals,
    GreaterThan,
    GreaterOrEqual,
    LessThan,
    LessOrEqual,
    Contains,
    NotContains,
    StartsWith,
    Between,
    IsEmpty,
    IsNotEmpty,
    InList,
    NotInList,
    LengthEquals,
    LengthLessThan,
    LengthGreaterThan,
    ColumnEquals,
    ColumnNotEquals,
    ColumnGreaterThan,
    ColumnLessThan,
}
