/*
 * Turns paged JSON listings into BuzonMessage records. BuzonParser.Parse splits the joined text on
 * PageSeparator, reads each page's "rows" array, and builds one message per row, reading every
 * field through Str so string and number values are handled alike. BuzonRequests supplies the list
 * URL and the label table that BuzonMessage.Etiqueta consults on each read, and BuzonResult wraps
 * a parsed list with a success flag and a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
namespace Solvedex.Application.Sunat;

public sealed class BuzonMessage
{
    public long CodMensaje { get; init; }
    public string Tipo { get; init; } = string.Empty;
    public string Asunto { get; init; } = string.Empty;
    public DateTime? FechaPublicacion { get; init; }
    public string CodEtiqueta { get; init; } = string.Empty;
    public string Etiqueta => BuzonRequests.EtiquetaName(CodEtiqueta);
    public int Adjuntos { get; init; }
    /// <summary>
    /// Unlike the other properties it can be changed after construction; Parse never sets it, so
    /// parsed messages start with false.
    /// </summary>
    public bool IsNew { get; set; }
}

public static class BuzonRequests
{
    public const string KeyNotificaciones = "buzon_notificaciones";
    public const string KeyMensajes = "buzon_mensajes";
        /// <summary>
        /// Lookups are ordinal and exact, so "10" matches but " 10" or "010" do not and get the
        /// fallback name in EtiquetaName.
        /// </summary>
        private static readonly Dictionary<string, string> Etiquetas = new(StringComparer.Ordinal)
    {
        ["00"] = "Sin etiqueta",
        ["10"] = "Valores",
        ["11"] = "Resoluciones de cobranza",
        ["12"] = "Resoluciones de fraccionamiento",
        ["13"] = "Resoluciones no contenciosas",
        ["14"] = "Resoluciones de fiscalización",
        ["15"] = "Notificaciones anteriores",
        ["16"] = "Avisos",
        ["18"] = "Inspección no intrusiva",
        ["19"] = "Requerimientos diversos",
        ["20"] = "Cartas",
    };
    public const string HeaderTarget = "#aOpcionBuzon";
    public const string PagePath = "/ol-ti-itvisornoti/visor/";

    /// <summary>
    /// Only the message type varies: the folder is always "00", the page is always 1 and every
    /// other filter is blank, e.g. tipoMsj 2 gives
    /// "./listNotiMenPag?tipoMsj=2&amp;codCarpeta=00&amp;...".
    /// </summary>
    public static string ListUrl(int tipoMsj)
        => $"./listNotiMenPag?tipoMsj={tipoMsj}&codCarpeta=00&codEtiqueta=&page=1&des_asunto=&codMensaje=&tipoOrden=NADA";

    /// <summary>
    /// A known code gives its name, e.g. "11" gives "Resoluciones de cobranza"; an unknown one such
    /// as "17" gives "Etiqueta 17", and a zero-length code gives an empty name.
    /// </summary>
    public static string EtiquetaName(string code)
        => Etiquetas.TryGetValue(code, out var name) ? name : (code.Length == 0 ? string.Empty : $"Etiqueta {code}");
}

public static class BuzonParser
{
    /// <summary>
    /// Parse splits on exactly this sequence, newlines included, and drops empty pieces, so a
    /// leading or trailing separator does no harm.
    /// </summary>
    public const string PageSeparator = "\n<!--SOLVEDEX-PAGINA-->\n";

    // Se deduplica por (Tipo, CodMensaje) entre todas las paginas.
    public static IReadOnlyList<BuzonMessage> Parse(string text, string tipo)
    {
        var messages = new List<BuzonMessage>();
        foreach (var page in text.Split(PageSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Each piece must be valid JSON by itself, because JsonDocument.Parse throws on a
            // malformed page and nothing here catches it.
            using var doc = JsonDocument.Parse(page);
            if (!doc.RootElement.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array) continue;
            foreach (var row in rows.EnumerateArray())
            {
                messages.Add(new BuzonMessage
                {
                    CodMensaje = long.TryParse(Str(row, "codMensaje"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var codMensaje) ? codMensaje : 0L,
                    Tipo = tipo,
                    Asunto = Str(row, "desAsunto").Replace("ASUNTO:", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(),
                    FechaPublicacion = ParseFecha(Str(row, "fecPublica")),
                    CodEtiqueta = Str(row, "codEtiqueta"),
                    Adjuntos = int.TryParse(Str(row, "cantidadArchAdj"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var adjuntos) ? adjuntos : 0,
                });
            }
        }
        // GroupBy keeps groups in first-seen order and First takes the earliest row, so a repeat
        // on a later page keeps the first page's data; every row gets the same tipo, so the key in
        // effect is CodMensaje alone.
        return messages.GroupBy(m => (m.Tipo, m.CodMensaje)).Select(g => g.First()).ToList();
    }

    private static DateTime? ParseFecha(string value)
        => DateTime.TryParseExact(value, ["dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    // Los valores pueden venir como JsonString o como numero crudo;
    // aceptamos ambos y normalizamos a string.
    private static string Str(JsonElement e, string name)
    {
        if (e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            return value.GetString() ?? string.Empty;
        if (e.TryGetProperty(name, out var num) && num.ValueKind == JsonValueKind.Number)
            return num.ToString();
        // A missing field, JSON null, a boolean, an object or an array all come back empty, and
        // the callers' TryParse calls then turn that into 0.
        return string.Empty;
    }
}

public sealed class BuzonResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<BuzonMessage> Rows { get; init; } = Array.Empty<BuzonMessage>();
    public DateTime? RevisadoEl { get; init; }
}
