/*
 * Queries SUNAT detraction deposits for several periods at once and turns the combined reply into
 * one entry per period. It builds a single SOL fetch whose script covers all periods and shows the
 * SUNAT login window modally. It then splits a 200 reply into per-period texts. A non-200 status
 * or an unreadable body is copied to every requested period. A second helper runs background work
 * while a progress window is shown. Both helpers do their modal part synchronously and return
 * completed tasks, except for the awaited background work.
 */
using System.Windows;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Compatibilidad con <c>RequestSolFetchManyAsync</c> / <c>RunWithProgressHandler</c> de los ViewModels: abre el SOL
/// para varios periodos y la ventana de progreso.
/// </summary>
internal static class DetraccionAnualUi {
    /// <summary>Descarga varios periodos de una vez en ventana SOL.</summary>
    public static Task<IReadOnlyDictionary<string, (int Status, string Text)>?> FetchManyAsync(FrameworkElement from, string ruc, string user, string password, IReadOnlyList<string> periods) {
        // `periods` must hold at least one item; the first and last entries name the range, and
        // the year is the first four characters of the last period.
        var firstName = ViewModels.DetraccionAnual.MonthName(periods[0]).ToLowerInvariant();
        var lastName = ViewModels.DetraccionAnual.MonthName(periods[^1]).ToLowerInvariant();
        // The last argument scales with the period count using integer math, with a floor of 120:
        // 12 periods give 12*3*25/6 + 60 = 210, while 2 periods give 25 + 60 = 85, which is raised
        // to 120.
        var fetch = new SolFetchQuery("detracciones-anual", $"depósitos de detracciones de {firstName} a {lastName} {periods[^1][..4]}",
            new SolMenuTarget("Consulta de detracciones", "55.2.1.1.4", "Consulta de Pago de Detracciones"),
            "carrito.html", string.Empty, string.Empty, null, "POST",
            false, Application.Sunat.SunatDetraccionRequests.ScriptForPeriods(periods, 6), System.Math.Max(120, periods.Count * 3 * 25 / 6 + 60));
        // Prefers whichever window is active, falling back to the window that hosts `from`.
        var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Window.GetWindow(from)!;
        var window = new SunatSolLoginWindow(ruc, user, password, [fetch]) { Owner = owner, UsePlatformMenu = true };
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        window.ShowDialog();
        // The key must match the query id given to `SolFetchQuery` above; no entry means the
        // window produced nothing, and callers get null.
        if (!window.FetchResults.TryGetValue("detracciones-anual", out var result))
            return Task.FromResult<IReadOnlyDictionary<string, (int, string)>?>(null);

        var map = new Dictionary<string, (int Status, string Text)>(StringComparer.Ordinal);
        if (result.Status == 200) {
            try {
                // The second value is logged as the slowest query in milliseconds.
                var (byPeriod, max) = Application.Sunat.SunatDetraccionRequests.SplitByPeriod(result.Text);
                foreach (var (period, text) in byPeriod) map[period] = (200, text);
                Serilog.Log.Information("SUNAT detracciones todo el año: {Periodos} periodos en {Seg} s (ventana SOL); la consulta más lenta tardó {Ms} ms",
                    byPeriod.Count, (int)stopwatch.Elapsed.TotalSeconds, max);
            } catch (System.Text.Json.JsonException ex) {
                Serilog.Log.Warning(ex, "SUNAT detracciones todo el año: respuesta no reconocida");
                foreach (var period in periods) map[period] = (-1, "SUNAT devolvió una respuesta que Solvedex no reconoce.");
            }
        } else {
            foreach (var period in periods) map[period] = (result.Status, result.Text);
        }
        return Task.FromResult<IReadOnlyDictionary<string, (int, string)>?>(map);
    }

    /// <summary>Muestra la ventana de progreso mientras corre <paramref name="work"/> (<c>RunWithProgressHandler</c>).</summary>
    public static async Task RunWithProgressAsync(FrameworkElement from, string title, Func<IProgress<string>, Task> work) {
        var window = ProgressWindow.Open(Window.GetWindow(from), title);
        try {
            // `work` runs on a thread-pool thread, so progress reports go through
            // `window.Progress`.
            await Task.Run(() => work(window.Progress));
        } finally {
            window.Close();
        }
    }
}
