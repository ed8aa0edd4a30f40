using System.Data;

using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Entities;

using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Salvaguarda del asiento de inserción: el ejercicio de los asientos que envía Solvedex tiene que
/// ser el de la base de FENRINO integrada en Utilitarios → Integraciones.
///
/// <para>
/// El ejercicio de la base se lee de <c>MDH_VAR.VAR5</c>. Si no da un año, se usa el que indica el
/// nombre de la base y, en último lugar, el año de <c>MAX(FECHA)</c> de <c>mdh_vou</c>.
/// </para>
///
/// <para>
/// Si hay asientos de otro ejercicio se pregunta al usuario, y su decisión se recuerda.
/// </para>
/// </summary>
public static class FenrinoPeriodGuard
{
    private static readonly object Gate = new();

    // Decisiones del usuario, por base: sus asientos se vuelven a poder enviar sin preguntar.
    private static readonly HashSet<string> Accepted = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, DateTime> DeclinedUntil = new(StringComparer.OrdinalIgnoreCase);

    // El ejercicio de una base no cambia entre envíos: no se vuelve a consultar a cada grabado.
    private static readonly Dictionary<string, (int? Year, DateTime At)> YearCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Pregunta al usuario. Lo fija la aplicación; si queda a null, no hay a quién preguntar y no se graba.</summary>
    public static Func<string, bool>? Ask { get; set; }

