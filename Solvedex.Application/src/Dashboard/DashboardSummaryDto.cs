/*
 * Holds a read-only dashboard snapshot: counts and totals for movements, receivables, payables and
 * rules, plus short lists of recent movements, top overdue documents, a status breakdown and aging
 * buckets. Every property is init-only, so a summary is filled once when it is built and is not
 * changed afterwards. The smaller classes below are the row types for those lists.
 */
namespace Solvedex.Application.Dashboard;

public class DashboardSummaryDto
{
    public int PendingMovementsCount { get; init; }
    public int QueuedForSendCount { get; init; }
    public decimal TotalReceivableBalance { get; init; }
    public decimal TotalPayableBalance { get; init; }
    public int OverdueReceivablesCount { get; init; }
    public decimal OverdueReceivablesAmount { get; init; }
    public int OverduePayablesCount { get; init; }
    public decimal OverduePayablesAmount { get; init; }
    public int ActiveRulesCount { get; init; }

    /// <summary>Los ultimos movimientos importados, los que el operador acaba de cargar.</summary>
    public IReadOnlyList<DashboardMovementDto> RecentMovements { get; init; } = Array.Empty<DashboardMovementDto>();

    /// <summary>
    /// Like every list in this class, both top-overdue lists default to empty arrays, so a summary
    /// built without them gives no rows rather than null.
    /// </summary>
    public IReadOnlyList<DashboardOverdueDocumentDto> TopOverdueReceivables { get; init; } = Array.Empty<DashboardOverdueDocumentDto>();
    public IReadOnlyList<DashboardOverdueDocumentDto> TopOverduePayables { get; init; } = Array.Empty<DashboardOverdueDocumentDto>();

    /// <summary>Distribucion de los movimientos por estado, ya puestos en espanol.</summary>
    public IReadOnlyList<StatusBreakdownItemDto> MovementStatusBreakdown { get; init; } = Array.Empty<StatusBreakdownItemDto>();

    /// <summary>Antiguedad de los saldos por cobrar (cuentas por cobrar), por tramo.</summary>
    public IReadOnlyList<AgingBucketDto> ReceivableAging { get; init; } = Array.Empty<AgingBucketDto>();

    /// <summary>Antiguedad de los saldos por pagar (cuentas por pagar), por tramo.</summary>
    public IReadOnlyList<AgingBucketDto> PayableAging { get; init; } = Array.Empty<AgingBucketDto>();
}

/// <summary>
/// One row of MovementStatusBreakdown: a display label and the number of movements that carry it.
/// </summary>
public class StatusBreakdownItemDto
{
    public string StatusLabel { get; init; } = string.Empty;
    public int Count { get; init; }
}

/// <summary>
/// One aging slice, where BucketLabel names the range and Amount is the balance in it. The bucket
/// boundaries are not fixed here; they come from whatever code builds the list.
/// </summary>
public class AgingBucketDto
{
    public string BucketLabel { get; init; } = string.Empty;
    public decimal Amount { get; init; }
}

public class DashboardMovementDto
{
    public DateTime TransactionDate { get; init; }
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
    public string Description { get; init; } = string.Empty;
    public string BankAccountLabel { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;
}

public class DashboardOverdueDocumentDto
{
    public string PartyName { get; init; } = string.Empty;
    public string DocumentNumber { get; init; } = string.Empty;
    /// <summary>
    /// DueDate is nullable, so a document can have no due date while still carrying a Balance and a
    /// DaysOverdue value.
    /// </summary>
    public DateTime? DueDate { get; init; }
    public decimal Balance { get; init; }
    public int DaysOverdue { get; init; }
}
