/*
 * Turns the JSON returned by the detraction query scripts into typed rows, per-account error
 * messages and a count of accounts the service answered. Parse accepts either an array of jobs or
 * a single job object. Each job is a rejection (ok false), an error payload (cod other than 200)
 * or a successful payload whose resultado array becomes rows. Helpers such as Str, ParseDate and
 * ParseAmount read fields leniently, giving an empty string, null or zero instead of throwing.
 * Rows that share a constancia number are collapsed after all jobs are read.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Una detracción devuelta por la consulta de pagos individuales.
/// </summary>
public sealed class SunatDetraccion
{
    /// <summary>
    /// Null when none of the three date fields in the row can be parsed.
    /// </summary>
    public DateTime? FechaPago { get; init; }

    public string TipoCuenta { get; init; } = string.Empty;
    public string Cuenta { get; init; } = string.Empty;
    public string PerTributario { get; init; } = string.Empty;
    public string TipoComprobante { get; init; } = string.Empty;
    public string Serie { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;
    public string Constancia { get; init; } = string.Empty;
    public string Proveedor { get; init; } = string.Empty;
    public string Adquiriente { get; init; } = string.Empty;
    public string RucProveedor { get; init; } = string.Empty;
    public string RucAdquiriente { get; init; } = string.Empty;
    public string TipoOperacion { get; init; } = string.Empty;
    public string Bien { get; init; } = string.Empty;
    /// <summary>
    /// Zero when the amount text cannot be parsed.
    /// </summary>
    public decimal Monto { get; init; }
    public string Npd { get; init; } = string.Empty;
    public string Origen { get; init; } = string.Empty;

    /// <summary>
    /// Hay comprobante si el tipo no está vacío ni es 00 (sin comprobante) y trae número.
    /// </summary>
    public bool HasComprobante => TipoComprobante is { Length: > 0 } and not "00" && Numero.Length > 0;
}

/// <summary>
/// Traduce el resultado de la consulta de detracciones que devuelven los scripts de
/// SunatDetraccionRequests. Un rechazo con status 204 o 404 cuenta como cuenta SIN detracciones;
/// cualquier otro rechazo, o un cod distinto de 200, se reporta como error de esa cuenta.
/// </summary>
public static class SunatDetraccionParser
{
    /// <summary>
    /// Each job adds to exactly one of OkCount or Errors, so OkCount plus Errors.Count equals the
    /// number of jobs read. A 204 or 404 rejection counts as ok but adds no rows.
    /// </summary>
    public sealed record ParseResult(
        IReadOnlyList<SunatDetraccion> Rows,
        IReadOnlyList<string> Errors,
        int OkCount);

    public static ParseResult Parse(string text)
    { 
        var rows = new List<SunatDetraccion>();
        var errors = new List<string>();
        int ok = 0;

        // Throws JsonException on text that is not JSON, such as the scripts' 'notready' reply, so
        // callers must rule that out first.
        using var doc = JsonDocument.Parse(text);
        var jobs = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { doc.RootElement };

        foreach (var job in jobs)
        {
            var tipo = Str(job, "tipoCuenta");
            if (job.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
            {
                // A missing or non-integer status becomes -1, which lands in the error branch.
                int status = job.TryGetProperty("status", out var st) && st.TryGetInt32(out var s) ? s : -1;
                if (status is 204 or 404)
                {
                    ok++; // servicio respondió: esta cuenta no registra detracciones
                    continue;
                }
                errors.Add($"cuenta {CuentaName(tipo)}: {Clean(Str(job, "error"))}");
                continue;
            }

            // The scripts wrap the service reply in "data"; without that property, the job itself
            // is read as the payload.
            var data = job.TryGetProperty("data", out var d) ? d : job;
            var cod = Str(data, "cod");
            // An empty cod counts as success. For tipo "1", cod "422" with errores [{msg:"X"}]
            // yields "cuenta convencional: X". If errores[0] has no msg, the text is "código 422".
            if (cod.Length > 0 && cod != "200")
            {
                var msg = Str(data, "msg");
                if (data.TryGetProperty("errores", out var errs) && errs.ValueKind == JsonValueKind.Array
                    && errs.GetArrayLength() > 0)
                    msg = Str(errs[0], "msg");
                errors.Add($"cuenta {CuentaName(tipo)}: {(msg.Length > 0 ? msg : "código " + cod)}");
                continue;
            }

            ok++;
            // A successful reply without a resultado array still counts as ok, with zero rows.
            if (!data.TryGetProperty("resultado", out var resultado)) continue;
            if (resultado.ValueKind != JsonValueKind.Array) continue;

            foreach (var row in resultado.EnumerateArray())
            {
                // La fecha se toma del primer campo que se pueda leer.
                var fechaPago = ParseDate(Str(row, "fec_pag_desc"))
                             ?? ParseDate(Str(row, "fec_pago_desc"))
                             ?? ParseDate(Str(row, "fec_pag"));

                // "00" is stored as empty so that HasComprobante treats it the same as a missing
                // type.
                var tipoComp = Str(row, "cod_tipcomprobante");
                rows.Add(new SunatDetraccion
                {
                    TipoCuenta = FirstNonEmpty(Str(row, "cod_tipcta"), tipo),
                    Cuenta = FirstNonEmpty(Str(row, "num_cuenta"), Str(row, "cod_cta")),
                    FechaPago = fechaPago,
                    PerTributario = Str(row, "per_tributario"),
                    TipoComprobante = tipoComp == "00" ? string.Empty : tipoComp,
                    Serie = Str(row, "num_serie"),
                    Numero = Str(row, "num_comprobante"),
                    Constancia = Str(row, "num_constancia"),
                    Proveedor = Str(row, "des_prov"),
                    Adquiriente = Str(row, "des_adq"),
                    TipoOperacion = Str(row, "tip_operacion"),
                    RucProveedor = Str(row, "num_ruc_proveedor"),
                    RucAdquiriente = Str(row, "num_doc_adq"),
                    Bien = FirstNonEmpty(Str(row, "tip_bien"), Str(row, "cod_bien")),
                    Monto = ParseAmount(FirstNonEmpty(Str(row, "mto_deposito_desc"), Str(row, "mto_deposito"))),
                    Npd = Str(row, "num_npd"),
                    Origen = Str(row, "origen_desc"),
                });
            }
        }

        // Se queda con la primera fila de cada constancia; las filas sin constancia se conservan todas.
        rows = rows
            .GroupBy(r => r.Constancia.Length > 0
                ? DetraccionComparer.Digits(r.Constancia)
                : Guid.NewGuid().ToString())
            .Select(g => g.First())
            .ToList();

        return new ParseResult(rows, errors, ok);
    }

    /// <summary>
    /// Unknown codes, including an empty one, are returned unchanged.
    /// </summary>
    public static string CuentaName(string code) => code switch
    {
        "1" => "convencional",
        "2" => "especial IVAP",
        "3" => "Ley 30737",
        _ => code,
    };

    /// <summary>
    /// For text that looks like JSON, the message is taken from errors[0].msg first and then from
    /// msg. If neither is found or parsing fails, the trimmed raw text is used.
    /// </summary>
    private static string Clean(string text)
    {
        text = text.Trim();
        if (text.StartsWith('{'))
        {
            // {msg, errors:[{msg}]} — se prefiere el mensaje de errors[0].
            try
            {
                using var doc = JsonDocument.Parse(text);
                var msg = Str(doc.RootElement, "msg");
                if (doc.RootElement.TryGetProperty("errors", out var errs)
                    && errs.ValueKind == JsonValueKind.Array && errs.GetArrayLength() > 0)
                    msg = FirstNonEmpty(Str(errs[0], "msg"), msg);
                if (msg.Length > 0) return msg;
            }
            catch (JsonException) { }
        }
        // A 500-character text becomes its first 300 characters followed by "…".
        return text.Length > 300 ? text[..300] + "…" : text;
    }

    /// <summary>
    /// Returns empty when e is not an object or lacks the property. Strings are trimmed, a number
    /// such as 1500.50 comes back as its raw text "1500.50", booleans become "true"/"false", and
    /// null, arrays and objects give empty.
    /// </summary>
    internal static string Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return string.Empty;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Returns the first non-empty argument, or empty when all of them are empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(v => v.Length > 0) ?? string.Empty;

    public static DateTime? ParseDate(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return null;

        // 18/05/2026 12:08:03 / 2026-05-15T00:00:00.000 → solo la fecha; la hora se descarta antes de parsear.
        if (text.Length > 10 && (text[4] == '-' || text[2] == '/')) text = text[..10];

        // TryParseExact accepts a match on any of these formats. For example, "5/3/2026" matches
        // d/M/yyyy and "20260515" matches yyyyMMdd.
        string[] formats = { "dd/MM/yyyy", "yyyy-MM-dd", "d/M/yyyy", "yyyyMMdd", "dd-MM-yyyy" };
        if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed))
            return parsed.Date;

        // Reached only when no format matched. An all-digit value above 100,000,000,000 is read as
        // Unix milliseconds, and its date is taken in the machine's local time zone.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long millis)
            && millis > 100_000_000_000L)
            return DateTimeOffset.FromUnixTimeMilliseconds(millis).ToLocalTime().Date;

        return null;
    }

    /// <summary>
    /// Keeps only digits, '-' and '.', so "S/ 1,234.50" reduces to "1234.50" and gives 1234.50.
    /// Text that still fails to parse, such as an empty string or "1-2", gives 0.
    /// </summary>
    public static decimal ParseAmount(string text)
    {
        var sb = new StringBuilder();
        foreach (char c in text)
            if (char.IsDigit(c) || c == '-' || c == '.') sb.Append(c);
        return decimal.TryParse(sb.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture,
                   out decimal amount)
            ? amount : 0m;
    }
}
