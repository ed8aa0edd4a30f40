/*
 * Downloads a whole year of SUNAT detraction data in two phases. First, the per-period SOL results
 * that the caller's solFetch handler returns are saved one month at a time, in order, and the
 * deposits on the chosen book's side are counted. Then the SIRE proposal of each pending month is
 * downloaded, at most MaxParallel months at once, skipping months whose newest saved proposal was
 * created after the month closed. The parallel workers share counters, a stop flag and a throttle
 * pause deadline under one lock, so one throttle makes every worker wait. DownloadAsync turns
 * RunWork's counts and failures into one summary message and an error flag.
 */
namespace Solvedex.Desktop.ViewModels;

using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

/// <summary>
/// Detracciones por todo el año: las DOS bajadas de SUNAT, mes por mes: el depósito de
/// detracciones (una sola consulta SOL trae todos los meses) se guarda una vez por mes, y la
/// propuesta SIRE (compras y ventas sí van separados) se baja mes por mes. El SIRE omite los
/// meses que ya se bajaron DESPUÉS de cerrarse (lo guardado antes de ese cierre puede ser
/// parcial).
/// </summary>
public static class DetraccionAnual
{
    /// <summary>
    /// File whose presence in a YYYYMM folder marks that period as already downloaded from SUNAT;
    /// OtherDownloadedPeriodsAsync checks for it.
    /// </summary>
    private const string SunatFileName = "sunat_detracciones.json";
    /// <summary>
    /// Count of the semaphore in RunAsync, so no more than this many SIRE proposal requests are in
    /// flight at once.
    /// </summary>
    private const int MaxParallel = 2;
    /// <summary>
    /// Retries after the first attempt while SUNAT keeps throttling, so a month gets at most four
    /// requests.
    /// </summary>
    private const int ThrottleRetries = 3;
    /// <summary>
    /// Each throttle moves the shared pause deadline to now plus this wait, unless it is already
    /// later.
    /// </summary>
    private static readonly TimeSpan ThrottleWait = TimeSpan.FromSeconds(75);

    /// <summary>
    /// Throttling is recognised only by this phrase in the message, ignoring case; a null error
    /// (success) is never throttling. It is also applied to stored failure entries like "Month
    /// (message)", which still contain the phrase.
    /// </summary>
    private static bool IsThrottled(string? message) =>
        message != null && message.Contains("frenando los pedidos", StringComparison.OrdinalIgnoreCase);

    /// <summary>Meses de un año calendario hasta el mes actual (los 12 si es año pasado).</summary>
    public static IReadOnlyList<string> Periods(int year)
    {
        // Uses the local clock: the current year stops at the current month, and years in the
        // future or before 2000 give an empty list.
        var today = DateTime.Today;
        if (year > today.Year || year < 2000)
        {
            return [];
        }

        var lastMonth = year == today.Year ? today.Month : 12;
        // A past year yields twelve codes, YYYY01 through YYYY12; the current year in its third
        // month yields three.
        return Enumerable.Range(1, lastMonth).Select(m => $"{year:0000}{m:00}").ToList();
    }

    public static string MonthName(string period)
    {
        // Text that is not six characters with a month 01–12 in its last two digits comes back
        // unchanged.
        if (period.Length != 6 || !int.TryParse(period[4..], out var month) || month is < 1 or > 12)
        {
            return period;
        }

        var spanish = System.Globalization.CultureInfo.GetCultureInfo("es-PE");
        var name = spanish.DateTimeFormat.GetMonthName(month);
        // The culture's month name gets its first letter upper-cased with the same culture; an
        // empty name falls back to the period code.
        return name.Length == 0 ? period : char.ToUpper(name[0], spanish) + name[1..];
    }

    /// <summary>La confirmación antes de bajar: explica qué y cuánto se va a bajar.</summary>
    public static string Pregunta(SireBook book, int year, IReadOnlyList<string> periods)
    {
        var lado = book == SireBook.Compras ? "compras" : "ventas";
        // periods must not be empty: indexing the first and last entries throws on an empty list.
        var desde = MonthName(periods[0]);
        var hasta = MonthName(periods[^1]);
        return $"Se bajará de SUNAT todo {year} ({desde} a {hasta}):\n\n" +
               $"• Los depósitos de detracciones de cada mes (una sola entrada a SOL).\n" +
               $"• La propuesta SIRE de {lado} de cada mes, 2 meses a la vez. Los meses que ya se bajaron después de cerrar el mes " +
               $"no se vuelven a bajar (si falta una factura tardía en uno de ellos, bájalo desde SUNAT → SIRE).\n\n" +
               $"Lo ya trabajado en el SIRE (columnas movidas, glosas, agregados a mano) no se pierde.\n\n¿Seguir?";
    }

