using System.Globalization;

namespace Solvedex.Application.Sunat;

// Request del portal SUNAT para los agentes de IGV: "Comprobantes de retención y
// percepción recibidos/emitidos" del periodo en curso.

// Qué tabla del portal: el ctx y el body de la consulta difieren entre una y otra.
public enum IgvAgentKind
{
    // Retenciones de IGV (3 % ó 6 %).
    Retencion,
    // Percepciones de IGV.
    Percepcion,

    RetencionIGV = Retencion
}

// Recibido: el comprobante lo emite el agente que me retuvo o percibió.
// Emitido: lo emití yo como agente (yo retuve o percibí).
public enum AgentCpeDirection
{
    Recibido,
    Emitido,
    Received = Recibido,
    Issued = Emitido
}

/// <summary>
/// Key comes from KeyOf, so a saved snapshot and a new download for the same table share a key.
/// </summary>
public sealed record SunatAgentRequest(
    string Key,
    IgvAgentKind Kind,
    AgentCpeDirection Direction,
    string Description,
    string MenuCode,
    string MenuText,
    string PagePath,
    string Endpoint,
    string Body);

// Armado de los cuatro requests (retención/percepción × emitido/recibido) para el periodo en curso.
public static class SunatAgentRequests
{
    public const string RetencionMenuCode = "11.9.7.1.1";
    public const string RetencionMenuText = "Consulta de Comprobante de Retención";
    public const string RetencionPagePath = "/ol-ti-itcpretencion/consulta/";

    public const string PercepcionMenuCode = "11.9.8.1.1";
    public const string PercepcionMenuText = "Consulta de Comprobante de Percepción";
    public const string PercepcionPagePath = "/ol-ti-itcppercepcion/consulta/";

    public const string Endpoint = "./buscarComprobanteEmiRec";

    // "ret_recibido", "per_emitido", … — clave estable para guardar y comparar la foto.
    public static string KeyOf(IgvAgentKind kind, AgentCpeDirection direction) =>
        (kind == IgvAgentKind.Retencion ? "ret" : "per") + "_" + (direction == AgentCpeDirection.Recibido ? "recibido" : "emitido");

    /// <summary>
    /// perTributario must be "yyyyMM" with at least six characters; anything shorter or non-numeric
    /// throws from the slice or from int.Parse.
    /// </summary>
    public static IReadOnlyList<SunatAgentRequest> ForPeriod(string perTributario, DateTime today)
    {
        // El rango va del 1° del periodo a su último día (o hasta hoy si el periodo es el actual): los comprobantes futuros no existen.
        var ini = new DateTime(int.Parse(perTributario[..4], CultureInfo.InvariantCulture), int.Parse(perTributario[4..6], CultureInfo.InvariantCulture), 1);
        // Last day of the month: 1 Feb 2024 + 1 month - 1 day gives 29 Feb 2024, so leap years
        // need no special case.
        var fin = ini.AddMonths(1).AddDays(-1);

        // Capping at today keeps the query from asking for dates that have not happened yet; a
        // past period keeps its full month.
        if (fin > today.Date)
            fin = today.Date;

        // The dates go into a form-encoded body, so the slashes are escaped: "01/03/2024" becomes
        // "01%2F03%2F2024".
        var fechaIni = Uri.EscapeDataString(ini.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        var fechaFin = Uri.EscapeDataString(fin.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        var requests = new List<SunatAgentRequest>();

        // The order is fixed: retención recibido, retención emitido, percepción recibido,
        // percepción emitido. Callers get four requests every time.
        foreach (IgvAgentKind kind in new[] { IgvAgentKind.Retencion, IgvAgentKind.Percepcion })
            foreach (AgentCpeDirection direction in new[] { AgentCpeDirection.Recibido, AgentCpeDirection.Emitido })
            {
                var retencion = kind == IgvAgentKind.Retencion;
                var sufijo = retencion ? "Reten" : "Percep";
                var dir = direction == AgentCpeDirection.Recibido ? "recibido" : "emitido";
                // Field names differ only by the suffix, for example serieCompReten against
                // serieCompPercep. Receptor, serie and número stay blank and both codes are "000",
                // so the query is limited by date range alone.
                var body = $"opcionTipoComp{sufijo}={dir}&tipoDocReceptor=000&numDocReceptor=&serieComp{sufijo}=&numeroComp{sufijo}=" +
                           $"&fechaInicio={fechaIni}&fechaFin={fechaFin}&estadoComp{sufijo}=000";

                requests.Add(new SunatAgentRequest(KeyOf(kind, direction), kind, direction,
                    $"comprobantes de {(retencion ? "retención" : "percepción")} {(direction == AgentCpeDirection.Recibido ? "recibidos" : "emitidos")}",
                    retencion ? RetencionMenuCode : PercepcionMenuCode,
                    retencion ? RetencionMenuText : PercepcionMenuText,
                    retencion ? RetencionPagePath : PercepcionPagePath,
                    Endpoint, body));
            }

        return requests;
    }
}
