using System.Collections.Concurrent;
using System.Diagnostics;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Entities;
using Solvedex.Persistence;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Libro de Tipos de Cambio de FENRINO: una fila por (fecha, tipo). La columna TV guarda el tipo de VENTA de cada día (en algunas
/// bases las fechas vienen con la hora; se normaliza a medianoche). El T.C. de un documento es el de la fecha del documento, y
/// si ese día no tiene (un feriado), el del día hábil anterior más reciente dentro de un margen — nunca uno más antiguo: lo
/// anterior es no informar el tipo de cambio y dejarlo elegir (nunca se inventa con el de ayer).
/// </summary>
public static class FenrinoExchangeRates
{
    /// <summary>Cuántos días hacia atrás se busca un tipo de cambio cuando el día exacto no tiene.</summary>
    public const int MaxDaysBack = 10;

    /// <summary>
    /// Cuánto recuerda Solvedex un tipo de cambio YA ENCONTRADO (el del documento abierto en la ventana Vincular): abrir o escribir
    /// otros vinculados en ese mismo día no vuelve a consultar FENRINO. Solo se recuerdan los hallados; un día sin tipo se
    /// consulta siempre, porque puede aparecer registrando el siguiente.
    /// </summary>
    public static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(2);

    private static readonly ConcurrentDictionary<string, (Result Result, DateTime ValidUntilUtc)> Cache
        = new(StringComparer.Ordinal);

    /// <summary>Cómo llegó un tipo de cambio: o se leyó de FENRINO, o se preguntó a la SUNAT (si esa base no lo tiene o no se pudo probar).</summary>
    public const string SourceFenrino = "FENRINO";
    public const string SourceSunat = "SUNAT (Decolecta)";

    /// <summary>Cuando se consultó la página de tipos de cambio de la SUNAT (que es la que usa el COMPROBANTE; el API de Decolecta da otro valor).</summary>
    public const string SourceSunatWeb = "SUNAT";

    /// <summary>
    /// La empresa está configurada para NO usar el tipo de cambio (se configura en Utilitarios → Apariencia): no se consulta ningún
    /// lado —ni FENRINO ni SUNAT— y el tipo es 1.00.
    /// </summary>
    public const string SourceNone = "Sin tipo de cambio (configuración)";

    public sealed record Result(
        decimal? Rate,
        DateTime? RateDate,
        string? Source,
        string? Error)
    {
        /// <summary>
        /// Found is false for a null, zero or negative rate; a 1.00 from SourceNone counts as
        /// found.
        /// </summary>
        public bool Found => Rate is > 0;
    }

    /// <summary>
    /// Variante con acceso a BD: si la integración FENRINO apunta a la base ACTUAL de Solvedex mismo, el tipo de cambio se lee de ESE
    /// libro (que también es el de los recibos al imprimir) SIN abrir una segunda conexión — en SQL Server una conexión extra
    /// paralela a la misma base provoca el error 1905 «Could not allocate a new page».
    /// </summary>
    public static async Task<Result> FindSellRateAsync(
        CompanyDbContext db,
        IIntegrationConfigurationService integrationService,
        IDniLookupService? sunatService,
        DateTime date,
        CancellationToken cancellationToken = default)
    {
        // Utilitarios → Apariencia → Tipo de cambio: SÍ / NO. En NO todo el circuito queda desactivado (no se busca tipo,
        // el guardado y el T.C. de los paneles guardan/muestran 1.00).
        if (!await Services.CompanySettingsService.UsesExchangeRateAsync(db, cancellationToken))
        {
            // With rates turned off the answer is 1.00 from source SourceNone, and neither the
            // cache nor any outside source is touched.
            return new Result(decimal.One, date.Date, SourceNone, null);
        }

        // El boucher pregunta por cada documento vinculado; varios son del mismo día → varias consultas idénticas. Los días que
        // SÍ tienen tipo se recuerdan unos minutos; los que no, se consultan siempre.
        var clock = Stopwatch.StartNew();
        var key = await CacheKeyAsync(db, date.Date, cancellationToken);
        // A null key skips both reading and writing the cache.
        if (key is not null
            && Cache.TryGetValue(key, out var remembered)
            && remembered.ValidUntilUtc > DateTime.UtcNow)
        {
            Log.Debug(
                "T.C. del {Fecha:dd/MM/yyyy}: {Rate} de {Source} (recordado, {Ms} ms)",
                date.Date, remembered.Result.Rate, remembered.Result.Source, clock.ElapsedMilliseconds);
            return remembered.Result;
        }

        var result = await FindSellRateAsync(integrationService, sunatService, date, cancellationToken);
        // Only FENRINO hits are remembered; SUNAT answers and misses are asked again each time,
        // since the book may gain the row once someone registers it.
        if (key is not null && result.Found && result.Source == SourceFenrino)
        {
            // Poda perezosa: los caducados se van solo cuando la caché crece.
            if (Cache.Count > 500)
            {
                foreach (var stale in Cache.Where(c => c.Value.ValidUntilUtc <= DateTime.UtcNow).Select(c => c.Key).ToList())
                {
                    Cache.TryRemove(stale, out _);
                }
            }

            // Every write stamps a fresh two-minute expiry, so with a 10:00:00 hit the entry
            // serves until 10:02:00 UTC and then is looked up again.
            Cache[key] = (result, DateTime.UtcNow + CacheTtl);
        }

        Log.Information(
            "T.C. del {Fecha:dd/MM/yyyy}: {Rate} de {Source} en {Ms} ms",
            date.Date, result.Rate, result.Source ?? "ninguna fuente", clock.ElapsedMilliseconds);
        return result;
    }

    /// <summary>
    /// Clave de la caché: identifica el libro de tipos de cambio (id de la integración + base + archivo/servidor + momento de la
    /// última actualización) y el día consultado. Cambiar la base o actualizar la integración crea otra clave → nunca se sirve un
    /// valor de una base distinta. Si no hay integración configurada se devuelve null (no se cachea).
    /// </summary>
    private static async Task<string?> CacheKeyAsync(CompanyDbContext db, DateTime day, CancellationToken cancellationToken)
    {
        try
        {
            var cfg = await db.IntegrationConfigurations
                .AsNoTracking()
                .Where(i => i.SystemKey == IntegrationSystemKey.Fenrino)
                .Select(i => new { i.Id, i.IsEnabled, i.DatabaseType, i.FilePath, i.Host, i.Port, i.DatabaseName, i.UpdatedAt })
                .FirstOrDefaultAsync(cancellationToken);

            // No key unless the integration is enabled and has a database type, so a disabled or
            // half-configured integration never caches and always goes through the full lookup.
            return cfg is not { IsEnabled: true, DatabaseType: { } }
                ? null
                : string.Join(
                    '|',
                    cfg.Id.ToString("N"),
                    cfg.DatabaseType.ToString(),
                    cfg.FilePath?.Trim(),
                    cfg.Host?.Trim(),
                    cfg.Port?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    cfg.DatabaseName?.Trim(),
                    cfg.UpdatedAt?.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    day.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            // Si no se puede leer la configuración, se consulta sin recordar (nunca se sirve un valor sin saber a qué base pertenece).
            Log.Debug(ex, "T.C.: no se pudo leer la configuración de FENRINO para recordar el T.C.");
            return null;
        }
    }

    public static async Task<Result> FindSellRateAsync(
        IIntegrationConfigurationService integrationService,
        IDniLookupService? sunatService,
        DateTime date,
        CancellationToken cancellationToken = default)
    {
        var day = date.Date;

        // 1) El libro de FENRINO de esta base: fila del día, o la más reciente dentro del margen.
        var (rate, rateDate, fenrinoProblem) = await FromFenrinoAsync(integrationService, day, cancellationToken);
        // Any positive FENRINO rate, even from several days back, is taken ahead of the SUNAT
        // sources.
        if (rate is > 0)
        {
            return new Result(rate, rateDate, SourceFenrino, null);
        }

        // 2) La página de tipos de cambio de la SUNAT — la MISMA que usa el comprobante. Va antes que el Decolecta porque
        //    el valor del Decolecta es OTRO: no cuadra con el comprobante ni con lo que está en el sistema.
        var web = await SunatWebExchangeRates.GetSellAsync(day, cancellationToken);
        if (web is { } fromWeb)
        {
            // Web and API rates are rounded to seven decimals, the same scale as the FENRINO rate,
            // so results compare alike whichever source answered.
            return new Result(Math.Round(fromWeb.Sell, 7), fromWeb.VigenteDesde, SourceSunatWeb, null);
        }

        // 3) Si la página de la SUNAT NO respondió (corporativo, sin internet), el Decolecta — mejor un valor que ninguno.
        var sunatProblem = "la página de SUNAT no respondió y no hay consulta a Decolecta configurada";
        if (sunatService is not null)
        {
            var fromSunat = await sunatService.GetSunatExchangeRateAsync(day, cancellationToken);
            if (fromSunat.Found)
            {
                // The API result is dated with the asked day rather than a date from the response.
                return new Result(Math.Round(fromSunat.Sell!.Value, 7), day, SourceSunat, null);
            }

            // Kept as the second part of the final error text, replacing the default message when
            // the API was called but found nothing.
            sunatProblem = fromSunat.Error!;
        }

        // All three sources failed: Rate, RateDate and Source are null, so Found is false and the
        // caller shows Error.
        return new Result(
            null,
            null,
            null,
            $"No se encontró el tipo de cambio del {day:dd/MM/yyyy}. FENRINO: {fenrinoProblem}. SUNAT: {sunatProblem}. "
            + "Actualiza el tipo de cambio en FENRINO o escribe el T.C. a mano en la ventana Vincular. "
            + "Esta empresa está configurada para USAR tipo de cambio; si no trabaja con él, elige «No» en "
            + "Utilitarios → Apariencia → Tipo de cambio y pulsa el Guardar de esa sección (se usará 1.00).");
    }

    private static async Task<(decimal? Rate, DateTime? RateDate, string Problem)> FromFenrinoAsync(
        IIntegrationConfigurationService integrationService,
        DateTime day,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null)
            {
                // A null connection means the integration is off; this reason is shown in the
                // final error and SUNAT is still tried.
                return (null, null, "la integración no está habilitada");
            }

            // The lower bound is inclusive and the upper one is midnight of the next day, exclusive, so a FECHA
            // stored with a time on the asked day falls inside the range; the window spans eleven
            // calendar days, e.g. for 15/03 it reads 05/03 to 15/03.
            var sql =
                $"SELECT FECHA, TV FROM mdh_tc WHERE FECHA >= {connection.Param(0)} AND FECHA < {connection.Param(1)}";
            await using var command = connection.CreateCommand(sql, day.AddDays(-MaxDaysBack), day.AddDays(1));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);

            DateTime? best = null;
            decimal bestRate = 0m;
            while (await reader.ReadAsync(cancellationToken))
            {
                if (reader.IsDBNull(0) || reader.IsDBNull(1))
                {
                    continue;
                }

                // Algunos motores devuelven FECHA como DATETIME con hora: se compara y se muestra solo el día.
                var rateDate = Convert.ToDateTime(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture).Date;
                var rate = Convert.ToDecimal(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                // A row is accepted only with a positive rate dated no later than the asked day,
                // so a zero or negative TV never wins and the upper query bound holding
                // time-of-day values cannot leak in a later day.
                if (rate <= 0 || rateDate > day)
                {
                    continue;
                }

                // Rows come back in no particular order, so the latest date is tracked by hand;
                // with two rows on the same day the first one read is kept.
                if (best is null || rateDate > best)
                {
                    best = rateDate;
                    bestRate = rate;
                }
            }

            // On success the problem is an empty string, which callers only read when no rate was
            // found.
            return best is null
                ? (null, null, $"no tiene tipo de cambio para ese día ni los {MaxDaysBack} anteriores")
                : (Math.Round(bestRate, 7), best, string.Empty);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo leer el tipo de cambio de FENRINO para {Fecha}", day);
            // Any read failure, including a bad conversion of one row, drops the whole FENRINO
            // result and falls through to SUNAT with the exception message as the reason.
            return (null, null, $"no se pudo leer ({ex.Message})");
        }
    }

}