    /// <summary>
    /// Baja todo el año: los depósitos de detracciones se guardan mes por mes, en secuencia;
    /// la propuesta SIRE va con el paralelismo acotado.
    /// <c>solFetch</c> consulta SUNAT con el RUC y el usuario SOL; <c>runWithProgress</c>
    /// muestra el avance mientras baja.
    /// </summary>
    public static async Task<(string Message, bool IsError)> DownloadAsync(
        IServiceScopeFactory scopeFactory,
        SireBook book,
        IReadOnlyList<string> periods,
        SolFetchManyHandler solFetch,
        RunWithProgressHandler? runWithProgress)
    {
        var libro = book == SireBook.Compras ? "compras" : "ventas";
        string ruc, user, password;
        // The scope is disposed as soon as the prefilled SOL login is read, before the long
        // download starts.
        using (var scope = scopeFactory.CreateScope())
        {
            (ruc, user, password) = await scope.ServiceProvider.GetRequiredService<ISunatSireService>().GetSolLoginPrefillAsync();
        }

        // The RUC must be exactly 11 characters and the user non-empty; the password is not
        // checked here.
        if (ruc.Length != 11 || user.Length == 0)
        {
            return ("Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.", true);
        }

        // A null or empty result means nothing was queried, and nothing is saved or downloaded.
        var fetched = await solFetch(ruc, user, password, periods);
        if (fetched == null || fetched.Count == 0)
        {
            return ("Descarga cancelada: no se consultó nada en SUNAT.", true);
        }

        // RunWork holds every counter and failure list; its RunAsync is what the progress host
        // runs.
        var work = new RunWork(scopeFactory, periods, book, fetched);

        if (runWithProgress != null)
        {
            await runWithProgress($"Bajando de SUNAT todo el año ({libro})", work.RunAsync);
        }
        else
        {
            // Without a progress host the work still runs, with a Relay that discards every
            // report.
            await work.RunAsync(new Relay(_ => { }));
        }

        Log.Information("Detracciones todo el año ({Book}): depósitos de {DetMeses}/{Total} meses ({Depositos} del lado {Book}); SIRE {SireMeses} meses ({SireFilas} comprobantes), {SireSaltados} ya completos. Fallas detracciones: {DetFallas}. Fallas SIRE: {SireFallas}",
            book, work.DetMeses, periods.Count, work.Depositos, book, work.SireMeses, work.SireFilas, work.SireSaltados, string.Join("; ", work.DetFallas), string.Join("; ", work.SireFallas));

        var message = $"Todo el año: depósitos de detracciones de {work.DetMeses} de {periods.Count} meses ({work.Depositos} de {work.libro}); " +
                      $"propuesta SIRE de {work.libro} de {work.SireMeses} meses ({work.SireFilas} comprobantes)"
                      + (work.SireSaltados > 0 ? $"; {work.SireSaltados} mes(es) ya estaban completos y no se volvieron a bajar." : ".");

        if (work.DetFallas.Count > 0)
        {
            message += " Detracciones sin bajar: " + string.Join("; ", work.DetFallas.Take(3)) + (work.DetFallas.Count > 3 ? "…" : string.Empty) + ".";
        }

        // When SIRE requests were cut off, that reason replaces the list of SIRE failures in the
        // message.
        if (work.SireCortado.Length > 0)
        {
            message += work.SireCortado;
        }
        else if (work.SireFallas.Count > 0)
        {
            message += " SIRE sin bajar: " + string.Join("; ", work.SireFallas.Take(3)) + (work.SireFallas.Count > 3 ? "…" : string.Empty) + ".";
        }

        // IsError is true only when neither phase finished a single month; a partial result is not
        // reported as an error.
        return (message + " Cambia de mes para ver cada uno.",
            work.DetMeses == 0 && work.SireMeses == 0);
    }
    /// <summary>
    /// Adapts a delegate to IProgress&lt;string&gt;; Report invokes it directly on the calling
    /// thread, with no context posting as Progress&lt;T&gt; does.
    /// </summary>
    private sealed class Relay : IProgress<string>
    {
        private readonly Action<string> _action;

