/*
 * Looks up the SUNAT dollar sell rate for a given day. GetSellAsync first checks the requested
 * month and then the month before, through MonthAsync. MonthAsync posts one query per month, turns
 * the JSON reply into a date-to-rate map with Parse, and keeps that map in the shared Months cache
 * for a limited time. Only when the requested day is today, and the monthly lookups give nothing
 * usable, does it read the daily text file instead. Network and parse failures are logged and end
 * in null rather than an exception, unless the caller's own token was cancelled.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Tipos de cambio SUNAT: venta del dólar, por fecha.
///
/// Dos fuentes, en este orden:
///  1. La consulta mensual de tipos de cambio de SUNAT, que devuelve en una sola
///     solicitud los valores publicados del mes. Se guardan en caché: una hora el
///     mes en curso y seis horas los meses anteriores.
///  2. Reserva, solo para el día de hoy: sunat.gob.pe/a/txt/tipoCambio.txt, el TC
///     publicado del día.
/// </summary>
public static class SunatWebExchangeRates
{
    public const string Source = "SUNAT";

    private const string MonthUrl = "https://e-consulta.sunat.gob.pe/cl-at-ittipcam/tcS01Alias/listarTipoCambio";
    private const string TodayUrl = "https://www.sunat.gob.pe/a/txt/tipoCambio.txt";

    /// <summary>
    /// One shared client serves every call, so the 12-second timeout and the default headers apply
    /// to both URLs.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Keyed by "yyyyMM". Each entry holds its own expiry, and an expired entry is only replaced
    /// after a later successful fetch. Concurrent callers may both fetch the same month, and the
    /// last write wins.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (Dictionary<DateTime, decimal> Averages, DateTime ExpiresAtUtc)> Months =
        new(StringComparer.Ordinal);

    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(12),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Solvedex");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json, text/plain, */*");
        return client;
    }

    /// <summary>
    /// Tipo de cambio VENTA para un día. Devuelve <c>null</c> si SUNAT no publicó
    /// ninguno que alcance.
    /// </summary>
    public static async Task<(decimal Sell, DateTime VigenteDesde)?> GetSellAsync(
        DateTime date,
        CancellationToken cancellationToken = default)
    {
        var day = date.Date;
        try
        {
            // El último día publicado puede caer en el mes anterior, así que se
            // consulta también ese mes.
            for (var monthOffset = 0; monthOffset <= 1; monthOffset++)
            {
                // Example: for 2 March, offset 0 gives 1 March and offset 1 gives 1 February.
                var month = new DateTime(day.Year, day.Month, 1).AddMonths(-monthOffset);
                var averages = await MonthAsync(month, cancellationToken);
                // A failed or empty month is skipped; the older month is still tried.
                if (averages is null) continue;

                // When no entry falls on or before the day, FirstOrDefault yields a default pair
                // whose Value is 0, so the check below rejects it and the loop moves to the older
                // month.
                var latestPublished = averages
                    .Where(kv => kv.Key <= day)
                    .OrderByDescending(kv => kv.Key)
                    .FirstOrDefault();
                // Example: for 2 March with February's last entry on 28 February, the gap is 2
                // days, which is within the limit, so that rate is returned together with its own
                // date.
                const int staleAfterDays = 10;
                if (latestPublished.Value > 0M
                    && (day - latestPublished.Key).TotalDays <= staleAfterDays)
                    return (latestPublished.Value, latestPublished.Key);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                                    || !cancellationToken.IsCancellationRequested)
        {
            // An exception here ends the whole loop, so the older month is not tried after a
            // failure in the newer one. An HttpClient timeout with the caller's token still live
            // is logged here rather than rethrown.
            Log.Information(ex, "T.C.: la consulta mensual de SUNAT no respondió para {Fecha:dd/MM/yyyy}", day);
        }

        // This file has only the current day's publication, so it is useless for any other date.
        if (day == DateTime.Today)
        {
            try
            {
                var fields = (await Http.GetStringAsync(
                        TodayUrl, cancellationToken))
                    .Trim()
                    .Split('|', StringSplitOptions.TrimEntries);
                // Field 0 must be a dd/MM/yyyy date no later than today, and field 2 must be a
                // positive invariant-culture number. Any other shape falls through to null.
                if (fields.Length >= 3
                    && DateTime.TryParseExact(fields[0], "dd/MM/yyyy",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var publicationDate)
                    && decimal.TryParse(fields[2],
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out var fallbackRate)
                    && fallbackRate > 0M
                    && publicationDate.Date <= day)
                    return (fallbackRate, publicationDate.Date);
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                                        || !cancellationToken.IsCancellationRequested)
            {
                Log.Information(ex, "T.C.: tipoCambio.txt de SUNAT no respondió");
            }
        }

        return null;
    }

    private static async Task<Dictionary<DateTime, decimal>?> MonthAsync(
        DateTime month,
        CancellationToken cancellationToken)
    {
        // Also serves as the log label for this month.
        var key = month.ToString("yyyyMM", CultureInfo.InvariantCulture);
        if (Months.TryGetValue(key, out var cached) && cached.ExpiresAtUtc > DateTime.UtcNow)
            return cached.Averages;

        // The month is sent one lower than DateTime.Month, so January goes out as 0. Each request
        // carries a fresh random token.
        var body = JsonSerializer.Serialize(new { anio = month.Year, mes = month.Month - 1, token = Token() });

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(
            MonthUrl,
            content,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            Log.Information("T.C.: SUNAT respondió {Status} a la consulta de {Mes}",
                (int)response.StatusCode, key);
            return null;
        }

        // An empty map is not cached, so the next call for that month asks SUNAT again.
        var averages = Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        if (averages.Count == 0)
            return null;

        // Example: in March, March's data lives for 1 hour and February's for 6 hours.
        var validFor = month.Year == DateTime.Today.Year
                       && month.Month == DateTime.Today.Month
            ? TimeSpan.FromHours(1)
            : TimeSpan.FromHours(6);
        Months[key] = (averages, DateTime.UtcNow + validFor);
        return averages;
    }

    /// <summary>
    /// Public and network-free, so a captured reply can be parsed on its own. Malformed JSON makes
    /// JsonDocument.Parse throw, and GetSellAsync catches that.
    /// </summary>
    public static Dictionary<DateTime, decimal> Parse(string json)
    {
        var averages = new Dictionary<DateTime, decimal>();
        using var document = JsonDocument.Parse(json);
        Visit(document.RootElement);
        return averages;

        // Walks arrays and objects at any depth, so the record list can sit anywhere in the reply.
        void Visit(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray()) Visit(item);
                return;
            }

            if (element.ValueKind != JsonValueKind.Object) return;

            string? date = null, sell = null, currency = null;
            foreach (var property in element.EnumerateObject())
            {
                // Properties are matched by lowercase prefix: "fec" for the date, "val" for the
                // rate, "cod" for the code. If several names share a prefix, the last one wins.
                var name = property.Name.ToLowerInvariant();
                var value = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number => property.Value.GetRawText(),
                    _ => null,
                };
                if (value is null)
                {
                    // Nested containers are searched for records of their own while the parent
                    // object's fields are still being collected.
                    if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                        Visit(property.Value);
                }
                else if (name.StartsWith("fec", StringComparison.Ordinal)) date = value;
                else if (name.StartsWith("val", StringComparison.Ordinal)) sell = value;
                else if (name.StartsWith("cod", StringComparison.Ordinal)) currency = value;
            }

            // A record counts only if it has a date, a rate and the code "V" in any case, its date
            // parses in one of the two formats, and its rate is positive.
            if (date is null || sell is null || !string.Equals(currency?.Trim(), "V", StringComparison.OrdinalIgnoreCase)
                || !DateTime.TryParseExact(
                    date.Trim(),
                    ["dd/MM/yyyy", "yyyy-MM-dd"],
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsedDate)
                || !decimal.TryParse(
                    sell.Trim(),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var rate)
                || rate <= 0M)
                return;

            // A later record for the same date overwrites an earlier one.
            averages[parsedDate.Date] = rate;
        }
    }

    private static string Token()
    {
        // 32 characters, each drawn from 36 lowercase letters and digits with the shared Random.
        return string.Create(32, Random.Shared, static (span, random) =>
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            for (var i = 0; i < span.Length; i++)
                span[i] = chars[random.Next(chars.Length)];
        });
    }
}
