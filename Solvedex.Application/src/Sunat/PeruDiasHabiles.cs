namespace Solvedex.Application.Sunat;

/// <summary>
/// Días hábiles en el Perú: de lunes a viernes, sin los feriados nacionales (los de fecha fija y
/// el Jueves y Viernes Santo).
/// </summary>
public static class PeruDiasHabiles
{
    private static readonly (int Month, int Day)[] Fijos =
    [
        (1, 1), (5, 1), (6, 7), (6, 29), (7, 23), (7, 28), (7, 29), (8, 6), (8, 30),
        (10, 8), (11, 1), (12, 8), (12, 9), (12, 25),
    ];

    public static bool IsBusinessDay(DateTime date)
    {
        if (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return false;
        if (Fijos.Contains((date.Month, date.Day))) return false;
        var pascua = EasterSunday(date.Year);
        return date.Date != pascua.AddDays(-3) && date.Date != pascua.AddDays(-2);
    }

    /// <summary>El <paramref name="n"/>-ésimo día hábil del mes (1 = el primero).</summary>
    public static DateTime NthBusinessDay(int year, int month, int n)
    {
        var day = new DateTime(year, month, 1);
        for (var count = 0; ; day = day.AddDays(1))
        {
            if (IsBusinessDay(day) && ++count == n) return day;
        }
    }

    // Domingo de Pascua (calendario gregoriano, algoritmo anónimo de Meeus/Jones/Butcher).
    private static DateTime EasterSunday(int year)
    {
        int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4;
        int f = (b + 8) / 25, g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
        int month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateTime(year, month, day);
    }
}