    /// <summary>
    /// Ejercicio que indica el nombre de base de datos FENRINO: el último año de cuatro cifras
    /// (20xx) del último segmento de la ruta que lo contenga, o null si no hay ninguno.
    /// </summary>
    public static int? YearFromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        // Segments are tried from the last one back, and within a segment the last match wins.
        // Example: "D:\Conta2023\Emp_2023_2024.mdb" gives 2024.
        foreach (var segment in name.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Reverse())
        {
            // The lookarounds reject years embedded in longer digit runs. "120245" gives no match,
            // while "Fenrino2024" gives 2024.
            var matches = System.Text.RegularExpressions.Regex.Matches(segment, @"(?<!\d)(20\d{2})(?!\d)");
            if (matches.Count > 0)
                return int.Parse(matches[^1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        return null;
    }

    /// <summary>
    /// Comprueba que los asientos lleven el ejercicio de la base integrada y, si no,
    /// pregunta. Devuelve null si se puede enviar; si no, el mensaje para mostrar y no hacer nada.
    /// </summary>
    public static async Task<string?> CheckAsync(
        IIntegrationConfigurationService integration,
        string? baseName,
        IEnumerable<DateTime> dates,
        CancellationToken cancellationToken = default)
    {
        // Dates whose year is 1900 or earlier, such as DateTime.MinValue, are ignored. If no date
        // remains, there is nothing to compare and sending is allowed.
        var years = dates.Where(d => d.Year > 1900).Select(d => d.Year).Distinct().OrderBy(y => y).ToList();
        if (years.Count == 0) return null;

        var dbYear = await DatabaseYearAsync(integration, baseName, cancellationToken);
        if (dbYear is null)
            return
                $"No se pudo saber de qué ejercicio es la base de FENRINO {DisplayName(baseName)} " +
                $"(MDH_VAR.VAR5): no se hizo nada. Revisa la conexión en Utilitarios → Integraciones " +
                $"(«Probar conexión») y vuelve a intentar.";

        // Example: dates in 2023 and 2024 against a 2024 database give outside = [2023]. Only
        // those years are asked about and reported.
        var outside = years.Where(y => y != dbYear.Value).ToList();
        if (outside.Count == 0) return null;

        var displayName = DisplayName(baseName);
        // The key includes the outside years. Accepting 2023 for a base does not cover a later
        // batch with 2025 dates, and that batch is asked about again.
        var key = $"{displayName}|{dbYear}|{string.Join(",", outside)}";
        lock (Gate)
        {
            // An acceptance lasts for the life of the process. A refusal blocks the same key for
            // only one minute, then the user is asked again.
            if (Accepted.Contains(key)) return null;
            if (DeclinedUntil.TryGetValue(key, out var until) && until > DateTime.Now)
                return Declined(displayName, dbYear.Value, outside);
        }

        // With no Ask set nobody can say yes, so a year mismatch stops the entries, as an unknown
        // year (above) does; the refusal is not remembered.
        if (Ask is null) return Declined(displayName, dbYear.Value, outside);

        var outsideDates = dates.Where(d => outside.Contains(d.Year)).OrderBy(d => d).ToList();
        var span = outsideDates.Count == 1
            ? outsideDates[0].ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : $"{outsideDates.Count} asientos, del {outsideDates[0]:dd/MM/yyyy} al {outsideDates[^1]:dd/MM/yyyy}";

        var nl = Environment.NewLine;
        var question =
            $"La base de FENRINO integrada en Integraciones ({displayName}) es del ejercicio {dbYear}.{nl}{nl}" +
            $"Pero vas a grabar asientos con fecha de {string.Join(" y ", outside)} ({span}).{nl}{nl}" +
            $"Si el ejercicio {string.Join(" y ", outside)} tiene su propia base en FENRINO, responde No y cambia la base en " +
            $"Utilitarios → Integraciones antes de enviar.{nl}{nl}" +
            $"¿Grabar igual en la base de {dbYear}?";

        // The lock is not held while asking, so two concurrent checks with the same key can both
        // ask the user. The last answer written wins.
        bool go;
        try
        {
            // A failure while asking counts as a refusal, so nothing is sent without an explicit
            // yes.
            go = Ask(question);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Periodo de FENRINO: no se pudo preguntar al usuario; no se graba");
            go = false;
        }

        lock (Gate)
        {
            if (go) Accepted.Add(key);
            else DeclinedUntil[key] = DateTime.Now.AddMinutes(1);
        }

        Log.Information(
            "Periodo de FENRINO: base {Base} (ejercicio {DbYear}), asientos de {Years}: {Answer}",
            displayName, dbYear, string.Join(",", outside), go ? "el usuario confirmó" : "el usuario no confirmó");

        return go ? null : Declined(displayName, dbYear.Value, outside);
    }

    /// <summary>
    /// La misma comprobación sin tener la base por delante: se lee la integración configurada.
    /// </summary>
    public static async Task<string?> CheckConfiguredAsync(
        IIntegrationConfigurationService integration,
        IEnumerable<DateTime> dates,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var item = (await integration.ListAsync(cancellationToken))
                .FirstOrDefault(x => x.SystemKey == IntegrationSystemKey.Fenrino);
            if (item is null) return NoIntegration();

            // Access bases are identified by file path and other types by database name. This
            // value is the cache key and the source for YearFromName.
            var baseName = item.DatabaseType == FenrinoDatabaseType.Access ? item.FilePath : item.DatabaseName;
            return await CheckAsync(integration, baseName, dates, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warning(exception, "Periodo de FENRINO: no se pudo leer la integración; no se hace nada");
            return $"No se pudo leer la integración con FENRINO (Utilitarios → Integraciones): no se hizo nada. Vuelve a intentar. Detalle: {exception.Message}";
        }
    }

    private static string NoIntegration() =>
        "No hay integración con FENRINO activa: no se hizo nada. Configúrala en Utilitarios → Integraciones y vuelve a intentar.";

    private static string Declined(string displayName, int dbYear, IReadOnlyList<int> outside) =>
        $"No se hizo nada: la base de FENRINO {displayName} es del ejercicio {dbYear} y la fecha es de {string.Join(" y ", outside)}. " +
        $"Cambia la base en Utilitarios → Integraciones o confirma para continuar.";

    private static string DisplayName(string? baseName) =>
        string.IsNullOrWhiteSpace(baseName) ? "sin nombre" : baseName.Trim();

    /// <summary>
    /// Valor de la cadena <c>var5</c> de MDH_VAR como ejercicio de la base: se coge el año de
    /// cuatro cifras (20xx) que contenga y, si no lo hay, null.
    /// </summary>
    public static int? ParseYear(object? value)
    {
        if (value is null or DBNull) return null;
        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
        if (string.IsNullOrEmpty(text)) return null;

        // Unlike YearFromName, this takes the first 20xx found in the text.
        var fromText = System.Text.RegularExpressions.Regex.Match(text, @"(?<!\d)(20\d{2})(?!\d)");
        return fromText.Success ? int.Parse(fromText.Value, System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Ejercicio de la base de FENRINO.
    ///
    /// Fuente primaria: el <c>var5</c> de <c>MDH_VAR</c>. Si no da un año, el que indica el nombre
    /// de la base; si tampoco, el año de <c>MAX(FECHA)</c> de <c>mdh_vou</c>. Si la base no abre,
    /// el nombre de la base.
    /// Cachea por nombre de base durante 30 minutos: el ejercicio no cambia entre envíos.
    /// </summary>
    private static async Task<int?> DatabaseYearAsync(
        IIntegrationConfigurationService integration,
        string? baseName,
        CancellationToken cancellationToken)
    {
        // A null base name shares the cache entry of an empty one.
        var key = baseName ?? string.Empty;

        lock (Gate)
        {
            // Only a known year is served from the cache. A null result is stored but read again
            // on every check, so a failed lookup is retried on the next send.
            if (YearCache.TryGetValue(key, out var cached) && cached.Year is not null &&
                DateTime.Now - cached.At < TimeSpan.FromMinutes(30))
                return cached.Year;
        }

        int? year = null;
        try
        {
            await using var scope = await integration.OpenFenrinoConnectionAsync(cancellationToken);
            // If no connection is returned, neither the name nor mdh_vou is consulted, and the
            // year stays null. CheckAsync then refuses to send.
            if (scope is not null)
            {
                await using (var command = scope.CreateCommand("SELECT VAR5 FROM mdh_var"))
                {
                    year = ParseYear(await command.ExecuteScalarAsync(cancellationToken));
                }

                // Si MDH_VAR no da año, el que indica el nombre de la base.
                year ??= YearFromName(baseName);

                // Como último recurso, el año de la fecha más reciente de los asientos.
                if (year is null)
                {
                    // This query runs only when neither VAR5 nor the name gave a year. Non-date
                    // results and years up to 1900 are ignored.
                    await using var command = scope.CreateCommand("SELECT MAX(FECHA) FROM mdh_vou");
                    if (await command.ExecuteScalarAsync(cancellationToken) is DateTime date && date.Year > 1900)
                        year = date.Year;
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // An error can happen after VAR5 was read. The ??= keeps a year already found and uses
            // the name only when none was.
            Log.Warning(exception, "Periodo de FENRINO: no se pudo leer el ejercicio de la base (MDH_VAR.VAR5)");
            // El ejercicio que indica el nombre de la base es el último recurso.
            year ??= YearFromName(baseName);
        }

        // The time stored here starts the 30-minute window. Successful and null results are both
        // written, but only successful ones are reused.
        lock (Gate) YearCache[key] = (year, DateTime.Now);
        return year;
    }
}
