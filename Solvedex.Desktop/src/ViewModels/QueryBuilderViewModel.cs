/*
 * Option records for the query builder's selection lists. Each overrides ToString to return Label,
 * so a control bound to them displays the label.
 */
using Solvedex.Application.Utilities.Queries;

namespace Solvedex.Desktop.ViewModels;

public sealed record QueryTableOption(string Name, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Alias, Table, Column and Kind travel with the chosen field, but only Label is shown.
/// </summary>
public sealed record QueryFieldOption(string Alias, string Table, string Column, ColumnKind Kind, string Label)
{
    public override string ToString() => Label;
}

public sealed record QueryOperatorOption(FilterOperator Operator, string Label)
{
    public override string ToString() => Label;
}

public sealed record QueryAggregateOption(AggregateFunction Function, string Label)
{
    public override string ToString() => Label;
}
