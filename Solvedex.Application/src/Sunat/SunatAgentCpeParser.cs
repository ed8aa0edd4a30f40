using System.Text.Json;

namespace Solvedex.Application.Sunat;

// Un comprobante de retención o percepción del portal, ya parseado.
public sealed class SunatAgentCpe
{
    public IgvAgentKind Kind { get; init; }
    public AgentCpeDirection Direction { get; init; }
    public string Serie { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;
    public DateTime? FechaEmision { get; init; }
    public decimal Monto { get; init; }                  // montoTotalRetenido / montoTotalPercibido

    // Emisor: el agente.
    public string RucEmisor { get; init; } = string.Empty;   // numRuc

    // Receptor del comprobante: codTipoDocRecep / numDocRecep.
    public string TipoDocReceptor { get; init; } = string.Empty;
    public string NumDocReceptor { get; init; } = string.Empty;

    public string Estado { get; init; } = string.Empty;  // codEstadoCpe: 02 = revertido
    public string Regimen { get; init; } = string.Empty; // codRegimenRet / codRegimenPer: 01 = 3 % · 02 = 6 %

    public bool IsRevertido => Estado == "02";

    // El otro contribuyente: el emisor si lo recibí, el receptor si lo emití.
    public string Contraparte => Direction == AgentCpeDirection.Recibido ? RucEmisor : NumDocReceptor;
    public string ComprobanteDisplay => $"{Serie}-{Numero}";
    public string RegimenDisplay => Regimen switch { "01" => "3 %", "02" => "6 %", _ => Regimen };
}

// Parseo de la respuesta de "./buscarComprobanteEmiRec". Las propiedades se buscan sin distinguir mayúsculas.
public static class SunatAgentCpeParser
{
    public static (IReadOnlyList<SunatAgentCpe> Items, string Message) Parse(IgvAgentKind kind, AgentCpeDirection direction, string json)
    {
        var items = new List<SunatAgentCpe>();

        // A blank reply yields an empty list and an empty message rather than a JSON exception.
        // Malformed JSON still throws from JsonDocument.Parse.
        if (string.IsNullOrWhiteSpace(json))
            return (items, string.Empty);

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var message = Get(root, "mensaje");
        var listName = kind == IgvAgentKind.Retencion ? "listaCompRetencion" : "listaCompPercepcion";

        // Sin la lista (o si no es un arreglo) no hay registros.
        if (!TryGetProperty(root, listName, out var list) || list.ValueKind != JsonValueKind.Array)
            return (items, message);

        // Numero is normalised here with the same routine the comparer applies to FENRINO numbers,
        // so the two sides can be compared with ==.
        foreach (var item in list.EnumerateArray())
            items.Add(new SunatAgentCpe
            {
                Kind = kind,
                Direction = direction,
                Serie = Get(item, "numSerieCpe"),
                Numero = SireProposalParser.NormalizeNumero(Get(item, "numCpe")),
                FechaEmision = ParseFecha(item),
                Monto = SireProposalParser.ParseAmount(Get(item, kind == IgvAgentKind.Retencion ? "montoTotalRetenido" : "montoTotalPercibido")),
                RucEmisor = Get(item, "numRuc"),
                TipoDocReceptor = Get(item, "codTipoDocRecep"),
                NumDocReceptor = Get(item, "numDocRecep"),
                Estado = Get(item, "codEstadoCpe"),
                Regimen = Get(item, kind == IgvAgentKind.Retencion ? "codRegimenRet" : "codRegimenPer")
            });

        return (items, message);
    }

    // fechaEmision llega como milisegundos desde 1970 o como texto; los milisegundos se leen en hora de Perú (UTC-5).
    private static DateTime? ParseFecha(JsonElement item)
    {
        if (!TryGetProperty(item, "fechaEmision", out var element))
            return null;

        // A numeric fechaEmision is read as Unix milliseconds and moved to UTC-5 before taking the
        // date. 1709269200000 is 00:00 on 1 Mar 2024 in Lima but 05:00 in UTC, and an instant just
        // before UTC midnight would fall on the day before.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var ms))
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(TimeSpan.FromHours(-5)).Date;

        var text = element.ValueKind == JsonValueKind.String ? element.GetString() ?? string.Empty : element.ToString();

        // A numeric string is treated as epoch milliseconds only when it has 12 or more digits. A
        // short numeric string such as "20240301" falls through to the date parsers instead.
        if (long.TryParse(text, out var epochMs) && text.Length >= 12)
            return DateTimeOffset.FromUnixTimeMilliseconds(epochMs).ToOffset(TimeSpan.FromHours(-5)).Date;

        // A long text with '-' in position 4 is cut to its first ten characters, so
        // "2024-03-01T00:00:00" is handed over as "2024-03-01".
        var date = SireProposalParser.ParseDate(text.Length > 10 && text[4] == '-' ? text[..10] : text);

        if (date.HasValue)
            return date;

        // Last fallback: invariant-culture parsing. If that also fails the date stays null rather
        // than throwing.
        return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
            ? parsed.Date
            : null;
    }

    /// <summary>
    /// The first case-insensitive match wins, so of two properties that differ only in case, the
    /// earlier one is used.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
            foreach (var property in element.EnumerateObject())
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }

        value = default;
        return false;
    }

    /// <summary>
    /// Missing properties and JSON null both become "". Numbers and other kinds keep their raw JSON
    /// text, and every value is trimmed.
    /// </summary>
    private static string Get(JsonElement element, string name)
        => TryGetProperty(element, name, out var value)
            ? (value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? string.Empty,
                JsonValueKind.Undefined or JsonValueKind.Null => string.Empty,
                _ => value.ToString()
            }).Trim()
            : string.Empty;
}
