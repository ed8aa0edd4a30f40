using System.Globalization;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Consulta de recibos por honorarios recibidos (SOL, "Consulta Receptor"): el cuerpo del POST de la
/// búsqueda para el periodo, del 1° del mes a su último día o hasta hoy si el periodo es el actual,
/// como los demás requests de SUNAT (<see cref="SunatAgentRequests"/>).
/// </summary>
public static class SunatRheRequests
{
    public static string BodyForPeriod(string perTributario, DateTime today)
    {
        var ini = new DateTime(int.Parse(perTributario[..4], CultureInfo.InvariantCulture), int.Parse(perTributario[4..6], CultureInfo.InvariantCulture), 1);
        var fin = ini.AddMonths(1).AddDays(-1);
        if (fin > today.Date)
            fin = today.Date;

        string Fecha(DateTime d) => Uri.EscapeDataString(d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        return $"accion=CapturaCriterioBusqueda&tipoConsulta=RECIBIDOS&fechaInicio={Fecha(ini)}&fechaFin={Fecha(fin)}";
    }
}