        public Relay(Action<string> action)
        {
            _action = action;
        }

        public void Report(string value) => _action(value);
    }

    /// <summary>
    /// State of one yearly run: DownloadAsync reads these public fields after RunAsync completes,
    /// and during the parallel phase the SIRE fields change only under the sync lock.
    /// </summary>
    private sealed class RunWork(
            IServiceScopeFactory scopeFactory,
            IReadOnlyList<string> periods,
            SireBook book,
            IReadOnlyDictionary<string, (int Count, string Text)> fetched)
    {
        public readonly List<string> DetFallas = [];

        public int DetMeses;

        public readonly SireBook book = book;

        public int Depositos;

        public readonly IReadOnlyDictionary<string, (int Count, string Text)> fetched = fetched;

        public readonly string libro = book == SireBook.Compras ? "compras" : "ventas";

        public readonly IReadOnlyList<string> periods = periods;

        public readonly IServiceScopeFactory scopeFactory = scopeFactory;

        public int SireFilas;

        public List<string> SireFallas = [];

        public string SireCortado = string.Empty;

        public int SireMeses;

        public int SireSaltados;

        /// <summary>
        /// Runs deposits first, then narrows the SIRE months, checks completeness, and only then
        /// starts the parallel downloads.
        /// </summary>
        public async Task RunAsync(IProgress<string> progress)
        {
            // 1) Depósitos: secuencial, mes por mes, con lo que ya se trajo de SOL.
            using (var scope = scopeFactory.CreateScope())
            {
                var detracciones = scope.ServiceProvider.GetRequiredService<ISunatDetraccionesService>();
                foreach (var period in periods)
                {
                    progress.Report("Guardando los depósitos de detracciones de " + MonthName(period) + "…");

                    // A period missing from the SOL results is recorded as a failure and not
                    // saved.
                    if (!fetched.TryGetValue(period, out var payload))
                    {
                        DetFallas.Add(MonthName(period) + " (no se consultó)");
                        continue;
                    }

                    var saved = await detracciones.SaveSunatResponseAsync(period, payload.Count, payload.Text);
                    if (!saved.Succeeded)
                    {
                        DetFallas.Add(MonthName(period) + " (" + saved.Message + ")");
                        continue;
                    }

                    DetMeses++;
                    // Deposits are read back after saving and counted only with a known side and a
                    // non-empty constancia: five documents, two without constancia, add three.
                    var docs = await detracciones.ReadSunatDepositsAsync(book, period);
                    Depositos += docs.Count(d => d.SunatLadoConocido && d.SunatConstancia.Length > 0);
                }
            }

            // 2) Propuestas SIRE: paralelismo acotado.
            var sirePeriods = periods.ToList();
            // Requests only the periods SIRE already lists for the book; if it lists none or the
            // lookup throws, every requested period is asked for.
            try
            {
                using var idScope = scopeFactory.CreateScope();
                var sire = idScope.ServiceProvider.GetRequiredService<ISunatSireService>();
                var known = (await sire.GetPeriodsAsync(book)).Select(a => a.PerTributario).ToHashSet(StringComparer.Ordinal);
                if (known.Count > 0)
                {
                    // With periods 01–06 and known {03, 05, 09}, only 03 and 05 remain.
                    sirePeriods = periods.Where(known.Contains).ToList();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Detracciones todo el año: no se pudieron leer los periodos del SIRE; se piden todos");
            }

            var pendientes = new List<string>();
            var today = DateTime.Today;
            // Completeness is checked one month at a time before any worker starts, so pendientes
            // is fixed and its count serves as the progress denominator.
            using (var completeScope = scopeFactory.CreateScope())
            {
                var sire = completeScope.ServiceProvider.GetRequiredService<ISunatSireService>();
                foreach (var period in sirePeriods)
                {
                    if (await IsCompleteAsync(sire, book, period, today))
                    {
                        SireSaltados++;
                    }
                    else
                    {
                        pendientes.Add(period);
                    }
                }
            }

            // sync guards listos, stop, pauseUntil and every Sire* field touched by the workers.
            SemaphoreSlim gate = new(MaxParallel);
            object sync = new();
            var stop = false;
            var listos = 0;
            var pauseUntil = DateTime.MinValue;

            // One task per pending month; Task.WhenAll starts them all, but only MaxParallel get
            // past the gate at a time.
            async Task OneMonth(string p)
            {
                void Report(string t)
                {
                    int listosNow;
                    lock (sync) listosNow = listos;

                    progress.Report($"Propuesta SIRE de {libro}: {listosNow} de {pendientes.Count} meses listos. {MonthName(p)}: {t}");
                }

                await gate.WaitAsync();
                try
                {
                    lock (sync)
                    {
                        // Months that pass the gate after stop was set return without a request
                        // and without counting as done.
                        if (stop) return;
                    }

                    SireDownloadResult? download = null;
                    string? error = null;
                    var attempt = 0;

                    while (true)
                    {
                        DateTime wait;
                        lock (sync) wait = pauseUntil;
                        // Polls every 0.5–5 s so the countdown refreshes: 12 s left sleeps 5 s,
                        // 0.3 s left sleeps 0.5 s.
                        while (DateTime.Now < wait)
                        {
                            Report($"SUNAT pidió esperar; se reintenta en {(int)Math.Ceiling((wait - DateTime.Now).TotalSeconds)} s…");
                            await Task.Delay(TimeSpan.FromSeconds(Math.Min(5, Math.Max(0.5, (wait - DateTime.Now).TotalSeconds))));
                        }

                        Report(attempt == 0 ? "pidiendo a SUNAT…" : $"reintentando ({attempt}/{ThrottleRetries})…");

                        // Cleared each attempt so the outcome after the loop reflects only the
                        // last attempt.
                        download = null;
                        error = null;
                        try
                        {
                            using var scope = scopeFactory.CreateScope();
                            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
                            // The service's progress goes through Report, which prefixes it with
                            // the month and the count of finished months.
                            download = await sire.DownloadProposalAsync(book, p, new Relay(Report));
                            if (!download.Succeeded)
                            {
                                error = download.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Detracciones todo el año: no se pudo bajar la propuesta SIRE {Book} {Period}", book, p);
                            error = ex.Message;
                        }

                        // Stops on success, on a non-throttle error, or when still throttled after
                        // ThrottleRetries retries, in which case that throttle error stays as the
                        // month's failure.
                        if (!IsThrottled(error) || attempt >= ThrottleRetries)
                        {
                            break;
                        }

                        Log.Information("Detracciones todo el año: SUNAT frenó la propuesta SIRE {Book} {Period}; se reintenta en {Seg} s",
                            book, p, (int)ThrottleWait.TotalSeconds);

                        lock (sync)
                        {
                            // The deadline only moves later, so a second throttle never shortens a
                            // pause another worker set.
                            var until = DateTime.Now + ThrottleWait;
                            if (until > pauseUntil)
                            {
                                pauseUntil = until;
                            }
                        }

                        attempt++;
                    }

                    lock (sync)
                    {
                        // listos counts every finished month, whether it succeeded or failed.
                        listos++;

                        if (error == null)
                        {
                            SireMeses++;
                            SireFilas += download!.Rows.Count;
                        }
                        else
                        {
                            SireFallas.Add(MonthName(p) + " (" + error + ")");
                            // Stopping is considered only while no month has succeeded yet, and
                            // only for non-throttle errors.
                            if (SireMeses == 0 && !IsThrottled(error))
                            {
                                // Que algunos meses del mismo año traigan su propuesta y otros no
                                // es normal: seguir con los demás. Se deja de pedir solo si fallan
                                // dos meses antes de que alguno salga bien (falla de credenciales
                                // o de SUNAT, no de un mes vacío).
                                var genuinas = SireFallas.Count(f => !IsThrottled(f));
                                // If the first two months both fail with a non-throttle error,
                                // stop is set and SireCortado names the first such failure; months
                                // already in flight still finish.
                                if (genuinas >= 2 && !stop)
                                {
                                    stop = true;
                                    SireCortado = " Se dejó de pedir el SIRE: " + SireFallas.First(f => !IsThrottled(f));
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Released in finally, so an early return after stop still frees the slot.
                    gate.Release();
                }
            }

            await Task.WhenAll(pendientes.Select(OneMonth));
        }
    }

    /// <summary>Meses de un periodo YYYYMM a YYYYMM (99 si no cuadran).</summary>
    public static int MonthDistance(string a, string b)
    {
        if (a.Length != 6 || b.Length != 6 || !int.TryParse(a, out var ia) || !int.TryParse(b, out var ib))
        {
            // 99 is the result for malformed input, larger than any real gap that callers compare
            // against twelve months.
            return 99;
        }

        // YYYY01 against (YYYY−1)11 gives 12 + 1 − 11 = 2.
        return Math.Abs((ia / 100 - ib / 100) * 12 + ia % 100 - ib % 100);
    }

    /// <summary>
    /// Otros periodos ya bajados de SUNAT (carpetas YYYYMM con el archivo de SUNAT) a no más de
    /// 12 meses del periodo: un depósito del mes puede haber llegado con la bajada de un periodo
    /// vecino. Se ordenan por cercanía al periodo para que la búsqueda pruebe primero los más probables.
    /// </summary>
    public static async Task<IReadOnlyList<string>> OtherDownloadedPeriodsAsync(
        ISunatDetraccionesService service, string period)
    {
        // A period that does not parse as yyyyMM gets no neighbours.
        if (period.Length != 6 || !DateTime.TryParseExact(period + "01", "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var month))
        {
            return [];
        }

        try
        {
            var root = await service.GetBaseFolderAsync();
            var found = new List<(string Period, int Distance)>();
            // Looks only at direct subfolders of the base folder, named with six digits forming a
            // valid month other than the period itself.
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                var name = Path.GetFileName(dir);
                if (name.Length != 6 || name == period
                    || !name.All(char.IsDigit)
                    || !DateTime.TryParseExact(name + "01", "yyyyMMdd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var other))
                {
                    continue;
                }

                // Same month arithmetic as MonthDistance, on parsed dates.
                var distance = Math.Abs((other.Year - month.Year) * 12 + other.Month - month.Month);
                if (distance <= 12 && File.Exists(Path.Combine(dir, SunatFileName)))
                {
                    found.Add((name, distance));
                }
            }

            // Nearest first; at equal distance the ordinal order puts the earlier period ahead of
            // the later one.
            return found
                .OrderBy(r => r.Distance)
                .ThenBy(r => r.Period, StringComparer.Ordinal)
                .Select(r => r.Period)
                .ToList();
        }
        catch (Exception ex)
        {
            // Any failure listing folders is logged and treated as no neighbours.
            Log.Warning(ex, "Detracciones: no se pudieron listar los periodos bajados de SUNAT");
            return [];
        }
    }

    /// <summary>
    /// ¿La última propuesta guardada de este mes se bajó después de que el mes cerró? → no hace
    /// falta volver a bajarla. Lo guardado antes del cierre puede ser parcial.
    /// </summary>
    private static async Task<bool> IsCompleteAsync(ISunatSireService sire, SireBook book, string period, DateTime today)
    {
        if (!DateTime.TryParseExact(period + "01", "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var month))
        {
            // An unparseable period counts as incomplete, so it is downloaded.
            return false;
        }

        var nextMonth = month.AddMonths(1);
        // A month counts as closed only from the first day of the next month, by local date.
        if (today < nextMonth)
        {
            return false; // el mes todavía va corriendo
        }

        try
        {
            var folder = Path.Combine(await sire.GetPeriodFolderAsync(book, period), "propuesta");
            if (!Directory.Exists(folder))
            {
                return false;
            }

            // The subfolder with the greatest ordinal name is taken as the latest download; if it
            // is missing or empty, the month counts as incomplete.
            var newest = Directory.EnumerateDirectories(folder)
                .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                .FirstOrDefault();
            if (newest == null || !Directory.EnumerateFiles(newest).Any())
            {
                return false;
            }

            // La descarga fue posterior al mes cerrado: los comprobantes tardíos ya cayeron.
            return Directory.GetCreationTime(newest) >= nextMonth;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Detracciones todo el año: no se pudo revisar la propuesta guardada de {Period}", period);
            // Any error checking the saved proposal counts as incomplete, so the month is
            // downloaded again.
            return false;
        }
    }
}
