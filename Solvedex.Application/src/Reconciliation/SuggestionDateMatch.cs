namespace Solvedex.Application.Reconciliation;

// Un movimiento bancario y un documento abierto no siempre caen el mismo día.
// Cuando hay emisión y vencimiento, la medida es la lejanía contra el RANGO
// [emisión, vencimiento], no contra el vencimiento a secas.
public readonly record struct SuggestionDateMatch(
    bool IsNear,
    int? DistanceDays,
    string Reason)
{
    /// <summary>
    /// nearDays is inclusive: a distance equal to nearDays is still near.
    /// </summary>
    public static SuggestionDateMatch Evaluate(
        DateTime movementDate,
        DateTime? issueDate,
        DateTime? dueDate,
        int nearDays)
    {
        var date = movementDate.Date;
        var issue = issueDate?.Date;
        var due = dueDate?.Date;

        // With neither date there is nothing to measure, so the result is not near and has no
        // distance.
        if (issue is null && due is null)
        {
            return new(false, null, string.Empty);
        }

        // Si solo hay una de las dos fechas, se evalúa la lejanía contra ella.
        var rangeStart = issue ?? due!.Value;
        var rangeEnd = due ?? issue!.Value;
        // Swaps the bounds when the due date precedes the issue date, so the range is never empty.
        if (rangeEnd < rangeStart)
        {
            (rangeStart, rangeEnd) = (rangeEnd, rangeStart);
        }

        if (date >= rangeStart && date <= rangeEnd)
        {
            var reason = due is not null && issue is not null && due != issue
                ? "dentro del plazo"
                : "misma fecha";
            return new(true, 0, reason);
        }

        // Time of day is dropped beforehand, so distances are whole days. With issue on the 10th
        // and due on the 20th, a movement on the 23rd is 3 days after, and one on the 7th is 3
        // days before.
        var distance = date < rangeStart
            ? (int)(rangeStart - date).TotalDays
            : (int)(date - rangeEnd).TotalDays;

        if (distance > nearDays)
        {
            return new(false, distance, string.Empty);
        }

        // Past the end of the range, the reason names the due date if there is one, otherwise the
        // issue date.
        var distanceReason = date < rangeStart
            ? $"fecha cercana ({distance} d antes de la emisión)"
            : due is not null
                ? $"fecha cercana ({distance} d después del vencimiento)"
                : $"fecha cercana ({distance} d después de la emisión)";
        return new(true, distance, distanceReason);
    }
}
