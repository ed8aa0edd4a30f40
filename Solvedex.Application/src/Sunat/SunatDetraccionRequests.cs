using System.Text.Json;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Consulta de pago de detracciones (GET pagosIndividuales) desde la página de SUNAT, por cada tipo
/// de cuenta: 1 convencional, 2 especial IVAP, 3 Ley 30737.
/// Los scripts devuelven 'notready' si el service de la página aún no existe y, si no, el JSON de
/// los trabajos; un rechazo del service se guarda con su status y mensaje.
/// </summary>
public static class SunatDetraccionRequests
{
    public const string Key = "detracciones";
    public const string MenuCode = "55.2.1.1.4";
    public const string MenuText = "Consulta de Pago de Detracciones";

    public const string PagePath = "carrito.html";

    /// <summary>
    /// Wraps each call in Promise.resolve so the service may return a plain value or a promise. The
    /// chain runs accounts 1, 2 and 3 one after another, so the output always lists them in that
    /// order.
    /// </summary>
    public static string ScriptForPeriod(string perTributario)
    {
        // Serializing yields a quoted, escaped JS string literal, so a period containing quotes
        // cannot break the script.
        string periodJson = JsonSerializer.Serialize(perTributario);
        return
            "var svc = (window.service && typeof window.service.consultar === 'function') ? window.service\n" +
            "        : (typeof FconsultaDetraccionesService === 'function' ? new FconsultaDetraccionesService() : null);\n" +
            "if (!svc) return 'notready';\n" +
            "var cuentas = ['1', '2', '3'];\n" +
            "var out = [];\n" +
            "var chain = Promise.resolve();\n" +
            "cuentas.forEach(function (c) {\n" +
            "  chain = chain.then(function () {\n" +
            "    return Promise.resolve().then(function () { return svc.consultar('', '', c, 'pagosIndividuales', " + periodJson + "); })\n" +
            "      .then(function (r) { out.push({ tipoCuenta: c, ok: true, status: 200, data: r }); },\n" +
            // rechazo del service: se guarda con su status para que el parser lo inspeccione
            "            function (e) {\n" +
            "              var st = (e && e.status) || -1, msg = '';\n" +
            "              try { msg = (e && (e.mensaje || e.message || e.msg)) || (e && e.responseText) || JSON.stringify(e); } catch (x) { msg = String(e); }\n" +
            "              out.push({ tipoCuenta: c, ok: false, status: st, error: String(msg).substring(0, 2000) });\n" +
            "            });\n" +
            "  });\n" +
            "});\n" +
            "return chain.then(function () { return JSON.stringify(out); });";
    }

    /// <summary>
    /// MODO PARALELO — reparte las consultas (periodo × cuenta) entre `parallel` trabajadores (como
    /// mínimo uno) que toman tareas de una cola común. `next++` es seguro: los trabajadores comparten
    /// el único hilo de la página. Cada trabajo guarda su periodo, su cuenta y los milisegundos que tardó.
    /// </summary>
    public static string ScriptForPeriods(IReadOnlyList<string> periods, int parallel = 6)
    {
        // Becomes a JS array literal. An empty list gives no tasks, so no workers start and the
        // script returns "[]".
        string periodsJson = JsonSerializer.Serialize(periods);
        return
            "var svc = (window.service && typeof window.service.consultar === 'function') ? window.service\n" +
            "        : (typeof FconsultaDetraccionesService === 'function' ? new FconsultaDetraccionesService() : null);\n" +
            "if (!svc) return 'notready';\n" +
            "var periodos = " + periodsJson + ";\n" +
            "var cuentas = ['1', '2', '3'];\n" +
            "var tareas = [];\n" +
            "periodos.forEach(function (p) { cuentas.forEach(function (c) { tareas.push({ p: p, c: c }); }); });\n" +
            "var out = [];\n" +
            "var next = 0;\n" +
            "function una(t) {\n" +
            "  var t0 = Date.now();\n" +
            "  return Promise.resolve()\n" +
            "    .then(function () { return svc.consultar('', '', t.c, 'pagosIndividuales', t.p); })\n" +
            "    .then(function (r) { out.push({ periodo: t.p, tipoCuenta: t.c, ok: true, status: 200, ms: Date.now() - t0, data: r }); },\n" +
            "          function (e) {\n" +
            "            var st = (e && e.status) || -1, msg = '';\n" +
            "            try { msg = (e && (e.mensaje || e.message || e.msg)) || (e && e.responseText) || JSON.stringify(e); } catch (x) { msg = String(e); }\n" +
            "            out.push({ periodo: t.p, tipoCuenta: t.c, ok: false, status: st, ms: Date.now() - t0, error: String(msg).substring(0, 2000) });\n" +
            "          });\n" +
            "}\n" +
            "function trabajador() {\n" +
            "  if (next >= tareas.length) return Promise.resolve();\n" +
            "  var t = tareas[next++];\n" +
            "  return una(t).then(trabajador);\n" +
            "}\n" +
            "var hilos = [];\n" +
            "for (var i = 0; i < Math.min(" + Math.Max(1, parallel) + ", tareas.length); i++) hilos.push(trabajador());\n" +
            "return Promise.all(hilos).then(function () { return JSON.stringify(out); });";
    }

    /// <summary>
    /// Separa la salida del modo paralelo por periodo para escribir cada uno a su archivo; los trabajos
    /// de cada periodo quedan en el orden en que terminaron. `MaxMs` es el trabajo más lento: las tareas
    /// corren juntas, así que el tiempo de la consulta es el del más lento, no la suma.
    /// </summary>
    public static (IReadOnlyDictionary<string, string> PorPeriodo, long MaxMs) SplitByPeriod(string text)
    {
        // Rows of the single-period script carry no "periodo", so that output yields an empty map
        // here.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(text);
        // A non-array root returns an empty map and MaxMs 0. Text that is not JSON throws from
        // Parse.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return (map, 0);

        var por = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        long maxMs = 0;
        foreach (var job in doc.RootElement.EnumerateArray())
        {
            string p = SunatDetraccionParser.Str(job, "periodo");
            // Jobs without a period cannot be routed to a file, so they are dropped.
            if (p.Length == 0) continue;
            if (!por.TryGetValue(p, out var lista)) por[p] = lista = new();
            lista.Add(job.GetRawText());
            // A missing or non-integer "ms" leaves the maximum unchanged. For example, jobs of
            // 300, 1200 and 800 ms give MaxMs 1200.
            if (job.TryGetProperty("ms", out var ms) && ms.TryGetInt64(out var v) && v > maxMs) maxMs = v;
        }
        // Each value is a JSON array of the raw job objects, the same shape Parse accepts.
        foreach (var (p, jobs) in por) map[p] = "[" + string.Join(",", jobs) + "]";
        return (map, maxMs);
    }
}
