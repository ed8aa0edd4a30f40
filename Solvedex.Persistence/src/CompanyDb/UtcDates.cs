namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Las marcas de la auditoría se guardan en UTC (<c>DateTime.UtcNow</c>), pero al
/// volver a leerlas de la base pierden la marca de zona. Estas conversiones las
/// muestran en la hora local.
/// </summary>
internal static class UtcDates
{
    /// <summary>
    /// default(DateTime) means "no value" and is returned unchanged instead of being shifted by the
    /// local offset.
    /// </summary>
    public static DateTime ToLocal(this DateTime utc) => utc == default
        ? utc
        : DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// Null stays null.
    /// </summary>
    public static DateTime? ToLocal(this DateTime? utc) => utc is { } value ? ToLocal(value) : null;
}
