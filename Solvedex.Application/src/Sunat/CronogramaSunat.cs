using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Solvedex.Domain;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Cronograma de vencimientos del IGV por último dígito del RUC.
/// </summary>
public static class CronogramaSunat
{
    /// <summary>(año, mes) → día de vencimiento por último dígito del RUC (0, 1, 2-3, 4-5, 6-7, 8-9).</summary>
    private static readonly System.Collections.Generic.Dictionary<
        (int, int),
        int[]
    > Days = new()
    {
        [(2026, 1)] = new[] { 16, 17, 18, 19, 20, 23 },
        [(2026, 2)] = new[] { 16, 17, 18, 19, 20, 23 },
        [(2026, 3)] = new[] { 17, 20, 21, 22, 23, 24 },
        [(2026, 4)] = new[] { 18, 19, 20, 21, 22, 25 },
        [(2026, 5)] = new[] { 15, 16, 17, 18, 19, 22 },
        [(2026, 6)] = new[] { 15, 16, 17, 20, 21, 22 },
        [(2026, 7)] = new[] { 18, 19, 20, 21, 24, 25 },
        [(2026, 8)] = new[] { 15, 16, 17, 18, 21, 22 },
        [(2026, 9)] = new[] { 16, 19, 20, 21, 22, 23 },
        [(2026, 10)] = new[] { 16, 17, 18, 19, 20, 23 },
        [(2026, 11)] = new[] { 17, 18, 21, 22, 23, 24 },
        [(2026, 12)] = new[] { 18, 19, 20, 21, 22, 25 },
    };

    /// <summary>Vencimiento del IGV de un ejercicio y último dígito del RUC.</summary>
    public static DateTime? Vencimiento(int year, int month, string ruc)
    {
        // A null RUC is treated as empty, so it falls into the same null result as a blank one.
        var name = (ruc ?? string.Empty).Trim();
        // Only the final character decides the column; a RUC ending in a letter or space-trimmed
        // to nothing has no due date.
        if (name.Length == 0 || !char.IsDigit(name[^1]))
            return null;
        // Years or months outside the loaded table yield null rather than a guessed date.
        if (!Days.TryGetValue((year, month), out var row))
            return null;
        var digit = name[^1] - '0';
        // Maps the digit to one of the six table columns; 8 and 9 both land in the last one.
        int k = digit switch
        {
            0 => 0,
            1 => 1,
            2 or 3 => 2,
            4 or 5 => 3,
            6 or 7 => 4,
            _ => 5,
        };
        // The IGV of a period falls due in the following month, so December 2026 needs the January
        // 2027 calendar day from its own row.
        var siguiente = new DateTime(year, month, 1).AddMonths(1);
        // Example: period (2026, 3), RUC ending 5 → column 3 → day 22 → 22 April 2026.
        return new DateTime(siguiente.Year, siguiente.Month, row[k]);
    }

    /// <summary>Último ejercicio del que hay cronograma cargado.</summary>
    public static int UltimoEjercicio => Days.Keys.Max(k => k.Item1);
}
