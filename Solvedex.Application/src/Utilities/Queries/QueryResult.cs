/*
 * Carries the rows returned by one executed query, with the SQL that produced them and timing.
 */
using System.Data;

namespace Solvedex.Application.Utilities.Queries;

public sealed class QueryResult
{
    public required DataTable Table { get; init; }
    public required string Sql { get; init; }
    public bool Truncated { get; init; }
    public TimeSpan Elapsed { get; init; }
}
